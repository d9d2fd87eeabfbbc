/*
 * Upgrades a game mod by working on a copy of its folder. It first finds the game's installation
 * folder and copies the mod folder to a sibling folder with "_upgraded" added to its name. Next it
 * rewrites each file matching *.txt in two ordered passes of regex replacements: one for moved or
 * renamed data paths, then one for renamed references and constants. It then parses mod.txt with
 * the ObjectText library, sets the mod's ID and follows its Actions to the ship, part and door
 * nodes. Those nodes get author-prefixed IDs, and parts also get their components restructured.
 * The author ID, the mod ID, one random particles ID per run and two sets of visited node paths
 * are static state shared by all steps, and the IDs must be set before UpgradeMod runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Halfling.ObjectText;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.ObjectText;
using Microsoft.VisualBasic.FileIO;

namespace CosmoteerModUpgrader {
  /// <summary>
  /// Every step is a static method, and the state they share sits in static fields. SubMain runs
  /// only once, so each run of the program upgrades one mod.
  /// </summary>
  internal class Program {

    /// <summary>
    /// Author prefix typed in by the user. AddModID joins it with s_modID, and the ship, part and
    /// door upgrades each put it, followed by a dot, in front of the old IDString.
    /// </summary>
    private static string s_authorID;
    /// <summary>
    /// Mod name typed in by the user. Only AddModID uses it, as the text after the dot, so author
    /// "me" and mod "guns" give the ID "me.guns".
    /// </summary>
    private static string s_modID;

    /// <summary>
    /// Catches any exception from the upgrade and prints it with its stack trace. The console
    /// therefore always reaches the key prompt instead of closing on an unhandled error.
    /// </summary>
    static void Main(string[] args) {
      Console.WriteLine("COSMOTEER MOD UPGRADER");
      Console.WriteLine("0.13.9 -> 0.14.0  (v6)");
      Console.WriteLine("-------------------------------");

      try {
        SubMain(args);
      }
      catch (Exception ex) {
        Console.Error.WriteLine(ex);
      }

      // Waits for a key before the process ends, so the printed result or exception can still be
      // read.
      Console.Write("Press any key to exit...");
      Console.ReadKey();
    }

    /// <summary>
    /// The steps run in this order: find the game folder, get and check the mod folder, copy it,
    /// ask for the two IDs, then upgrade the copy. Any failed check prints an error and returns
    /// before anything is copied.
    /// </summary>
    private static void SubMain(string[] args) {
      // The relative name is checked against the current directory, so starting the tool from
      // inside the game folder skips the prompt.
      if (!File.Exists("Cosmoteer.exe")) {
        Console.Write("Enter the path of Cosmoteer's installation folder: ");
        // Spaces and surrounding quotes are trimmed, so a pasted path such as "  "C:\Games\X" "
        // becomes C:\Games\X. Setting a folder that does not exist throws, and Main then prints
        // that exception. Once set, later relative paths, including the mod path, resolve against
        // this folder.
        Environment.CurrentDirectory = Console.ReadLine().Trim().Trim('"').Trim();
        // The entered folder is checked once, with no second try. A wrong folder ends the run.
        if (!File.Exists("Cosmoteer.exe")) {
          Console.Error.WriteLine("That directory does not appear to be the Cosmoteer installation directory!");
          return;
        }
      }

      string modPath;
      // The first command-line argument, if there is one, is used as the mod folder and is not
      // trimmed. Otherwise the user is prompted, with the same quote and space trimming as above.
      if (args.Length >= 1) {
        modPath = args[0];
      }
      else {
        Console.Write("Enter the the path of the folder containing your mod's mod.txt file: ");
        modPath = Console.ReadLine().Trim().Trim('"').Trim();
      }

      // A relative mod path resolves against the current directory, which is the game folder
      // whenever one had to be entered.
      if (!Directory.Exists(modPath)) {
        Console.Error.WriteLine("That directory does not exist!");
        return;
      }

      string modFile = Path.Combine(modPath, "mod.txt");
      // mod.txt must exist because UpgradeMod later parses it as the root of the action tree.
      if (!File.Exists(modFile)) {
        Console.Error.WriteLine("That directory does not contain a mod.txt file.");
        return;
      }

      // From here on, modPath and modFile point into the copy, so every later read and write
      // touches only the copy and the source folder keeps its contents.
      CopyModFolder(ref modPath, out modFile);

      // The answer is used as typed, with no trimming or checks. It becomes a prefix of every
      // upgraded ship, part and door ID.
      Console.Write("Enter an ID that uniquely identifies you as the author of the mod, such as your name or username (this will prevent conflicts with other mods that happen to use the same part IDs): ");
      s_authorID = Console.ReadLine();

      Console.Write("Enter an ID for the mod itself (do *not* include your author name in this ID; it will be automatically added): ");
      s_modID = Console.ReadLine();

      // Runs only after both IDs are set, because AddModID and the ID prefixing read the static
      // fields.
      UpgradeMod(modFile);

      Console.WriteLine("Mod upgrade finished!");
    }

    /// <summary>
    /// Copies the mod folder and points both arguments at the copy. For example, "C:\Mods\MyMod\"
    /// is trimmed to "C:\Mods\MyMod", giving the folder name "MyMod", the parent "C:\Mods" and the
    /// copy "C:\Mods\MyMod_upgraded".
    /// </summary>
    private static void CopyModFolder(ref string modPath, out string modFile) {
      // A trailing separator would leave the folder name empty, so it is removed first.
      modPath = Path.TrimEndingDirectorySeparator(modPath);

      // copy whole folder
      string modFolder = Path.GetFileName(modPath);
      // For a relative path with a single segment, such as "MyMod", the parent is empty and
      // Path.Combine returns just "MyMod_upgraded", so the copy goes in the current directory.
      string modParentPath = Path.GetDirectoryName(modPath);
      string modCopyFolder = modFolder + "_upgraded";
      string modCopyPath = Path.Combine(modParentPath, modCopyFolder);

      // A copy left by an earlier run is deleted with all its contents, so every run starts again
      // from the unmodified source.
      if (Directory.Exists(modCopyPath)) {
        Console.WriteLine($"Deleting existing '{modCopyFolder}' directory...");
        Directory.Delete(modCopyPath, recursive: true);
      }

      Console.WriteLine($"Copying mod folder to '{modCopyPath}'...");
      // The VisualBasic CopyDirectory copies all subfolders. The target was just removed, so there
      // are no existing files to collide with.
      FileSystem.CopyDirectory(modPath, modCopyPath);

      // The caller's variables are redirected to the copy, so mod.txt is then read from the copy's
      // root.
      modPath = modCopyPath;
      modFile = Path.Combine(modPath, "mod.txt");
    }

    /// <summary>
    /// Runs both text passes over every file before mod.txt is parsed, so the parsed tree and every
    /// file reached through it already hold the new paths and names.
    /// </summary>
    private static void UpgradeMod(string modFile) {
      // Covers files in all subfolders, mod.txt included. Each file is read, rewritten and written
      // back on its own.
      foreach (string modSubFile in Directory.GetFiles(Path.GetDirectoryName(modFile), "*.txt", System.IO.SearchOption.AllDirectories)) {
        // first do file path replacements (a single file may have multiple name changes so we handle those first)
        DoFilePathReplacements(modSubFile);

        // then do constant replacements
        DoConstReplacements(modSubFile);
      }

      // do mod action upgrades
      var modTxt = new OTFile(modFile);
      // The ID change and the action upgrades edit the same in-memory tree of mod.txt, which one
      // Save then writes.
      AddModID(modTxt);
      DoModActionUpgrades(modTxt);
      // This saves only mod.txt. Ship, part and door files reached through the actions are saved
      // by their own upgrade methods.
      modTxt.Save();
    }

    /// <summary>
    /// Runs a long ordered list of case-insensitive regex rewrites over one file's text. Each call
    /// rewrites fileText, and the next call sees the result, so later rules are written against
    /// names produced by earlier ones. The text is written back at the end.
    /// </summary>
    private static void DoFilePathReplacements(string modFile) {
      Console.WriteLine($"Doing file path replacements in '{modFile}'...");

      var fileText = File.ReadAllText(modFile);

      // Builds one pattern and replaces every match in fileText. A path only matches when it is
      // preceded by "./Data/" or by "=" plus optional spaces, an optional quote and "<". The
      // captured prefix goes back in front of withText. With regex set to true, text is used as a
      // raw pattern and withText may use its groups.
      void _Replace(string text, string withText, bool regex) {
        string pattern = regex ? text : Regex.Escape(text);
        // Every "/" in the pattern becomes a group that matches either slash. Regex.Escape leaves
        // "/" as it is, so this also works on escaped text, and "Ships\Terran" is matched like
        // "Ships/Terran".
        pattern = pattern.Replace("/", @"(?:/|\\)");
        // The prefix becomes group 1. In raw patterns, the caller's own groups therefore start at
        // 2.
        pattern = @"(\./Data/|\=\s*\""?\<)" + pattern;

        // A trailing word boundary stops a name from matching the start of a longer one. With it,
        // "ships/terran" plus "reactor" would not match "reactor_small", because "_" counts as a
        // word character. Text ending in "/" or another symbol gets no boundary.
        if (char.IsLetterOrDigit(text[text.Length - 1]) || text[text.Length - 1] == '_')
          pattern += @"\b";

        var regexObj = new Regex(pattern, RegexOptions.IgnoreCase);
        // "$1" puts back the matched prefix, so "= <Ships/ai.txt>" becomes "= <ai/ai.txt>".
        fileText = regexObj.Replace(fileText, @"$1" + withText);
      }

      // Renames a part's folder, then the main file inside the renamed folder. For "armor2",
      // "ships/terran/armor2/armor2.txt" first becomes "ships/terran/armor_2x1/armor2.txt" and
      // then "ships/terran/armor_2x1/armor_2x1.txt". The second rule only matches after the first
      // has run.
      void _ReplacePart(string oldID, string newID) {
        _Replace($"ships/terran/{oldID}/", $"ships/terran/{newID}/", false);
        _Replace($"ships/terran/{newID}/{oldID}.txt", $"ships/terran/{newID}/{newID}.txt", false);
      }

      _Replace("Bounty Mode/bounty mode.txt", "modes/singleplayer/bounty/bounty.txt", false);

      // Lowercases the folder name in all references. Later rules that still say
      // "Ships/Terran/..." keep matching because every pattern ignores case.
      _Replace("Ships/Terran", "ships/terran", false);
      _Replace("Ships/ai.txt", "ai/ai.txt", false);
      _Replace("Effects/effect_prefabs.txt", "common_effects/common_effects.txt", false);
      _Replace("Effects/Particles/Misc", "common_effects/particles", false);
      _Replace("Effects/Particles/Dead", "crew/particles", false);
      _Replace("Effects/Particles/Fire", "fire/particles", false);
      _Replace("Gui/editor groups.txt", "gui/game/designer/editor_groups.txt", false);
      _Replace("Gui/indicators.txt", "gui/game/indicators/indicators.txt", false);

      _Replace("Ships/base ship.txt", "ships/base_ship.txt", false);
      _Replace("Ships/base part.txt", "ships/base_part.txt", false);

      // The wedge's L and R files are renamed here, under the old folder name, before _ReplacePart
      // moves the folder. _ReplacePart only renames the file named after the folder itself.
      _Replace("Ships/Terran/armor2_wedge/armor2_wedge_L.txt", "ships/terran/armor_1x2_wedge/armor_1x2_wedge_L.txt", false);
      _Replace("Ships/Terran/armor2_wedge/armor2_wedge_R.txt", "ships/terran/armor_1x2_wedge/armor_1x2_wedge_R.txt", false);
      _Replace("Ships/Terran/structure2_wedge/structure2_wedge_L.txt", "ships/terran/structure_1x2_wedge/structure_1x2_wedge_L.txt", false);
      _Replace("Ships/Terran/structure2_wedge/structure2_wedge_R.txt", "ships/terran/structure_1x2_wedge/structure_1x2_wedge_R.txt", false);

      // Roof textures and decals leave the ships folder and become top-level folders.
      _Replace("Ships/Terran/Roof Textures", "roof_textures", false);
      _Replace("Ships/Terran/Roof Decals", "roof_decals", false);

      _Replace("Ships/Common/parts ghost.shader", "ships/common/parts_ghost.shader", false);
      _Replace("Ships/Common/roof colored.shader", "ships/common/roof_colored.shader", false);
      _Replace("Ships/Common/roof uncolored.shader", "ships/common/roof_uncolored.shader", false);
      _Replace("Ships/Common/warp.shader", "ships/common/ftl_distortion.shader", false);
      _Replace("Ships/Common/ftl.png", "ships/common/ftl_jump.png", false);
      _Replace("Ships/Common/warpfield.png", "ships/common/ftl_distortion.png", false);
      _Replace("Gui/indicator_background.png", "gui/game/indicators/indicator_background.png", false);

      // Both wedge and plain armor are listed. Because a part rule ends in "/", "armor2/" cannot
      // match inside "armor2_wedge/", so the two entries don't interfere.
      _ReplacePart("armor2_wedge", "armor_1x2_wedge");
      _ReplacePart("armor2", "armor_2x1");
      _ReplacePart("big_cannon", "cannon_large");
      _ReplacePart("med_cannon", "cannon_med");
      _ReplacePart("cockpit", "control_room_small");
      _ReplacePart("quarters", "crew_quarters_med");
      _ReplacePart("bunk", "crew_quarters_small");
      _ReplacePart("electro_bolt", "electro_bolter");
      _ReplacePart("ion_beam", "ion_beam_emitter");
      _ReplacePart("small_laser", "laser_blaster");
      _ReplacePart("reactor", "reactor_small");
      _ReplacePart("shield_generator", "shield_gen_small");
      _ReplacePart("structure2_wedge", "structure_1x2_wedge");
      _ReplacePart("big_thruster", "thruster_large");
      _ReplacePart("med_thruster", "thruster_med");
      _ReplacePart("small_thruster", "thruster_small");

      // These rules use the new folder names, which the part renames above have already produced.
      // For example, "Ships/Terran/big_cannon/big_cannon_fire.wav" becomes
      // "ships/terran/cannon_large/big_cannon_fire.wav" and then
      // "ships/terran/cannon_large/shoot.wav".
      _Replace("ships/terran/cannon_large/big_cannon_fire.wav", "ships/terran/cannon_large/shoot.wav", false);
      _Replace("ships/terran/cannon_med/med_cannon_fire.wav", "ships/terran/cannon_med/shoot.wav", false);
      _Replace("ships/terran/control_room_small/cockpit_operating.wav", "ships/terran/control_room_small/operating.wav", false);
      _Replace("ships/terran/electro_bolter/electro_bolt_charge.wav", "ships/terran/electro_bolter/charge.wav", false);
      _Replace("ships/terran/electro_bolter/electro_bolt_fire.wav", "ships/terran/electro_bolter/shoot.wav", false);
      _Replace("ships/terran/ion_beam_emitter/ion_beam_operating.wav", "ships/terran/ion_beam_emitter/operating.wav", false);
      _Replace("ships/terran/laser_blaster/small_laser_charge.wav", "ships/terran/laser_blaster/charge.wav", false);
      _Replace("ships/terran/laser_blaster/small_laser_fire.wav", "ships/terran/laser_blaster/shoot.wav", false);
      _Replace("ships/terran/missile_launcher/missile_launch.wav", "ships/terran/missile_launcher/shoot.wav", false);
      _Replace("ships/terran/point_defense/point_defense_shoot.wav", "ships/terran/point_defense/shoot.wav", false);
      _Replace("ships/terran/reactor_small/reactor_operating.wav", "ships/terran/reactor_small/operating.wav", false);
      _Replace("ships/terran/sensor_array/radar_operating.wav", "ships/terran/sensor_array/operating.wav", false);
      _Replace("ships/terran/shield_gen_small/shield_activate.wav", "ships/terran/shield_gen_small/activate.wav", false);
      _Replace("ships/terran/shield_gen_small/shield_deactivate.wav", "ships/terran/shield_gen_small/deactivate.wav", false);

      // Projectile files and their sounds move out of the weapon part folders into their own
      // folders under shots/.
      _Replace("ships/terran/cannon_large/big_bullet.txt", "shots/bullet_large/bullet_large.txt", false);
      _Replace("ships/terran/cannon_large/big_bullet_hit.wav", "shots/bullet_large/hit.wav", false);
      _Replace("ships/terran/cannon_large/big_bullet_hit_structure.wav", "shots/bullet_large/hit_structure.wav", false);
      _Replace("ships/terran/cannon_med/med_bullet.txt", "shots/bullet_med/bullet_med.txt", false);
      _Replace("ships/terran/cannon_med/med bullet.png", "shots/bullet_med/bullet_med.png", false);
      _Replace("ships/terran/cannon_med/med_bullet_hit.wav", "shots/bullet_med/hit.wav", false);
      _Replace("ships/terran/cannon_med/med_bullet_hit_structure.wav", "shots/bullet_med/hit_structure.wav", false);
      _Replace("ships/terran/electro_bolter/bolt.png", "shots/electro_bolt/electro_bolt.png", false);
      _Replace("ships/terran/electro_bolter/electro_bolt_shot.txt", "shots/electro_bolt/electro_bolt.txt", false);
      _Replace("ships/terran/electro_bolter/electro_bolt_discharge.wav", "shots/electro_bolt/discharge.wav", false);
      _Replace("ships/terran/electro_bolter/electro_bolt_hit.wav", "shots/electro_bolt/hit.wav", false);
      _Replace("ships/terran/ion_beam_emitter/beam_base.png", "shots/ion_beam/beam_base.png", false);
      _Replace("ships/terran/ion_beam_emitter/beam.shader", "shots/ion_beam/beam.shader", false);
      _Replace("ships/terran/ion_beam_emitter/beam.wav", "shots/ion_beam/beam.wav", false);
      _Replace("ships/terran/ion_beam_emitter/emit.wav", "shots/ion_beam/emit.wav", false);
      _Replace("ships/terran/ion_beam_emitter/hit.wav", "shots/ion_beam/hit.wav", false);
      _Replace("ships/terran/laser_blaster/laser.png", "shots/laser_bolt/laser_bolt.png", false);
      _Replace("ships/terran/laser_blaster/small_laser_shot.txt", "shots/laser_bolt/laser_bolt.txt", false);
      _Replace("ships/terran/laser_blaster/small_laser_hit.wav", "shots/laser_bolt/hit.wav", false);
      _Replace("ships/terran/missile_launcher/missile.png", "shots/missile/missile.png", false);
      _Replace("ships/terran/missile_launcher/missile.txt", "shots/missile/missile.txt", false);
      _Replace("ships/terran/missile_launcher/missile_hit.wav", "shots/missile/hit.wav", false);
      _Replace("ships/terran/point_defense/point_defense_shot.txt", "shots/pd_shot/pd_shot.txt", false);
      _Replace("ships/terran/point_defense/point_defense_shot.png", "shots/pd_shot/pd_shot.png", false);

      // Each effect sound gets an explicit rule. Most go to common_effects/sounds, but the
      // reactor's destruction sound moves into the reactor part's folder.
      _Replace("Effects/empty_space.ogg", "common_effects/sounds/empty_space.ogg", false);
      _Replace("Effects/ammo_deliver.wav", "common_effects/sounds/ammo_deliver.wav", false);
      _Replace("Effects/ammo_load.wav", "common_effects/sounds/ammo_load.wav", false);
      _Replace("Effects/big_part_destroyed.wav", "common_effects/sounds/big_part_destroyed.wav", false);
      _Replace("Effects/huge_part_destroyed.wav", "common_effects/sounds/huge_part_destroyed.wav", false);
      _Replace("Effects/machines_off.wav", "common_effects/sounds/machines_off.wav", false);
      _Replace("Effects/machines_on.wav", "common_effects/sounds/machines_on.wav", false);
      _Replace("Effects/med_part_destroyed.wav", "common_effects/sounds/med_part_destroyed.wav", false);
      _Replace("Effects/missile_load.wav", "common_effects/sounds/missile_load.wav", false);
      _Replace("Effects/power_deliver.wav", "common_effects/sounds/power_deliver.wav", false);
      _Replace("Effects/power_off.wav", "common_effects/sounds/power_off.wav", false);
      _Replace("Effects/power_on.wav", "common_effects/sounds/power_on.wav", false);
      _Replace("Effects/reactor_destroyed.wav", "ships/terran/reactor_small/destroyed.wav", false);
      _Replace("Effects/small_part_destroyed.wav", "common_effects/sounds/small_part_destroyed.wav", false);
      _Replace("Effects/thruster_burst.wav", "common_effects/sounds/thruster_burst.wav", false);
      _Replace("Effects/thruster_operating.wav", "common_effects/sounds/thruster_operating.wav", false);
      _Replace("Effects/thruster_rumble.wav", "common_effects/sounds/thruster_rumble.wav", false);

      // Each cannon particle is sent to a shot folder or a part folder, depending on whether its
      // old name is a bullet effect or a cannon firing effect.
      _Replace("Effects/Particles/Cannons/big_bullet_hit.png", "shots/bullet_large/particles/bullet_hit_large.png", false);
      _Replace("Effects/Particles/Cannons/big_cannon_shoot.png", "ships/terran/cannon_large/particles/cannon_shoot_large.png", false);
      _Replace("Effects/Particles/Cannons/med_bullet_hit.png", "shots/bullet_med/particles/bullet_hit_med.png", false);
      _Replace("Effects/Particles/Cannons/med_cannon_shoot.png", "ships/terran/cannon_med/particles/cannon_shoot_med.png", false);
      _Replace("Effects/Particles/Cannons/big_bullet_flash.txt", "shots/bullet_large/particles/bullet_flash_large.txt", false);
      _Replace("Effects/Particles/Cannons/big_bullet_hit.txt", "shots/bullet_large/particles/bullet_hit_large.txt", false);
      _Replace("Effects/Particles/Cannons/big_bullet_hit_struct.txt", "shots/bullet_large/particles/bullet_hit_struct_large.txt", false);
      _Replace("Effects/Particles/Cannons/big_bullet_penetrate.txt", "shots/bullet_large/particles/bullet_penetrate_large.txt", false);
      _Replace("Effects/Particles/Cannons/big_bullet_smoke.txt", "shots/bullet_large/particles/bullet_smoke_large.txt", false);
      _Replace("Effects/Particles/Cannons/big_bullet_trail.txt", "shots/bullet_large/particles/bullet_trail_large.txt", false);
      _Replace("Effects/Particles/Cannons/big_cannon_shoot.txt", "ships/terran/cannon_large/particles/cannon_shoot_large.txt", false);
      _Replace("Effects/Particles/Cannons/big_cannon_smoke.txt", "ships/terran/cannon_large/particles/cannon_smoke_large.txt", false);
      _Replace("Effects/Particles/Cannons/bullet_trail_def.txt", "common_effects/particles/bullet_trail_def.txt", false);
      _Replace("Effects/Particles/Cannons/med_bullet_flash.txt", "shots/bullet_med/particles/bullet_flash_med.txt", false);
      _Replace("Effects/Particles/Cannons/med_bullet_hit.txt", "shots/bullet_med/particles/bullet_hit_med.txt", false);
      _Replace("Effects/Particles/Cannons/med_bullet_hit_struct.txt", "shots/bullet_med/particles/bullet_hit_struct_med.txt", false);
      _Replace("Effects/Particles/Cannons/med_bullet_penetrate.txt", "shots/bullet_med/particles/bullet_penetrate_med.txt", false);
      _Replace("Effects/Particles/Cannons/med_bullet_smoke.txt", "shots/bullet_med/particles/bullet_smoke_med.txt", false);
      _Replace("Effects/Particles/Cannons/med_bullet_trail.txt", "shots/bullet_med/particles/bullet_trail_med.txt", false);
      _Replace("Effects/Particles/Cannons/med_cannon_shoot.txt", "ships/terran/cannon_med/particles/cannon_shoot_med.txt", false);
      _Replace("Effects/Particles/Cannons/med_cannon_smoke.txt", "ships/terran/cannon_med/particles/cannon_smoke_med.txt", false);
      _Replace("Effects/Particles/Defenses/point_defense_shoot.png", "ships/terran/point_defense/particles/point_defense_shoot.png", false);
      _Replace("Effects/Particles/Defenses/point_defense_shoot.txt", "ships/terran/point_defense/particles/point_defense_shoot.txt", false);
      _Replace("Effects/Particles/Defenses/point_defense_clink.png", "shots/pd_shot/particles/pd_shot_clink.png", false);
      _Replace("Effects/Particles/Electro/electro_bolt_discharge.png", "shots/electro_bolt/particles/electro_bolt_discharge.png", false);
      _Replace("Effects/Particles/Electro/electro_bolt_hit.png", "shots/electro_bolt/particles/electro_bolt_hit.png", false);
      _Replace("Effects/Particles/Electro/electro_bolt_shoot.png", "ships/terran/electro_bolter/particles/electro_bolter_shoot.png", false);
      _Replace("Effects/Particles/Electro/electro_bolt_discharge.txt", "shots/electro_bolt/particles/electro_bolt_discharge.txt", false);
      _Replace("Effects/Particles/Electro/electro_bolt_flash.txt", "shots/electro_bolt/particles/electro_bolt_flash.txt", false);
      _Replace("Effects/Particles/Electro/electro_bolt_hit.txt", "shots/electro_bolt/particles/electro_bolt_hit.txt", false);
      _Replace("Effects/Particles/Electro/electro_bolt_hit_struct.txt", "shots/electro_bolt/particles/electro_bolt_hit_struct.txt", false);
      _Replace("Effects/Particles/Electro/electro_bolt_shot_glow.txt", "shots/electro_bolt/particles/electro_bolt_shot_glow.txt", false);
      _Replace("Effects/Particles/Electro/electro_bolt_sparks.txt", "shots/electro_bolt/particles/electro_bolt_sparks.txt", false);
      _Replace("Effects/Particles/Electro/electro_bolt_shoot.txt", "ships/terran/electro_bolter/particles/electro_bolter_shoot.txt", false);
      _Replace("Effects/Particles/Explosions/reactor_explode.png", "ships/terran/reactor_small/particles/reactor_explode.png", false);
      _Replace("Effects/Particles/Explosions/explosive_charge_shockwave.txt", "ships/terran/explosive_charge/particles/explosive_charge_shockwave.txt", false);
      _Replace("Effects/Particles/Explosions/reactor_explode.txt", "ships/terran/reactor_small/particles/reactor_explode.txt", false);
      _Replace("Effects/Particles/Explosions/reactor_explode_flash.txt", "ships/terran/reactor_small/particles/reactor_explode_flash.txt", false);
      _Replace("Effects/Particles/Explosions/reactor_shockwave.txt", "ships/terran/reactor_small/particles/reactor_shockwave.txt", false);
      // The rest of the explosions folder moves as a whole. This comes after the files above so
      // that their old paths still match.
      _Replace("Effects/Particles/Explosions", "common_effects/particles/explosions", false);
      // Laser and ion beam particles are split the same way: beam and bolt effects go under
      // shots/, and firing effects go to the laser blaster part folder.
      _Replace("Effects/Particles/Lasers/ion_beam_emit_sparks.txt", "shots/ion_beam/particles/ion_beam_emit_sparks.txt", false);
      _Replace("Effects/Particles/Lasers/ion_beam_hit.png", "shots/ion_beam/particles/ion_beam_hit.png", false);
      _Replace("Effects/Particles/Lasers/ion_beam_hit.txt", "shots/ion_beam/particles/ion_beam_hit.txt", false);
      _Replace("Effects/Particles/Lasers/ion_beam_hit_flash.txt", "shots/ion_beam/particles/ion_beam_hit_flash.txt", false);
      _Replace("Effects/Particles/Lasers/ion_beam_hit_sparks.txt", "shots/ion_beam/particles/ion_beam_hit_sparks.txt", false);
      _Replace("Effects/Particles/Lasers/ion_beam_hit_struct.txt", "shots/ion_beam/particles/ion_beam_hit_struct.txt", false);
      _Replace("Effects/Particles/Lasers/small_laser_flash.txt", "shots/laser_bolt/particles/laser_bolt_flash.txt", false);
      _Replace("Effects/Particles/Lasers/small_laser_hit.png", "shots/laser_bolt/particles/laser_bolt_hit.png", false);
      _Replace("Effects/Particles/Lasers/small_laser_hit.txt", "shots/laser_bolt/particles/laser_bolt_hit.txt", false);
      _Replace("Effects/Particles/Lasers/small_laser_hit_struct.txt", "shots/laser_bolt/particles/laser_bolt_hit_struct.txt", false);
      _Replace("Effects/Particles/Lasers/small_laser_shot_glow.txt", "shots/laser_bolt/particles/laser_bolt_glow.txt", false);
      _Replace("Effects/Particles/Lasers/small_laser_sparks.txt", "shots/laser_bolt/particles/laser_bolt_sparks.txt", false);
      _Replace("Effects/Particles/Lasers/small_laser_shoot.txt", "ships/terran/laser_blaster/particles/laser_blaster_shoot.txt", false);
      _Replace("Effects/Particles/Lasers/small_laser_shoot.png", "ships/terran/laser_blaster/particles/laser_blaster_shoot.png", false);
      _Replace("Effects/Particles/Missiles/missile_flash.txt", "shots/missile/particles/missile_flash.txt", false);
      _Replace("Effects/Particles/Missiles/missile_hit.png", "shots/missile/particles/missile_hit.png", false);
      _Replace("Effects/Particles/Missiles/missile_hit.txt", "shots/missile/particles/missile_hit.txt", false);
      _Replace("Effects/Particles/Missiles/missile_shockwave.txt", "shots/missile/particles/missile_shockwave.txt", false);
      _Replace("Effects/Particles/Missiles/missile_smoke.txt", "shots/missile/particles/missile_smoke.txt", false);
      _Replace("Effects/Particles/Missiles/missile_thruster_glow.txt", "shots/missile/particles/missile_thruster_glow.txt", false);
      _Replace("Effects/Particles/Missiles/missile_thruster_trail.txt", "shots/missile/particles/missile_thruster_trail.txt", false);
      _Replace("Effects/Particles/Missiles/missile_shoot.txt", "ships/terran/missile_launcher/particles/missile_launcher_shoot.txt", false);
      _Replace("Effects/Particles/Missiles/missile_shoot.png", "ships/terran/missile_launcher/particles/missile_launcher_shoot.png", false);
      _Replace("Effects/Particles/Thrusters/big_thruster_glow.txt", "ships/terran/thruster_large/particles/thruster_glow_large.txt", false);
      _Replace("Effects/Particles/Thrusters/big_thruster_trail.txt", "ships/terran/thruster_large/particles/thruster_trail_large.txt", false);
      _Replace("Effects/Particles/Thrusters/med_thruster_glow.txt", "ships/terran/thruster_med/particles/thruster_glow_med.txt", false);
      _Replace("Effects/Particles/Thrusters/med_thruster_trail.txt", "ships/terran/thruster_med/particles/thruster_trail_med.txt", false);
      _Replace("Effects/Particles/Thrusters/small_thruster_glow.txt", "ships/terran/thruster_small/particles/thruster_glow_small.txt", false);
      _Replace("Effects/Particles/Thrusters/small_thruster_trail.txt", "ships/terran/thruster_small/particles/thruster_trail_small.txt", false);
      _Replace("Effects/Particles/Thrusters/thruster_glow_def.txt", "common_effects/particles/thruster_glow_def.txt", false);
      _Replace("Effects/Particles/Thrusters/thruster_trail_def.txt", "common_effects/particles/thruster_trail_def.txt", false);
      _Replace("Effects/Particles/Thrusters/flame.png", "common_effects/particles/flame.png", false);

      // These are raw patterns, so the first group written here is group 2, after the prefix.
      // "Ships/Terran/cannon_med/batteries 3.png" becomes
      // "ships/terran/cannon_med/batteries3.png". (\w+) only matches folder names made of word
      // characters.
      _Replace(@"Ships/Terran/(\w+)/batteries 0\.png", @"ships/terran/$2/batteries0.png", true);
      _Replace(@"Ships/Terran/(\w+)/batteries 1\.png", @"ships/terran/$2/batteries1.png", true);
      _Replace(@"Ships/Terran/(\w+)/batteries 2\.png", @"ships/terran/$2/batteries2.png", true);
      _Replace(@"Ships/Terran/(\w+)/batteries 3\.png", @"ships/terran/$2/batteries3.png", true);
      _Replace(@"Ships/Terran/(\w+)/batteries 4\.png", @"ships/terran/$2/batteries4.png", true);
      _Replace(@"Ships/Terran/(\w+)/batteries 5\.png", @"ships/terran/$2/batteries5.png", true);
      _Replace(@"Ships/Terran/(\w+)/batteries 6\.png", @"ships/terran/$2/batteries6.png", true);
      _Replace(@"Ships/Terran/(\w+)/batteries 7\.png", @"ships/terran/$2/batteries7.png", true);
      _Replace(@"Ships/Terran/(\w+)/batteries 8\.png", @"ships/terran/$2/batteries8.png", true);
      _Replace(@"Ships/Terran/(\w+)/batteries 9\.png", @"ships/terran/$2/batteries9.png", true);
      _Replace(@"Ships/Terran/(\w+)/batteries 10\.png", @"ships/terran/$2/batteries10.png", true);
      _Replace(@"Ships/Terran/(\w+)/batteries 11\.png", @"ships/terran/$2/batteries11.png", true);
      _Replace(@"Ships/Terran/(\w+)/batteries 12\.png", @"ships/terran/$2/batteries12.png", true);
      _Replace(@"Ships/Terran/(\w+)/batteries 13\.png", @"ships/terran/$2/batteries13.png", true);
      _Replace(@"Ships/Terran/(\w+)/batteries 14\.png", @"ships/terran/$2/batteries14.png", true);
      _Replace(@"Ships/Terran/(\w+)/batteries 15\.png", @"ships/terran/$2/batteries15.png", true);
      _Replace(@"Ships/Terran/(\w+)/batteries 16\.png", @"ships/terran/$2/batteries16.png", true);
      // Doodad image names lose their space. Because the literal ".png" follows the number,
      // "doodads on1" cannot match "doodads on10.png".
      _Replace(@"Ships/Terran/(\w+)/doodads on1\.png", @"ships/terran/$2/doodads_on1.png", true);
      _Replace(@"Ships/Terran/(\w+)/doodads on2\.png", @"ships/terran/$2/doodads_on2.png", true);
      _Replace(@"Ships/Terran/(\w+)/doodads on3\.png", @"ships/terran/$2/doodads_on3.png", true);
      _Replace(@"Ships/Terran/(\w+)/doodads on4\.png", @"ships/terran/$2/doodads_on4.png", true);
      _Replace(@"Ships/Terran/(\w+)/doodads on5\.png", @"ships/terran/$2/doodads_on5.png", true);
      _Replace(@"Ships/Terran/(\w+)/doodads on6\.png", @"ships/terran/$2/doodads_on6.png", true);
      _Replace(@"Ships/Terran/(\w+)/doodads on7\.png", @"ships/terran/$2/doodads_on7.png", true);
      _Replace(@"Ships/Terran/(\w+)/doodads on8\.png", @"ships/terran/$2/doodads_on8.png", true);
      _Replace(@"Ships/Terran/(\w+)/doodads on9\.png", @"ships/terran/$2/doodads_on9.png", true);
      _Replace(@"Ships/Terran/(\w+)/doodads on10\.png", @"ships/terran/$2/doodads_on10.png", true);
      _Replace(@"Ships/Terran/(\w+)/doodads on11\.png", @"ships/terran/$2/doodads_on11.png", true);
      _Replace(@"Ships/Terran/(\w+)/doodads on12\.png", @"ships/terran/$2/doodads_on12.png", true);
      _Replace(@"Ships/Terran/(\w+)/doodads on13\.png", @"ships/terran/$2/doodads_on13.png", true);
      _Replace(@"Ships/Terran/(\w+)/doodads on14\.png", @"ships/terran/$2/doodads_on14.png", true);
      _Replace(@"Ships/Terran/(\w+)/doodads on15\.png", @"ships/terran/$2/doodads_on15.png", true);
      _Replace(@"Ships/Terran/(\w+)/doodads on16\.png", @"ships/terran/$2/doodads_on16.png", true);
      _Replace(@"Ships/Terran/(\w+)/doodads off\.png", @"ships/terran/$2/doodads_off.png", true);
      _Replace(@"Ships/Terran/(\w+)/turret doodads on1\.png", @"ships/terran/$2/turret_doodads_on1.png", true);
      _Replace(@"Ships/Terran/(\w+)/turret doodads on2\.png", @"ships/terran/$2/turret_doodads_on2.png", true);
      _Replace(@"Ships/Terran/(\w+)/turret doodads on3\.png", @"ships/terran/$2/turret_doodads_on3.png", true);
      _Replace(@"Ships/Terran/(\w+)/turret doodads on4\.png", @"ships/terran/$2/turret_doodads_on4.png", true);
      _Replace(@"Ships/Terran/(\w+)/turret doodads on5\.png", @"ships/terran/$2/turret_doodads_on5.png", true);
      _Replace(@"Ships/Terran/(\w+)/turret doodads on6\.png", @"ships/terran/$2/turret_doodads_on6.png", true);
      _Replace(@"Ships/Terran/(\w+)/turret doodads on7\.png", @"ships/terran/$2/turret_doodads_on7.png", true);
      _Replace(@"Ships/Terran/(\w+)/turret doodads on8\.png", @"ships/terran/$2/turret_doodads_on8.png", true);
      _Replace(@"Ships/Terran/(\w+)/turret doodads on9\.png", @"ships/terran/$2/turret_doodads_on9.png", true);
      _Replace(@"Ships/Terran/(\w+)/turret doodads on10\.png", @"ships/terran/$2/turret_doodads_on10.png", true);
      _Replace(@"Ships/Terran/(\w+)/turret doodads on11\.png", @"ships/terran/$2/turret_doodads_on11.png", true);
      _Replace(@"Ships/Terran/(\w+)/turret doodads on12\.png", @"ships/terran/$2/turret_doodads_on12.png", true);
      _Replace(@"Ships/Terran/(\w+)/turret doodads on13\.png", @"ships/terran/$2/turret_doodads_on13.png", true);
      _Replace(@"Ships/Terran/(\w+)/turret doodads on14\.png", @"ships/terran/$2/turret_doodads_on14.png", true);
      _Replace(@"Ships/Terran/(\w+)/turret doodads on15\.png", @"ships/terran/$2/turret_doodads_on15.png", true);
      _Replace(@"Ships/Terran/(\w+)/turret doodads on16\.png", @"ships/terran/$2/turret_doodads_on16.png", true);
      _Replace(@"Ships/Terran/(\w+)/turret doodads off\.png", @"ships/terran/$2/turret_doodads_off.png", true);
      // There are two raw groups here, so $2 is the folder and $3 is the image prefix.
      // "Ships/Terran/reactor_small/reactor damage_33.png" becomes
      // "ships/terran/reactor_small/reactor_damage_33.png".
      _Replace(@"Ships/Terran/(\w+)/(\w+) damage_33\.png", @"ships/terran/$2/$3_damage_33.png", true);
      _Replace(@"Ships/Terran/(\w+)/(\w+) damage_66\.png", @"ships/terran/$2/$3_damage_66.png", true);

      // The file is always rewritten, even when no rule matched.
      File.WriteAllText(modFile, fileText);
    }

    /// <summary>
    /// Rewrites references to renamed data nodes, such as constants, particle definitions, job
    /// priorities and localization keys, with an ordered list of literal replacements. It runs
    /// after the path pass on the same file, so replacements that produce "&lt;./Data/...&gt;"
    /// paths already use the new layout.
    /// </summary>
    private static void DoConstReplacements(string modFile) {
      Console.WriteLine($"Doing reference replacements in '{modFile}'...");

      var fileText = File.ReadAllText(modFile);

      // The text is matched literally. Word boundaries are added only at ends that are word
      // characters, and most texts here start with "/", "<" or a quote, so they get only a
      // trailing boundary.
      void _Replace(string text, string withText, bool caseSensitive) {
        string pattern = Regex.Escape(text);
        if (char.IsLetterOrDigit(text[0]) || text[0] == '_')
          pattern = @"\b" + pattern;
        // With the trailing boundary, "/PARTICLES/SmallPartExplode" does not match
        // "/PARTICLES/SmallPartExplodeDry", because "D" is a word character. This keeps every
        // short name in the list from eating its longer variants.
        if (char.IsLetterOrDigit(text[text.Length - 1]) || text[text.Length - 1] == '_')
          pattern += @"\b";

        var regex = new Regex(pattern, caseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase);
        fileText = regex.Replace(fileText, withText);
      }

      // Expands one old part name into its six priority constants. Cockpit gives, for example,
      // "/TERRAN_PRIORITIES/Cockpit_FullCrew" → "/PRIORITIES/ControlRoom_Crew/Full" and
      // "/TERRAN_PRIORITIES/Cockpit_LowConsume" → "/PRIORITIES/ControlRoom_Supply/Low".
      void _ReplacePriorities(string oldPartName, string newClassName) {
        _Replace($"/TERRAN_PRIORITIES/{oldPartName}_FullCrew", $"/PRIORITIES/{newClassName}_Crew/Full", false);
        _Replace($"/TERRAN_PRIORITIES/{oldPartName}_AdditionalCrew", $"/PRIORITIES/{newClassName}_Crew/Additional", false);
        _Replace($"/TERRAN_PRIORITIES/{oldPartName}_FirstCrew", $"/PRIORITIES/{newClassName}_Crew/First", false);
        _Replace($"/TERRAN_PRIORITIES/{oldPartName}_EmptyConsume", $"/PRIORITIES/{newClassName}_Supply/Empty", false);
        _Replace($"/TERRAN_PRIORITIES/{oldPartName}_HighConsume", $"/PRIORITIES/{newClassName}_Supply/High", false);
        _Replace($"/TERRAN_PRIORITIES/{oldPartName}_LowConsume", $"/PRIORITIES/{newClassName}_Supply/Low", false);
      }

      // Replaces a quoted key and its quoted Icon and Desc variants. The closing quote bounds each
      // match, so "Parts/Armor2" cannot match inside "Parts/Armor2Wedge".
      void _ReplacePartKeyString(string oldKey, string newKey) {
        _Replace("\"" + oldKey + "\"", "\"" + newKey + "\"", false);
        _Replace("\"" + oldKey + "Icon\"", "\"" + newKey + "Icon\"", false);
        _Replace("\"" + oldKey + "Desc\"", "\"" + newKey + "Desc\"", false);
      }

      _Replace("<Gui/game gui.txt>/PartToggles", "<gui/game/parts/part_toggles.txt>/PartToggles", false);
      // This rename runs before the COMMON_EFFECTS rules below, so old EFFECT_PREFABS references
      // reach those rules under their new name.
      _Replace("/EFFECT_PREFABS/", "/COMMON_EFFECTS/", false);
      _Replace("/SHAKES/Shake", "/BASE_SHAKE", false);
      _Replace("/COMMON_EFFECTS/ExplosiveChargeDestroyed", "<./Data/ships/terran/explosive_charge/explosive_charge.txt>/Part/Components/DestroyedEffects/MediaEffects", false);
      _Replace("/COMMON_EFFECTS/ReactorDestroyed", "<./Data/ships/terran/reactor_small/reactor_small.txt>/Part/Components/DestroyedEffects/MediaEffects", false);
      // The trailing boundary keeps "/COMMON_EFFECTS/Fire" from matching
      // "/COMMON_EFFECTS/FireExtinguisher", which has its own rule.
      _Replace("/COMMON_EFFECTS/Fire", "<./Data/fire/fire.txt>/FireEffects", false);
      _Replace("/COMMON_EFFECTS/FireExtinguisher", "<./Data/fire/fire.txt>/ExtingisherEffects", false);
      // The boundary also separates "AudioExterior" from "AudioExteriorDetail", so each of the two
      // keeps its own target.
      _Replace("/SOUNDS/AudioExterior", "/BASE_SOUNDS/AudioExterior", false);
      _Replace("/SOUNDS/AudioInterior", "/BASE_SOUNDS/AudioInterior", false);
      _Replace("/SOUNDS/AudioExteriorDetail", "/BASE_SOUNDS/AudioExteriorDetail", false);
      _Replace("/SOUNDS/Atmospheric", "/COMMON_SOUNDS/Atmospheric", false);
      _Replace("/SOUNDS/ThrusterBurst", "/COMMON_SOUNDS/ThrusterBurst", false);
      _Replace("/SOUNDS/ThrusterRumble", "/COMMON_SOUNDS/ThrusterRumble", false);
      _Replace("/SOUNDS/ThrusterHum", "/COMMON_SOUNDS/ThrusterHum", false);

      // Named game particles become direct file references under ./Data, so they no longer depend
      // on the PARTICLES group.
      _Replace("/PARTICLES/SmallThrusterTrail", "<./Data/ships/terran/thruster_small/particles/thruster_trail_small.txt>", false);
      _Replace("/PARTICLES/SmallThrusterGlow", "<./Data/ships/terran/thruster_small/particles/thruster_glow_small.txt>", false);
      _Replace("/PARTICLES/MedThrusterTrail", "<./Data/ships/terran/thruster_med/particles/thruster_trail_med.txt>", false);
      _Replace("/PARTICLES/MedThrusterGlow", "<./Data/ships/terran/thruster_med/particles/thruster_glow_med.txt>", false);
      _Replace("/PARTICLES/BigThrusterTrail", "<./Data/ships/terran/thruster_large/particles/thruster_trail_large.txt>", false);
      _Replace("/PARTICLES/BigThrusterGlow", "<./Data/ships/terran/thruster_large/particles/thruster_glow_large.txt>", false);
      _Replace("/PARTICLES/MedCannonShoot", "<./Data/ships/terran/cannon_med/particles/cannon_shoot_med.txt>", false);
      _Replace("/PARTICLES/MedCannonSmoke", "<./Data/ships/terran/cannon_med/particles/cannon_smoke_med.txt>", false);
      _Replace("/PARTICLES/MedBulletFlash", "<./Data/shots/bullet_med/particles/bullet_flash_med.txt>", false);
      _Replace("/PARTICLES/MedBulletHitStruct", "<./Data/shots/bullet_med/particles/bullet_hit_struct_med.txt>", false);
      // "MedBulletHitStruct" comes before "MedBulletHit". The trailing boundary would keep them
      // apart anyway.
      _Replace("/PARTICLES/MedBulletHit", "<./Data/shots/bullet_med/particles/bullet_hit_med.txt>", false);
      _Replace("/PARTICLES/MedBulletPenetrate", "<./Data/shots/bullet_med/particles/bullet_penetrate_med.txt>", false);
      _Replace("/PARTICLES/MedBulletSmoke", "<./Data/shots/bullet_med/particles/bullet_smoke_med.txt>", false);
      _Replace("/PARTICLES/MedBulletTrail", "<./Data/shots/bullet_med/particles/bullet_trail_med.txt>", false);
      _Replace("/PARTICLES/BigCannonShoot", "<./Data/ships/terran/cannon_large/particles/cannon_shoot_large.txt>", false);
      _Replace("/PARTICLES/BigCannonSmoke", "<./Data/ships/terran/cannon_large/particles/cannon_smoke_large.txt>", false);
      _Replace("/PARTICLES/BigBulletFlash", "<./Data/shots/bullet_large/particles/bullet_flash_large.txt>", false);
      _Replace("/PARTICLES/BigBulletHitStruct", "<./Data/shots/bullet_large/particles/bullet_hit_struct_large.txt>", false);
      _Replace("/PARTICLES/BigBulletHit", "<./Data/shots/bullet_large/particles/bullet_hit_large.txt>", false);
      _Replace("/PARTICLES/BigBulletPenetrate", "<./Data/shots/bullet_large/particles/bullet_penetrate_large.txt>", false);
      _Replace("/PARTICLES/BigBulletSmoke", "<./Data/shots/bullet_large/particles/bullet_smoke_large.txt>", false);
      _Replace("/PARTICLES/BigBulletTrail", "<./Data/shots/bullet_large/particles/bullet_trail_large.txt>", false);
      _Replace("/PARTICLES/SmallLaserShoot", "<./Data/ships/terran/laser_blaster/particles/laser_blaster_shoot.txt>", false);
      _Replace("/PARTICLES/SmallLaserFlash", "<./Data/shots/laser_bolt/particles/laser_bolt_flash.txt>", false);
      _Replace("/PARTICLES/SmallLaserShotGlow", "<./Data/shots/laser_bolt/particles/laser_bolt_glow.txt>", false);
      _Replace("/PARTICLES/SmallLaserHitStruct", "<./Data/shots/laser_bolt/particles/laser_bolt_hit_struct.txt>", false);
      _Replace("/PARTICLES/SmallLaserHit", "<./Data/shots/laser_bolt/particles/laser_bolt_hit.txt>", false);
      _Replace("/PARTICLES/SmallLaserSparks", "<./Data/shots/laser_bolt/particles/laser_bolt_sparks.txt>", false);
      _Replace("/PARTICLES/ElectroBoltShoot", "<./Data/ships/terran/electro_bolter/particles/electro_bolter_shoot.txt>", false);
      _Replace("/PARTICLES/ElectroBoltDischarge", "<./Data/shots/electro_bolt/particles/electro_bolt_discharge.txt>", false);
      _Replace("/PARTICLES/ElectroBoltFlash", "<./Data/shots/electro_bolt/particles/electro_bolt_flash.txt>", false);
      _Replace("/PARTICLES/ElectroBoltHitStruct", "<./Data/shots/electro_bolt/particles/electro_bolt_hit_struct.txt>", false);
      _Replace("/PARTICLES/ElectroBoltHit", "<./Data/shots/electro_bolt/particles/electro_bolt_hit.txt>", false);
      _Replace("/PARTICLES/ElectroBoltShotGlow", "<./Data/shots/electro_bolt/particles/electro_bolt_shot_glow.txt>", false);
      _Replace("/PARTICLES/ElectroBoltSparks", "<./Data/shots/electro_bolt/particles/electro_bolt_sparks.txt>", false);
      _Replace("/PARTICLES/IonBeamEmitSparks", "<./Data/shots/ion_beam/particles/ion_beam_emit_sparks.txt>", false);
      _Replace("/PARTICLES/IonBeamHitFlash", "<./Data/shots/ion_beam/particles/ion_beam_hit_flash.txt>", false);
      _Replace("/PARTICLES/IonBeamHitSparks", "<./Data/shots/ion_beam/particles/ion_beam_hit_sparks.txt>", false);
      _Replace("/PARTICLES/IonBeamHitStruct", "<./Data/shots/ion_beam/particles/ion_beam_hit_struct.txt>", false);
      _Replace("/PARTICLES/IonBeamHit", "<./Data/shots/ion_beam/particles/ion_beam_hit.txt>", false);
      _Replace("/PARTICLES/MissileShoot", "<./Data/ships/terran/missile_launcher/particles/missile_launcher_shoot.txt>", false);
      _Replace("/PARTICLES/MissileFlash", "<./Data/shots/missile/particles/missile_flash.txt>", false);
      _Replace("/PARTICLES/MissileHit", "<./Data/shots/missile/particles/missile_hit.txt>", false);
      _Replace("/PARTICLES/MissileShockwave", "<./Data/shots/missile/particles/missile_shockwave.txt>", false);
      _Replace("/PARTICLES/MissileSmoke", "<./Data/shots/missile/particles/missile_smoke.txt>", false);
      _Replace("/PARTICLES/MissileThrusterGlow", "<./Data/shots/missile/particles/missile_thruster_glow.txt>", false);
      _Replace("/PARTICLES/MissileThrusterTrail", "<./Data/shots/missile/particles/missile_thruster_trail.txt>", false);
      _Replace("/PARTICLES/PointDefenseShoot", "<./Data/ships/terran/point_defense/particles/point_defense_shoot.txt>", false);
      _Replace("/PARTICLES/PointDefenseClink", "<./Data/shots/pd_shot/particles/pd_shot_clink.txt>", false);
      // The struct and part explosions map to files in the folder that the path pass moved to
      // common_effects/particles/explosions.
      _Replace("/PARTICLES/StructExplode", "<./Data/common_effects/particles/explosions/struct_explode.txt>", false);
      _Replace("/PARTICLES/StructExplodeDebris", "<./Data/common_effects/particles/explosions/struct_explode_debris.txt>", false);
      _Replace("/PARTICLES/SmallPartExplode", "<./Data/common_effects/particles/explosions/small_part_explode.txt>", false);
      _Replace("/PARTICLES/SmallPartExplodeDry", "<./Data/common_effects/particles/explosions/small_part_explode_dry.txt>", false);
      _Replace("/PARTICLES/SmallPartExplodeFlash", "<./Data/common_effects/particles/explosions/small_part_explode_flash.txt>", false);
      _Replace("/PARTICLES/SmallPartExplodeDebris", "<./Data/common_effects/particles/explosions/small_part_explode_debris.txt>", false);
      _Replace("/PARTICLES/SmallPartExplodeSmoke", "<./Data/common_effects/particles/explosions/small_part_explode_smoke.txt>", false);
      _Replace("/PARTICLES/MedPartExplode", "<./Data/common_effects/particles/explosions/med_part_explode.txt>", false);
      _Replace("/PARTICLES/MedPartExplodeDry", "<./Data/common_effects/particles/explosions/med_part_explode_dry.txt>", false);
      _Replace("/PARTICLES/MedPartExplodeFlash", "<./Data/common_effects/particles/explosions/med_part_explode_flash.txt>", false);
      _Replace("/PARTICLES/MedPartExplodeDebris", "<./Data/common_effects/particles/explosions/med_part_explode_debris.txt>", false);
      _Replace("/PARTICLES/MedPartExplodeSmoke", "<./Data/common_effects/particles/explosions/med_part_explode_smoke.txt>", false);
      _Replace("/PARTICLES/BigPartExplode", "<./Data/common_effects/particles/explosions/big_part_explode.txt>", false);
      _Replace("/PARTICLES/BigPartExplodeFlash", "<./Data/common_effects/particles/explosions/big_part_explode_flash.txt>", false);
      _Replace("/PARTICLES/BigPartExplodeDebris", "<./Data/common_effects/particles/explosions/big_part_explode_debris.txt>", false);
      _Replace("/PARTICLES/BigPartExplodeSmoke", "<./Data/common_effects/particles/explosions/big_part_explode_smoke.txt>", false);
      _Replace("/PARTICLES/ExplosiveChargeShockwave", "<./Data/ships/terran/explosive_charge/particles/explosive_charge_shockwave.txt>", false);
      _Replace("/PARTICLES/ReactorExplode", "<./Data/ships/terran/reactor_small/particles/reactor_explode.txt>", false);
      _Replace("/PARTICLES/ReactorExplodeFlash", "<./Data/ships/terran/reactor_small/particles/reactor_explode_flash.txt>", false);
      _Replace("/PARTICLES/ReactorShockwave", "<./Data/ships/terran/reactor_small/particles/reactor_shockwave.txt>", false);
      _Replace("/PARTICLES/Deadman", "<./Data/crew/particles/deadman.txt>", false);
      _Replace("/PARTICLES/FireDeath", "<./Data/crew/particles/fire_death.txt>", false);
      _Replace("/PARTICLES/FireSmoke", "<./Data/fire/particles/fire_smoke.txt>", false);
      _Replace("/PARTICLES/FireSparks", "<./Data/fire/particles/fire_sparks.txt>", false);
      _Replace("/PARTICLES/FireExtinguisher", "<./Data/fire/particles/fire_extinguisher.txt>", false);
      // Any "/PARTICLES/" reference still left must be the mod's own, so it is redirected to the
      // group that DoModActionUpgrades adds under the same random name. For an ID n,
      // "/PARTICLES/MyGlow" becomes "/PARTICLES_n/MyGlow". This match is case-sensitive and runs
      // only after all named game particles above have been rewritten.
      _Replace("/PARTICLES/", $"/PARTICLES_{s_particlesID}/", caseSensitive: true);

      // The text ends in a word character, so the boundary keeps longer names that start with
      // "Falloff" unchanged.
      _Replace("/INDICATORS/Falloff", "/INDICATORS/VerticalGradient", false);

      // Several old parts share a new class. The three thrusters all map to Thruster, and the six
      // weapons to Weapon.
      _ReplacePriorities("Cockpit", "ControlRoom");
      _ReplacePriorities("SmallThruster", "Thruster");
      _ReplacePriorities("MedThruster", "Thruster");
      _ReplacePriorities("BigThruster", "Thruster");
      _ReplacePriorities("AmmoFactory", "Factory");
      _ReplacePriorities("MissileFactory", "Factory");
      _ReplacePriorities("ShieldGenerator", "Defense");
      _ReplacePriorities("PointDefense", "Defense");
      _ReplacePriorities("MedCannon", "Weapon");
      _ReplacePriorities("BigCannon", "Weapon");
      _ReplacePriorities("SmallLaser", "Weapon");
      _ReplacePriorities("ElectroBolt", "Weapon");
      _ReplacePriorities("IonBeam", "Weapon");
      _ReplacePriorities("MissileLauncher", "Weapon");
      _ReplacePriorities("SensorArray", "Utility");
      _ReplacePriorities("PowerStorage", "Storage");
      _ReplacePriorities("AmmoStorage", "Storage");
      _ReplacePriorities("MissileStorage", "Storage");
      // The FTL drive has one consume priority, which maps to the Empty supply priority.
      _Replace("/TERRAN_PRIORITIES/Ftl_Consume", "/PRIORITIES/Ftl_Supply/Empty", false);

      // The wedge keys and the plain Armor2 key can come in any order, because the quotes around
      // each key stop prefix matches.
      _ReplacePartKeyString("Parts/Armor2Wedge", "Parts/Armor1x2Wedge");
      _ReplacePartKeyString("Parts/Armor2WedgeL", "Parts/Armor1x2WedgeL");
      _ReplacePartKeyString("Parts/Armor2WedgeR", "Parts/Armor1x2WedgeR");
      _ReplacePartKeyString("Parts/Armor2", "Parts/Armor2x1");
      _ReplacePartKeyString("Parts/BigCannon", "Parts/CannonLarge");
      _ReplacePartKeyString("Parts/MedCannon", "Parts/CannonMed");
      _ReplacePartKeyString("Parts/Cockpit", "Parts/ControlRoomSmall");
      _ReplacePartKeyString("Parts/Quarters", "Parts/CrewQuartersMed");
      _ReplacePartKeyString("Parts/Bunk", "Parts/CrewQuartersSmall");
      _ReplacePartKeyString("Parts/ElectroBolt", "Parts/ElectroBolter");
      _ReplacePartKeyString("Parts/IonBeam", "Parts/IonBeamEmitter");
      _ReplacePartKeyString("Parts/SmallLaser", "Parts/LaserBlaster");
      _ReplacePartKeyString("Parts/Reactor", "Parts/ReactorSmall");
      _ReplacePartKeyString("Parts/ShieldGen", "Parts/ShieldGenSmall");
      _ReplacePartKeyString("Parts/Structure2Wedge", "Parts/Structure1x2Wedge");
      _ReplacePartKeyString("Parts/BigThruster", "Parts/ThrusterLarge");
      _ReplacePartKeyString("Parts/MedThruster", "Parts/ThrusterMed");
      _ReplacePartKeyString("Parts/SmallThruster", "Parts/ThrusterSmall");

      File.WriteAllText(modFile, fileText);
    }

    /// <summary>
    /// One serializer is shared by every read and write. preserveFormatting keeps the existing
    /// layout of the files it edits.
    /// </summary>
    private static readonly ObjectTextSerializer s_ots = new ObjectTextSerializer(preserveFormatting: true);
    /// <summary>
    /// Generated once when the type is initialized, so every file rewritten and every particles
    /// action converted in one run share the same suffix. A second run produces a different one.
    /// </summary>
    private static ulong s_particlesID = new FastRand().UInt64();
    /// <summary>
    /// Paths of part nodes already upgraded, including their file. A part can be reached from
    /// several ships and actions, and without this set its ID would be prefixed again, as in
    /// "me.me.x", and its components rewritten twice.
    /// </summary>
    private static readonly HashSet<string> s_upgradedParts = new HashSet<string>();
    /// <summary>
    /// Serves the same purpose for doors, which ships and actions can also share.
    /// </summary>
    private static readonly HashSet<string> s_upgradedDoors = new HashSet<string>();

    /// <summary>
    /// Sets the mod's ID to "author.mod". When no ID field exists, one is added as the first field,
    /// and the human-readable formatter lays it out. Otherwise the existing value is overwritten.
    /// </summary>
    private static void AddModID(OTFile modTxt) {
      if (!modTxt.ExistsAtPath("ID")) {
        var idField = modTxt.LocalChildren.Insert(0, $"ID = \"{s_authorID}.{s_modID}\"\n")[0];
        idField.Format(OTFormatters.HumanReadable);
      }
      else {
        s_ots.WriteToPath(modTxt, "ID", $"{s_authorID}.{s_modID}");
      }
    }

    /// <summary>
    /// Walks mod.txt's Actions in order. It turns particle override actions into an Add action, and
    /// it hands the ships, parts and doors named in Add and AddMany actions to their upgrade
    /// methods. If mod.txt has no Actions, nothing happens.
    /// </summary>
    private static void DoModActionUpgrades(OTFile modTxt) {
      if (!modTxt.ExistsAtPath("Actions")) {
        return;
      }

      // Each entry is cast to a group, so the list is expected to hold only grouped actions.
      foreach (var actionNode in (OTListNode)modTxt["Actions"]) {
        var action = (OTGroupNode)actionNode;

        var actionType = s_ots.ReadFromPath<string>(action, "Action");

        // The first switch only rewrites actions. actionType keeps its old value, so an action
        // converted here is not matched again by the second switch.
        switch (actionType) {
          case "Overrides": {
            // The target is lowercased and the "<./data/" prefix becomes "<", so
            // "<./Data/Effects/Particles.txt>" and "<effects/particles.txt>" compare equal.
            string overrideIn = s_ots.ReadFromPath<string>(action, "OverrideIn").ToLower().Replace("<./data/", "<");
            if (overrideIn == "<effects/particles.txt>") {
              Console.WriteLine("Upgrading particle overrides action...");

              // The overrides body is captured as text before the action is emptied. Clearing
              // first would lose it.
              string overridesText = action["Overrides"].GetDefiningText();
              action.LocalChildren.Clear();
              s_ots.WriteToPath(action, "Action", "Add");
              s_ots.WriteToPath(action, "AddTo", "<rules.txt>");
              // The name uses the same random ID as the "/PARTICLES_" references written in the
              // constant pass, so those references resolve to this group.
              s_ots.WriteToPath(action, "Name", $"PARTICLES_{s_particlesID}");
              // Add returns the inserted nodes. The first one, holding the old overrides text, is
              // renamed ToAdd.
              action.LocalChildren.Add(overridesText)[0].Name = "ToAdd";
              action.Format(OTFormatters.HumanReadable);
            }

            break;
          }
        }

        switch (actionType) {
          case "AddMany": {
            // The target is normalized the same way as OverrideIn above. Targets matching none of
            // the three cases are left unchanged.
            string addTo = s_ots.ReadFromPath<string>(action, "AddTo").ToLower().Replace("<./data/", "<");
            switch (addTo) {
              case "<ships/terran/terran.txt>/terran/parts":
                Console.WriteLine("Upgrade parts...");
                foreach (IOTListedNode nextPartNode in (OTListNode)action["ManyToAdd"]) {
                  // Non-reference entries are skipped, and so are references whose target starts
                  // with "<./", the form this tool writes for paths under ./Data. FindFinalTarget
                  // follows the reference to the part group that gets upgraded.
                  if (!(nextPartNode is OTReferenceNode nextPartRefNode) || nextPartRefNode.Target.StartsWith("<./")) continue;
                  DoPartUpgrade((OTGroupNode)nextPartRefNode.FindFinalTarget());
                }

                break;
              case "<ships/terran/terran.txt>/terran/doors":
                Console.WriteLine("Upgrading doors...");
                foreach (IOTListedNode nextDoorNode in (OTListNode)action["ManyToAdd"]) {
                  if (!(nextDoorNode is OTReferenceNode nextDoorRefNode) || nextDoorRefNode.Target.StartsWith("<./")) continue;
                  DoDoorUpgrade((OTGroupNode)nextDoorRefNode.FindFinalTarget());
                }
                break;
              case "<rules.txt>/ships":
                Console.WriteLine("Upgrading ships...");
                foreach (IOTListedNode node in (OTListNode)action["ManyToAdd"]) {
                  // Ship entries are checked only for being references. Unlike parts and doors,
                  // targets starting with "<./" are not skipped here.
                  if (!(node is OTReferenceNode refNode)) continue;
                  DoShipUpgrade((OTGroupNode)refNode.FindFinalTarget());
                }
                break;
            }

            break;
          }
          case "Add": {
            string addTo = s_ots.ReadFromPath<string>(action, "AddTo").ToLower().Replace("<./data/", "<");
            switch (addTo) {
              case "<ships/terran/terran.txt>/terran/parts":
                // A break here only leaves the inner switch, and the outer case then ends at its
                // own break.
                if (!(action["ToAdd"] is OTReferenceNode partRefNode) || partRefNode.Target.StartsWith("<./")) break;
                DoPartUpgrade((OTGroupNode)partRefNode.FindFinalTarget());
                break;
              case "<ships/terran/terran.txt>/terran/doors":
                if (!(action["ToAdd"] is OTReferenceNode doorRefNode) || doorRefNode.Target.StartsWith("<./")) break;
                DoDoorUpgrade((OTGroupNode)doorRefNode.FindFinalTarget());
                break;
              case "<rules.txt>/ships":
                if (action["ToAdd"] is OTReferenceNode shipRefNode)
                  DoShipUpgrade((OTGroupNode)shipRefNode.FindFinalTarget());
                break;
            }

            break;
          }
        }
      }
    }

    /// <summary>
    /// The ship's IDString gets the author prefix, and the old ID is appended to OtherIDs. With
    /// author "me", "frigate" becomes "me.frigate", with "frigate" in OtherIDs. The ship's own
    /// parts and doors are upgraded next, then its file is saved.
    /// </summary>
    private static void DoShipUpgrade(OTGroupNode shipNode) {
      Console.WriteLine($"Upgrading ship '{shipNode.FileRoot.FilePath}'...");

      // Read before any write, so idStr is the unprefixed ID, which may come from an inherited
      // field.
      string idStr = s_ots.ReadFromPath<string>(shipNode, "IDString");
      string newIDStr = s_authorID + "." + idStr;
      // When IDString isn't a local field, an empty one is inserted first. The write then lands in
      // this node and does not change an inherited definition.
      if (!shipNode.LocalChildren.Contains("IDString")) shipNode.LocalChildren.Insert(0, "IDString = \"\"");
      s_ots.WriteToPath(shipNode, "IDString", newIDStr);

      // An existing local OtherIDs list keeps its entries and gains the old ID. Otherwise a new
      // one-item list is placed right after IDString.
      if (shipNode.LocalChildren.Contains("OtherIDs")) {
        var otherIDs = s_ots.ReadFromPath<List<string>>(shipNode, "OtherIDs");
        otherIDs.Add(idStr);
        s_ots.WriteToPath(shipNode, "OtherIDs", otherIDs);
      }
      else {
        int index = shipNode.LocalChildren.IndexOf(shipNode.LocalChildren["IDString"]) + 1;
        shipNode.LocalChildren.Insert(index, $"OtherIDs = [\"{idStr}\"]\n\t");
      }

      // Contains is used here rather than LocalChildren.Contains, so Parts and Doors lists are
      // also found when they are not local fields of the ship.
      if (shipNode.Contains("Parts")) {
        Console.WriteLine($"Upgrading parts for ship '{shipNode.FileRoot.FilePath}'...");
        foreach (IOTListedNode partNode in (OTListNode)shipNode["Parts"]) {
          if (!(partNode is OTReferenceNode refNode) || refNode.Target.StartsWith("<./")) continue;
          DoPartUpgrade((OTGroupNode)refNode.FindFinalTarget());
        }
      }

      if (shipNode.Contains("Doors")) {
        Console.WriteLine($"Upgrading doors for ship '{shipNode.FileRoot.FilePath}'...");
        foreach (IOTListedNode doorNode in (OTListNode)shipNode["Doors"]) {
          if (!(doorNode is OTReferenceNode refNode) || refNode.Target.StartsWith("<./")) continue;
          DoDoorUpgrade((OTGroupNode)refNode.FindFinalTarget());
        }
      }

      // Saves the file that holds the ship node. Files of the parts and doors were saved by their
      // own upgrades.
      shipNode.FileRoot.Save();
    }

    /// <summary>
    /// Gives the part the same ID treatment as ships, then restructures its components, and saves
    /// the part's file. The set check at the top makes repeat calls for the same node return at
    /// once.
    /// </summary>
    private static void DoPartUpgrade(OTGroupNode partNode) {
      if (!s_upgradedParts.Add(partNode.PathWithFile)) return;

      Console.WriteLine($"Upgrading part '{partNode.FileRoot.FilePath}'...");

      string idStr = s_ots.ReadFromPath<string>(partNode, "IDString");
      string newIDStr = s_authorID + "." + idStr;
      if (!partNode.LocalChildren.Contains("IDString")) partNode.LocalChildren.Insert(0, "IDString = \"\"");
      s_ots.WriteToPath(partNode, "IDString", newIDStr);

      if (partNode.LocalChildren.Contains("OtherIDs")) {
        var otherIDs = s_ots.ReadFromPath<List<string>>(partNode, "OtherIDs");
        otherIDs.Add(idStr);
        s_ots.WriteToPath(partNode, "OtherIDs", otherIDs);
      }
      else {
        int index = partNode.LocalChildren.IndexOf(partNode.LocalChildren["IDString"]) + 1;
        partNode.LocalChildren.Insert(index, $"OtherIDs = [\"{idStr}\"]\n\t");
      }

      var components = (OTGroupNode)partNode["Components"];
      // Components are only rewritten when they are defined in the part's own file. A Components
      // group reached from another file is left as it is.
      if (components.FileRoot == partNode.FileRoot) {
        // Order matters here. DoOperationalUpgrade needs the renames and conversions done first,
        // and DoCommandUpgrade checks for the IsOperational component that DoOperationalUpgrade
        // may add. The later steps each insert at index 0, so later ones end up higher in the
        // list.
        DoPartComponentUpgrades(components);
        DoOperationalUpgrade(components);
        DoCommandUpgrade(partNode, components);
        DoUIStatsUpgrade(partNode, components);
        DoBlueprintUpgrade(partNode, components);
      }

      partNode.FileRoot.Save();
    }

    /// <summary>
    /// Gives a door the same ID prefixing and OtherIDs update as a part, at most once per node,
    /// with no component changes.
    /// </summary>
    private static void DoDoorUpgrade(OTGroupNode doorNode) {
      if (!s_upgradedDoors.Add(doorNode.PathWithFile)) return;

      Console.WriteLine($"Upgrading door '{doorNode.FileRoot.FilePath}'...");

      string idStr = s_ots.ReadFromPath<string>(doorNode, "IDString");
      string newIDStr = s_authorID + "." + idStr;
      if (!doorNode.LocalChildren.Contains("IDString")) doorNode.LocalChildren.Insert(0, "IDString = \"\"");
      s_ots.WriteToPath(doorNode, "IDString", newIDStr);

      if (doorNode.LocalChildren.Contains("OtherIDs")) {
        var otherIDs = s_ots.ReadFromPath<List<string>>(doorNode, "OtherIDs");
        otherIDs.Add(idStr);
        s_ots.WriteToPath(doorNode, "OtherIDs", otherIDs);
      }
      else {
        int index = doorNode.LocalChildren.IndexOf(doorNode.LocalChildren["IDString"]) + 1;
        doorNode.LocalChildren.Insert(index, $"OtherIDs = [\"{idStr}\"]\n\t");
      }

      doorNode.FileRoot.Save();
    }

    /// <summary>
    /// Upgrades each component group by its Type. Fields are renamed, old component types are
    /// converted, and some data is split into new sibling components. For every component,
    /// effect-factor fields that point at arc shields are redirected first.
    /// </summary>
    private static void DoPartComponentUpgrades(OTGroupNode components) {
      // The loop works on a snapshot because several cases insert or remove siblings, and
      // enumerating the live list while it changes would fail. Components inserted during the loop
      // are not visited.
      var cList = new List<IOTGroupedNode>(components.LocalChildren);
      foreach (var cObj in cList) {
        if (!(cObj is OTGroupNode c)) continue;

        // All four effect-factor fields are checked on every group, whatever its type.
        UpgradeEffectFactors(components, c, "FactorMediaEffectsWith");
        UpgradeEffectFactors(components, c, "FactorMediaEffectsIntensityWith");
        UpgradeEffectFactors(components, c, "FactorMediaEffectsSpeedWith");
        UpgradeEffectFactors(components, c, "FactorHitEffectsWith");

        string type = s_ots.ReadFromPath<string>(c, "Type");
        switch (type) {
          case "UIToggle": {
            Console.WriteLine("Upgrading UIToggle component...");
            // Renamed in place, so the value and position stay the same.
            c["DefaultToggleValue"].Name = "Default";
            break;
          }
          case "OperationEffects": {
            // Converts the component type in place. Toggle is inserted at index 1, after the
            // component's first child, and the two media-effect fields are renamed to their
            // toggled forms.
            Console.WriteLine("Converting OperationEffects to ToggleEffects...");
            ((OTGroupedFieldNode)c["Type"]).Value = "ToggleEffects";
            c.LocalChildren.Insert(1, "Toggle = IsOperational\n\t\t\t");
            c["BecameOperationalMediaEffects"].Name = "ToggledOnMediaEffects";
            c["BecameNonOperationalMediaEffects"].Name = "ToggledOffMediaEffects";
            break;
          }
          case "IndicatorSprites": {
            Console.WriteLine("Upgrading IndicatorSprites component...");

            // Each indicator turns its Source or Sources fields into a single Toggle. A weapon
            // source is replaced by that weapon's AmmoStorage component.
            var indicatorsList = (OTListNode)c["Indicators"];
            foreach (var indicatorObj in indicatorsList) {
              var indicator = (OTGroupNode)indicatorObj;

              // A single Source is renamed to Toggle. Its value is then checked against the part's
              // components to see whether it names a weapon.
              if (indicator.Contains("Source")) {
                var sourceNode = (OTGroupedFieldNode)indicator["Source"];
                sourceNode.Name = "Toggle";

                var sourceComponent = (OTGroupNode)components[sourceNode.Value];
                string sourceComponentType = s_ots.ReadFromPath<string>(sourceComponent, "Type");
                if (sourceComponentType == "TurretWeapon" || sourceComponentType == "BeamWeapon") {
                  string ammoStorage = s_ots.ReadFromPath<string>(sourceComponent, "AmmoStorage");
                  // If the part also has a component named AmmoStorage, the weapon's ammo storage
                  // and that component become a two-item Sources list. The block below then turns
                  // that list into a MultiToggle.
                  if (components.Contains("AmmoStorage")) {
                    var multiSources = new List<string> { ammoStorage, "AmmoStorage" };
                    sourceNode.Name = "Sources";
                    s_ots.WriteToPath(indicator, "Sources", multiSources);
                  }
                  else {
                    sourceNode.Value = ammoStorage;
                  }
                }
              }

              // Sources are combined into a new MultiToggle component placed just before this one.
              // Each weapon in the list is swapped for its AmmoStorage, and the indicator then
              // points at the new component.
              if (indicator.Contains("Sources")) {
                var sources = s_ots.ReadFromPath<List<string>>(indicator, "Sources");
                bool anyMode = false;
                for (int i = 0; i < sources.Count; i++) {
                  string nextSource = sources[i];
                  var sourceComponent = (OTGroupNode)components[nextSource];
                  string sourceComponentType = s_ots.ReadFromPath<string>(sourceComponent, "Type");
                  if (sourceComponentType == "TurretWeapon" || sourceComponentType == "BeamWeapon") {
                    string ammoStorage = s_ots.ReadFromPath<string>(sourceComponent, "AmmoStorage");
                    sources[i] = ammoStorage;
                    anyMode = true;
                  }
                }
                // Both indexes are looked up again for each indicator, because every earlier
                // insert moves this component down.
                int componentIndex = components.LocalChildren.IndexOf(c);
                int indicatorIndex = indicatorsList.LocalChildren.IndexOf(indicator);
                // For an indicator list named Indicators, the second entry gets
                // "IndicatorsToggles1".
                string newToggleName = $"{indicatorsList.Name}Toggles{indicatorIndex}";
                var newComponent = (OTGroupedGroupNode)components.LocalChildren.Insert(componentIndex, $"{newToggleName}{{}}\n\t\t")[0];
                s_ots.WriteToPath(newComponent, "Type", "MultiToggle");
                s_ots.WriteToPath(newComponent, "Toggles", sources);
                // An explicit MultiSourceMode is kept. Without one, the mode is Any when at least
                // one weapon was swapped for its ammo storage, and All otherwise.
                s_ots.WriteToPath(newComponent, "Mode", s_ots.ReadOptionalFromPath<string>(indicator, "MultiSourceMode", anyMode ? "Any" : "All"));
                newComponent.Format(OTFormatters.HumanReadable);
                // The list value is replaced by the new component's name, and the field is
                // renamed, leaving a single Toggle.
                s_ots.WriteToPath(indicator, "Sources", newToggleName);
                indicator["Sources"].Name = "Toggle";
              }
            }
            break;
          }
          case "AmmoConverter": {
            Console.WriteLine("Upgrading AmmoConverter components...");

            // Inside the switch, continue skips to the next component. A converter without
            // conversion effects therefore gets no new component.
            if (!c.Contains("ConvertAmmoMediaEffects")) continue;

            // move the conversion effects into a separate TriggeredEffects component
            IOTGroupedNode convertEffects = c["ConvertAmmoMediaEffects"];
            // The effects node is removed from its current parent before a text copy is added to
            // the new component, so it doesn't stay in both places.
            convertEffects.Parent.LocalChildren.Remove(convertEffects);
            int converterIndex = components.LocalChildren.IndexOf(c);
            // For a converter named Converter, a component "Converter_ConvertEffects" with Type
            // TriggeredEffects and Trigger Converter is inserted right after it.
            var effectsComponent = (OTGroupNode)components.LocalChildren.Insert(converterIndex + 1, $"{c.Name}_ConvertEffects\n{{Type=TriggeredEffects\nTrigger={c.Name}}}\n\n\t\t")[0];
            // The copy is renamed MediaEffects. The snapshot taken above means the new component
            // is not revisited. If it were, its existing Trigger would make the TriggeredEffects
            // case skip it.
            convertEffects = effectsComponent.LocalChildren.Add(convertEffects.GetDefiningText())[0];
            convertEffects.Name = "MediaEffects";
            effectsComponent.Format(OTFormatters.HumanReadable);
            break;
          }
          case "AmmoConsumer": {
            Console.WriteLine("Upgrading AmmoConsumer component...");
            int priorityIndex;
            // Priorities goes where LowConsumeJobPriority sits, or at index 0 when that field
            // isn't local.
            if (!c.LocalChildren.Contains("LowConsumeJobPriority")) priorityIndex = -1;
            else priorityIndex = c.LocalChildren.IndexOf(c["LowConsumeJobPriority"]);
            if (priorityIndex < 0) priorityIndex = 0;

            // The Priorities group refers to the component's own three ConsumeJobPriority fields,
            // so the lines below add any missing one with value 1.
            c.LocalChildren.Insert(priorityIndex,
              "Priorities = { Low=&../LowConsumeJobPriority; High=&../HighConsumeJobPriority; Empty=&../EmptyConsumeJobPriority }\n\t\t\t");
            if (!c.Contains("LowConsumeJobPriority")) c.LocalChildren.Add("LowConsumeJobPriority = 1\n\t\t\t");
            if (!c.Contains("HighConsumeJobPriority")) c.LocalChildren.Add("HighConsumeJobPriority = 1\n\t\t\t");
            if (!c.Contains("EmptyConsumeJobPriority")) c.LocalChildren.Add("EmptyConsumeJobPriority = 1\n\t\t\t");
            if (c.Contains("PrerequisiteMetAmmo")) c["PrerequisiteMetAmmo"].Name = "ToggleOnAmmo";
            if (c.Contains("PrerequisiteUnmetAmmo")) c["PrerequisiteUnmetAmmo"].Name = "ToggleOffAmmo";

            // Components without AmmoDesireToggle are done after the renames.
            if (!c.Contains("AmmoDesireToggle")) continue;
            var ammoDesireNode = (OTFieldNode)c["AmmoDesireToggle"];
            OTGroupNode ftlComponent = null;
            // Looks for the FTL drive whose ReadyToggle matches AmmoDesireToggle. The first match
            // loses its ReadyToggle, and AmmoDesireToggle is pointed at that drive's name instead.
            // Without a match, the field is unchanged.
            foreach (IOTGroupedNode nextComponentObj in components) {
              if (s_ots.ReadFromPath<string>(nextComponentObj, "Type") == "FtlDrive"
                  && s_ots.ReadOptionalFromPath<string>(nextComponentObj, "ReadyToggle", null) == ammoDesireNode.Value) {
                ftlComponent = (OTGroupNode)nextComponentObj;
                ftlComponent.LocalChildren.Remove("ReadyToggle");
                break;
              }
            }
            if (ftlComponent == null) continue;
            ammoDesireNode.Value = ftlComponent.Name;
            break;
          }
          case "PartCrew": {
            Console.WriteLine("Upgrading PartCrew component...");
            // MinCrew is renamed to Crew. The same Priorities pattern as for ammo consumers
            // follows, using the three crew job fields with a default of 1.
            c["MinCrew"].Name = "Crew";
            int priorityIndex;
            if (!c.LocalChildren.Contains("FirstCrewJobPriority")) priorityIndex = -1;
            else priorityIndex = c.LocalChildren.IndexOf(c["FirstCrewJobPriority"]);
            if (priorityIndex < 0) priorityIndex = 0;

            c.LocalChildren.Insert(priorityIndex, "Priorities = { First=&../FirstCrewJobPriority; Additional=&../AdditionalCrewJobPriority; Full=&../FullCrewJobPriority }\n\t\t\t");
            if (!c.Contains("FirstCrewJobPriority")) c.LocalChildren.Add("FirstCrewJobPriority = 1\n\t\t\t");
            if (!c.Contains("AdditionalCrewJobPriority")) c.LocalChildren.Add("AdditionalCrewJobPriority = 1\n\t\t\t");
            if (!c.Contains("FullCrewJobPriority")) c.LocalChildren.Add("FullCrewJobPriority = 1\n\t\t\t");
            break;
          }
          case "TriggeredEffects": {
            Console.WriteLine("Upgrading TriggeredEffects component...");
            // A component that already has a Trigger is skipped. Otherwise ChainedTo is expected,
            // and its value is copied into a new Trigger field placed right after it.
            if (c.ExistsAtPath("Trigger")) continue;
            var chainedToNode = (OTGroupedFieldNode)c["ChainedTo"];
            int index = c.LocalChildren.IndexOf(chainedToNode);
            c.LocalChildren.Insert(index + 1, $"Trigger = {chainedToNode.Value}\n\t\t\t")[0].Format(OTFormatters.HumanReadable);
            break;
          }
          // Toggle components are deleted outright. Removing them is possible because the loop
          // runs over a snapshot.
          case "Toggle": {
            components.LocalChildren.Remove(c);
            break;
          }
          case "MultiOperationalPrerequisite": {
            ((OTGroupedFieldNode)c["Type"]).Value = "MultiToggle";
            c["Prerequisites"].Name = "Toggles";
            break;
          }
        }
      }
    }

    /// <summary>
    /// If the named field refers to an ArcShield component, the field is redirected to that
    /// shield's DrainAmmoFrom value. For example, with FactorHitEffectsWith = Shield and Shield's
    /// DrainAmmoFrom = Battery, the field becomes Battery. Missing fields and any other component
    /// types are left unchanged.
    /// </summary>
    private static void UpgradeEffectFactors(OTGroupNode components, OTGroupNode componentNode, string fieldName) {
      string factorComponentID = s_ots.ReadOptionalFromPath<string>(componentNode, fieldName, null);
      if (factorComponentID == null) return;

      // The ID is read as a path under components, so it must name a component group in the same
      // Components node.
      string factorComponentType = s_ots.ReadFromPath<string>(components, $"{factorComponentID}/Type");
      if (factorComponentType != "ArcShield") return;

      string drainAmmoFromValue = s_ots.ReadFromPath<string>(components, $"{factorComponentID}/DrainAmmoFrom");

      s_ots.WriteToPath(componentNode, fieldName, drainAmmoFromValue);
    }

    /// <summary>
    /// Gathers components flagged RequiredForWholePartOperation, plus every PartCrew component,
    /// into a new IsOperational MultiToggle in All mode. It then links operational-only components
    /// to that toggle.
    /// </summary>
    private static void DoOperationalUpgrade(OTGroupNode components) {
      Console.WriteLine("Doing part operational logic upgrade...");
      var toggleList = new List<string>();
      foreach (IOTGroupedNode cObj in components) {
        if (!(cObj is OTGroupNode c)) continue;
        bool requiredForWholePartOperation = s_ots.ReadOptionalFromPath(c, "RequiredForWholePartOperation", false);
        string componentType = s_ots.ReadFromPath<string>(c, "Type");
        // PartCrew components are counted even without the flag. A part with crew therefore always
        // gets IsOperational.
        if (!requiredForWholePartOperation && componentType != "PartCrew") continue;
        Console.WriteLine("Found component required for operation: " + c.Name);
        toggleList.Add(c.Name);
        c.LocalChildren.Remove("RequiredForWholePartOperation");
      }

      // With nothing collected, IsOperational is not created. DoCommandUpgrade then adds no
      // OperationalToggle either.
      if (toggleList.Count == 0) return;

      Console.WriteLine("Adding IsOperational component...");
      // IsOperational goes first in the list. It is visited by the loop below but matches neither
      // branch, since its type is MultiToggle.
      var newComponent = components.LocalChildren.Insert(0, "IsOperational{}\n\t\t")[0];
      s_ots.WriteToPath(newComponent, "Type", "MultiToggle");
      s_ots.WriteToPath(newComponent, "Toggles", toggleList);
      s_ots.WriteToPath(newComponent, "Mode", "All");
      newComponent.Format(OTFormatters.HumanReadable);

      Console.WriteLine("Hooking up operational-only components to IsOperational component...");
      foreach (IOTGroupedNode cObj in components.LocalChildren) {
        if (!(cObj is OTGroupNode c)) continue;

        // A true OnlyWhenOperational field is turned into an OperationalToggle that points at
        // IsOperational, and no type check follows.
        if (s_ots.ReadOptionalFromPath(c, "OnlyWhenOperational", false)) {
          Console.WriteLine($"Hooking component {c.Name} up to the IsOperational component...");
          var operationalToggle = (OTGroupedFieldNode)c["OnlyWhenOperational"];
          operationalToggle.Name = "OperationalToggle";
          operationalToggle.Value = "IsOperational";
          continue;
        }

        // components of these types depend entirely on the part being operational
        string componentType = s_ots.ReadFromPath<string>(c, "Type");
        if (componentType == "ArcShield" || componentType == "FtlDrive" || componentType == "Graphics" || componentType == "Thruster" || componentType == "TurretWeapon" || componentType == "FixedWeapon") {
          Console.WriteLine($"Hooking component {c.Name} up to the IsOperational component...");
          // The toggle is placed after the first child, or at index 0 when the component is empty.
          int index = c.LocalChildren.Count > 0 ? 1 : 0;
          c.LocalChildren.Insert(index, "OperationalToggle = IsOperational\n\t\t\t");
        }
      }
    }

    /// <summary>
    /// Adds a CommandProvider component at the top when the part's own TypeCategories list contains
    /// "command". It links that component to IsOperational only when that component exists.
    /// </summary>
    private static void DoCommandUpgrade(OTGroupNode partNode, OTGroupNode components) {
      // TypeCategories is read only when it is local to the part, so categories from any other
      // source are ignored.
      if (!(partNode.LocalChildren.Contains("TypeCategories") && s_ots.ReadFromPath<List<string>>(partNode, "TypeCategories").Contains("command"))) return;
      Console.WriteLine("Adding CommandProvider component...");
      var newComponent = components.LocalChildren.Insert(0, "CommandProvider{}\n\t\t")[0];
      s_ots.WriteToPath(newComponent, "Type", "CommandProvider");
      if (components.ExistsAtPath("IsOperational")) s_ots.WriteToPath(newComponent, "OperationalToggle", "IsOperational");
      newComponent.Format(OTFormatters.HumanReadable);
    }

    /// <summary>
    /// Each of CrewUIStats and PowerUIStats present on the part is moved into a UIStats component
    /// at index 0, built from the stats group's body text, with Type and Stat written in. The
    /// part-level group is then removed. Power is inserted second, so it ends up before Crew.
    /// </summary>
    private static void DoUIStatsUpgrade(OTGroupNode partNode, OTGroupNode components) {
      Console.WriteLine("Upgrading UIStats...");

      if (partNode.LocalChildren.Contains("CrewUIStats")) {
        var crewStats = (OTGroupedGroupNode)partNode.LocalChildren["CrewUIStats"];
        var newComponent = components.LocalChildren.Insert(0, crewStats.GetBodyText() + "\n\t\t")[0];
        s_ots.WriteToPath(newComponent, "Type", "UIStats");
        s_ots.WriteToPath(newComponent, "Stat", "Crew");
        newComponent.Format(OTFormatters.HumanReadable);
        partNode.LocalChildren.Remove(crewStats);
      }

      if (partNode.LocalChildren.Contains("PowerUIStats")) {
        var powerStats = (OTGroupedGroupNode)partNode.LocalChildren["PowerUIStats"];
        var newComponent = components.LocalChildren.Insert(0, powerStats.GetBodyText() + "\n\t\t")[0];
        s_ots.WriteToPath(newComponent, "Type", "UIStats");
        s_ots.WriteToPath(newComponent, "Stat", "Power");
        newComponent.Format(OTFormatters.HumanReadable);
        partNode.LocalChildren.Remove(powerStats);
      }
    }

    /// <summary>
    /// Each sprite group in the part's two blueprint lists becomes a numbered component with its
    /// body text, inserted at the top of Components, and the lists are then removed.
    /// </summary>
    private static void DoBlueprintUpgrade(OTGroupNode partNode, OTGroupNode components) {
      Console.WriteLine("Upgrading blueprints...");

      if (partNode.LocalChildren.Contains("BlueprintBlendSprites")) {
        var blendSpritesList = (OTListNode)partNode.LocalChildren["BlueprintBlendSprites"];
        int i = 0;
        foreach (var nextSpriteObj in blendSpritesList) {
          string nextSpriteText = ((OTGroupNode)nextSpriteObj).GetBodyText().Trim();
          // Inserting at index i keeps list order. Two blend sprites become BlueprintBlendSprite0
          // and BlueprintBlendSprite1 at the top.
          var spriteChild = components.LocalChildren.Insert(i, $"BlueprintBlendSprite{i}\n\t\t{nextSpriteText}\n\t\t")[0];
          s_ots.WriteToPath(spriteChild, "Type", "BlueprintBlendSprite");
          i++;
        }
        partNode.LocalChildren.Remove("BlueprintBlendSprites");
      }

      if (partNode.LocalChildren.Contains("BlueprintSprites")) {
        // These inserts also start at index 0, so plain blueprint sprites end up ahead of the
        // blend sprites added above.
        var spritesList = (OTListNode)partNode.LocalChildren["BlueprintSprites"];
        int i = 0;
        foreach (var nextSpriteObj in spritesList) {
          string nextSpriteText = ((OTGroupNode)nextSpriteObj).GetBodyText().Trim();
          var spriteChild = components.LocalChildren.Insert(i, $"BlueprintSprite{i}\n\t\t{nextSpriteText}\n\t\t")[0];
          s_ots.WriteToPath(spriteChild, "Type", "BlueprintSprite");
          i++;
        }
        partNode.LocalChildren.Remove("BlueprintSprites");
      }
    }
  }
}
