/*
 * Tests of the world pages and the piece catalogue, each driven through the host's menu and
 * checked against the game's singletons and the toast and status text. They cover local and world
 * time, weather, random events, area maintenance and the map key. Maintenance tests place worn
 * walls and drops at separate corners, age the drops by stepping the engine 11 minutes, and scan.
 * They then click EXECUTE twice, because the first click only arms the action. WorldNetworkTests
 * stays outside the shared World fixture because it needs its own host with a connected guest.
 */
using System;
using System.Linq;
using StandIn.Host;
using UnityEngine;
using Xunit;
using Engine = UnityEngine.StandIn.Engine;

namespace WeltaVik.Tests
{
    /// <summary>WO: time, weather, events, area maintenance and the map; PC: the building piece catalogue.</summary>
    public sealed class WorldTests : IClassFixture<World>
    {
        readonly HostRunner run;
        public WorldTests(World w) { run = w.Run; }

        /// <summary>
        /// Instantiates the prefab registered under id in ZNetScene, at the given position and with
        /// no rotation.
        /// </summary>
        static GameObject Spawn(string id, Vector3 at) => UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(id), at, Quaternion.identity);
        static WearNTear Worn(Vector3 at, float damage)
        {
            WearNTear w = Spawn("woodwall", at).GetComponent<WearNTear>();
            // Blunt damage on a fresh wood wall: 100 leaves it at 50 % health, as WO7 asserts.
            HitData hit = new HitData(); hit.m_damage.m_blunt = damage; w.Damage(hit);
            return w;
        }
        // Maintenance page at a quiet spot, with its settings; the clock then runs 11 minutes so drops age.
        void Maintenance(float radius, float below, float minutes, string filter)
        {
            // Sets only the sliders and the name filter. Choosing the action and scanning are left
            // to each test, and an empty filter clears one typed earlier.
            Mod.Open(run, "World", "Maintenance");
            run.SetSlider("Radius", radius); run.SetSlider("Repair if health below", below);
            run.SetSlider("Drops older than", minutes); run.Type("Name filter", filter);
        }
        /// <summary>
        /// 660 s is 11 minutes, so drops spawned before Age are older than a 10 minute limit, while
        /// drops spawned after it stay young.
        /// </summary>
        static void Age() => Engine.Step(660f);
        /// <summary>
        /// The first click arms a confirmation and the second carries it out; WO8 shows health
        /// unchanged after a single click.
        /// </summary>
        void Twice(string text) { run.Click(text); run.Click(text); }

        [Fact]
        public void WO1_Local_preview_sets_the_hour_on_this_client_shown_as_HH_MM_then_resets()
        {
            Mod.Open(run, "World", "Time and weather");
            run.SetSlider(" h", 6.5f);
            run.Click("Local preview");
            EnvMan env = EnvMan.instance;
            Assert.True(env.m_debugTimeOfDay);
            // 6.5 h is stored as a day fraction, 6.5 / 24 ≈ 0.2708, and shown as 06:30.
            Assert.Equal(6.5f / 24f, env.m_debugTime, 4);
            Assert.Equal("Time set to 06:30 (local preview)", Mod.Toast(run));
            run.Frames(1);
            Assert.Contains(", 06:30 / ", run.Gui());
            run.Click("Reset local time");
            Assert.False(env.m_debugTimeOfDay);
            Assert.Equal("Normal time resumed.", Mod.Toast(run));
        }

        [Fact]
        public void WO2_Change_world_clock_moves_the_world_time_to_the_chosen_hour()
        {
            Mod.Open(run, "World", "Time and weather");
            run.Click("Reset local time");
            double before = ZNet.instance.GetTimeSeconds();
            run.Click("Dusk"); run.Click("Change world clock (host only)");
            Assert.Equal("Time set to 18:00", Mod.Toast(run));
            // The world clock may only move forward, by less than one 1800 s day.
            Assert.InRange(ZNet.instance.GetTimeSeconds() - before, 0.0, 1800.0);
            run.Frames(1);
            Assert.Contains(", 18:00 / ", run.Gui());
        }

