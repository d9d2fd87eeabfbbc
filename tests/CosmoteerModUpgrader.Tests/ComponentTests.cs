/*
 * Checks the component definitions of the sample mod's cannon, shield and bridge after the
 * upgrade, using the xUnit class fixture that holds the upgraded mod. Read, ReadList and Has put
 * "Part/Components/" in front of a path and ask the fixture for a value, a list or whether a
 * member exists. Other tests match exact substrings of the upgraded text, so they pin member
 * order, tabs and the kept inline layouts as well as values. ComponentNames results are sliced
 * with C# ranges to pin where new components land in the order.
 */
using System.Collections.Generic;
using Xunit;

namespace CosmoteerModUpgrader.Tests {
  /// <summary>The components of the sample mod's parts, converted to the new definitions.</summary>
  public class ComponentTests : IClassFixture<UpgradedSample> {
    private const string Cannon = "parts/cannon/cannon.txt";
    private const string Shield = "parts/shield/shield.txt";
    private const string Bridge = "parts/bridge/bridge.txt";
    private readonly UpgradedSample _mod;

    public ComponentTests(UpgradedSample mod) {
      _mod = mod;
    }

    /// <summary>
    /// For example, Read(Shield, "Hum/FactorMediaEffectsIntensityWith") reads
    /// "Part/Components/Hum/FactorMediaEffectsIntensityWith" in shield.txt. ReadList and Has build
    /// their paths the same way.
    /// </summary>
    private string Read(string file, string path) => _mod.Read<string>(file, "Part/Components/" + path);

    private List<string> ReadList(string file, string path) => _mod.Read<List<string>>(file, "Part/Components/" + path);

    private bool Has(string file, string path) => _mod.Exists(file, "Part/Components/" + path);

    [Fact]
    public void EffectFactorsThatNameAnArcShieldNameItsDrainAmmoFrom() {
      // The two media factors must name Battery, while the hit-effects factor below names Switch.
      Assert.Equal("Battery", Read(Shield, "Hum/FactorMediaEffectsIntensityWith"));
      Assert.Equal("Battery", Read(Shield, "Glow/FactorMediaEffectsWith"));
      Assert.Equal("Switch", Read(Shield, "Glow/FactorHitEffectsWith"));
    }

    [Fact]
    public void UIToggleAndOperationEffectsGetTheirNewNames() {
      // The old DefaultToggleValue must be replaced, not copied: Default holds the value and the
      // old member is gone.
      Assert.Equal("true", Read(Shield, "Switch/Default"));
      Assert.False(Has(Shield, "Switch/DefaultToggleValue"));
      // Hum becomes a ToggleEffects component driven by IsOperational, with its sounds split into
      // on and off lists.
      Assert.Contains("\t\tHum\n\t\t{\n\t\t\tType = ToggleEffects\n\t\t\tToggle = IsOperational\n\t\t\tToggledOnMediaEffects = [\"on.wav\"]\n"
        + "\t\t\tToggledOffMediaEffects = [\"off.wav\"]\n", _mod.Text(Shield));
    }

    [Fact]
    public void IndicatorSourcesBecomeTogglesOfMultiToggleComponents() {
      // The range 10..15 excludes its end, so it covers components 10 through 14: five names. The
      // three new IndicatorsToggles components must sit right after Loader and before Lights.
      Assert.Equal(new[] { "Loader", "IndicatorsToggles0", "IndicatorsToggles1", "IndicatorsToggles2", "Lights" }, _mod.ComponentNames(Cannon)[10..15]);
      // A weapon with the part's AmmoStorage beside it; a weapon in a Sources list; a mode of its own.
      Assert.Equal(new[] { "Magazine", "AmmoStorage" }, ReadList(Cannon, "IndicatorsToggles0/Toggles"));
      // The first toggle uses mode All; the other two use Any.
      Assert.Equal("All", Read(Cannon, "IndicatorsToggles0/Mode"));
      // A weapon named twice in the Sources list gives its name twice in Toggles.
      Assert.Equal(new[] { "Magazine", "Magazine" }, ReadList(Cannon, "IndicatorsToggles1/Toggles"));
      Assert.Equal("Any", Read(Cannon, "IndicatorsToggles1/Mode"));
      Assert.Equal(new[] { "Magazine", "AmmoStorage" }, ReadList(Cannon, "IndicatorsToggles2/Toggles"));
      Assert.Equal("Any", Read(Cannon, "IndicatorsToggles2/Mode"));
      // The indicator entries now name their toggle components and keep their one-line,
      // ';'-separated layout.
      Assert.Contains("\t\t\t\t{ Toggle = \"IndicatorsToggles0\"; Sprite = \"ready.png\" }\n\t\t\t\t{ Toggle = \"IndicatorsToggles1\"; Sprite = \"ammo.png\" }\n", _mod.Text(Cannon));
      // A newly added toggle component is laid out one member a line, with its list opened on its
      // own line.
      Assert.Contains("\t\tIndicatorsToggles1\n\t\t{\n\t\t\tType = \"MultiToggle\"\n\t\t\tToggles\n\t\t\t[\n\t\t\t\t\"Magazine\"\n", _mod.Text(Cannon));
      // A weapon without an AmmoStorage component beside it.
      Assert.Contains("\t\t\t\t{\n\t\t\t\t\tToggle = Battery\n\t\t\t\t}\n", _mod.Text(Shield));
    }

