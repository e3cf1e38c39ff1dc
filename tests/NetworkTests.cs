// NET: the guest → host requests. A host world runs in this process and a guest start (a second process) clicks
// its own pages, so each request crosses the stand-in network as the routed RPC it is. Each start has its own copy
// of the world but for the players' characters: the host's side is checked (objects, clock, weather, events,
// lists), and the reply the guest shows.
using System;
using System.Collections;
using System.Linq;
using StandIn.Host;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace WeltaVik.Tests
{
    /// <summary>A host "Hosty" and a guest "Gus" joined to it, granted everything on the host's Administration page.</summary>
    public sealed class Lan : IDisposable
    {
        /// <summary>
        /// The host runs in this process; the guest is a second process driven through G.
        /// </summary>
        public readonly HostRunner Host;
        public readonly Guest G;
        /// <summary>
        /// The guest's peer uid on the host, used as the sender and for grants.
        /// </summary>
        public readonly long Uid;
        public Lan()
        {
            // Both sides use a free local port so the fixture does not clash with other runs.
            int port = Guest.FreePort();
            Host = HostRunner.Start("host", port: port, playerName: "Hosty");
            try
            {
                World.Dismiss(Host);
                G = new Guest(Host, port, "Gus");
                // One second lets the guest connect before its peer is read.
                G.Wait(1);
                // The guest is the host's only peer at this point.
                Uid = ZNet.instance.GetPeers()[0].m_uid;
                // The host's summon would fight the creatures the tests place.
                Object.Destroy(Object.FindObjectsOfType<Character>().First(c => c.name == "Skeleton_Friendly(Clone)").gameObject);
                Grant(true);
                // Opens the guest's menu so the tests can click its pages.
                G.Do("press F1");
            }
            catch { Dispose(); throw; }
        }

        /// <summary>The host grants or revokes all capabilities for the guest (two clicks).</summary>
        public void Grant(bool all)
        {
            // Runs on the host's Administration page: select the guest, click the same button
            // twice to confirm, close, then give the guest 0.3 s to receive the change.
            Mod.Open(Host, "Misc", "Administration");
            Host.Click("Gus");
            string b = all ? "Grant all permissions (confirm twice)" : "Revoke all permissions (confirm twice)";
            Host.Click(b); Host.Click(b);
            Mod.Close(Host);
            G.Wait(0.3f);
        }

        /// <summary>
        /// Reads a host plugin field by name, such as "hostWorldActions" or "terrainPermissions".
        /// </summary>
        public object Part(string field) => Mod.Get(Host.Plugin, field);

        /// <summary>
        /// G is null when the constructor failed before the guest started.
        /// </summary>
        public void Dispose() { G?.Dispose(); Host.Dispose(); }
    }

    /// <summary>Drives the guest through its pages and waits for what it shows, on a Lan of the test class.</summary>
    public abstract class OnLan
    {
        protected readonly Lan lan;
        protected readonly HostRunner host;
        protected readonly Guest guest;
        /// <summary>
        /// The guest output count at construction; xUnit makes a new instance per test, so Since
        /// returns only this test's lines.
        /// </summary>
        readonly int mark;

        /// <summary>
        /// The guest log is fetched before the mark is taken, so earlier output is excluded.
        /// </summary>
        protected OnLan(Lan l) { lan = l; host = l.Host; guest = l.G; guest.Log(); mark = guest.Output.Count; }

        protected void G(params string[] commands) { foreach (string c in commands) guest.Do(c); }
        /// <summary>
        /// The guest's GUI dump, one control per line, e.g. `Toggle "caption" = True`.
        /// </summary>
        protected string Gui() => string.Join("\n", guest.Do("gui"));

        /// <summary>Opens a page of the guest's menu, opening the menu first when a test left it closed.</summary>
        protected void Page(string category, string sub)
        {
            // Tests may leave the menu closed, for example after pressing F1 to aim into the
            // world.
            if (!Gui().Contains("HACKHEIM MENU")) G("press F1", "wait 0.3");
            G("click " + category, "click " + sub);
        }

        /// <summary>Sets a guest toggle (its caption part) to the wanted state.</summary>
        protected void Set(string caption, bool on)
        {
            // First throws when no toggle contains the caption, so a wrong caption fails the test
            // right here.
            string line = guest.Do("gui").First(l => l.StartsWith("Toggle \"") && l.Contains(caption));
            // Clicks only when the state differs, so calling Set twice leaves the toggle
            // unchanged.
            if (line.Contains("= True") != on) G("click " + caption);
        }

        /// <summary>
        /// Drops the guest's bare "ok" acknowledgements of commands.
        /// </summary>
        protected string Since() { guest.Log(); return string.Join("\n", guest.Output.Skip(mark).Where(l => l != "ok")); }

        /// <summary>Lets both sides run in wall time until the condition holds.</summary>
        protected bool Until(Func<bool> done, float seconds = 8)
        {
            // Polls every 0.3 s of guest time up to the limit, then checks once more for the
            // return value.
            for (float t = 0; t < seconds && !done(); t += 0.3f) guest.Wait(0.3f);
            return done();
        }

        /// <summary>The same, waiting on the host's side alone (the guest runs on by itself).</summary>
        protected bool HostUntil(Func<bool> done)
        {
            // 40 polls of 0.2 s give the host about 8 s.
            for (int i = 0; i < 40 && !done(); i++) host.Wait(0.2f);
            return done();
        }

        /// <summary>Waits until the guest has shown the text; returns the guest's log of this test.</summary>
        protected string Shows(string text, float seconds = 8)
        {
            // A timeout does not fail here; the assert below fails with the whole log in its
            // message.
            Until(() => Since().Contains(text), seconds);
            string got = Since();
            Assert.True(got.Contains(text), "the guest did not show \"" + text + "\":\n" + got);
            return got;
        }

        /// <summary>
        /// Counts networked objects on the host by their "(Clone)" name.
        /// </summary>
        protected static int Count(string prefab) => Object.FindObjectsOfType<ZNetView>().Count(v => v.name == prefab + "(Clone)");
        protected static GameObject Put(string prefab, float x, float z) => (GameObject)Mod.Call(typeof(StandInWorld), "Place", prefab, x, z);
        /// <summary>
        /// Nearest match within 2.5 m horizontally; First throws if there is none.
        /// </summary>
        protected static T Near<T>(string prefab, float x, float z) where T : Component =>
            Object.FindObjectsOfType<T>().First(c => c.name == prefab + "(Clone)" && Flat(c.transform.position, x, z) < 2.5f);
        /// <summary>
        /// Horizontal distance only; height is ignored.
        /// </summary>
        protected static float Flat(Vector3 p, float x, float z) => new Vector2(p.x - x, p.z - z).magnitude;
        protected object Tp => lan.Part("terrainPermissions");

        /// <summary>The guest's arena: Deer on both sides, spawn A and B west of the guest, small waves.</summary>
        protected void Arena()
        {
            Page("Creatures", "Creature spawner");
            G("click Deer  [Animals]", "click Combat arenas");
            Set("ENABLE arena", true);
            // Spawn A and B are set by aiming at the two points west of the guest and clicking.
            G("aim -15 0 -5", "click Set spawn A", "aim -15 0 5", "click Set spawn B", "slider Wave size = 2");
        }
    }

    public sealed class NetworkTests : OnLan, IClassFixture<Lan>
    {
        public NetworkTests(Lan l) : base(l) { }

        [Fact]
        public void NET1_Each_request_gets_one_reply_shown_as_status_or_warning()
        {
            Page("Misc", "Administration");
            // "a/b" is refused as an unsafe player name; the Reset event request then gets its own
            // reply.
            G("type Player name = a/b", "click Kick");
            Page("World", "Time and weather");
            G("click Reset event");
            Shows("OK: Event stopped");
            string log = Shows("DENIED: Unsafe or missing player name");
            // Each reply appears exactly once, the OK as info and the denial as a warning and a
            // toast.
            Assert.Single(log.Split('\n'), l => l == "Info: OK: Event stopped");
            Assert.Single(log.Split('\n'), l => l.StartsWith("Warning: DENIED: Unsafe"));
            Assert.Contains("toast: DENIED: Unsafe", log);
        }

        [Fact]
        public void NET2_Mass_build_is_rebuilt_and_placed_by_the_host()
        {
            int walls = Count("woodwall");
            Page("Building", "Mass building");
            Set("ENABLE mass building", true);
            // A at (6, -6) and B at (12, -6) give three walls; the build button is clicked twice
            // to confirm.
            G("click Wood wall", "aim 6 0 -6", "click A at crosshair", "aim 12 0 -6", "click B at crosshair",
              "click BUILD PLANNED PIECES", "click BUILD PLANNED PIECES");
            Shows("OK: MASS completed 3/3, errors=0");
            Assert.Equal(walls + 3, Count("woodwall"));
            Set("ENABLE mass building", false);
        }

        [Fact]
        public void NET3_Mass_undo_removes_the_guests_last_build_on_the_host()
        {
            int walls = Count("woodwall");
            Page("Building", "Mass building");
            Set("ENABLE mass building", true);
            G("click Wood wall", "aim 6 0 -9", "click A at crosshair", "aim 8 0 -9", "click B at crosshair",
              "click BUILD PLANNED PIECES", "click BUILD PLANNED PIECES");
            Shows("OK: MASS completed");
            Assert.True(Count("woodwall") > walls);
            // Undo also needs two clicks, and it removes exactly the walls just built.
            G("click UNDO LAST MASS BUILD", "click UNDO LAST MASS BUILD");
            Shows("OK: MASS_UNDO completed");
            Assert.Equal(walls, Count("woodwall"));
            Set("ENABLE mass building", false);
        }

        [Fact]
        public void NET4_Tree_grid_is_planted_on_the_host()
        {
            int firs = Count("FirTree");
            Page("Building", "Landscape");
            G("click Trees");
            Set("ENABLE planting", true);
            // One row of two columns gives two firs.
            G("click Fir  [FirTree]", "slider Columns = 2", "aim 20 0 20", "click Plant selected trees");
            Shows("OK: TREES completed 2/2, errors=0");
            Assert.Equal(firs + 2, Count("FirTree"));
            Set("ENABLE planting", false);
        }

        [Fact]
        public void NET5_Crop_grid_is_planted_on_the_host()
        {
            int crops = Count("sapling_carrot");
            Page("Building", "Farming");
            Set("ENABLE farming grid", true);
            // A 2 × 2 grid gives four seedlings.
            G("click Carrot seedling", "slider X: = 2", "slider Y: = 2");
            Set("Enable batch planting", true);
            // The grid follows the aim on the planner's 0.25 s tick.
            G("aim -10 0 -8", "wait 0.6", "click PLANT GRID", "click PLANT GRID");
            Shows("OK: CROPS finished 4/4 skipped=0 errors=0");
            Assert.Equal(crops + 4, Count("sapling_carrot"));
            Set("Enable batch planting", false); Set("ENABLE farming grid", false);
        }

        [Fact]
        public void NET6_Harvest_picks_ripe_crops_with_the_guests_own_character()
        {
            // The host finds the guest's own character (synced beside it) next to the crop.
            Pickable carrot = Put("Pickable_Carrot", 2f, -2f).GetComponent<Pickable>();
            Page("Building", "Farming");
            G("click HARVEST (CLICK TWICE)", "click HARVEST (CLICK TWICE)");
            Shows("OK: HARVEST finished");
            // A destroyed Unity object compares false, so the picked carrot plant is gone and its
            // drop lies nearby.
            Assert.False(carrot);
            Assert.NotNull(Near<ItemDrop>("Carrot", 2f, -2f));
        }

        [Fact]
        public void NET7_Maintenance_repairs_damaged_pieces_around_the_guest()
        {
            // The damaged wall is part of the world at (8, -1); the test needs it below 95 %
            // health.
            WearNTear wall = Near<WearNTear>("woodwall", 8, -1);
            Assert.True(wall.GetHealthPercentage() < 0.95f);
            Page("World", "Maintenance");
            // Scan first, then confirm execution with a second click.
            G("click Repair structures", "click SCAN AREA", "click EXECUTE", "click EXECUTE");
            Shows("OK: REPAIR finished");
            Assert.Equal(1f, wall.GetHealthPercentage());
        }

        [Fact]
        public void NET8_Cancel_stops_the_guests_queued_job()
        {
            Page("World", "Maintenance");
            Page("Building", "Farming");
            Set("ENABLE farming grid", true);
            G("click Carrot seedling", "slider X: = 20", "slider Y: = 20");
            Set("Enable batch planting", true);
            int crops = Count("sapling_carrot");
            // A 20 × 20 grid of 400 seedlings is long enough to cancel midway; the guest clicks
            // World before the cancel button.
            G("aim 10 0 25", "wait 0.6", "click PLANT GRID", "click PLANT GRID", "click World", "click Cancel pending actions");
            Shows("OK: cancelled 1 pending batch job(s)");
            guest.Wait(1);
            // Some seedlings may already be planted, but never all 400, and no completion reply
            // arrives.
            Assert.InRange(Count("sapling_carrot") - crops, 0, 399);
            Assert.DoesNotContain("CROPS finished", Since());
            Page("Building", "Farming");
            Set("Enable batch planting", false); Set("ENABLE farming grid", false);
        }

        [Fact]
        public void NET9_Kill_removes_hostiles_within_the_radius_around_the_guest()
        {
            // Still, so that neither walks to the players at the origin meanwhile.
            Character near = Put("Greyling", 3f, 2f).GetComponent<Character>(), far = Put("Greyling", 7f, -2f).GetComponent<Character>();
            // Both greylings are frozen so their distance from the origin stays fixed: the near
            // one is about 3.6 m away, inside the 5 m radius, and the far one about 7.3 m away,
            // outside it.
            near.GetComponent<BaseAI>().enabled = far.GetComponent<BaseAI>().enabled = false;
            Page("Player", "Combat");
            G("slider Cleanup radius = 5", "click Kill hostiles within radius");
            Shows("hostile damage requests");
            // The near greyling may already be removed, which also counts as killed.
            Assert.True(!near || near.IsDead());
            Assert.False(far.IsDead());
        }

        [Fact]
        public void NET10_Spawn_creates_the_creatures_with_level_and_behaviour()
        {
            int deer = Count("Deer");
            Page("Creatures", "Creature spawner");
            G("click Deer  [Animals]", "slider Count = 2", "slider Level = 2");
            Set("Friendly to players", true);
            G("aim 6 0 -14", "click SPAWN NPC AT CROSSHAIR");
            Shows("OK: NPCs created 2 / 2");
            // Only deer within 6 m of the aim point count as this spawn's.
            var made = Object.FindObjectsOfType<Character>().Where(c => c.name == "Deer(Clone)" && Flat(c.transform.position, 6, -14) < 6).ToList();
            Assert.Equal(deer + 2, Count("Deer"));
            Assert.Equal(2, made.Count);
            Assert.All(made, c => { Assert.Equal(2, c.GetLevel()); Assert.Equal(Character.Faction.Players, c.m_faction); });
            Set("Friendly to players", false);
            G("slider Count = 1", "slider Level = 1");
        }

        [Fact]
        public void NET11_Behaviour_is_set_on_the_aimed_creature_and_on_those_around_the_guest()
        {
            Character deer = Near<Character>("Deer", -12, 14);
            // The roe at (-3, 3) is about 4.2 m from the guest, inside the 6 m radius.
            Character roe = Put("Deer", -3f, 3f).GetComponent<Character>();
            Page("Creatures", "Creature spawner");
            Set("Friendly to players (otherwise", true); Set("AI enabled", false);
            // The aim height -0.3 puts the crosshair on the deer's body.
            G("aim -12 -0.3 14", "click APPLY TO AIMED CREATURE");
            Shows("OK: NPC behaviour updated 1; skipped=0");
            Assert.Equal(Character.Faction.Players, deer.m_faction);
            Assert.False(deer.GetComponent<BaseAI>().enabled);
            // The radius apply is confirmed with a second click.
            G("slider Radius, m = 6", "click APPLY TO CREATURES IN RADIUS", "click APPLY TO CREATURES IN RADIUS");
            Shows("OK: NPC behaviour updated");
            Assert.Equal(Character.Faction.Players, roe.m_faction);
            Assert.False(roe.GetComponent<BaseAI>().enabled);
            Set("Friendly to players (otherwise", false); Set("AI enabled", true);
        }

        [Fact]
        public void NET12_Tame_tames_the_animal_at_the_guests_aim()
        {
            Put("Boar", 12f, 12f);
            Page("Creatures", "Creature spawner");
            G("aim 12 0.4 12", "click Tame animal at crosshair");
            Shows("OK: Animal tamed");
            Assert.Contains(Object.FindObjectsOfType<Character>(), c => c.name == "Boar(Clone)" && Flat(c.transform.position, 12, 12) < 2.5f && c.IsTamed());
        }

        [Fact]
        public void NET13_Delete_target_removes_the_aimed_object_on_the_host()
        {
            Assert.Equal(1, Count("piece_workbench"));
            Page("Building", "Object removal");
            Set("Enable object removal", true);
            // F1 closes the menu so the clicks reach the world; the Shift-click is pressed twice
            // to confirm.
            G("press F1", "wait 0.3", "aim 4 0.8 4", "press LeftShift+Mouse0", "press LeftShift+Mouse0");
            Shows("OK: object removed");
            Assert.Equal(0, Count("piece_workbench"));
            Page("Building", "Object removal");
            Set("Enable object removal", false);
        }

        [Fact]
        public void NET14_Ground_drops_around_the_guest_are_swept_up()
        {
            // The near resin lies within the sweep; the far one at (20, 5) must survive it.
            GameObject drop = Put("Resin", 2f, -2f), away = Put("Resin", 20f, 5f);
            Page("Building", "Object removal");
            G("click Delete ground items", "click Delete ground items");
            Shows("Ground items removed:");
            Assert.False(drop);
            Assert.True(away);
        }

        [Fact]
        public void NET15_Delete_area_removes_the_objects_inside_the_marked_box()
        {
            Assert.Equal(1, Count("Cart"));
            Page("Building", "Object removal");
            Set("Enable object removal", true);
            // Three Alt+Shift clicks mark the box corners (-8, 2), (-4, 2) and (-4, 6) with a
            // height of 4; the cart lies inside the box and the raspberry bush outside it.
            G("press F1", "wait 0.3", "aim -8 0 2", "press LeftAlt+LeftShift+Mouse0", "aim -4 0 2", "press LeftAlt+LeftShift+Mouse0",
              "aim -4 0 6", "press LeftAlt+LeftShift+Mouse0", "press F1", "wait 0.3", "slider Height = 4",
              "click Delete area (press twice)", "click Delete area (press twice)");
            Shows("OK: region objects removed 1");
            Assert.Equal(0, Count("Cart"));
            Assert.Equal(1, Count("RaspberryBush"));
            Set("Enable object removal", false);
        }

        [Fact]
        public void NET16_Arena_waves_are_spawned_for_one_side_or_both()
        {
            Arena();
            int deer = Count("Deer");
            // One side gives 2 deer, then both sides give 4 more: +6 in all.
            G("click SPAWN SIDE A WAVE");
            Shows("OK: NPCs created 2 / 2");
            G("click SPAWN BOTH SIDES");
            Shows("OK: arena A=2/2, B=2/2");
            Assert.Equal(deer + 6, Count("Deer"));
        }

        [Fact]
        public void NET17_Arena_clear_removes_only_the_guests_arena_creatures()
        {
            Arena();
            int deer = Count("Deer");
            G("click SPAWN BOTH SIDES");
            Shows("OK: arena A=2/2, B=2/2");
            // The clear needs two clicks and removes only the four arena deer.
            G("click Remove arena-spawned creatures only", "click Remove arena-spawned creatures only");
            Shows("OK: arena creatures cleared 4; remaining=0");
            Assert.Equal(deer, Count("Deer"));
        }

        /// <summary>
        /// The host's list of running arena series for guests, read by reflection.
        /// </summary>
        IList Series() => (IList)Mod.Get(Mod.Get(lan.Part("hostWorldActions"), "guestJobs"), "series");

        [Fact]
        public void NET18_Staged_series_runs_its_waves_on_the_host_to_the_end()
        {
            Arena();
            // A wave larger than the alive cap (12 a side, cap 10) could never come: the host refuses the series.
            G("slider Number of waves = 2", "slider Starting side size = 12", "slider Arena alive cap = 10", "click START STAGED WAVES");
            Shows("DENIED: ARENA_SERIES wave larger than the alive cap");
            G("slider Arena alive cap = 65", "wait 1.6");
            G("slider Number of waves = 2", "slider Time between waves = 8", "slider Starting side size = 1", "slider Extra per side = 0");
            int deer = Count("Deer");
            G("click START STAGED WAVES");
            // Two waves 8 s apart need the longer 15 s wait.
            string log = Shows("OK: ARENA_SERIES completed 2 waves", 15);
            Assert.Contains("OK: ARENA_SERIES wave 2/2 A=1 B=1", log);
            Assert.Equal(deer + 4, Count("Deer"));
            // After completion the start button is back.
            Assert.Contains("START STAGED WAVES\" @", Gui());
        }

        [Fact]
        public void NET19_Stop_ends_the_guests_series_on_the_host()
        {
            Arena();
            G("slider Number of waves = 30", "slider Time between waves = 90", "slider Starting side size = 1", "slider Extra per side = 0");
            G("click START STAGED WAVES");
            Shows("OK: ARENA_SERIES scheduled 30 waves");
            // One series is scheduled on the host and the stop removes it.
            Assert.Equal(1, Series().Count);
            G("click Stop staged waves");
            Shows("OK: stopped 1 arena series");
            Assert.Equal(0, Series().Count);
        }

        [Fact]
        public void NET20_World_clock_is_set_on_the_host()
        {
            // Host time taken before the request, so the upper bound can allow for the clock
            // running on.
            float from = Time.time;
            Page("World", "Time and weather");
            G("click Dusk", "click Change world clock");
            Shows("Time set to 18:00");
            // 18:00 then as much later as the host has run since (past dusk the shown day runs 0.25 per 0.15 raw).
            Assert.InRange(EnvMan.instance.GetDayFraction(), 0.7499f, 0.7501f + (Time.time - from) / 1800f / 0.6f);
        }

        [Fact]
        public void NET21_Weather_is_set_on_the_host()
        {
            Page("World", "Time and weather");
            G("click Snow Storm", "click Apply selected weather");
            // The host's environment changes to the snow storm; the guest's reply is checked last.
            Assert.True(Until(() => EnvMan.instance.GetCurrentEnvironment().m_name == "SnowStorm"));
            Assert.Equal("SnowStorm", EnvMan.instance.m_debugEnv);
            Shows("Action sent to host: Weather");
        }

        [Fact]
        public void NET22_Event_starts_at_the_guests_position()
        {
            try
            {
                // The event must start at the guest's new spot, not at the origin.
                G("move 3 0 -5", "wait 0.6");
                Page("World", "Time and weather");
                G("click skeletons", "click Start selected event", "click Start selected event");
                Shows("OK: Event started: skeletons");
                RandomEvent ev = RandEventSystem.instance.GetCurrentRandomEvent();
                Assert.Equal("skeletons", ev.m_name);
                Assert.True(Flat(ev.m_pos, 3, -5) < 0.5f);
            }
            finally { G("move 0 0 0"); }
        }

        [Fact]
        public void NET23_Event_stop_ends_the_running_event()
        {
            // An event started on the host directly, which the guest's reset must end.
            RandEventSystem.instance.SetRandomEvent(RandEventSystem.instance.m_events.First(e => e.m_name == "wolves"), Vector3.zero);
            Page("World", "Time and weather");
            G("click Reset event");
            Shows("OK: Event stopped");
            Assert.Null(RandEventSystem.instance.GetCurrentRandomEvent());
        }

        [Fact]
        public void NET24_Force_summon_brings_the_named_player_to_the_guest()
        {
            try
            {
                G("move -6 0 2", "wait 0.6");
                Page("Teleport", "Refresh list");
                G("click Hosty", "click Force teleport to me", "click Force teleport to me");
                Shows("OK: Телепорт хоста запущен / Host teleport started");
                // The host's own player is moved, so the wait runs on the host; it lands 2 m east
                // of the guest, at (-4, 2).
                Assert.True(HostUntil(() => Flat(Player.m_localPlayer.transform.position, -4, 2) < 0.5f));
            }
            finally { G("move 0 0 0"); }
        }

        [Fact]
        public void NET25_Admin_grant_lets_the_guest_ban_and_unban_by_name()
        {
            Page("Misc", "Administration");
            G("type Player name = Troll", "click Ban");
            Shows("OK: Host ban request sent: Troll");
            Assert.True(ZNet.instance.m_bannedList.Contains("Troll"));
            // The host takes one ADMIN request a sender per 1.5 s.
            G("wait 1.6", "click Unban");
            Shows("OK: Host unban request sent: Troll");
            Assert.False(ZNet.instance.m_bannedList.Contains("Troll"));
        }

        [Fact]
        public void NET26_Check_sends_the_effective_grants_and_notes_the_guest_runs_the_mod()
        {
            // The host first notes that the guest runs the mod.
            Assert.True(HostUntil(() => (bool)Mod.Call(Tp, "IsHackheimPeer", lan.Uid)));
            try
            {
                lan.Grant(false);
                // With all grants revoked, the server setting alone grants combat, and the guest's
                // status lists only that.
                host.Configure("Server", "AllowGuestCombat", "true");
                Page("Misc", "Administration");
                Assert.True(Until(() => Gui().Contains("Permission status: Granted permissions: Combat commands\""), 9));
            }
            finally { host.Configure("Server", "AllowGuestCombat", "false"); lan.Grant(true); }
        }

        [Fact]
        public void NET27_Ask_queues_the_request_replies_pending_and_tells_the_host()
        {
            try
            {
                // Revoking one grant makes a Weather request button appear on the guest's page.
                Mod.Call(Tp, "SetGrant", lan.Uid, "weather", false);
                Page("Misc", "Administration");
                Assert.True(Until(() => Gui().Contains("Button \"Weather\"")));
                G("click Weather");
                // The host keeps the request as pending and logs it, and the guest is told it
                // awaits approval.
                Assert.True(HostUntil(() => (string)Mod.Call(Tp, "PendingText", lan.Uid) == "Weather"));
                Assert.True(host.LogHas("Player requested permissions: Gus [Weather]"));
                Shows("Awaiting host approval: Weather");
            }
            finally { lan.Grant(true); }
        }

        [Fact]
        public void NET28_Listed_admin_gets_the_servers_player_roster()
        {
            // The guest's socket peer id is what ServerAdminIds lists.
            string id = ZNet.instance.GetPeer(lan.Uid).m_socket.GetPeerID();
            try
            {
                host.Configure("Server", "ServerAdminIds", id);
                Page("Misc", "Administration");
                G("click Fetch server player list");
                Shows("Dedicated server player list refreshed.");
                Assert.Contains("Button \"Gus\"", Gui());
            }
            finally { host.Configure("Server", "ServerAdminIds", ""); }
        }

        [Fact]
        public void NET29_Listed_admin_grants_then_revokes_game_admin_for_a_peer()
        {
            string id = ZNet.instance.GetPeer(lan.Uid).m_socket.GetPeerID();
            try
            {
                host.Configure("Server", "ServerAdminIds", id);
                Page("Misc", "Administration");
                G("click Fetch server player list");
                Shows("Dedicated server player list refreshed.");
                // The grant is confirmed with a second click, and the host's admin list then holds
                // the guest's id.
                G("click Gus", "click Grant admin (confirm twice)", "click Grant admin (confirm twice)");
                Shows("Server confirmed admin change:");
                Assert.True(ZNet.instance.m_adminList.Contains(id));
                guest.Wait(1.6f); // past the host's 1.5 s cooldown
                G("click Revoke admin (confirm twice)", "click Revoke admin (confirm twice)");
                Assert.True(Until(() => !ZNet.instance.m_adminList.Contains(id)));
            }
            finally { host.Configure("Server", "ServerAdminIds", ""); }
        }
    }
}