        [Fact]
        public void World_clock_maps_the_shown_hour_to_the_raw_day_and_never_runs_back_while_preview_keeps_it()
        {
            Mod.Open(run, "World", "Time and weather");
            run.Click("Reset local time");
            ZNet net = ZNet.instance;
            // Each button maps to a raw fraction of an 1800 s day and a shown hour: Dawn 0.15 →
            // 06:00, Dusk 0.85 → 18:00, Midnight 0 → 00:00. So the shown hour is not the raw
            // fraction times 24.
            foreach (var (button, raw, shown) in new[] { ("Dawn", .15, "06:00"), ("Dusk", .85, "18:00"), ("Midnight", 0.0, "00:00") })
            {
                double before = net.GetTimeSeconds();
                run.Click(button); run.Click("Change world clock");
                double now = net.GetTimeSeconds();
                Assert.InRange(now - before, 0.0, 1800.0);
                // now % 1800 / 1800 is the raw fraction of the current day, compared to two
                // decimals; after Dusk it must be 0.85.
                Assert.Equal(raw, now % 1800.0 / 1800.0, 2);
                run.Frames(1);
                Assert.Contains(", " + shown + " / ", run.Gui());
            }
            run.Click("Dusk"); run.Click("Local preview");
            // Local preview uses the shown hour directly: Dusk is 18 / 24 = 0.75, not the raw
            // 0.85.
            Assert.Equal(.75f, EnvMan.instance.m_debugTime, 4);
            run.Click("Reset local time");
        }

        [Fact]
        public void WO3_A_weather_button_sets_the_local_weather_and_reset_restores_the_cycle()
        {
            Mod.Open(run, "World", "Time and weather");
            run.Click("Snow Storm");
            // The button label contains a space, while the environment name it sets does not.
            Assert.Equal("SnowStorm", EnvMan.instance.m_debugEnv);
            Assert.Equal("Weather set: Snow Storm", Mod.Toast(run));
            run.Frames(1);
            Assert.Contains(" / Snow Storm", run.Gui());
            run.Click("Reset normal weather");
            Assert.Equal("", EnvMan.instance.m_debugEnv);
            Assert.Equal("Normal weather restored.", Mod.Toast(run));
        }

        [Fact]
        public void WO5_Start_event_needs_two_clicks_and_starts_it_at_the_player()
        {
            Mod.Open(run, "World", "Time and weather");
            run.Click("skeletons");
            // The first click only arms the start, so no event is running yet.
            run.Click("Start selected event near player");
            Assert.Null(RandEventSystem.instance.GetCurrentRandomEvent());
            run.Click("Start selected event near player");
            RandomEvent ev = RandEventSystem.instance.GetCurrentRandomEvent();
            Assert.Equal("skeletons", ev.m_name);
            // The event must sit exactly at the local player's position, and it is reset
            // afterwards so later tests begin with no event.
            Assert.Equal(Player.m_localPlayer.transform.position, ev.m_pos);
            RandEventSystem.instance.ResetRandomEvent();
        }

        [Fact]
        public void WO6_Reset_event_stops_the_running_event()
        {
            // The event is started directly through RandEventSystem, so only the Reset event
            // button is under test.
            RandEventSystem.instance.SetRandomEvent(RandEventSystem.instance.m_events[0], Vector3.zero);
            Mod.Open(run, "World", "Time and weather");
            run.Click("Reset event");
            Assert.Null(RandEventSystem.instance.GetCurrentRandomEvent());
            Assert.Equal("Event reset requested.", Mod.Status(run));
        }

        [Fact]
        public void WO7_Scan_counts_damaged_pieces_and_old_drops_and_changes_nothing()
        {
            Vector3 at = new Vector3(-40f, 0f, 40f);
            run.MovePlayer(at);
            WearNTear wall = Worn(at + new Vector3(3f, 0f, 0f), 100f);
            GameObject old = Spawn("Stone", at + Vector3.forward * 3f);
            Age();
            // This second stone is spawned after Age and is too young, so the scan counts one
            // damaged wall and one old drop.
            Spawn("Stone", at + Vector3.back * 3f);
            Maintenance(16f, .95f, 10f, "");
            run.Click("SCAN AREA");
            Assert.Equal("Scan complete. Damaged: 1; older drops: 1", Mod.Status(run));
            Assert.Contains("• Stone × 1", run.Gui());
            // Scanning must leave the wall at 50 % and the old stone in place. Unity's overloaded
            // != treats a destroyed object as null.
            Assert.Equal(.5f, wall.GetHealthPercentage());
            Assert.True(old != null);
        }

