/*
 * Drives the combat arena of a game plugin through a running host: each test clicks labelled GUI
 * controls, aims the crosshair, waits in game time, and then checks the characters and chests in
 * the world alongside the arena's state, which it reads by name through Mod. All ArenaTests share
 * one World fixture, so Ready puts the arena back to a known state first, and tests that change
 * settings restore them before they end. Pick, Plan, Fight and Reward are the building blocks the
 * tests combine. ArenaGuestTests starts its own host and a guest to check that a series a guest
 * asks for is granted and then refused.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StandIn.Host;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Object = UnityEngine.Object;
using static WeltaVik.Tests.CreatureTests;

namespace WeltaVik.Tests
{
    /// <summary>AR: the combat arena (Creatures → Combat arenas) and the rules its series, boundary and presets rest on.</summary>
    public sealed class ArenaTests : IClassFixture<World>
    {
        /// <summary>
        /// The runner belongs to the shared fixture, so every test acts on the same world and GUI.
        /// </summary>
        readonly HostRunner run;
        /// <summary>
        /// The spawn points sit 14 units apart on x at z 18, placed on the terrain by G.
        /// </summary>
        static Vector3 A => G(-6f, 18f);
        static Vector3 B => G(8f, 18f);
        public ArenaTests(World w) { run = w.Run; }

        /// <summary>
        /// Read again on every use, so a test always gets the arena the plugin currently holds.
        /// </summary>
        object Arena => Mod.Get(Mod.Get(run.Plugin, "npcSpawner"), "arena");
        /// <summary>
        /// The out argument writes straight into p.y, so the point returned lies at ground height
        /// for that x and z.
        /// </summary>
        static Vector3 G(float x, float z) { Vector3 p = new Vector3(x, 0f, z); Heightmap.FindHeightmap(p).GetWorldHeight(p, out p.y); return p; }
        /// <summary>
        /// Matches on a name prefix, so every boar in the world counts, whether the arena spawned
        /// it or not.
        /// </summary>
        static Character[] Of(string id) => Object.FindObjectsOfType<Character>().Where(c => c.name.StartsWith(id)).ToArray();
        /// <summary>
        /// A 6 unit radius, so a chest counts when it lands near a spawn point.
        /// </summary>
        static Container[] ChestsNear(Vector3 p) => Object.FindObjectsOfType<Container>().Where(c => Vector3.Distance(c.transform.position, p) < 6f).ToArray();
        /// <summary>
        /// Clicks only when the toggle differs from the wanted value, so calling it twice leaves
        /// the toggle as asked.
        /// </summary>
        void Set(string toggle, bool on) { if ((bool)Ctl("Toggle", toggle).Value != on) run.Click(toggle); }
        /// <summary>
        /// The tests use marker 0 for side A's spawn and marker 2 for the arena centre.
        /// </summary>
        bool Shown(int marker)
        {
            GameObject m = ((GameObject[])Mod.Get(Arena, "markers"))[marker];
            // This reads the wanted visibility, not what is drawn; a missing marker counts as
            // hidden.
            return m != null && (bool)Mod.Get(m.GetComponent(Mod.Type("RunicWorldMarker")), "wantedVisible");
        }
        /// <summary>
        /// Single throws unless exactly one config file holds the [ArenaRewards] section.
        /// </summary>
        string Cfg() => File.ReadAllText(Directory.GetFiles(run.DataDir, "*.cfg", SearchOption.AllDirectories).Single(f => File.ReadAllText(f).Contains("[ArenaRewards]")));

        void Pick(string name)
        {
            // The search narrows the list first, and the entry is clicked only when it isn't
            // already selected.
            Mod.Open(run, "Creatures", "Creature spawner"); run.Type("Search", name);
            if (!run.Gui().Contains("Selected: " + name + "\"")) run.Click(name + "  [");
            // Ends on the arena page, so callers can go straight on clicking arena controls.
            Mod.Open(run, "Creatures", "Combat arenas");
        }

        /// <summary>Only the player left in the world; arena on, no series, no boundary; side A (boar) marked, B (greyling) if asked; both sides hostile, AI off.</summary>
        void Ready(bool sideB = false)
        {
            run.MovePlayer(Vector3.zero);
            // ToArray takes a snapshot before anything is destroyed, so the loop isn't walking the
            // live list while it removes creatures.
            foreach (Character c in Character.GetAllCharacters().ToArray()) if (!c.IsPlayer()) Object.Destroy(c.gameObject);
            // Clears chests from earlier victories, so the later ChestsNear(A).Single() calls see
            // only the new one.
            foreach (Container c in ChestsNear(A)) Object.Destroy(c.gameObject);
            Pick("Boar"); Set("ENABLE arena", true);
            // The button is enabled only while a series from an earlier test is still running.
            if (Ctl("Button", "Stop staged waves").Enabled) run.Click("Stop staged waves");
            run.Click("Clear all markers and points"); run.Click("Reset arena boundary");
            // Set changes only what differs, so both sides end up hostile with AI off, whatever
            // earlier tests left.
            Set("A: friendly", false); Set("B: friendly", false); Set("A: AI enabled", false); Set("B: AI enabled", false);
            run.AimAt(A); run.Click("Set spawn A");
            // Greyling is picked after side A is marked, so A keeps the boar and B takes the
            // greyling.
            if (sideB) { Pick("Greyling"); run.AimAt(B); run.Click("Set spawn B"); }
        }

        /// <summary>
        /// One creature a wave, no growth and an 8 s gap; the sliders are set in the same order as
        /// the fields of a preset code.
        /// </summary>
        void Plan(int waves = 2) { run.SetSlider("Number of waves", waves); run.SetSlider("Starting side size", 1); run.SetSlider("Extra per side", 0); run.SetSlider("Time between waves", 8); }
        /// <summary>Starts a two-wave series of one boar a wave and kills the boars once both waves are out.</summary>
        void Fight(Action beforeKill = null)
        {
            Plan(); run.Click("START STAGED WAVES");
            // 12 s covers both waves: AR7 sees the first by 4 s and the second 8 s after that.
            run.Wait(12f);
            // Runs once both waves are out and before the kill, for example to move the player
            // away.
            beforeKill?.Invoke();
            foreach (Character c in Of("Boar")) c.SetHealth(0f);
            run.Wait(1f);
        }
        /// <summary>
        /// The item and the count are typed only for a custom reward; Save then writes them to the
        /// config.
        /// </summary>
        void Reward(bool custom, string item = "", int count = 1)
        {
            Set("Custom reward instead", custom);
            if (custom) { run.Type("Reward item prefab ID", item); run.SetSlider("Quantity", count); }
            run.Click("Save reward settings");
        }

        [Fact]
        public void AR1_Arena_toggle_switches_the_mode_and_the_markers_with_it()
        {
            Ready();
            Assert.True(Mod.Get<bool>(Arena, "ModeEnabled"));
            Assert.True(Shown(0));
            Set("ENABLE arena", false);
            Assert.False(Mod.Get<bool>(Arena, "ModeEnabled"));
            Assert.False(Shown(0));
            // With the arena off, its spawn buttons are disabled.
            Assert.False(Ctl("Button", "Set spawn A").Enabled);
            Set("ENABLE arena", true);
            Assert.True(Shown(0));
        }

        [Fact]
        public void AR2_Spawns_take_the_picked_creature_and_a_missed_centre_aim_keeps_the_old_centre()
        {
            Ready(sideB: true);
            Assert.Contains("Side A: Boar [spawn marked]   Side B: Greyling [spawn marked]", run.Gui());
            Assert.True(Vector3.Distance(Mod.Get<Vector3>(Arena, "sideBSpawn"), B) < 0.5f);
            Vector3 c = G(1f, 22f);
            run.AimAt(c); run.Click("Set center at crosshair");
            Assert.Equal("Arena center marked.", Mod.Status(run));
            Assert.True(Vector3.Distance(Mod.Get<Vector3>(Arena, "arenaCenter"), c) < 0.5f);
            // Aiming 300 units up at the sky misses the ground, so the centre stays where it was.
            run.AimAt(new Vector3(0f, 300f, 5f)); run.Click("Set center at crosshair");
            Assert.Equal("Aim at ground.", Mod.Toast(run));
            Assert.True(Vector3.Distance(Mod.Get<Vector3>(Arena, "arenaCenter"), c) < 0.5f);
            Assert.True(Shown(2));
        }

        [Fact]
        public void AR3_Clear_center_hide_show_and_clear_all_markers()
        {
            Ready();
            run.AimAt(G(1f, 22f)); run.Click("Set center at crosshair");
            run.Click("Clear center");
            Assert.False(Shown(2)); Assert.True(Shown(0));
            run.Click("Hide markers");
            Assert.False(Shown(0));
            run.Click("Show markers");
            Assert.True(Shown(0));
            run.Click("Clear all markers and points");
            Assert.False(Shown(0));
            // A dash stands for a side with no spawn marked.
            Assert.Contains("Side A: —   Side B: —", run.Gui());
        }

        [Fact]
        public void AR4_Corner_key_marks_four_corners_circle_drag_sets_a_radius_and_reset_clears()
        {
            // The window is closed so the key presses below go to the world.
            Ready(); Mod.Close(run);
            object b = Mod.Get(Arena, "boundary");
            // Alt and left click at each corner of a 10 by 10 square around (0, 20).
            foreach (Vector3 p in new[] { G(-5f, 15f), G(5f, 15f), G(5f, 25f), G(-5f, 25f) }) { run.AimAt(p); run.Press("LeftAlt+Mouse0"); }
            Assert.Equal("FourCorners", Mod.Get(b, "Shape").ToString());
            Assert.True(Mod.Get<bool>(b, "Complete"));
            Assert.Contains("corner 4/4", Mod.Toast(run));
            // Dragging from (0, 20) to (8, 20) gives a radius equal to that distance, 8, accepted
            // within half a unit.
            run.AimAt(G(0f, 20f)); run.Hold("LeftAlt+LeftShift+Mouse0");
            run.AimAt(G(8f, 20f)); run.Release("LeftAlt+LeftShift+Mouse0");
            Assert.Equal("Circle", Mod.Get(b, "Shape").ToString());
            Assert.InRange(Mod.Get<float>(b, "CircleRadius"), 7.5f, 8.5f);
            Assert.StartsWith("Circular arena: radius 8", Mod.Toast(run));
            // The window is reopened so the reset button can be clicked.
            Mod.Open(run, "Creatures", "Combat arenas");
            run.Click("Reset arena boundary");
            Assert.Contains("Boundary mode: Unset", run.Gui());
        }

        [Fact]
        public void AR5_Side_behaviour_is_applied_to_this_arenas_creatures()
        {
            Ready(sideB: true);
            // Two per side means four creatures, which matches the count in the status line.
            run.SetSlider("Wave size", 2); run.Click("SPAWN BOTH SIDES");
            Set("A: friendly", true); Set("A: AI enabled", true);
            run.Click("Apply behaviour to this arena's creatures");
            // Behaviour changes creatures that are already there: side A becomes Players with AI
            // on, and side B keeps Undead with AI off.
            Assert.All(Of("Boar"), c => { Assert.Equal(Character.Faction.Players, c.m_faction); Assert.True(c.GetComponent<MonsterAI>().enabled); });
            Assert.All(Of("Greyling"), c => { Assert.Equal(Character.Faction.Undead, c.m_faction); Assert.False(c.GetComponent<MonsterAI>().enabled); });
            Assert.Equal("Behaviour updated for creatures: 4", Mod.Status(run));
        }

        [Fact]
        public void AR6_Side_and_both_side_waves_spawn_at_their_marks_with_size_and_level()
        {
            Ready(sideB: true);
            run.SetSlider("Wave size", 3); run.SetSlider("Level", 3);
            run.Click("SPAWN SIDE A WAVE");
            Assert.Equal(3, Of("Boar").Length);
            // Level 3 comes from the slider; hostile boars keep ForestMonsters and stay within 8
            // units of mark A.
            Assert.All(Of("Boar"), c => { Assert.True(Vector3.Distance(c.transform.position, A) < 8f); Assert.Equal(3, c.GetLevel()); Assert.Equal(Character.Faction.ForestMonsters, c.m_faction); });
            Assert.Equal("Spawned NPC: 3", Mod.Status(run));
            run.Click("SPAWN BOTH SIDES");
            // Both sides adds three more boars to the three already there, and three greylings.
            Assert.Equal(6, Of("Boar").Length);
            Assert.Equal(3, Of("Greyling").Length);
            Assert.All(Of("Greyling"), c => { Assert.True(Vector3.Distance(c.transform.position, B) < 8f); Assert.Equal(Character.Faction.Undead, c.m_faction); });
        }

        [Fact]
        public void AR7_Staged_series_runs_its_waves_to_victory_with_the_wave_count_locked()
        {
            Ready();
            // Wins are compared with this starting count because the fixture keeps them from
            // earlier tests.
            int wins = Mod.Get<int>(Arena, "victories");
            // A wave larger than the alive cap could never come, so the series does not start.
            run.SetSlider("Starting side size", 12); run.SetSlider("Arena alive cap", 10);
            run.Click("START STAGED WAVES");
            Assert.StartsWith("A wave is larger than the arena alive cap", Mod.Toast(run));
            // With a cap of 65, Plan's one-boar waves fit.
            run.SetSlider("Arena alive cap", 65);
            Plan(); run.Click("START STAGED WAVES");
            Assert.Contains("Staged encounter armed", Mod.Status(run));
            // The wave count and the start button stay locked while the series runs.
            Assert.False(Ctl("HorizontalSlider", "Number of waves").Enabled);
            Assert.False(Ctl("Button", "START STAGED WAVES").Enabled);
            run.Wait(4f);
            Assert.Single(Of("Boar"));
            // 12 s in total: the second wave comes 8 s after the first.
            run.Wait(8f);
            Assert.Equal(2, Of("Boar").Length);
            foreach (Character c in Of("Boar")) c.SetHealth(0f);
            run.Wait(1f);
            Assert.Equal("Victory! A reward chest appeared in the arena.", Mod.Toast(run));
            Assert.Contains("Local host victories: " + (wins + 1), run.Gui());
            // The controls unlock again once the victory ends the series.
            Assert.True(Ctl("HorizontalSlider", "Number of waves").Enabled);
        }

        [Fact]
        public void AR8_Pause_holds_the_next_wave_and_resume_lets_it_come()
        {
            Ready(); Plan(); run.Click("START STAGED WAVES");
            run.Click("Pause encounter");
            Assert.Equal("Encounter paused", Mod.Toast(run));
            // The 5 s pause outlasts the 4 s in which AR7 sees the first wave come.
            run.Wait(5f);
            Assert.Empty(Of("Boar"));
            run.Click("Resume encounter");
            run.Wait(4f);
            Assert.Single(Of("Boar"));
            // Stopped so the next test doesn't find a running series.
            run.Click("Stop staged waves");
        }

        [Fact]
        public void AR9_Stop_ends_the_series_before_any_wave()
        {
            Ready(); Plan(); run.Click("START STAGED WAVES");
            run.Click("Stop staged waves");
            Assert.Contains("Staged waves stopped.", run.Gui());
            run.Wait(5f);
            Assert.Empty(Of("Boar"));
            Assert.True(Ctl("Button", "START STAGED WAVES").Enabled);
        }

        [Fact]
        public void AR10_Series_HUD_shows_the_waves_on_the_chosen_side_or_not_at_all()
        {
            Ready(); Plan(); run.Click("START STAGED WAVES");
            run.Click("Left"); Mod.Close(run);
            // A hidden window makes this label the series HUD only.
            GuiControl hud = Ctl("Label", "ARENA · PROGRESS");
            Assert.True(hud.Rect.x < 50f);
            // Before the first wave the HUD reads 0 of 2.
            Assert.Contains(Engine.Controls, c => c.Kind == "Label" && c.Text == "Wave 0/2 · waves left: 2");
            // Frames(1) waits one frame so the HUD is drawn at its new place.
            Mod.Open(run, "Creatures", "Combat arenas"); run.Click("Right"); run.Frames(1);
            Assert.True(Ctl("Label", "ARENA · PROGRESS").Rect.x > Screen.width / 2f);
            run.Click("Hidden"); run.Frames(1);
            Assert.DoesNotContain(Engine.Controls, c => (c.Text ?? "").Contains("ARENA · PROGRESS"));
            // The HUD is set back to Right and the series stopped, so the shared world is left as
            // later tests expect.
            run.Click("Right"); run.Click("Stop staged waves");
        }

        [Fact]
        public void AR11_Custom_reward_is_saved_to_the_settings()
        {
            Ready(); Reward(true, "Amber", 7);
            Assert.Equal("Settings saved", Mod.Toast(run));
            string cfg = Cfg();
            Assert.Contains("CustomReward = true", cfg); Assert.Contains("PrefabId = Amber", cfg); Assert.Contains("Count = 7", cfg);
            // The default reward is restored for later tests.
            Reward(false);
        }

        [Fact]
        public void AR12_Victory_chest_holds_the_configured_reward_and_vanishes_once_emptied_and_closed()
        {
            Ready(); Reward(true, "Ruby", 3);
            Fight();
            Container chest = ChestsNear(A).Single();
            Assert.Equal(new[] { "Ruby:3" }, chest.GetInventory().GetAllItems().Select(i => i.m_dropPrefab.name + ":" + i.m_stack));
            // The player stands one unit behind the chest, opens it and takes everything.
            run.MovePlayer(chest.transform.position + Vector3.back); run.Use("piece_chest_wood"); run.Wait(0.5f);
            run.Take(); run.Wait(0.5f);
            // An emptied chest stays while it is still open.
            Assert.True(chest != null);
            run.Use("piece_chest_wood"); run.Wait(1f);
            // Unity's == null is true for a destroyed object, so this shows that closing the
            // emptied chest removed it.
            Assert.True(chest == null);
            Reward(false);
        }

        [Fact]
        public void AR13_Preset_slots_save_to_the_settings_and_load_back()
        {
            // Slot 2 holds 7 waves, and the saved line lists them after the HAR1 tag in Plan's
            // order: 7, 1, 0, 8.
            Ready(); run.Click("2"); Plan(7);
            run.Click("Save slot");
            Assert.Contains("Slot2 = HAR1|7|1|0|8|", Cfg());
            run.SetSlider("Number of waves", 4);
            run.Click("Load slot");
            Assert.Equal("Arena preset loaded", Mod.Toast(run));
            Assert.Contains("Number of waves: 7", run.Gui());
            // Slot 3 was never saved, so loading it fails and nothing changes.
            run.Click("3"); run.Click("Load slot");
            Assert.Equal("Empty or invalid preset", Mod.Toast(run));
            // Slot 1 is selected again for later tests.
            run.Click("1");
        }

        [Fact]
        public void AR14_Remove_arena_creatures_takes_two_clicks_and_spares_wild_ones()
        {
            Ready(); run.SetSlider("Wave size", 2); run.Click("SPAWN SIDE A WAVE");
            // Put is the helper from CreatureTests; it places a boar the arena didn't spawn.
            Character wild = Put("Boar", 20f, 20f);
            // The first click only asks for confirmation, so all three boars remain.
            run.Click("Remove arena-spawned creatures only");
            Assert.Equal(3, Of("Boar").Length);
            // The creatures go on the second click; Frames(1) lets Unity finish destroying them
            // before the count.
            run.Click("Remove arena-spawned creatures only"); run.Frames(1);
            Assert.Equal(new[] { wild }, Of("Boar"));
            Assert.Equal("Arena creatures removed: 2", Mod.Status(run));
        }

        [Fact]
        public void Victory_pays_scaled_coins_once_and_nothing_to_a_participant_who_left()
        {
            Ready(); Reward(false);
            Fight();
            Container chest = ChestsNear(A).Single();
            // The default reward for this two-wave, one-boar series is 25 coins.
            Assert.Equal(new[] { "Coins:25" }, chest.GetInventory().GetAllItems().Select(i => i.m_dropPrefab.name + ":" + i.m_stack));
            int wins = Mod.Get<int>(Arena, "victories");
            // The player is moved to (-50, 0, -50) before the kill, so the player has left the
            // arena when the series ends.
            Fight(() => run.MovePlayer(new Vector3(-50f, 0f, -50f)));
            Assert.Equal("Series completed without reward: participant died or left the arena.", Mod.Toast(run));
            Assert.Equal(wins, Mod.Get<int>(Arena, "victories"));
            // No second chest: the only one near A is from the first victory.
            Assert.Single(ChestsNear(A));
        }

        [Fact]
        public void Boundary_takes_only_convex_corners_and_contains_by_shape()
        {
            // true allows a non-public constructor, so the boundary is tested apart from the
            // arena.
            object b = Activator.CreateInstance(Mod.Type("ArenaBoundary"), true);
            bool Add(float x, float z) => (bool)Mod.Call(b, "AddCorner", new Vector3(x, 0f, z));
            // (0.2, 0) lies too near the first corner and is rejected.
            Assert.True(Add(0f, 0f)); Assert.False(Add(0.2f, 0f));
            Assert.True(Add(10f, 0f)); Assert.True(Add(10f, 10f));
            // (20, 5) and (5, 3) would not leave a convex shape with the three corners taken, so
            // both are rejected and the count stays 3.
            Assert.False(Add(20f, 5f)); Assert.False(Add(5f, 3f));
            Assert.Equal(3, Mod.Get<int>(b, "CornerCount"));
            Assert.True(Add(0f, 10f));
            // (5, 0, 5) is the mean of the four corners (0,0), (10,0), (10,10) and (0,10).
            Assert.Equal(new Vector3(5f, 0f, 5f), Mod.Get<Vector3>(b, "Center"));
            // y = 9 doesn't matter; x 5 and z 9 lie inside the square.
            Assert.True((bool)Mod.Call(b, "Contains", new Vector3(5f, 9f, 9f)));
            Assert.False((bool)Mod.Call(b, "Contains", new Vector3(11f, 0f, 5f)));
            Mod.Call(b, "BeginCircle", new Vector3(50f, 0f, 50f)); Mod.Call(b, "SetRadius", 6f);
            Assert.Equal(new Vector3(50f, 0f, 50f), Mod.Get<Vector3>(b, "Center"));
            // (54, 54) lies √32 ≈ 5.66 from the centre, inside radius 6.
            Assert.True((bool)Mod.Call(b, "Contains", new Vector3(54f, 0f, 54f)));
            // Once the shape is a circle, the old square no longer counts, so (5, 5) is outside.
            Assert.False((bool)Mod.Call(b, "Contains", new Vector3(5f, 0f, 5f)));
        }

        [Fact]
        public void Preset_code_round_trips_and_a_bad_code_changes_nothing()
        {
            Ready(); Plan(9); Set("A: friendly", true);
            run.Click("Copy code");
            // Copy code puts the code in Unity's system clipboard.
            string code = GUIUtility.systemCopyBuffer;
            Assert.StartsWith("HAR1|9|1|0|8|", code);
            Plan(3); Set("A: friendly", false);
            // The text field labelled Saves difficulty is where a code is pasted before import.
            run.Type("Saves difficulty", code); run.Click("Import code");
            Assert.Equal("Preset imported", Mod.Toast(run));
            Assert.Contains("Number of waves: 9", run.Gui());
            Assert.True((bool)Ctl("Toggle", "A: friendly").Value);
            string[] f = code.Split('|');
            // The bad codes are a HAR2 tag, 31 waves, the first 11 fields alone, and those 11
            // fields with a twelfth field of 2.
            foreach (string bad in new[] { "HAR2" + code.Substring(4), code.Replace("HAR1|9|", "HAR1|31|"), string.Join("|", f.Take(11)), string.Join("|", f.Take(11)) + "|2" })
            {
                run.Type("Saves difficulty", bad); run.Click("Import code");
                Assert.Equal("Invalid preset code", Mod.Toast(run));
                // After each rejection the imported 9 waves are still in place.
                Assert.Contains("Number of waves: 9", run.Gui());
            }
            // A friendly is switched back off for later tests.
            Set("A: friendly", false);
        }
    }

    /// <summary>AR-15 on its own host and guest (a fresh start would tear down the shared world of ArenaTests).</summary>
    public sealed class ArenaGuestTests
    {
        [Fact]
        public void AR15_Guest_sees_the_hosts_series_scheduled_completed_and_refused()
        {
            // The host and guest get a free port of their own, apart from the shared fixture.
            int port = Guest.FreePort();
            using var host = HostRunner.Start("host", port: port, playerName: "Hosty");
            World.Dismiss(host);
            using var guest = new Guest(host, port, "Gus");
            guest.Wait(2);
            object rights = Mod.Get(host.Plugin, "terrainPermissions");
            // The guest is the host's only peer; its uid is the key for the grants.
            long id = ZNet.instance.GetPeers().Single().m_uid;
            // The guest is granted the arena right before it sends any commands.
            Mod.Call(rights, "SetGrant", id, "arena", true);
            // The guest script opens the menu, picks a boar, enables the arena, marks spawn A and
            // starts a two-wave series with 8 s gaps.
            foreach (string line in new[] { "press F1", "wait 0.5", "click Creatures", "click Refresh", "click Boar  [", "click Combat arenas", "click ENABLE arena",
                "aim 0 0 25", "click Set spawn A", "slider Number of waves = 2", "slider Time between waves = 8", "click START STAGED WAVES", "wait 1" }) guest.Do(line);
            // Polls for up to 30 s until the guest's log shows the series completed.
            for (int i = 0; i < 30 && !guest.Log().Contains("ARENA_SERIES completed"); i++) guest.Wait(1);
            string log = guest.Log(), gui = string.Join("\n", guest.Do("gui"));
            // The lower bound of 0 also requires the scheduled line to exist, and the upper bound
            // requires it to come before the completed line.
            Assert.InRange(log.IndexOf("OK: ARENA_SERIES scheduled 2 waves"), 0, log.IndexOf("OK: ARENA_SERIES completed 2 waves"));
            Assert.Contains("Label \"OK: ARENA_SERIES completed 2 waves\"", gui);
            Assert.DoesNotContain("Button \"START STAGED WAVES\" (disabled)", gui);
            // The host takes the grant back without telling the guest yet (right after a poll), so the guest still asks.
            IDictionary seen = (IDictionary)Mod.Get(rights, "modLastSeen");
            object last = seen[id];
            // Waits up to 10 s for the guest's last-seen entry to change, so the grant is removed
            // just after a poll.
            for (int i = 0; i < 100 && Equals(seen[id], last); i++) host.Wait(0.1f);
            ((HashSet<string>)((IDictionary)Mod.Get(rights, "granted"))[id]).Remove("arena");
            guest.Do("click START STAGED WAVES"); guest.Wait(1);
            gui = string.Join("\n", guest.Do("gui"));
            // The guest still presses start because its button stays enabled, and the host refuses
            // the request.
            Assert.Contains("DENIED: host permission required for arena (ARENA_SERIES)", gui);
            Assert.DoesNotContain("Button \"START STAGED WAVES\" (disabled)", gui);
        }
    }
}
