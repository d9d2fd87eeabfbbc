using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Halfling.ObjectText;
using Halfling.Serialization.ObjectText;
using Microsoft.VisualBasic.FileIO;
using Xunit;

// The program keeps its answers in statics and works in the current directory.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CosmoteerModUpgrader.Tests {
  /// <summary>Runs the program's own flow, SubMain, with typed answers on standard input.</summary>
  internal static class Upgrader {
    internal static readonly string Repo = FindRepo(AppContext.BaseDirectory);
    internal static readonly string Game = Path.Combine(Repo, "stubs", "game");
    internal static readonly string Sample = Path.Combine(Repo, "tests", "data", "SampleMod");

    private static string FindRepo(string folder) => Directory.Exists(Path.Combine(folder, "stubs", "game")) ? folder : FindRepo(Path.GetDirectoryName(folder));

    /// <summary>A fresh folder with a copy of the sample mod in it; returns the copy's path.</summary>
    internal static string CopySample() {
      string mod = Path.Combine(NewFolder(), "SampleMod");
      FileSystem.CopyDirectory(Sample, mod);
      return mod;
    }

    internal static string NewFolder() => Directory.CreateTempSubdirectory("upgrader").FullName;

    /// <summary>Runs SubMain in folder; returns what it printed and what it printed as errors.</summary>
    internal static (string Out, string Error) Run(string folder, string input, params string[] args) {
      var (input0, output0, error0, folder0) = (Console.In, Console.Out, Console.Error, Environment.CurrentDirectory);
      var (output, error) = (new StringWriter(), new StringWriter());
      Console.SetIn(new StringReader(input));
      Console.SetOut(output);
      Console.SetError(error);
      Environment.CurrentDirectory = folder;
      try {
        Assembly.Load("CosmoteerModUpgrader").GetType("CosmoteerModUpgrader.Program")
          .GetMethod("SubMain", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
      }
      finally {
        Console.SetIn(input0);
        Console.SetOut(output0);
        Console.SetError(error0);
        Environment.CurrentDirectory = folder0;
      }
      return (output.ToString(), error.ToString());
    }
  }

  /// <summary>The sample mod, upgraded once by author "author" as mod "sample".</summary>
  public class UpgradedSample {
    private static readonly ObjectTextSerializer s_ots = new ObjectTextSerializer(preserveFormatting: true);
    public readonly string Folder;
    public readonly string Output;

    public UpgradedSample() {
      string mod = Upgrader.CopySample();
      Output = Upgrader.Run(Upgrader.Game, $"{mod}\nauthor\nsample\n").Out;
      Folder = mod + "_upgraded";
      // Bases into the game are read from the game folder, as in the run.
      System.Environment.CurrentDirectory = Upgrader.Game;
    }

    public string Text(string file) => File.ReadAllText(Path.Combine(Folder, file));

    /// <summary>Parses the saved file again, so each read also shows that it parses back.</summary>
    public OTFile Parse(string file) => new OTFile(Path.Combine(Folder, file));

    public T Read<T>(string file, string path) => s_ots.ReadFromPath<T>(Parse(file), path);

    public bool Exists(string file, string path) => Parse(file).ExistsAtPath(path);

    public OTGroupNode Components(string file) => (OTGroupNode)((OTGroupNode)Parse(file)["Part"])["Components"];

    /// <summary>The names of a part's own components, in order.</summary>
    public string[] ComponentNames(string file) => Components(file).LocalChildren.Select(c => c.Name).ToArray();
  }
}