        [Fact]
        public void WO8_Execute_twice_repairs_the_damaged_pieces_or_removes_the_old_drops()
        {
            Vector3 at = new Vector3(40f, 0f, 40f);
            run.MovePlayer(at);
            WearNTear wall = Worn(at + new Vector3(3f, 0f, 0f), 100f);
            GameObject old = Spawn("Stone", at + Vector3.forward * 3f);
            Age();
            Maintenance(16f, .95f, 10f, "");
            // Repair structures is selected before scanning. One EXECUTE changes nothing, and the
            // second repairs the wall to full.
            run.Click("Repair structures"); run.Click("SCAN AREA");
            run.Click("EXECUTE");
            Assert.Equal(.5f, wall.GetHealthPercentage());
            run.Click("EXECUTE"); run.Wait(1f);
            Assert.Equal(1f, wall.GetHealthPercentage());
            Assert.Equal("Changed/requested: 1; skipped: 0; errors: 0", Mod.Status(run));
            // Switches to loot cleanup and rescans. The final Repair structures click selects the
            // repair action again for later tests.
            run.Click("Old loot cleanup"); run.Click("SCAN AREA");
            Twice("EXECUTE"); run.Wait(1f);
            Assert.True(old == null);
            run.Click("Repair structures");
        }

        [Fact]
        public void WO9_Cancel_stops_the_running_job_and_keeps_what_was_done()
        {
            Vector3 at = new Vector3(40f, 0f, -40f);
            run.MovePlayer(at);
            // 30 resin drops on a 6 × 5 grid, 1 m apart, from (-3, -3) to (2, 1) around at.
            GameObject[] drops = Enumerable.Range(0, 30).Select(i => Spawn("Resin", at + new Vector3(i % 6 - 3f, 0f, i / 6 - 3f))).ToArray();
            Age();
            Maintenance(16f, .95f, 10f, "");
            run.Click("Old loot cleanup"); run.Click("SCAN AREA");
            Twice("EXECUTE"); run.Click("Cancel pending actions");
            Assert.Equal("Cancelled; completed changes remain.", Mod.Status(run));
            int left = drops.Count(d => d != null);
            run.Wait(1f);
            // Cancel right after the confirming click must leave between 20 and 29 of the 30, so
            // at least one and at most ten were removed. The second count shows none go
            // afterwards.
            Assert.InRange(left, 20, 29);
            Assert.Equal(left, drops.Count(d => d != null));
            run.Click("Repair structures");
        }

        [Fact]
        public void Maintenance_filters_by_health_age_and_name_and_takes_at_most_64_per_run()
        {
            Vector3 at = new Vector3(-40f, 0f, -40f);
            run.MovePlayer(at);
            // Walls at 80 % and at 50 % health, so a 0.6 threshold counts only the second.
            Worn(at + new Vector3(3f, 0f, 0f), 40f); Worn(at + new Vector3(-3f, 0f, 0f), 100f);   // 80 % and 50 %
            // 70 stones on a 10 × 7 grid. With the aged resin they make the 71 old drops, and the
            // young stone is never counted.
            GameObject[] stones = Enumerable.Range(0, 70).Select(i => Spawn("Stone", at + new Vector3(i % 10 - 5f, 0f, i / 10 - 4f))).ToArray();
            Spawn("Resin", at + Vector3.forward * 5f);
            Age();
            GameObject young = Spawn("Stone", at + Vector3.back * 6f);
            Maintenance(16f, .6f, 10f, "");
            run.Click("SCAN AREA");
            Assert.Equal("Scan complete. Damaged: 1; older drops: 71", Mod.Status(run));
            // A 60 minute limit makes every drop too young, even though the filter matches the
            // resin.
            Maintenance(16f, .95f, 60f, "resin");
            run.Click("SCAN AREA");
            Assert.Equal("Scan complete. Damaged: 0; older drops: 0", Mod.Status(run));
            // Filtering by Stone leaves 70 drops. A run takes at most 64, so 70 − 64 = 6 stones
            // remain.
            Maintenance(16f, .95f, 10f, "Stone");
            run.Click("Old loot cleanup"); run.Click("SCAN AREA");
            Assert.Equal("Scan complete. Damaged: 0; older drops: 70", Mod.Status(run));
            Twice("EXECUTE"); run.Wait(6f);
            Assert.Equal(6, stones.Count(s => s != null));
            Assert.True(young != null);
            run.Click("Repair structures");
        }

