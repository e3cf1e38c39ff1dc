/*
 * Tests of the terrain brush and the tree planter that drive the host's menu and hotkeys, then
 * check ground heights, status and toast text, and private fields of plugin objects read through
 * Mod.Get and called through Mod.Call. Every test stands the player at its own coordinates, aiming
 * at a point 8 m north, so edits made by one test do not reach the heights another measures.
 * Heights come from H. Grid samples a square of them before and after an edit, and Changed counts
 * the samples that moved. The World fixture is shared by the class, so tests try to leave modes
 * and toggles as they found them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using StandIn.Host;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using static WeltaVik.Tests.Ground;
using Object = UnityEngine.Object;

namespace WeltaVik.Tests
{
    /// <summary>TE: the terrain brush; TR: tree planting. Each test works on its own patch of ground.</summary>
    public sealed class TerrainTests : IClassFixture<World>
    {
        readonly HostRunner run;
        readonly object terrain;
        /// <summary>
        /// terrain is fetched once. On reads its ModeEnabled on every access, so it reflects
        /// hotkeys and clicks made since.
        /// </summary>
        public TerrainTests(World w) { run = w.Run; terrain = Mod.Get(run.Plugin, "terrain"); }

        bool On => Mod.Get<bool>(terrain, "ModeEnabled");

        // Stands the player at (x, z) looking at the ground 8 m north.
        Vector3 Spot(float x, float z)
        {
            // The player stands at ground height at (x, z). The aim point is on the ground at (x,
            // z + 8), and it is returned so tests measure where the brush acts.
            run.MovePlayer(new Vector3(x, H(x, z), z));
            Vector3 p = new Vector3(x, H(x, z + 8f), z + 8f);
            run.AimAt(p);
            return p;
        }

        // The terrain page with the mode on, the brush and its size chosen.
        void Brush(string mode, string length = "8", string width = "6", string depth = "2")
        {
            Mod.Open(run, "Building", "Landscape"); run.Click("Terrain");
            // The enable button is clicked only while ModeEnabled is false.
            if (!On) run.Click("Enable: preview and crosshair apply");
            // The defaults give an 8 × 6 m zone and a 2 m height, which is the 2 m change TE5 and
            // the undo test expect.
            run.Click(mode); run.Type("Length, m", length); run.Type("Width, m", width); run.Type("Height / depth", depth);
        }

        // Heights on the whole-metre vertices of a square around p.
        static float[] Grid(Vector3 p, int half)
        {
            var h = new List<float>();
            // Samples whole-metre vertices around p rounded to the nearest metre. half = 2 gives 5
            // × 5 = 25 heights, and half = 14 gives 29 × 29 = 841. The fixed loop order makes two
            // grids from the same p line up index by index.
            for (int x = -half; x <= half; x++) for (int z = -half; z <= half; z++) h.Add(H(Mathf.Round(p.x) + x, Mathf.Round(p.z) + z));
            return h.ToArray();
        }
        /// <summary>
        /// Both arrays must come from the same p and half. A vertex counts as changed when it moved
        /// more than 0.05 m.
        /// </summary>
        static int Changed(float[] a, float[] b) => a.Where((v, i) => Mathf.Abs(v - b[i]) > .05f).Count();

        [Fact]
        public void TE1_F3_turns_terrain_mode_on_with_its_zone_fill_and_off_again()
        {
            Mod.Close(run);
            // Turns the mode off if an earlier test left it on, so the F3 below is known to enable
            // it.
            if (On) { run.Press("F3"); run.Wait(0.2f); }
            Spot(-40f, -40f);
            run.Press("F3"); run.Wait(0.3f);
            // The zone fill's root object is read through the private zoneFill field, and its
            // activeSelf must follow the mode.
            GameObject fill = (GameObject)Mod.Get(Mod.Get(terrain, "zoneFill"), "root");
            Assert.True(On);
            Assert.True(fill.activeSelf);
            Assert.Contains("Terrain mode enabled", Mod.Toast(run));
            run.Press("F3"); run.Wait(0.3f);
            Assert.False(On);
            Assert.False(fill.activeSelf);
        }

        [Fact]
        public void TE2_Preview_reports_the_plan_and_leaves_the_ground_alone()
        {
            Vector3 p = Spot(-40f, 0f);
            Brush("Level");
            float[] before = Grid(p, 2);
            run.Click("Preview"); run.Wait(1f);
            // Status must report a vertex count and a plane height, while all 25 sampled heights
            // stay within 5 cm.
            Assert.Matches(@"^Preview: \d+ vertices, exact plane Y=", Mod.Status(run));
            Assert.Equal(0, Changed(before, Grid(p, 2)));
        }

        [Fact]
        public void TE3_Apply_digs_the_zone_at_the_crosshair()
        {
            Vector3 p = Spot(-40f, 40f);
            Brush("Dig");
            float before = H(p.x, p.z);
            run.Click("Apply"); run.Wait(1.5f);
            // A 2 m depth must lower the aim point by at least 1.9 m.
            Assert.True(H(p.x, p.z) < before - 1.9f);
            Assert.Equal("Terrain processing complete", Mod.Status(run));
        }

        [Fact]
        public void TE4_Stop_halts_the_job_and_Undo_last_reverts_the_stopped_part()
        {
            Vector3 p = Spot(0f, -60f);
            // A 30 × 30 m raise is large enough that the job is still running 0.6 s after Apply,
            // when Stop is clicked.
            Brush("Raise", "30", "30");
            float[] before = Grid(p, 14);
            run.Click("Apply"); run.Wait(0.6f);
            run.Click("Stop"); run.Wait(1f);
            Assert.Equal("Processing stopped by user", Mod.Status(run));
            int done = Changed(before, Grid(p, 14));
            // The stopped job must have changed some, but not all, of the 841 vertices.
            Assert.InRange(done, 1, before.Length - 1);
            run.Wait(1f);
            // The second wait shows that nothing keeps changing after Stop.
            Assert.Equal(done, Changed(before, Grid(p, 14)));
            // The stopped edit is the undo step (issue 8), not the one before it.
            run.Click("Undo last"); run.Wait(2f);
            // Every sampled vertex must return, so the partial edit is the one that gets undone.
            Assert.Equal(0, Changed(before, Grid(p, 14)));
        }

        [Fact]
        public void TE5_Undo_last_restores_the_ground_and_Redo_raises_it_again()
        {
            Vector3 p = Spot(40f, -40f);
            Brush("Raise");
            float before = H(p.x, p.z);
            run.Click("Apply"); run.Wait(1.5f);
            run.Click("Undo last"); run.Wait(1.5f);
            // Undo brings the aim point back within 5 cm, and Redo raises it by the 2 m default
            // within 10 cm.
            Assert.Equal(before, H(p.x, p.z), .05f);
            run.Click("Redo"); run.Wait(1.5f);
            Assert.Equal(before + 2f, H(p.x, p.z), .1f);
        }

        [Fact]
        public void Undo_and_redo_keep_one_step_each()
        {
            // Two raises 30 m apart, each followed by two Undos and then two Redos. Only the
            // second spot may move each time, so a single step is kept for each direction.
            Vector3 first = Spot(40f, 0f);
            Brush("Raise");
            run.Click("Apply"); run.Wait(1.5f);
            float raised = H(first.x, first.z);
            Vector3 second = Spot(40f, 30f);
            float ground = H(second.x, second.z);
            run.Click("Apply"); run.Wait(1.5f);
            run.Click("Undo last"); run.Wait(1.5f);
            run.Click("Undo last"); run.Wait(1.5f);
            Assert.Equal(ground, H(second.x, second.z), .05f);
            Assert.Equal(raised, H(first.x, first.z), .05f);
            run.Click("Redo"); run.Wait(1.5f);
            run.Click("Redo"); run.Wait(1.5f);
            Assert.Equal(ground + 2f, H(second.x, second.z), .1f);
            Assert.Equal(raised, H(first.x, first.z), .05f);
        }

        [Fact]
        public void TE6_the_wheel_changes_the_brush_depth_by_a_quarter_metre_a_notch()
        {
            Spot(-60f, -60f);
            Brush("Raise");
            Mod.Close(run);
            // Each notch changes depth by 0.25 m: 2 + 2 × 0.25 = 2.50. One notch back gives 2.25,
            // which the reopened page's text field must show.
            run.Wheel(2f); run.Frames(1);
            Assert.Equal("Height / depth: 2.50 m", Mod.Status(run));
            run.Wheel(-1f); run.Frames(1);
            Mod.Open(run, "Building", "Landscape");
            Assert.Contains(Engine.Controls, c => c.Kind == "TextField" && c.Label == "Height / depth" && c.Text == "2.25");
        }

        [Fact]
        public void TE7_terrain_mode_outlines_the_zone_at_the_crosshair()
        {
            Vector3 p = Spot(60f, -60f);
            Brush("Dig");
            Mod.Close(run); run.Wait(0.5f);
            // Outline segments are counted as white-texture draws in the GUI dump, and switching
            // the mode off must remove more than ten of them.
            Func<int> lines = () => Engine.Controls.Count(c => c.Kind == "DrawTexture" && c.Text == "UnityWhite");
            int shown = lines();
            Mesh mesh = ((GameObject)Mod.Get(Mod.Get(terrain, "zoneFill"), "root")).GetComponent<MeshFilter>().sharedMesh;
            // The fill mesh's bounds must contain the aim point in x and z. y is taken from the
            // bounds' centre so height does not matter.
            Assert.True(mesh.bounds.Contains(new Vector3(p.x, mesh.bounds.center.y, p.z)));
            run.Press("F3"); run.Wait(0.3f);
            Assert.True(shown > lines() + 10, "outline segments: " + shown + " then " + lines());
        }

        [Fact]
        public void Foundation_levels_a_rectangle_and_resets_grass_over_all_of_it_even_with_the_circular_brush()
        {
            Vector3 p = Spot(-60f, 30f);
            Brush("Level", "4", "4");
            // Switches the circular brush on if needed, so the foundation runs with it.
            if (!Mod.Get<bool>(terrain, "circularBrush")) run.Click("Circular brush");
            var grass = ClutterSystem.instance.m_grassResets;
            int resets = grass.Count;
            // Arguments for the private BeginFoundation, including the 10 and 6 m sides and a
            // target height 1 m above p. The call fills the last slot, which serves as the failure
            // message when it returns false.
            object[] args = { p, Vector3.forward, 10f, 6f, p.y + 1f, Vector3.up, false, 0f, null };
            Assert.True((bool)Mod.Call(terrain, "BeginFoundation", args), (string)args[8]);
            run.Wait(2f);
            // The corners of the 10 × 6 m rectangle lie outside the 3 m disk of the brush (issue 9).
            Assert.Equal(p.y + 1f, H(p.x + 4.5f, p.z + 2.5f), .05f);
            Assert.Equal(p.y + 1f, H(p.x - 4.5f, p.z - 2.5f), .05f);
            // Grass is reset over the foundation's diagonal, not the brush panel's (issue 10).
            Assert.Equal(resets + 1, grass.Count);
            // Exactly one grass reset is added, with value half the diagonal plus 5: sqrt(100 +
            // 36) / 2 + 5 ≈ 5.83 + 5 = 10.83.
            Assert.Equal(Mathf.Sqrt(10f * 10f + 6f * 6f) * .5f + 5f, grass[resets].Value, .01f);
            run.Click("Circular brush");
        }

        [Fact]
        public void TR1_F12_turns_tree_planting_on_with_rune_markers_and_off_again()
        {
            Mod.Close(run);
            // Turns planting off if an earlier test left it on, so the F12 below is known to
            // enable it.
            if (Mod.Get<bool>(Mod.Get(run.Plugin, "treePlacer"), "ModeEnabled")) { run.Press("F12"); run.Wait(2f); }
            Spot(0f, 60f);
            run.Press("F12"); run.Wait(0.5f);
            // Markers are found by name prefix among all scene objects. At least one must exist
            // while planting is on, and none after the second F12.
            Func<int> runes = () => Object.FindObjectsOfType<GameObject>().Count(g => g.name.StartsWith("Hackheim_Tree_Runic_Beacon_"));
            Assert.True(runes() >= 1);
            Assert.Equal("Trees: preview enabled. Green markers indicate planting positions.", Mod.Status(run));
            run.Press("F12"); run.Wait(2f);
            Assert.Equal(0, runes());
            Assert.Equal("Tree planting mode disabled.", Mod.Status(run));
        }

        [Fact]
        public void TR2_Plant_selected_trees_plants_a_full_grown_grid()
        {
            Spot(60f, 60f);
            Mod.Open(run, "Building", "Landscape"); run.Click("Trees");
            object trees = Mod.Get(run.Plugin, "treePlacer");
            // Planting is enabled only when it is off, and the click at the end of the test turns
            // it off again.
            if (!Mod.Get<bool>(trees, "ModeEnabled")) run.Click("ENABLE planting and 3D preview");
            run.Type("persistence depends", "Beech");
            // Beech is clicked only when chosen is not already Beech1.
            if (Mod.Get<string>(trees, "chosen") != "Beech1") run.Click("Beech");
            // 3 columns by 2 rows give 6 trees, each counted as a new TreeBase.
            run.SetSlider("Columns", 3); run.SetSlider("Rows", 2); run.SetSlider("Tree spacing", 4f);
            int before = Object.FindObjectsOfType<TreeBase>().Length;
            run.Click("Plant selected trees");
            Assert.Equal(before + 6, Object.FindObjectsOfType<TreeBase>().Length);
            Assert.Contains("Trees planted: 6; skipped: 0", Mod.Toast(run));
            // A tree found by its Russian title, not in its prefab name, stays picked.
            run.Configure("General", "Language", "ru");
            try
            {
                // After the language switch, the search field is found under its translated label.
                run.Frames(2); run.Type("Сохранение зависит", "Бук"); run.Frames(1);
                // If Beech1 is already chosen, its marked row is clicked first, so the following
                // click on the plain row makes the choice afresh.
                if (Mod.Get<string>(trees, "chosen") == "Beech1") run.Click("◆  Бук  [Beech1]");
                run.Click("Бук  [Beech1]"); run.Frames(2);
                Assert.Equal("Beech1", Mod.Get<string>(trees, "chosen"));
                run.Type("Сохранение зависит", "Beech");
            }
            finally { run.Configure("General", "Language", "en"); run.Frames(1); }
            run.Click("ENABLE planting and 3D preview");
        }
    }
}
