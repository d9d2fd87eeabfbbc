/*
 * xUnit tests that drive the upgrader with typed answers and then check what it printed, what it
 * printed as errors, and the files in the "_upgraded" folder next to the mod. The answers are read
 * in a fixed order: the game folder (asked only outside it), the mod folder (asked only when no
 * argument gives it), then two names, which show up as the "author." prefix and the base of
 * mod.txt's ID. Most tests call Upgrader.Run in-process and get fresh temporary folders. The last
 * test starts the built program as a separate dotnet process instead.
 */
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace CosmoteerModUpgrader.Tests {
  /// <summary>Where the program finds the game and the mod, the copy, and mod.txt's ID.</summary>
  public class RunTests {
    /// <summary>
    /// Fragments of the two prompts; whether each appears in the output shows which questions were
    /// asked.
    /// </summary>
    private const string AskGame = "Enter the path of Cosmoteer's installation folder";
    private const string AskMod = "containing your mod's mod.txt file";

    [Fact]
    public void InTheGameFolderItAsksOnlyForTheMod() {
      string mod = Upgrader.CopySample();
      // Typed with a trailing separator, the copy is still the folder's sibling.
      var (output, error) = Upgrader.Run(Upgrader.Game, $"{mod}{Path.DirectorySeparatorChar}\nauthor\nsample\n");
      Assert.DoesNotContain(AskGame, output);
      Assert.Contains(AskMod, output);
      Assert.EndsWith("Mod upgrade finished!\n", output);
      Assert.Equal("", error);
      Assert.True(File.Exists(mod + "_upgraded/mod.txt"));
    }

    [Fact]
    public void ElsewhereItAsksForTheGameFolderAndATypedModPathCountsFromIt() {
      string mod = Upgrader.CopySample();
      // The mod path is made relative to the game folder, while the run's current folder is a new
      // empty one, so the copy is found only if the typed path is resolved against the game
      // folder.
      string typedMod = Path.GetRelativePath(Upgrader.Game, mod);
      // The game path is typed with surrounding spaces and quotes, which the program must strip
      // before it checks the folder.
      var (output, error) = Upgrader.Run(Upgrader.NewFolder(), $" \"{Upgrader.Game}\" \n{typedMod}\nauthor\nsample\n");
      Assert.Contains(AskGame, output);
      Assert.Equal("", error);
      Assert.Contains("IDString = \"author.cannon\"", File.ReadAllText(mod + "_upgraded/parts/cannon/cannon.txt"));
    }

    [Fact]
    public void AFolderWithoutTheGameIsRefused() {
      string elsewhere = Upgrader.NewFolder();
      // After the refusal the mod path line stays unread, so the mod prompt never appears.
      var (output, error) = Upgrader.Run(elsewhere, $"{elsewhere}\n{Upgrader.CopySample()}\n");
      Assert.Contains("That directory does not appear to be the Cosmoteer installation directory!", error);
      Assert.DoesNotContain(AskMod, output);
    }

    [Fact]
    public void TheModFolderMayComeFromTheFirstArgument() {
      string mod = Upgrader.CopySample();
      // With the mod folder passed as args[0], standard input holds only the two names.
      var (output, _) = Upgrader.Run(Upgrader.Game, "author\nsample\n", mod);
      Assert.DoesNotContain(AskMod, output);
      Assert.Contains("IDString = \"author.cannon\"", File.ReadAllText(mod + "_upgraded/parts/cannon/cannon.txt"));
    }

    [Fact]
    public void AMissingFolderAndAFolderWithoutModTxtAreRefused() {
      string folder = Upgrader.NewFolder();
      // Each refusal is a separate run, and the mod path is the last input line in each.
      Assert.Contains("That directory does not exist!", Upgrader.Run(Upgrader.Game, $"{folder}/missing\n").Error);
      Assert.Contains("That directory does not contain a mod.txt file.", Upgrader.Run(Upgrader.Game, $"{folder}\n").Error);
      // Neither refused run may leave a copy behind.
      Assert.False(Directory.Exists(folder + "_upgraded"));
    }

    [Fact]
    public void TheModIsCopiedAfterAnEarlierCopyIsDeletedAndTheOriginalIsKept() {
      string mod = Upgrader.CopySample();
      // A stale copy with an extra file, which must be gone after the run.
      Directory.CreateDirectory(mod + "_upgraded");
      File.WriteAllText(mod + "_upgraded/earlier.txt", "");
      var (output, _) = Upgrader.Run(Upgrader.Game, $"{mod}\nauthor\nsample\n");
      Assert.Contains("Deleting existing 'SampleMod_upgraded' directory...", output);
      Assert.False(File.Exists(mod + "_upgraded/earlier.txt"));
      Assert.True(File.Exists(mod + "_upgraded/parts/bunk/bunk_base.txt"));
      // Every file of the sample is compared with its working copy, so upgrading must not touch
      // the source folder.
      foreach (string file in Directory.GetFiles(Upgrader.Sample, "*", SearchOption.AllDirectories))
        Assert.Equal(File.ReadAllText(file), File.ReadAllText(Path.Combine(mod, Path.GetRelativePath(Upgrader.Sample, file))));
    }

    /// <summary>
    /// Without an ID, a quoted ID line ending in "\n" goes right after the leading comment. With
    /// one, only its value is replaced and its trailing comment stays.
    /// </summary>
    [Theory]
    [InlineData("// My mod\r\nName = \"Plain\" // its name\n\n/* more */ Version = 2;Tags=[a,b]\n",
      "// My mod\r\nID = \"author.plain\"\nName = \"Plain\" // its name\n\n/* more */ Version = 2;Tags=[a,b]\n")]
    [InlineData("Name = Plain\nID = old.id // the old one\nVersion = 2",
      "Name = Plain\nID = \"author.plain\" // the old one\nVersion = 2")]
    public void ModTxtGetsItsIDAndKeepsTheRestByteForByte(string modTxt, string expected) {
      string mod = Path.Combine(Upgrader.NewFolder(), "Plain");
      Directory.CreateDirectory(mod);
      File.WriteAllText(mod + "/mod.txt", modTxt);
      Upgrader.Run(Upgrader.Game, $"{mod}\nauthor\nplain\n");
      Assert.Equal(expected, File.ReadAllText(mod + "_upgraded/mod.txt"));
    }

    [Fact]
    public async Task AFailureIsPrintedAndTheProgramStillWaitsForAKey() {
      string mod = Path.Combine(Upgrader.NewFolder(), "Broken");
      Directory.CreateDirectory(mod);
      File.WriteAllText(mod + "/mod.txt", "Actions\n[\n\t{ Action = Add\n");
      var start = new ProcessStartInfo("dotnet") {
        WorkingDirectory = Upgrader.Game,
        RedirectStandardInput = true,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
      };
      start.ArgumentList.Add(Path.Combine(System.AppContext.BaseDirectory, "CosmoteerModUpgrader.dll"));
      start.ArgumentList.Add(mod);
      using var process = Process.Start(start);
      process.StandardInput.Write("author\nbroken\n");
      process.StandardInput.Close();
      // Standard error is read while standard output is awaited, so a full error pipe cannot block
      // the process.
      var errorRead = process.StandardError.ReadToEndAsync();
      string output = await process.StandardOutput.ReadToEndAsync();
      string error = await errorRead;
      // "}}" is an escaped brace in the interpolated string, so the expected text holds a single
      // '}'.
      Assert.Contains($"{mod}_upgraded{Path.DirectorySeparatorChar}mod.txt(4,1): '}}' expected before the end of the text.", error);
      // The key is read from the console itself, which a redirected run does not have.
      Assert.EndsWith("Press any key to exit...", output);
      Assert.Contains("Cannot read keys", error);
    }
  }
}
