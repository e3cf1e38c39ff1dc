/*
 * Checks the shell's own behaviour with a fresh HostRunner per test, disposed by its using block.
 * It reads private fields and calls private methods through Mod.Get and Mod.Call, and reads the
 * config text through ShellTests.Cfg. Two tests start the host twice on the same data folder to
 * see what survives a relaunch. Tests that change game state, such as the language or the player's
 * run speed, set it back before they end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using BepInEx;
using StandIn.Host;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Object = UnityEngine.Object;

namespace WeltaVik.Tests
{
    /// <summary>The rules the shell's jobs rest on: the start, language, toasts, tool exclusivity, switches, the window, GameBridge, the update check.</summary>
    public sealed class CoreTests
    {
        [Fact]
        public void Start_loader_finds_the_plugin_Awake_binds_and_creates_and_settings_outlive_the_launch()
        {
            // A new temp folder for each run, so the second Start sees only what the first one
            // saved.
            string data = Path.Combine(Path.GetTempPath(), "tshell-start-" + Guid.NewGuid().ToString("N"));
            using (var run = HostRunner.Start(dataDir: data))
            {
                Assert.Equal("WeltaVik.Plugin", run.Plugin.GetType().FullName);
                Assert.Equal("sellalio.hack.client.cfg", Path.GetFileName(((BaseUnityPlugin)run.Plugin).Config.ConfigFilePath));
                // Settings are written during the first launch and must be read back by the second
                // one.
                foreach (var (s, k, v) in new[] { ("Interface", "WindowWidth", "1000"), ("Hotkeys", "MenuKey", "F2"), ("General", "Language", "ru"), ("Gameplay", "God", "true") }) run.Configure(s, k, v);
            }
            using (var again = HostRunner.Start(dataDir: data))
            {
                Assert.Equal(1000f, Mod.Get<Rect>(again.Plugin, "window").width);
                // With the language set to ru, T returns its first argument.
                Assert.Equal("ru", Mod.Call(again.Plugin, "T", "ru", "en"));
                // Gameplay switches start off on every launch.
                Assert.Contains("\nGod = false", ShellTests.Cfg(again));
                World.Dismiss(again);
                // God was saved as true, but gameplay switches are reset on start, so the player
                // is not in god mode.
                Assert.False(Player.m_localPlayer.InGodMode());
                // F2 opens the window because the saved MenuKey took effect.
                again.Press("F2");
                Assert.True(Mod.Get<bool>(again.Plugin, "showing"));
            }
        }

        [Fact]
        public void Language_is_picked_once_from_the_game_language_then_the_Windows_culture_and_kept()
        {
            Type first = Mod.Type("FirstRunLanguage");
            // The game language decides when it names one, and the Windows culture is used only
            // when it is empty, blank or null. For example, ("English", "ru-RU") gives en, while
            // ("", "ru-RU") gives ru. Unknown values fall back to en, as with "German", "de-DE" or
            // "rus".
            foreach (var (game, windows, want) in new[] { ("Russian", "en-US", "ru"), ("Русский", "", "ru"), ("English", "ru-RU", "en"), ("", "ru-RU", "ru"),
                (null, "ru_RU", "ru"), ("  ", "de-DE", "en"), ("ru-BY", null, "ru"), ("German", null, "en"), (null, null, "en"), ("rus", "", "en") })
                Assert.Equal(want, Mod.Call(first, "Select", game, windows));
            string data = Path.Combine(Path.GetTempPath(), "tshell-lang-" + Guid.NewGuid().ToString("N"));
            // With a fresh data folder, the first launch takes Russian from the game.
            Localization.instance.SetLanguage("Russian");
            try
            {
                using (var run = HostRunner.Start(dataDir: data)) Assert.Equal("да", Mod.Call(run.Plugin, "T", "да", "yes"));
                // The game switches to English, but the second launch keeps ru because the choice
                // is stored in the config.
                Localization.instance.SetLanguage("English");
                using (var run = HostRunner.Start(dataDir: data))
                {
                    Assert.True(Mod.Get<bool>(run.Plugin, "RU"));
                    Assert.Contains("\nLanguage = ru", ShellTests.Cfg(run));
                }
            }
            finally { Localization.instance.SetLanguage("English"); }
        }

        [Fact]
        public void Toasts_one_at_a_time_with_their_title_and_time_and_the_work_toast_beneath()
        {
            using var run = HostRunner.Start(); World.Dismiss(run);
            // Runs the action, draws one frame and returns the drawn GUI text.
            string Shown(Action act) { act(); run.Frames(1); return run.Gui(); }
            object p = run.Plugin;
            string gui = Shown(() => Mod.Call(p, "ShowInfo", "Saved it"));
            Assert.True(gui.Contains("NOTIFICATION") && gui.Contains("Saved it") && gui.Contains("5 sec."));
            gui = Shown(() => Mod.Call(p, "ShowConfirmation", "Sure?"));
            // The confirmation replaces the info toast, so only one toast is shown at a time.
            Assert.True(gui.Contains("CONFIRMATION REQUIRED") && gui.Contains("10 sec.") && !gui.Contains("Saved it"));
            gui = Shown(() => Mod.Call(p, "Warn", "Broke"));
            Assert.True(gui.Contains("ACTION FAILED") && gui.Contains("5 sec.") && run.LogHas("Warning: Broke"));
            // A pending toast hides the work toast; clearing it lets the work toast through.
            gui = Shown(() => Mod.Call(p, "BeginWork", "Big job", "Counting", 10));
            // While the confirmation is pending, the work toast stays hidden.
            Assert.DoesNotContain("Big job", gui);
            gui = Shown(() => { Mod.Call(p, "ClearConfirmationToast"); Mod.Call(p, "UpdateWork", "Halfway", 5, 10, -1f); });
            // With the fraction given as -1, the percent comes from the counts: 5 of 10 is 50%.
            Assert.True(gui.Contains("Big job") && gui.Contains("Halfway") && gui.Contains("5 / 10") && gui.Contains("50%"));
            // A fraction of 0.3 overrides the count-based percent.
            Assert.Contains("30%", Shown(() => Mod.Call(p, "UpdateWork", "Halfway", 5, 10, 0.3f)));
            gui = Shown(() => Mod.Call(p, "EndWork", false, "Gave up"));
            Assert.True(gui.Contains("Gave up") && !Mod.Get<bool>(p, "IsWorkActive") && Mod.Status(run) == "Gave up");
            // The finished work toast is gone after about 3 s.
            run.Wait(3.1f);
            Assert.DoesNotContain("Big job", run.Gui());
            // Ending with no work running only reports.
            gui = Shown(() => Mod.Call(p, "EndWork", true, "Nothing ran"));
            // With no work active, EndWork sets the status but draws no toast.
            Assert.True(Mod.Status(run) == "Nothing ran" && !gui.Contains("Nothing ran"));
        }

        [Fact]
        public void Visual_tools_are_exclusive_turning_one_on_by_hotkey_turns_the_previous_off()
        {
            using var run = HostRunner.Start(); World.Dismiss(run);
            object p = run.Plugin;
            // F3 comes again at the end to check that going back to the first tool turns off the
            // one before it.
            var tools = new (string key, string field, string flag)[] { ("F3", "terrain", "ModeEnabled"), ("F9", "massBuildPlanner", "ModeEnabled"),
                ("F12", "treePlacer", "ModeEnabled"), ("F4", "farmPlanner", "IsVisible"), ("F8", "blueprintEditor", "CopyModeEnabled"), ("F3", "terrain", "ModeEnabled") };
            foreach (var t in tools)
            {
                run.Press(t.key);
                // Distinct is needed because the terrain entry appears twice in the list.
                string[] on = tools.Where(x => Mod.Get<bool>(Mod.Get(p, x.field), x.flag)).Select(x => x.key).Distinct().ToArray();
                Assert.Equal(new[] { t.key }, on);
                // A tool switched off by another stays quiet: no "mode disabled" toast covers the new one's.
                Assert.DoesNotContain("disabled", Mod.Toast(run));
            }
        }

        [Fact]
        public void Player_switches_are_written_again_to_a_new_player_object_and_the_game_values_come_back_when_off()
        {
            using var run = HostRunner.Start(); World.Dismiss(run);
            foreach (string s in new[] { "God", "Fly", "FreeBuild", "SpeedEnabled" }) run.Configure("Gameplay", s, "true");
            Player old = Player.m_localPlayer;
            // A new player object becomes the local player and the old one is destroyed, to check
            // that the switches are applied to the new object.
            Player fresh = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), old.transform.position, Quaternion.identity).GetComponent<Player>();
            fresh.SetLocalPlayer(); Object.Destroy(old.gameObject);
            run.Frames(2);
            Assert.True(fresh.InGodMode() && fresh.InDebugFlyMode() && fresh.NoCostCheat());
            // While on, run speed is 14 and fast fly speed is 20. Turned off, they go back to 7
            // and 12.
            Assert.Equal(14f, fresh.m_runSpeed, 3);
            Assert.Equal(20f, fresh.m_flyFastSpeed, 3);
            foreach (string s in new[] { "God", "Fly", "FreeBuild", "SpeedEnabled" }) run.Configure("Gameplay", s, "false");
            Assert.False(fresh.InGodMode() || fresh.InDebugFlyMode() || fresh.NoCostCheat());
            Assert.Equal(new[] { 7f, 12f }, new[] { fresh.m_runSpeed, fresh.m_flyFastSpeed });
        }

        [Fact]
        public void Window_every_category_and_sub_page_draws_without_error()
        {
            using var run = HostRunner.Start(); World.Dismiss(run);
            string[] cats = { "Player", "Items", "Building", "World", "Creatures", "Teleport", "Misc", "Settings" };
            var seen = new List<string>();
            foreach (string cat in cats)
            {
                Mod.Open(run, cat);
                // The sub-page tabs sit in the left column, below the category row.
                string[] subs = Engine.Controls.Where(c => c.Kind == "Button" && c.Rect.width == 176f).Select(c => c.Text).ToArray();
                // A category with no sub-pages is still visited once, as "cat/".
                foreach (string sub in subs.DefaultIfEmpty(null))
                {
                    if (sub != null) { run.Click(sub); run.Frames(1); }
                    seen.Add(cat + "/" + sub);
                    // The inner Trees and Terrain tabs and every hotkey group are opened too, so
                    // their drawing code runs.
                    if (sub == "Landscape") { run.Click("Trees"); run.Frames(1); run.Click("Terrain"); }
                    if (sub == "Hotkeys") foreach (string g in new[] { "Menu and general", "Markers", "Landscape", "Blueprints", "Farming", "Mass building", "Trees", "Creatures and arenas", "Object removal", "Teleport and items" })
                        { run.Click(g); run.Frames(1); run.Click("← BACK TO TOOLS"); }
                }
            }
            // The total number of pages visited, across categories with and without sub-pages.
            Assert.Equal(24, seen.Count);
            Assert.Empty(Engine.Errors);
            Assert.False(run.LogHas("UI ERROR"), string.Join("\n", run.Log.Where(l => l.Contains("ERROR"))));
        }

        [Fact]
        public void Window_key_capture_takes_a_mouse_button_with_modifiers_waits_past_a_lone_modifier_and_Escape_cancels()
        {
            using var run = HostRunner.Start(); World.Dismiss(run);
            Mod.Open(run, "Settings", "Hotkeys");
            run.Click("Menu and general");
            // The button showing the current MenuKey starts capture. Escape then cancels the
            // capture without closing the window and leaves F1 in the config.
            run.Click("F1");
            run.Press("Escape");
            Assert.True(Mod.Get<bool>(run.Plugin, "showing"));
            Assert.Equal("Rebind cancelled.", Mod.Status(run));
            Assert.Contains("MenuKey = F1\n", ShellTests.Cfg(run));
            run.Click("Not set");
            // A modifier pressed alone is not bound, and capture keeps waiting.
            run.Press("LeftAlt");
            Assert.Contains("Press a key...", run.Gui());
            run.Press("LeftAlt+Mouse1");
            // The modifier together with the mouse button is saved as one binding.
            Assert.Contains("QuickPanelKey = LeftAlt + Mouse1\n", ShellTests.Cfg(run));
            Assert.Equal("Key bound: LeftAlt + Mouse1", Mod.Status(run));
            Assert.DoesNotContain("Press a key...", run.Gui());
        }

        [Fact]
        public void GameBridge_prefers_game_types_reads_and_writes_members_and_fits_overloads_or_throws_MissingMethod()
        {
            using var run = HostRunner.Start(); World.Dismiss(run);
            Type b = Mod.Type("GameBridge");
            object T(string n) => Mod.Call(b, "Type", n);
            object Get(object t, string m) => Mod.Call(b, "Get", t, m);
            bool Set(object t, string m, object v) => (bool)Mod.Call(b, "Set", t, m, v);
            object Call(object t, string m, params object[] a) => Mod.Call(b, "Call", t, m, a);
            Assert.Same(typeof(global::Console), T("Console"));
            // A type of the same global name in another assembly must not win over the game's.
            AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("tshell_shadow"), AssemblyBuilderAccess.Run).DefineDynamicModule("m").DefineType("StandInWorld", TypeAttributes.Public).CreateType();
            Assert.Same(typeof(StandInWorld), T("StandInWorld"));
            Assert.NotNull(T("UnityEngine.Video.VideoPlayer"));
            Assert.Null(T("NoSuchGameType"));
            Player p = Player.m_localPlayer;
            Assert.Same(p, Get(typeof(Player), "m_localPlayer"));
            Assert.Same(ZNet.instance, Get(typeof(ZNet), "instance"));
            // Get returns the field's own object.
            Assert.Same(p.GetFoods(), Get(p, "m_foods"));
            Assert.True(Set(p, "m_godMode", true) && p.InGodMode() && (bool)Get(p, "m_godMode"));
            // The int 9 is written into the float field as 9f.
            Assert.True(Set(p, "m_runSpeed", 9) && p.m_runSpeed == 9f);
            // A null target, an unknown member or a null name gives null from Get and false from
            // Set, without throwing.
            Assert.True(Get(null, "m_godMode") == null && Get(p, "m_noSuch") == null && Get(p, null) == null);
            Assert.False(Set(null, "m_godMode", true) || Set(p, "m_noSuch", 1));
            Assert.True(Call(p, "SetGodMode", false) == null && !p.InGodMode());
            Assert.Null(Call(null, "SetGodMode", true));
            ZNetView view = Object.FindObjectsOfType<ZNetView>().First(v => v.IsValid());
            var got = new List<int>();
            view.Register<int>("tshell", (s, v) => got.Add(v));
            // Each call shape reaches the registered handler: a long id or an int id before the
            // method name, or the arguments passed as one array.
            Call(view, "InvokeRPC", "tshell", 1);
            Call(view, "InvokeRPC", 0L, "tshell", 2);
            Call(view, "InvokeRPC", 0, "tshell", 3);
            Call(view, "InvokeRPC", "tshell", new object[] { 4 });
            Assert.Equal(new[] { 1, 2, 3, 4 }, got);
            // An unknown method, a string where a bool is needed, a missing argument and 1.5 in
            // place of the id each end in MissingMethodException. It arrives wrapped, because
            // Mod.Call invokes through reflection.
            foreach (object[] bad in new[] { new object[] { p, "NoSuchMethod" }, new object[] { p, "SetGodMode", "yes" }, new object[] { p, "SetGodMode" }, new object[] { view, "InvokeRPC", 1.5, "tshell" } })
                Assert.IsType<MissingMethodException>(Assert.Throws<TargetInvocationException>(() => Call(bad[0], (string)bad[1], bad.Skip(2).ToArray())).InnerException);
            // The run speed is set back to 7 for later tests.
            Set(p, "m_runSpeed", 7f);
        }

        [Fact]
        public void Update_check_compares_versions_numerically_on_the_release_channel_only()
        {
            string file = Path.Combine(Path.GetTempPath(), "tshell-feed-" + Guid.NewGuid().ToString("N") + ".json");
            string J(string channel, string v) => "{\"channel\":\"" + channel + "\",\"version\":\"" + v + "\"}";
            File.WriteAllText(file, J("release", "1.4.7"));
            // The server serves the file's current contents, so rewriting the file changes the
            // next answer.
            using var server = new ManifestServer(file);
            using var run = ShellStartTests.Start("menu", server);
            object n = Mod.Get(run.Plugin, "updateNotifier");
            int polls = 1;
            string Latest()
            {
                // Waits up to 2000 frames until the server has seen the expected number of
                // requests and no answer is pending. It then returns the reported version, or ""
                // when no update is shown.
                for (int i = 0; i < 2000 && (server.Requests.Count < polls || Mod.Get(n, "pendingMod") != null); i++) { run.Frames(1); Thread.Sleep(5); }
                Assert.Equal(polls, server.Requests.Count);
                return Mod.Get<bool>(n, "ModAvailable") ? Mod.Get<string>(n, "LatestVersion") : "";
            }
            // Moving the engine on by 1200 s brings the next poll.
            string Poll(string json) { File.WriteAllText(file, json); Engine.Step(1200f); polls++; return Latest(); }
            Assert.Equal("", Latest());
            Assert.Equal("", Poll(J("release", "1.4.7.9")));
            // Parts are compared as numbers: 10 > 7, so 1.4.10 is newer, even though "1.4.10"
            // sorts before "1.4.7" as text.
            Assert.Equal("1.4.10", Poll(J("release", "1.4.10")));
            // Beta answers are ignored, and the last release result stands.
            Assert.Equal("1.4.10", Poll(J("beta", "9.0.0")));
            // The channel name is matched regardless of case, and "1.5" is reported as 1.5.0.
            Assert.Equal("1.5.0", Poll(J("Release", "1.5")));
            // A version with a leading "v" is not taken, and neither is a lower one such as 1.4.6.
            Assert.Equal("", Poll(J("release", "v2.0.0")));
            Assert.Equal("", Poll(J("release", "1.4.6")));
        }
    }
}