    [Fact]
    public void AmmoConverterEffectsMoveIntoATriggeredEffectsComponent() {
      // The converter's own effects member is removed, and its effects move into a new component.
      Assert.False(Has(Shield, "Charger/ConvertAmmoMediaEffects"));
      // The new component goes right after Charger, and the blank line that stood before Ready is
      // kept.
      Assert.Contains("\t\tCharger\n\t\t{\n\t\t\tType = AmmoConverter\n\t\t}\n\t\tCharger_ConvertEffects\n\t\t{\n\t\t\tType = TriggeredEffects\n"
        + "\t\t\tTrigger = Charger\n\t\t\tMediaEffects\n\t\t\t[\n\t\t\t\t\"charge.wav\"\n\t\t\t]\n\t\t}\n\n\t\tReady\n", _mod.Text(Shield));
    }

    [Fact]
    public void AmmoConsumersAndCrewGetPrioritiesAndTheirNewNames() {
      // The Priorities group is put first, and its members refer to the sibling members, which
      // keep their values.
      Assert.Contains("\t\t\tPriorities = { Low=&../LowConsumeJobPriority; High=&../HighConsumeJobPriority; Empty=&../EmptyConsumeJobPriority }\n"
        + "\t\t\tType = AmmoConsumer\n\t\t\tStorage = Magazine\n\t\t\tHighConsumeJobPriority = 4\n\t\t\tToggleOnAmmo = 5\n\t\t\tToggleOffAmmo = 1\n\t\t\tLowConsumeJobPriority = 1\n\t\t\tEmptyConsumeJobPriority = 1\n\t\t}\n", _mod.Text(Cannon));
      // Priorities/High holds "&../HighConsumeJobPriority", and Loader's HighConsumeJobPriority is
      // 4. Reading "4" shows that the reference leads to the sibling.
      Assert.Equal("4", Read(Cannon, "Loader/Priorities/High"));
      // FirstCrewJobPriority stays a reference to the shared priority, while the other two are
      // numbers.
      Assert.Contains("\t\t\tType = PartCrew\n\t\t\tCrew = 2\n"
        + "\t\t\tPriorities = { First=&../FirstCrewJobPriority; Additional=&../AdditionalCrewJobPriority; Full=&../FullCrewJobPriority }\n"
        + "\t\t\tFirstCrewJobPriority = &/PRIORITIES/Weapon_Crew/First\n\t\t\tAdditionalCrewJobPriority = 1\n\t\t\tFullCrewJobPriority = 1\n\t\t}\n", _mod.Text(Cannon));
      // The bridge's crew priority is read through the same kind of reference.
      Assert.Equal("4", Read(Bridge, "Crew/Priorities/Full"));
      // The FTL drive's ReadyToggle gives way to the drive itself.
      Assert.Equal("Drive", Read(Bridge, "Fuel/AmmoDesireToggle"));
      // Besides naming Drive in Fuel, the old ReadyToggle member is removed from the drive.
      Assert.False(Has(Bridge, "Drive/ReadyToggle"));
    }

    [Fact]
    public void TriggersTogglesAndPrerequisitesGetTheNewForms() {
      // Trigger is added with the same value as ChainedTo, which stays.
      Assert.Contains("\t\t\tType = TriggeredEffects\n\t\t\tChainedTo = Turret\n\t\t\tTrigger = Turret\n", _mod.Text(Cannon));
      // The Lamp component is removed from the cannon.
      Assert.False(Has(Cannon, "Lamp"));
      // Ready becomes a MultiToggle over Switch and Battery, in that order.
      Assert.Equal("MultiToggle", Read(Shield, "Ready/Type"));
      Assert.Equal(new[] { "Switch", "Battery" }, ReadList(Shield, "Ready/Toggles"));
    }

