/*
 * Checks the Settings pages that write files, with each test on its own fresh host start, so the
 * files it finds are only its own. The tests drive the pages by their labels, then read the
 * results straight from disk: the saved config, the zip archives in the backups folder, or the
 * diagnostic text file. Backups finds the single backups folder under the config path, and Entries
 * lists an archive's entry names in ordinal order for exact comparison.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using BepInEx;
using StandIn.Host;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace WeltaVik.Tests
{
    /// <summary>SET: the Settings pages that write files (palette, backups, diagnostics); each on a start of its own.</summary>
    public sealed class SettingsTests
    {
        [Fact]
        public void SET1_marker_colour_and_opacity_are_edited_and_the_palette_saved()
        {
            using var run = HostRunner.Start(); World.Dismiss(run);
            Mod.Open(run, "Settings", "Markers and zones");
            run.Click("Building → Landscape");
            // The box reads "◆  #RRGGBB"; dropping the first three characters leaves "#RRGGBB".
            string hex = Engine.Controls.First(c => c.Kind == "Box" && c.Text.StartsWith("◆  #")).Text.Substring(3);
            run.SetSlider("R ", 0f);
            run.SetSlider("Selected element opacity", 0.5f);
            run.Click("Save palette");
            Assert.Equal("Palette saved.", Mod.Toast(run));
            string cfg = ShellTests.Cfg(run);
            // With red set to 0, the saved colour is "#00" followed by the original green and
            // blue, that is the hex with "#RR" cut off.
            Assert.Contains(" = #00" + hex.Substring(3), cfg);
            // The trailing newline makes the opacity match a whole value of 0.5, not a longer
            // number starting with it.
            Assert.Contains(" = 0.5\n", cfg);
            Assert.Contains("◆  #00" + hex.Substring(3), run.Gui());
        }

        [Fact]
        public void SET2_backups_zip_the_settings_and_in_the_main_menu_only_the_local_worlds()
        {
            using (var world = HostRunner.Start())
            {
                World.Dismiss(world);
                Mod.Open(world, "Settings", "Backups");
                world.Click("Back up local worlds and settings");
                // Inside a loaded world, world backups are refused with this status.
                Assert.Contains("World backups require leaving the world first", Mod.Status(world));
            }
            using var run = HostRunner.Start("menu");
            // From the main menu, two small world files are placed in the local worlds folder for
            // the backup to pick up.
            string worlds = Directory.CreateDirectory(Path.Combine(Engine.PersistentDataPath, "worlds_local")).FullName;
            File.WriteAllText(Path.Combine(worlds, "Home.db"), "db"); File.WriteAllText(Path.Combine(worlds, "Home.fwl"), "fwl");
            Mod.Open(run, "Settings", "Backups");
            run.Click("Backup config, blueprints and profiles");
            run.Click("Back up local worlds and settings");
            string dir = Backups();
            // The settings archive holds only the config and a diagnostics file, while the worlds
            // archive adds the two world files.
            Assert.Equal(new[] { "config/sellalio.hack.client.cfg", "diagnostics.txt" }, Entries(Directory.GetFiles(dir, "*_Settings_*.zip").Single()));
            Assert.Equal(new[] { "config/sellalio.hack.client.cfg", "diagnostics.txt", "worlds_local/Home.db", "worlds_local/Home.fwl" }, Entries(Directory.GetFiles(dir, "*_Worlds_*.zip").Single()));
            Assert.Matches("^Backup created: .*_Worlds_.*\\.zip$", Mod.Status(run));
        }

        [Fact]
        public void SET3_diagnostic_snapshot_is_saved_as_a_text_file()
        {
            using var run = HostRunner.Start(); World.Dismiss(run);
            Mod.Open(run, "Settings", "Backups");
            run.Click("Save diagnostic snapshot");
            string file = Directory.GetFiles(Backups(), "*_Diagnostics_*.txt").Single();
            string text = File.ReadAllText(file);
            Assert.Contains("Version: 1.4.7", text);
            Assert.Contains("Game world currently loaded: True", text);
            Assert.Contains("Local world host: True", text);
            // The snapshot must not contain this name.
            Assert.DoesNotContain("Tester", text);
            Assert.Equal("Diagnostic saved.", Mod.Status(run));
            Assert.Contains("Latest file: " + file, run.Gui());
            // A failed write names no new file: folders stand where the next snapshots would go.
            string stem = file.Substring(0, file.Length - "yyyyMMdd_HHmmss.txt".Length);
            // Folders are made for this second and the next nine, so whichever second the next
            // write lands on, its file name is already taken.
            for (int i = 0; i < 10; i++) { string next = stem + DateTime.UtcNow.AddSeconds(i).ToString("yyyyMMdd_HHmmss") + ".txt"; if (!File.Exists(next)) Directory.CreateDirectory(next); }
            run.Click("Save diagnostic snapshot");
            Assert.Contains("Latest file: " + file, run.Gui());
        }

        static string Backups() => Directory.GetDirectories(Paths.ConfigPath, "*_Backups").Single();
        static string[] Entries(string zip)
        {
            using ZipArchive a = ZipFile.OpenRead(zip);
            return a.Entries.Select(e => e.FullName).OrderBy(n => n, System.StringComparer.Ordinal).ToArray();
        }
    }
}
