/*
 * Checks the upgraded copy of a sample mod from an xUnit class fixture, which xUnit builds once
 * and hands to every test in the class. The tests first check the rewrites inside the text files,
 * then the changes made through the actions of mod.txt. Each test reads upgraded files or the
 * run's console output through the fixture, then matches exact substrings, regexes or values at
 * paths, so these tests also pin the layout of the written text. ParticlesName lets several tests
 * expect the numbered particles group without hard-coding its number.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Halfling.ObjectText;
using Xunit;

namespace CosmoteerModUpgrader.Tests {
  /// <summary>The text passes, then the actions of mod.txt, on the upgraded sample mod.</summary>
  public class ActionTests : IClassFixture<UpgradedSample> {
    private readonly UpgradedSample _mod;

    public ActionTests(UpgradedSample mod) {
      _mod = mod;
    }

    /// <summary>
    /// Takes the number from the cannon's flash reference: a cannon line holding
    /// "&amp;/PARTICLES_3/SampleFlash" gives "PARTICLES_3", which the other tests then expect in
    /// mod.txt and across all files.
    /// </summary>
    private string ParticlesName => Regex.Match(_mod.Text("parts/cannon/cannon.txt"), @"&/(PARTICLES_\d+)/SampleFlash").Groups[1].Value;

    [Fact]
    public void EveryTextFileGetsThePathPassThenTheConstantPass() {
      string cannon = _mod.Text("parts/cannon/cannon.txt");
      // Sprite paths of the mod must point into the game's Data folder after the path pass.
      Assert.Contains("Texture = \"./Data/ships/terran/cannon_large/batteries3.png\"", cannon);
      Assert.Contains("Texture = \"./Data/common_effects/particles/spark.png\"", cannon);
      // Explosion files mapped one by one go before the folder they were in.
      Assert.Contains("HitEffects = [&<./Data/ships/terran/reactor_small/particles/reactor_explode.txt>, &<./Data/common_effects/particles/explosions/struct_explode.txt>]", cannon);
      // The crew priority becomes a reference to a shared priority, not a number.
      Assert.Contains("FirstCrewJobPriority = &/PRIORITIES/Weapon_Crew/First", cannon);
      Assert.Contains("NameKey = \"Parts/CrewQuartersSmall\"", _mod.Text("parts/bunk/bunk.txt"));
      // The bunk base's inherited base path is rewritten to the game's base part file.
      Assert.Contains("Part : <./Data/ships/base_part.txt>/Part", _mod.Text("parts/bunk/bunk_base.txt"));
      Assert.Contains("&<./Data/ships/terran/armor_2x1/armor_2x1.txt>/Part", _mod.Text("ships/scout.txt"));
      // One number in the whole run.
      var numbers = Directory.GetFiles(_mod.Folder, "*.txt", SearchOption.AllDirectories)
        .SelectMany(file => Regex.Matches(File.ReadAllText(file), @"PARTICLES(_\d+)?/").Select(m => m.Value)).Distinct();
      // Every "PARTICLES/" or "PARTICLES_n/" under the mod folder is collected, and Distinct must
      // leave exactly one entry, the cannon's. If one file wrote PARTICLES_3 and another
      // PARTICLES_4 or a bare PARTICLES, the array would hold two entries and the test would fail.
      Assert.Equal(new[] { ParticlesName + "/" }, numbers);
    }

    [Fact]
    public void ParticleOverridesBecomeAnAddIntoRules() {
      // The casts expect Actions to be a list whose first item is a group. If the layout differs,
      // they throw instead of failing an assertion.
      var action = (OTGroupNode)((OTListNode)_mod.Parse("mod.txt")["Actions"]).First();
      // LocalChildren gives only the action's own members, in the order they are written, so this
      // also pins the member order.
      Assert.Equal(new[] { "Action", "AddTo", "Name", "ToAdd" }, action.LocalChildren.Select(m => m.Name));
      // The expected text runs into the start of the next action. So the Add action must be
      // followed directly by an AddMany action, laid out one tab a level.
      Assert.Contains("\t{\n\t\tAction = \"Add\"\n\t\tAddTo = \"<rules.txt>\"\n\t\tName = \"" + ParticlesName + "\"\n\t\tToAdd\n\t\t{\n\t\t\tSampleFlash\n"
        + "\t\t\t{\n\t\t\t\tTexture = \"./Data/common_effects/particles/flash.png\"\n\t\t\t}\n\t\t}\n\t}\n\t{\n\t\tAction = AddMany\n", _mod.Text("mod.txt"));
    }

    [Fact]
    public void AddedPartsGetTheAuthorsIDOnceAndKeepTheOldOne() {
      // The new ID is added once, and the cannon's old ID "cannon" goes after its existing
      // OtherIDs entry rather than replacing it.
      Assert.Contains("\tIDString = \"author.cannon\"\n\tOtherIDs = [\"old_cannon\", \"cannon\"]\n", _mod.Text("parts/cannon/cannon.txt"));
      // A part with no OtherIDs gets a list holding just its old ID, placed before Components.
      Assert.Contains("{\n\tIDString = \"author.shield\"\n\tOtherIDs = [\"shield\"]\n\tComponents", _mod.Text("parts/shield/shield.txt"));
      // The bunk inherits its ID from a base in another file, and the ship adds it again.
      Assert.Equal("Part : <bunk_base.txt>/Part\n{\n\tIDString = \"author.bunk\"\n\tOtherIDs = [\"bunk\"]\n\tNameKey = \"Parts/CrewQuartersSmall\"\n\tSize = [1, 2]\n}\n",
        _mod.Text("parts/bunk/bunk.txt"));
      // The base file keeps the plain ID, because the new ID is written into bunk.txt itself.
      Assert.Contains("\tIDString = \"bunk\"\n", _mod.Text("parts/bunk/bunk_base.txt"));
      // The bunk is reached both as a part and through the ship, yet its upgrade must be logged
      // only once.
      Assert.Single(Regex.Matches(_mod.Output, "Upgrading part '.*bunk.txt'"));
      // References into the game are skipped.
      Assert.DoesNotContain("reactor", _mod.Output);
    }

    [Fact]
    public void AddedDoorsGetTheAuthorsIDOnce() {
      // The whole door file is compared: the new ID comes first, and the old ID follows the
      // existing "door_v1".
      Assert.Equal("Door\n{\n\tIDString = \"author.sample_door\"\n\tOtherIDs = [\"door_v1\", \"sample_door\"]\n\tSprite = \"door.png\"\n}\n", _mod.Text("doors/door.txt"));
    }

    [Fact]
    public void AddedShipsGetTheAuthorsIDThenTheirPartsAndDoorsAreUpgraded() {
      // The leading comment line of the ship file must survive above the rewritten group.
      Assert.StartsWith("// A small ship of the mod.\nShip\n{\n\tIDString = \"author.scout\"\n\tOtherIDs = [\"scout\"]\n\tParts\n", _mod.Text("ships/scout.txt"));
      // The armor is only reached through the ship's parts list, so its new ID shows that the
      // ship's parts were upgraded.
      Assert.Equal("author.armor", _mod.Read<string>("parts/armor/armor.txt", "Part/IDString"));
      // By default '.' matches no line break, so each ".*" stays on its own line. The armor line
      // must directly follow the ship line.
      Assert.Matches("Upgrading parts for ship '.*scout.txt'...\nUpgrading part '.*armor.txt'", _mod.Output);
      // Only one door upgrade is logged in the whole run.
      Assert.Single(Regex.Matches(_mod.Output, "Upgrading door '"));
    }
  }
}
