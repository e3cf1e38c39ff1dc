/*
 * Drives the creature pages of the menu through the shared HostRunner from the World fixture, and
 * checks the creatures and status text that each button leaves behind. Each test builds its own
 * creatures near the origin with Put or Summon and removes them with Gone at the end. This matters
 * because the world is shared and later radius and count checks would otherwise see leftovers.
 * Spawner resets the page's search and category before a test reads the list.
 */
using System;
using System.Linq;
using StandIn.Host;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Object = UnityEngine.Object;

namespace WeltaVik.Tests
{
    /// <summary>CR: the creature spawner, taming, behaviour overrides, summons and the hostile cleanup.</summary>
    public sealed class CreatureTests : IClassFixture<World>
    {
        readonly HostRunner run;
        /// <summary>
        /// The player is put at the origin so the radius checks below measure from a known spot.
        /// </summary>
        public CreatureTests(World w) { run = w.Run; run.MovePlayer(Vector3.zero); }

        /// <summary>A creature of the world at ground level, AI off unless asked, so that it stays where it is put.</summary>
        internal static Character Put(string id, float x, float z, bool ai = false)
        {
            Vector3 p = new Vector3(x, 0f, z);
            // The y value is read from the heightmap under (x, z), so the creature stands on the
            // ground rather than at y = 0.
            Heightmap.FindHeightmap(p).GetWorldHeight(p, out p.y);
            GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab(id), p, Quaternion.identity);
            // With every BaseAI component disabled the creature does not wander, so aiming at it
            // and the distance checks stay stable.
            foreach (BaseAI b in go.GetComponents<BaseAI>()) b.enabled = ai;
            return go.GetComponent<Character>();
        }
        /// <summary>
        /// Text and label are joined with a newline, so the fragment may sit in either one. A null
        /// text counts as empty. First throws when no shown control of that kind matches.
        /// </summary>
        internal static GuiControl Ctl(string kind, string text) => Engine.Controls.First(c => c.Kind == kind && ((c.Text ?? "") + "\n" + c.Label).Contains(text));
        /// <summary>
        /// A destroyed creature compares equal to null under Unity's overloaded equality, so both a
        /// removed and a dead creature count as not alive.
        /// </summary>
        internal static bool Alive(Character c) => c != null && !c.IsDead();
        /// <summary>
        /// Null entries are skipped, so creatures already removed by a test can still be passed in.
        /// </summary>
        static void Gone(params Character[] cs) { foreach (Character c in cs) if (c != null) Object.Destroy(c.gameObject); }
        static Character Summon(string owner, float x, float z)
        {
            Character s = Put("Skeleton_Friendly", x, z);
            // The owner name goes into the ZDO follow value; the summon tests tell the player's
            // own summons from others by this value alone.
            s.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_follow, owner);
            return s;
        }

        /// <summary>
        /// The search is emptied and All is chosen because filters set by an earlier test would
        /// hide rows.
        /// </summary>
        void Spawner() { Mod.Open(run, "Creatures", "Creature spawner"); run.Type("Search", ""); run.Click("All"); }
        /// <summary>
        /// The row is clicked only when it is not already selected, because clicking a picked row
        /// again closes its preview, as CR1 checks.
        /// </summary>
        void Pick(string name) { run.Type("Search", name); if (!run.Gui().Contains("Selected: " + name + "\"")) run.Click(name + "  ["); }

        [Fact]
        public void CR1_Refresh_lists_creatures_filters_them_and_a_picked_row_opens_the_3D_preview()
        {
            // Refresh comes first so the list reflects the current prefabs.
            Spawner(); run.Click("Refresh");
            string all = run.Gui();
            Assert.Contains("Boar  [Enemies]", all); Assert.Contains("Deer  [Animals]", all); Assert.DoesNotContain("Human", all);
            run.Click("Animals");
            Assert.DoesNotContain("Boar  [", run.Gui());
            // Each Type replaces the search text; the Selected assert after these searches expects
            // no row to be picked.
            run.Click("All"); run.Type("Search", "none such"); run.Type("Search", "grey");
            Assert.DoesNotContain("Deer  [", run.Gui());
            Assert.Contains("Selected: —", run.Gui());
            run.Click("Greyling  ["); run.Frames(1);
            Assert.Contains("Selected: Greyling", run.Gui());
            Assert.Contains("3D • Greyling", run.Gui());
            // A second click on the picked row must hide the model preview, read from the plugin's
            // modelPreview.
            run.Click("Greyling  [");
            Assert.False(Mod.Get<bool>(Mod.Get(run.Plugin, "modelPreview"), "Visible"));
        }

        [Fact]
        public void CR2_Spawn_puts_the_picked_creature_at_the_crosshair_with_count_level_friendliness_and_AI()
        {
            Spawner(); Pick("Greyling");
            // A scatter of 0 keeps all three within the 4 m window used to find them below.
            run.SetSlider("Count", 3); run.SetSlider("Level", 2); run.SetSlider("Spawn scatter", 0);
            // Toggles are clicked only when their value differs from the wanted one, since a click
            // flips them and their state carries over between tests.
            if (!(bool)Ctl("Toggle", "Friendly to players").Value) run.Click("Friendly to players");
            if ((bool)Ctl("Toggle", "Enable AI").Value) run.Click("Enable AI");
            Vector3 aim = new Vector3(-8f, 0f, 14f);
            run.AimAt(aim); run.Click("SPAWN NPC AT CROSSHAIR");
            // Spawned creatures are found by name prefix and by lying within 4 m of the aimed
            // point, which ignores any Greyling placed elsewhere.
            Character[] made = Object.FindObjectsOfType<Character>().Where(c => c.name.StartsWith("Greyling") && Vector3.Distance(c.transform.position, aim) < 4f).ToArray();
            Assert.Equal(3, made.Length);
            Assert.All(made, c => { Assert.Equal(2, c.GetLevel()); Assert.Equal(Character.Faction.Players, c.m_faction); Assert.False(c.GetComponent<MonsterAI>().enabled); });
            Assert.Equal("Creatures spawned: 3 / 3", Mod.Status(run));
            Gone(made);
        }

        [Fact]
        public void CR3_Tame_animal_at_crosshair_tames_the_boar_in_view()
        {
            Character boar = Put("Boar", 3f, 6f);
            // The aim is raised 0.1 m above the boar's base so it lands on the boar.
            Spawner(); run.AimAt(boar.transform.position + Vector3.up * 0.1f);
            run.Click("Tame animal at crosshair");
            Assert.True(boar.IsTamed());
            Assert.Equal("Animal tamed.", Mod.Status(run));
            Gone(boar);
        }

        [Fact]
        public void CR4_Apply_to_aimed_creature_sets_its_faction_and_AI()
        {
            Character skel = Put("Skeleton", -3f, 7f);
            Spawner();
            // The longer fragment picks the apply-side toggle; plain Friendly to players would
            // also match the spawn-side one.
            if (!(bool)Ctl("Toggle", "Friendly to players (otherwise").Value) run.Click("Friendly to players (otherwise");
            if (!(bool)Ctl("Toggle", "AI enabled").Value) run.Click("AI enabled");
            run.AimAt(skel.transform.position + Vector3.up * 0.3f);
            run.Click("APPLY TO AIMED CREATURE");
            Assert.Equal(Character.Faction.Players, skel.m_faction);
            Assert.True(skel.GetComponent<MonsterAI>().enabled);
            Assert.Equal("Creature behaviour updated.", Mod.Status(run));
            Gone(skel);
        }

        [Fact]
        public void CR5_Apply_in_radius_needs_a_second_press_then_changes_the_creatures_near_me()
        {
            // b runs its AI so the test can see it turned off. far stands about 57 m away, outside
            // the radius.
            Character a = Put("Greyling", 4f, -6f), b = Put("Boar", -5f, 5f, true), far = Put("Greyling", 40f, 40f);
            Spawner();
            if (!(bool)Ctl("Toggle", "Friendly to players (otherwise").Value) run.Click("Friendly to players (otherwise");
            if ((bool)Ctl("Toggle", "AI enabled").Value) run.Click("AI enabled");
            run.Click("APPLY TO CREATURES IN RADIUS");
            Assert.Contains("Confirm radius-wide", Mod.Toast(run));
            // After the first press nothing has changed yet; only the confirmation prompt is
            // shown.
            Assert.Equal(Character.Faction.ForestMonsters, b.m_faction);
            run.Click("APPLY TO CREATURES IN RADIUS");
            Assert.True(a.m_faction == Character.Faction.Players && b.m_faction == Character.Faction.Players);
            Assert.False(b.GetComponent<MonsterAI>().enabled);
            Assert.Equal(Character.Faction.ForestMonsters, far.m_faction);
            Assert.StartsWith("Creatures changed: ", Mod.Status(run));
            Gone(a, b, far);
        }

        [Fact]
        public void CR6_Count_my_summons_counts_only_mine_within_the_radius()
        {
            // Friendly skeletons left by earlier tests are removed, and one frame is run because
            // Unity's Destroy takes effect at the end of the frame.
            Gone(Object.FindObjectsOfType<Character>().Where(c => c.name.StartsWith("Skeleton_Friendly")).ToArray()); run.Frames(1);
            Character mine = Summon("Tester", 2f, -4f), other = Summon("Someone", -2f, -4f), far = Summon("Tester", 60f, 0f);
            // With a 30 m radius the summon at 60 m is left out, so only the two near ones are
            // seen.
            Spawner(); run.Click("30 m");
            run.Click("Count my summons in range");
            Assert.StartsWith("Eligible summons: 1.", Mod.Status(run));
            // The summon with another owner is reported as unverified rather than counted as
            // eligible.
            Assert.Contains("unverified ownership: 1", Mod.Status(run));
            Gone(mine, other, far);
        }

        [Fact]
        public void CR7_Dismiss_summons_takes_two_clicks_and_removes_only_mine()
        {
            Character mine = Summon("Tester", 2f, -4f), other = Summon("Someone", -2f, -4f);
            Spawner(); run.Click("30 m");
            run.Click("DISMISS SUMMONS IN RADIUS");
            Assert.StartsWith("Confirm again within 10 seconds", Mod.Status(run));
            Assert.True(mine != null);
            // One frame lets the removal complete, after which the dismissed summon compares equal
            // to null.
            run.Click("DISMISS SUMMONS IN RADIUS"); run.Frames(1);
            Assert.True(mine == null);
            Assert.True(other != null);
            Assert.StartsWith("Summon dismiss requests sent: ", Mod.Status(run));
            Gone(other);
        }

        [Fact]
        public void CR8_Kill_hostiles_kills_those_in_radius_and_spares_animals_tamed_and_players()
        {
            // far stands 16 m out, beyond the 10 m cleanup radius set below; deer is an animal and
            // pet is made tamed, so only near should die.
            Character near = Put("Skeleton", 4f, 3f), deer = Put("Deer", -3f, 4f), pet = Put("Boar", 2f, -5f), far = Put("Greyling", 16f, 0f);
            pet.SetTamed(true);
            Mod.Open(run, "Player", "Combat");
            run.SetSlider("Cleanup radius", 10);
            run.Click("Kill hostiles within radius"); run.Frames(1);
            Assert.False(Alive(near));
            Assert.True(Alive(deer) && Alive(pet) && Alive(far));
            Assert.False(Player.m_localPlayer.IsDead());
            Assert.StartsWith("Hostiles killed: ", Mod.Status(run));
            Gone(deer, pet, far);
        }
    }
}