        [Fact]
        public void WO10_Map_key_reveals_the_whole_map_and_restores_it_and_legacy_pins_are_renamed()
        {
            run.Configure("Hotkeys", "MapKey", "F7");
            Mod.Close(run);
            Minimap map = Minimap.instance;
            // The explored count is taken before F7, so the second press can be shown to return
            // exactly the earlier state rather than clear everything.
            int explored = map.m_explored.Count(e => e);
            // A pin is added with the old tag in its name, and after 2.5 s its name must carry the
            // new tag.
            Minimap.PinData pin = map.AddPin(new Vector3(5f, 0f, 5f), Minimap.PinType.Icon0, "[EvroNex POI] Camp", true, false);
            run.Press("F7");
            Assert.All(map.m_explored, Assert.True);
            run.Press("F7");
            Assert.Equal(explored, map.m_explored.Count(e => e));
            Assert.Equal("Map restored to what was explored.", Mod.Toast(run));
            run.Wait(2.5f);
            Assert.Equal("[HackHeim POI] Camp", pin.m_name);
        }

        [Fact]
        public void PC1_Piece_catalogue_searches_and_opens_a_piece_in_the_3D_viewer()
        {
            Mod.Open(run, "Building", "3D piece catalogue");
            run.Type("Search", "floor");
            string gui = run.Gui();
            // The floor piece must be listed with its prefab id, and unrelated pieces such as the
            // workbench must drop out.
            Assert.Contains("Wood floor 2x2  [wood_floor]", gui);
            Assert.DoesNotContain("Workbench", gui);
            run.Click("Wood floor 2x2");
            object preview = Mod.Get(run.Plugin, "modelPreview");
            Assert.True(Mod.Get<bool>(preview, "Visible"));
            run.Wait(0.5f);
            Assert.Contains("3D • Wood floor 2x2", run.Gui());
            // Clicking the same entry again hides the viewer, and the search is cleared for later
            // tests.
            run.Click("Wood floor 2x2");
            Assert.False(Mod.Get<bool>(preview, "Visible"));
            run.Type("Search", "");
        }
    }

    /// <summary>WO-4: a host pushes its weather to a guest that runs the mod.</summary>
    public sealed class WorldNetworkTests
    {
        [Fact]
        public void WO4_Host_weather_broadcast_is_applied_by_the_guest()
        {
            int port = Guest.FreePort();
            // A free port and a host of its own keep this test off the shared World fixture. The
            // using declarations dispose the guest before the host.
            using var host = HostRunner.Start("host", port: port, playerName: "Hosty");
            World.Dismiss(host);
            using var guest = new Guest(host, port, "Gus");
            guest.Wait(1);
            Mod.Open(host, "World", "Time and weather");
            // Crypt is selected and then broadcast, and the toast must report it as sent to peers
            // running the mod.
            host.Click("Crypt"); host.Click("Apply selected weather to all modded clients");
            Assert.StartsWith("Weather sent to Hackheim peers", Mod.Toast(host));
            guest.Wait(1);
            // The guest's world dump must hold an EnvMan line showing m_debugEnv set to Crypt.
            Assert.Contains(guest.Do("world"), l => l.StartsWith("_EnvMan") && l.Contains("m_debugEnv=Crypt"));
        }
    }
}
