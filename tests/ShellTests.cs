/*
 * Tests the menu shell on the shared world: opening and closing, tabs, window resizing, toasts,
 * the changelog and the model viewer. ShellStartTests covers what needs a fresh start: the
 * main-menu welcome, update notices, language and hotkey saving, the normal play preset, the
 * first-entry prompt and unloading. The update tests point the mod at a local manifest server
 * before it loads and plant a launcher signal file under a temporary data folder. They then poll
 * frame by frame with short sleeps until the expected text appears. Cfg reads the plugin's config
 * file so tests can check what was really saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using StandIn.Host;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace WeltaVik.Tests
{
    /// <summary>MS: the menu and its shell, on the shared world.</summary>
    public sealed class ShellTests : IClassFixture<World>
    {
        readonly HostRunner run;
        public ShellTests(World w) { run = w.Run; }

        [Fact]
        public void MS1_F1_and_Escape_open_and_close_the_menu()
        {
            run.Press("F1"); run.Wait(0.5f);
            // The plugin's private showing flag is read directly, besides the drawn title.
            Assert.True(Mod.Get<bool>(run.Plugin, "showing"));
            Assert.Contains("HACKHEIM MENU", run.Gui());
            // Opening the menu frees the cursor so the window can be clicked.
            Assert.True(Cursor.visible);
            run.Press("Escape"); run.Wait(0.5f);
            Assert.False(Mod.Get<bool>(run.Plugin, "showing"));
            Assert.DoesNotContain("HACKHEIM MENU", run.Gui());
        }

        [Fact]
        public void MS2_category_and_sub_tabs_switch_the_page()
        {
            Mod.Open(run, "Building", "Farming");
            // Building is the third category, at index 2.
            Assert.Equal(2, Mod.Get<int>(run.Plugin, "selectedCategory"));
            Assert.Contains("FARMING — PLANT SPACING GRID", run.Gui());
            Assert.Contains("HARVEST", run.Gui());
            Mod.Open(run, "Building", "Object removal");
            Assert.Contains("OBJECT REMOVAL", run.Gui());
            // Switching sub-tab replaces the page, so the farming heading HARVEST is gone.
            Assert.DoesNotContain("HARVEST", run.Gui());
            Mod.Open(run, "Creatures", "Combat arenas");
            // Combat arenas is the second sub-tab, index 1, kept by the spawner object itself.
            Assert.Equal(1, Mod.Get<int>(Mod.Get(run.Plugin, "npcSpawner"), "subtab"));
            Mod.Close(run);
        }

        [Fact]
        public void MS3_dragging_the_grip_resizes_the_window_and_saves_the_size()
        {
            Mod.Open(run, "Player");
            Rect grip = Engine.Controls.First(c => c.Text == "◢").Rect;
            // Screen.height minus y turns the GUI position, counted from the top, into mouse
            // coordinates, counted from the bottom.
            Engine.MousePosition = new Vector3(grip.center.x, Screen.height - grip.center.y, 0f);
            run.Hold("Mouse0"); run.Click("◢");
            run.Drag(120f, -90f); run.Release("Mouse0");
            // After a drag of (120, −90), the new size is written to the config at once.
            Assert.Contains("WindowWidth = 1100", Cfg(run));
            Assert.Contains("WindowHeight = 730", Cfg(run));
            Assert.Equal("Settings saved", Mod.Toast(run));
            // Far past the minimum the window stops at 790×530.
            run.Frames(1); grip = Engine.Controls.First(c => c.Text == "◢").Rect;
            Engine.MousePosition = new Vector3(grip.center.x, Screen.height - grip.center.y, 0f);
            run.Hold("Mouse0"); run.Click("◢");
            run.Drag(-900f, 900f); run.Release("Mouse0");
            Assert.Contains("WindowWidth = 790", Cfg(run));
            Assert.Contains("WindowHeight = 530", Cfg(run));
            Mod.Close(run);
        }

        [Fact]
        public void MS4_a_failed_action_shows_its_toast_with_a_countdown_until_it_expires()
        {
            Mod.Open(run, "Misc", "Camera");
            // Exporting with nothing recorded fails and raises an error toast; the frame lets it
            // draw.
            run.Click("Export path TSV"); run.Frames(1);
            string gui = run.Gui();
            Assert.Contains("ACTION FAILED", gui);
            Assert.Contains("No recorded frames to export.", gui);
            // The failed-action toast starts with five seconds left.
            Assert.Contains("5 sec.", gui);
            run.Wait(3f);
            // After three seconds, the countdown reads 2.
            Assert.Contains("2 sec.", run.Gui());
            run.Wait(2.5f);
            // After 5.5 seconds in all, the toast has expired.
            Assert.DoesNotContain("ACTION FAILED", run.Gui());
            Mod.Close(run);
        }

        [Fact]
        public void MS11_changelog_lists_releases_newest_first_in_the_chosen_language()
        {
            Mod.Open(run, "Misc", "Changelog");
            // The first "v…" label is the window's own title version; the page's follow.
            List<Version> shown = Engine.Controls.Where(c => c.Kind == "Label" && c.Text.StartsWith("v") && Version.TryParse(c.Text.Substring(1), out _))
                .Select(c => Version.Parse(c.Text.Substring(1))).Skip(1).ToList();
            // The newest release, 1.4.7, comes first.
            Assert.Equal(new Version(1, 4, 7), shown[0]);
            Assert.True(shown.Count > 10);
            // Comparing the list with its own descending sort shows every entry is in newest-first
            // order.
            Assert.Equal(shown.OrderByDescending(v => v), shown);
            Assert.Contains("Added", run.Gui());
            Assert.Contains("Fixed", run.Gui());
            run.Configure("General", "Language", "ru");
            // Two frames let the page rebuild its texts in Russian. The finally block switches
            // back and closes the menu even if an assertion fails, so later tests on the shared
            // world see English.
            try { run.Frames(2); Assert.Contains("Добавлено", run.Gui()); Assert.Contains("ПАТЧНОУТ", run.Gui()); }
            finally { run.Configure("General", "Language", "en"); Mod.Close(run); }
        }

        [Fact]
        public void MS14_model_viewer_rotates_zooms_pauses_resets_and_closes()
        {
            Mod.Open(run, "Creatures", "Creature spawner");
            // Clicking a creature opens its 3D preview; the wait gives it time to show.
            run.Click("Boar  [Enemies]"); run.Wait(0.6f);
            object viewer = Mod.Get(run.Plugin, "modelPreview");
            Rect title = Engine.Controls.First(c => c.Text == "3D • Boar").Rect;
            // Pausing stops the automatic turning, so only the drag below changes the yaw.
            run.Click("Ⅱ Pause");
            float size = title.width + 55f;
            // Works out a point inside the preview from its title's rectangle, where a press will
            // start a drag on the model.
            Vector2 centre = new Vector2(title.x - 12f + size / 2f, title.y - 7f + 35f + (size - 90f) / 2f);
            Engine.MousePosition = new Vector3(centre.x, Screen.height - centre.y, 0f);
            float yaw = Mod.Get<float>(viewer, "yaw");
            run.Hold("Mouse0");
            Engine.MousePosition += new Vector3(50f, 0f, 0f);
            run.Frames(1); run.Release("Mouse0");
            // A 50-pixel drag turns the model by 40 degrees, that is 0.8 degrees per pixel.
            Assert.Equal(yaw + 40f, Mod.Get<float>(viewer, "yaw"), 2);
            Engine.Scroll(1f); run.Frames(1);
            // Scrolling up zooms in, taking zoom below its reset value of 1.
            Assert.True(Mod.Get<float>(viewer, "zoom") < 1f);
            run.Wait(0.5f);
            // Still paused, so half a second later the yaw has not moved.
            Assert.Equal(yaw + 40f, Mod.Get<float>(viewer, "yaw"), 2);
            run.Click("↺ Reset view");
            Assert.Equal(1f, Mod.Get<float>(viewer, "zoom"));
            Assert.False(Mod.Get<bool>(viewer, "paused"));
            // The close button has no text, so it is clicked by the empty label.
            run.Click("");
            Assert.False(Mod.Get<bool>(viewer, "visible"));
            // A model whose mesh is off its root turns about the mesh, so it stays where the camera looks.
            GameObject model = new GameObject("OffsetModel");
            GameObject.CreatePrimitive(PrimitiveType.Cube).transform.SetParent(model.transform, false);
            model.transform.GetChild(0).localPosition = new Vector3(3f, 0f, 0f);
            // Opens the viewer directly on a model whose only cube sits 3 units from its root.
            Mod.Call(run.Plugin, "ShowModelPreview", model, "Offset", null); run.Wait(1f);
            Renderer shown = ((GameObject)Mod.Get(viewer, "visual")).GetComponentInChildren<MeshRenderer>();
            // The turning pivot matches the centre of the shown mesh's bounds, not the root's
            // position.
            Assert.True(Vector3.Distance(Mod.Get<Vector3>(viewer, "pivot"), shown.bounds.center) < .01f);
            // Destroys the source model and closes the viewer so nothing is left behind in the
            // shared world.
            UnityEngine.Object.Destroy(model); run.Click("");
            Mod.Close(run);
        }

        /// <summary>
        /// Reads the file from disk, so a test sees what was saved, not only what the plugin holds.
        /// </summary>
        internal static string Cfg(HostRunner run) => File.ReadAllText(((BaseUnityPlugin)run.Plugin).Config.ConfigFilePath);
    }

    /// <summary>MS: the parts of the shell that need a start of their own (main menu, first world entry, unload).</summary>
    public sealed class ShellStartTests
    {
        [Fact]
        public void MS5_main_menu_welcome_opens_the_support_page_and_closes_for_the_launch()
        {
            using var run = HostRunner.Start("menu");
            run.Wait(1f);
            // The welcome is not up after one second, but it can be clicked 2.5 seconds in.
            Assert.DoesNotContain("Support the project", run.Gui());
            run.Wait(1.5f);
            run.Click("♥  Support the project");
            // Exactly one link is opened: the support page.
            Assert.StartsWith("https://donatepay.ru/", Assert.Single(Engine.OpenedUrls));
            run.Click(""); run.Wait(1f);
            Assert.DoesNotContain("Support the project", run.Gui());
            // Once closed, the welcome does not come back while the menu stays open.
            run.Wait(5f);
            Assert.DoesNotContain("Support the project", run.Gui());
        }

        [Fact]
        public void MS6_main_menu_update_notice_shows_the_new_version_and_is_dismissed_per_version()
        {
            WithLauncherSignal(() =>
            {
                string manifest = Manifest("9.9.9");
                using var server = new ManifestServer(manifest);
                // The feed serves 9.9.9, newer than the mod's own version.
                using var run = Start("menu", server);
                Until(run, () => run.Gui().Contains("Menu v9.9.9"));
                Assert.Contains("Launcher v1.2.0", run.Gui());
                Assert.Contains("Launcher auto-update started.", run.Gui());
                // The × dismisses the notice; two frames let the window redraw without it.
                run.Click("×"); run.Frames(2);
                Assert.DoesNotContain("UPDATE AVAILABLE", run.Gui());
                // It stays dismissed while the feed still offers the same version.
                run.Wait(2f);
                Assert.DoesNotContain("UPDATE AVAILABLE", run.Gui());
                // The next poll (20 minutes later) brings a newer version: the notice comes back for it.
                File.WriteAllText(manifest, "{\"channel\":\"release\",\"version\":\"9.9.10\"}");
                Engine.Step(1200f);
                Until(run, () => run.Gui().Contains("Menu v9.9.10"));
            });
        }

        [Fact]
        public void MS7_in_world_update_toasts_come_from_the_feed_and_the_launcher_signal_six_seconds_apart()
        {
            WithLauncherSignal(() =>
            {
                using var server = new ManifestServer(Manifest("9.9.9"));
                using var run = Start("single", server);
                // Each distinct update toast, with the unscaled time at which it first appeared.
                var seen = new List<(float at, string text)>();
                // The feed answers in wall time (slower on a loaded machine), the toasts follow in simulated time.
                for (int i = 0; i < 3000 && seen.Count < 3; i++)
                {
                    string toast = Mod.Toast(run);
                    // A toast is recorded only when its text differs from the last one recorded,
                    // so one toast shown over many frames counts once.
                    if (toast.Contains("update") && (seen.Count == 0 || seen[^1].text != toast)) seen.Add((Time.unscaledTime, toast));
                    // The sleep gives the feed's worker thread wall time to answer; 3000 frames
                    // cap the wait.
                    run.Frames(1); Thread.Sleep(2);
                }
                Assert.Equal(3, seen.Count);
                Assert.Contains(seen, s => s.text.Contains("automatic update has started"));
                Assert.Contains(seen, s => s.text.Contains("Launcher update available: v1.2.0"));
                Assert.Contains(seen, s => s.text.Contains("Menu update available: v9.9.9"));
                // Consecutive toasts must be at least six seconds apart, with 0.02 s allowed for
                // frame timing; on failure, the message lists every toast seen.
                Assert.True(seen[1].at - seen[0].at >= 5.98f && seen[2].at - seen[1].at >= 5.98f, string.Join("\n", seen));
            });
        }

        [Fact]
        public void MS8_language_switch_changes_the_texts_and_is_saved()
        {
            using var run = HostRunner.Start(); World.Dismiss(run);
            Mod.Open(run, "Settings", "Language and window");
            run.Click("RU"); run.Frames(1);
            Assert.Contains("Настройки", run.Gui());
            // While the language is Russian, the quoted English tab name is gone.
            Assert.DoesNotContain("\"Settings\"", run.Gui());
            // The choice is written to the config file straight away.
            Assert.Contains("Language = ru", ShellTests.Cfg(run));
            run.Click("EN"); run.Frames(1);
            Assert.Contains("\"Player\"", run.Gui());
            Assert.Contains("Language = en", ShellTests.Cfg(run));
        }

        [Fact]
        public void MS9_rebinding_a_hotkey_captures_the_next_key_with_its_modifiers_and_saves_it()
        {
            using var run = HostRunner.Start(); World.Dismiss(run);
            Mod.Open(run, "Settings", "Hotkeys");
            run.Click("Menu and general");
            // Clicking the unset binding puts the page into key-capture mode.
            run.Click("Not set");
            Assert.Contains("Press a key...", run.Gui());
            // The other hotkeys wait meanwhile: F1 goes to the binding and leaves the menu open.
            run.Press("LeftShift+F1");
            Assert.True(Mod.Get<bool>(run.Plugin, "showing"));
            Assert.Contains("\"LeftShift + F1\"", run.Gui());
            // The key and its held modifier are saved together as one binding.
            Assert.Contains("QuickPanelKey = LeftShift + F1", ShellTests.Cfg(run));
        }

        [Fact]
        public void MS10_normal_play_preset_turns_every_cheat_and_mode_off_and_saves()
        {
            using var run = HostRunner.Start(); World.Dismiss(run);
            // Every cheat switch and the quick panel are turned on through the config, so the
            // preset has each of them to undo.
            foreach (string s in new[] { "God", "Fly", "FreeBuild", "SpeedEnabled", "ESP" }) run.Configure("Gameplay", s, "true");
            run.Configure("QuickPanel", "Enabled", "true");
            run.Press("F9");
            Mod.Open(run, "World", "Map"); run.Click("Reveal map temporarily");
            Mod.Open(run, "Misc", "Camera"); run.Click("Detached free camera");
            // Confirms the switches took effect before the preset runs.
            Assert.True(Player.m_localPlayer.InGodMode() && GameCamera.instance.m_freeFly);
            Mod.Open(run, "Settings", "Language and window");
            run.Click("Normal play preset");
            Player p = Player.m_localPlayer;
            Assert.False(p.InGodMode() || p.InDebugFlyMode() || p.NoCostCheat());
            // Run speed is back to the game's 7, so the speed multiplier is off as well.
            Assert.Equal(7f, p.m_runSpeed);
            Assert.False(GameCamera.instance.m_freeFly);
            Assert.False(Mod.Get<bool>(Mod.Get(run.Plugin, "mapTools"), "TempReveal"));
            Assert.False(Mod.Get<bool>(Mod.Get(run.Plugin, "massBuildPlanner"), "ModeEnabled"));
            string cfg = ShellTests.Cfg(run);
            // The leading newline matches each key at the start of its line, so "Enabled" cannot
            // be satisfied by "SpeedEnabled".
            foreach (string s in new[] { "God", "Fly", "FreeBuild", "SpeedEnabled", "ESP", "Enabled" }) Assert.Contains("\n" + s + " = false", cfg);
            Assert.Contains("Normal play preset", Mod.Status(run));
        }

        [Fact]
        public void MS12_first_world_entry_asks_about_profiles_and_Y_opens_the_settings()
        {
            using var run = HostRunner.Start();
            // Without Dismiss, the first-entry prompt appears within two frames.
            run.Frames(2);
            Assert.Contains("SETTINGS AND PROFILES", run.Gui());
            run.Press("F1");
            // While the prompt is up, F1 does not open the menu.
            Assert.False(Mod.Get<bool>(run.Plugin, "showing"));
            run.Press("Y"); run.Wait(0.5f);
            // Y answers the prompt by opening the menu on its settings.
            Assert.True(Mod.Get<bool>(run.Plugin, "showing"));
            Assert.Contains("\"Hotkeys\"", run.Gui());
            Assert.DoesNotContain("SETTINGS AND PROFILES", run.Gui());
        }

        [Fact]
        public void MS13_quick_panel_key_shows_and_hides_the_panel_whose_switches_act()
        {
            using var run = HostRunner.Start(); World.Dismiss(run);
            // The quick panel key starts unset, as MS9 shows with "Not set", so it is bound to F6
            // first.
            run.Configure("Hotkeys", "QuickPanelKey", "F6");
            run.Press("F6");
            Assert.Contains("QUICK PANEL", run.Gui());
            // The panel's God mode switch acts on the player just as the menu's does.
            run.Click("God mode");
            Assert.True(Player.m_localPlayer.InGodMode());
            run.Press("F6");
            Assert.DoesNotContain("QUICK PANEL", run.Gui());
        }

        [Fact]
        public void MS15_unload_restores_the_player_camera_hud_and_glow_and_unpatches()
        {
            using var run = HostRunner.Start(); World.Dismiss(run);
            // The cheats, the hidden glow, photo mode at 80° and the hidden HUD are all set, so
            // unloading has each one to undo.
            foreach (string s in new[] { "God", "Fly", "FreeBuild", "SpeedEnabled" }) run.Configure("Gameplay", s, "true");
            run.Configure("Interface", "HideQualityGlow", "true");
            Camera cam = GameCamera.instance.m_camera;
            float fov = cam.fieldOfView;
            Mod.Open(run, "Misc", "Camera");
            run.Click("Enable photo mode"); run.Click("80°"); run.Click("Hide vanilla Valheim HUD");
            // Inactive children are included, since the glow object is hidden by then and would
            // otherwise be skipped.
            GameObject glow = Player.m_localPlayer.GetComponentsInChildren<Transform>(true).First(t => t.name == "glow").gameObject;
            Assert.True(cam.fieldOfView == 80f && !Hud.instance.m_rootObject.activeSelf && !glow.activeSelf);
            var capture = typeof(GameCamera).GetMethod("UpdateMouseCapture", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            // A Harmony patch on the camera's private mouse-capture method shows the mod's patches
            // are in place before unloading.
            Assert.NotNull(HarmonyLib.Harmony.GetPatchInfo(capture));
            // Destroying the plugin's game object unloads the mod; one frame lets that finish.
            UnityEngine.Object.Destroy(((Component)run.Plugin).gameObject); run.Frames(1);
            Player p = Player.m_localPlayer;
            Assert.False(p.InGodMode() || p.InDebugFlyMode() || p.NoCostCheat());
            Assert.Equal(7f, p.m_runSpeed);
            Assert.Equal(12f, p.m_flyFastSpeed);
            Assert.Equal(fov, cam.fieldOfView);
            Assert.True(Hud.instance.m_rootObject.activeSelf && glow.activeSelf);
            // After unload, no owner keeps a patch on the method; a null patch info also counts as
            // empty.
            Assert.Empty(HarmonyLib.Harmony.GetPatchInfo(capture)?.Owners ?? new List<string>().AsReadOnly());
        }

        // The launcher (1.0.0, 1.2.0 out, updating now) signals through a file under the local application data,
        // which XDG_DATA_HOME moves here for the test.
        static void WithLauncherSignal(Action body)
        {
            // A unique temporary folder for each call keeps runs from reading each other's signal
            // file.
            string xdg = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tshell-xdg-" + Guid.NewGuid().ToString("N"))).FullName;
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", xdg);
            try
            {
                string dir = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HackheimLauncher")).FullName;
                // The signal file is key=value lines: the installed and latest versions, the
                // available and updating flags, and the start time in Unix milliseconds.
                File.WriteAllText(Path.Combine(dir, "in-game-launcher-release.txt"), "installed=1.0.0\nlatest=1.2.0\navailable=1\nupdating=1\nstarted=" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                // The body runs inside try, so the variable is cleared and the folder deleted even
                // when an assertion fails.
                body();
            }
            finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", null); Directory.Delete(xdg, true); }
        }

        static string Manifest(string version)
        {
            // A unique file for each test, so the manifest can be rewritten mid-test without
            // touching other runs.
            string file = Path.Combine(Path.GetTempPath(), "tshell-manifest-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(file, "{\"channel\":\"release\",\"version\":\"" + version + "\"}");
            return file;
        }

        // The loader would load the mod after the start wrote the feed's address into its settings.
        internal static HostRunner Start(string mode, ManifestServer server)
        {
            // lateLoad holds the plugin back, so its settings can be written before it first reads
            // them.
            HostRunner run = HostRunner.Start(mode, lateLoad: true);
            run.Configure("Updates", "ManifestUrls", server.Url + "?id={id}");
            // Loading only now means the mod's first poll goes to the local server.
            run.LoadPlugin();
            return run;
        }

        // The feed is read on a worker thread in wall time while frames run in simulated time.
        static void Until(HostRunner run, Func<bool> done)
        {
            // At most 2000 frames with 5 ms sleeps, which gives the feed at least ten seconds of
            // wall time.
            for (int i = 0; i < 2000 && !done(); i++) { run.Frames(1); Thread.Sleep(5); }
            // Checks once more, so a timeout fails with the GUI dump as its message.
            Assert.True(done(), run.Gui());
        }
    }
}