    [Fact]
    public void PartsWithRequiredComponentsGetAnIsOperationalToggle() {
      // The cannon's required components become the toggles of an IsOperational component with
      // mode All.
      Assert.Equal(new[] { "Crew", "Loader" }, ReadList(Cannon, "IsOperational/Toggles"));
      Assert.Equal("All", Read(Cannon, "IsOperational/Mode"));
      // The old required flag is removed once its component is listed in IsOperational.
      Assert.False(Has(Cannon, "Loader/RequiredForWholePartOperation"));
      // Each Graphics component gets OperationalToggle right after its Type, before its other
      // members.
      Assert.Contains("\t\t\tType = Graphics\n\t\t\tOperationalToggle = IsOperational\n\t\t}\n\t\tBarrel\n\t\t{\n\t\t\tType = Graphics\n"
        + "\t\t\tOperationalToggle = IsOperational\n\t\t\tLayer = 1\n", _mod.Text(Cannon));
      Assert.Contains("\t\t\tType = TurretWeapon\n\t\t\tOperationalToggle = IsOperational\n", _mod.Text(Cannon));
      Assert.Contains("\t\t\tType = ArcShield\n\t\t\tOperationalToggle = IsOperational\n", _mod.Text(Shield));
      // The shield's IsOperational holds only Battery.
      Assert.Equal(new[] { "Battery" }, ReadList(Shield, "IsOperational/Toggles"));
      // A part with no required component gets neither.
      Assert.Equal("Part : <./Data/ships/base_part.txt>/Part\n{\n\tIDString = \"author.armor\"\n\tOtherIDs = [\"armor\"]\n\tComponents : ^/0/Components\n"
        + "\t{\n\t\tSprite\n\t\t{\n\t\t\tType = Graphics\n\t\t}\n\t}\n}\n", _mod.Text("parts/armor/armor.txt"));
    }

    [Fact]
    public void CommandPartsGetACommandProvider() {
      // The range 0..3 is the first three names: the command provider comes first, before
      // IsOperational and Crew.
      Assert.Equal(new[] { "CommandProvider", "IsOperational", "Crew" }, _mod.ComponentNames(Bridge)[0..3]);
      Assert.Equal("IsOperational", Read(Bridge, "CommandProvider/OperationalToggle"));
      // Only command parts get one: the cannon has no CommandProvider.
      Assert.False(Has(Cannon, "CommandProvider"));
    }

    [Fact]
    public void UIStatsAndBlueprintSpritesBecomeComponents() {
      // The two empty names stand where the expected text below shows two unnamed UIStats groups,
      // between the blueprint sprites and IsOperational.
      Assert.Equal(new[] { "BlueprintSprite0", "BlueprintSprite1", "BlueprintBlendSprite0", "", "", "IsOperational" }, _mod.ComponentNames(Cannon)[0..6]);
      // A new blueprint sprite gets its Type as the last member, under TypeCategories, laid out
      // one member a line.
      Assert.Contains("\tTypeCategories = [weapon]\n\tComponents : ^/0/Components\n\t{\n\t\tBlueprintSprite0\n\t\t{\n"
        + "\t\t\tTexture = \"./Data/ships/terran/cannon_large/batteries3.png\"\n\t\t\tSize = [2, 3]\n\t\t\tType = \"BlueprintSprite\"\n\t\t}\n", _mod.Text(Cannon));
      // An inline group keeps its braces on its lines, and the added Type lands before the closing
      // brace. Each unnamed UIStats group gets its Stat after its Type.
      Assert.Contains("\t\tBlueprintBlendSprite0\n\t\t{ Texture = \"blend.png\"; Size = [2, 3]\n\t\t\tType = \"BlueprintBlendSprite\" }\n"
        + "\t\t{\n\t\t\tPowerUsage = 3\n\t\t\tType = \"UIStats\"\n\t\t\tStat = \"Power\"\n\t\t}\n"
        + "\t\t{\n\t\t\tCrew = 2\n\t\t\tType = \"UIStats\"\n\t\t\tStat = \"Crew\"\n\t\t}\n", _mod.Text(Cannon));
    }

    [Fact]
    public void ComponentsInheritedFromAnotherFileAreLeftAlone() {
      // The base file must match the untouched sample except for one rewrite: its base file path
      // points at the game's base part file.
      Assert.Equal(File("parts/bunk/bunk_base.txt").Replace("<./Data/Ships/base part.txt>", "<./Data/ships/base_part.txt>"), _mod.Text("parts/bunk/bunk_base.txt"));
      // bunk.txt inherits its components from the other file, so no IsOperational is added to it.
      Assert.False(_mod.Exists("parts/bunk/bunk.txt", "Part/Components/IsOperational"));
    }

    /// <summary>
    /// Reads a file of the untouched sample. Inside this class the method's name File hides
    /// System.IO.File, so the body names the class in full.
    /// </summary>
    private static string File(string file) => System.IO.File.ReadAllText(System.IO.Path.Combine(Upgrader.Sample, file));
  }
}
