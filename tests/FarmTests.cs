/*
 * Tests the farming planner held in the plugin's farmPlanner object. It covers the rune grid that
 * follows the crosshair or stays locked, seedless batch planting and stopping a long planting run.
 * It also covers the harvest, including the host-side name rule deciding which pickables count.
 * Grid runes are scene objects named Hackheim_Farm_Cell_, and their placement is checked with Off.
 * Grid sets the page only where it differs, since state carries over between tests. Many steps
 * wait because the grid and planting change over time, not at the click.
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
    /// <summary>FA: the farming grid, batch planting and the harvest tool.</summary>
    public sealed class FarmTests : IClassFixture<World>
    {
        readonly HostRunner run;
        readonly object farm;
        public FarmTests(World w) { run = w.Run; farm = Mod.Get(run.Plugin, "farmPlanner"); }

        bool Shown => Mod.Get<bool>(farm, "IsVisible");
        /// <summary>
        /// The aimed point sits at ground height from H, and it is returned so its position can be
        /// compared with the grid.
        /// </summary>
        Vector3 Aim(float x, float z) { Vector3 p = new Vector3(x, H(x, z), z); run.AimAt(p); return p; }
        static List<GameObject> Cells() => Object.FindObjectsOfType<GameObject>().Where(g => g.name.StartsWith("Hackheim_Farm_Cell_")).ToList();
        static int Seedlings() => Object.FindObjectsOfType<Plant>().Count(p => p.name.StartsWith("sapling_carrot"));
        /// <summary>
        /// A crop counts as chosen when a SelectionGrid control with that text has the value true.
        /// </summary>
        static bool Selected(string crop) => Engine.Controls.Any(c => c.Kind == "SelectionGrid" && c.Text == crop && (bool)c.Value);

        // Distance on the ground from the centre of the grid's runes to p.
        static float Off(Vector3 p)
        {
            List<GameObject> cells = Cells();
            // Compares the mean x and z of all runes with p and ignores y: runes at x 0 and 2, z 0
            // against p (1, 3) give 3.
            return new Vector2(cells.Average(g => g.transform.position.x) - p.x, cells.Average(g => g.transform.position.z) - p.z).magnitude;
        }

        // The farming page with the grid on, the crop and the grid size chosen.
        void Grid(string crop, int x, int y)
        {
            Mod.Open(run, "Building", "Farming");
            if (!Shown) run.Click("ENABLE farming grid");
            // The crop is clicked only when it is not chosen, so a repeat call leaves it as it is.
            if (!Selected(crop)) run.Click(crop);
            run.SetSlider("X:", x); run.SetSlider("Y:", y);
        }

        [Fact]
        public void FA1_F4_shows_the_grid_runes_at_the_crosshair_and_hides_them()
        {
            Mod.Close(run);
            // A grid left on by an earlier test is hidden first, so the next F4 turns it on.
            if (Shown) { run.Press("F4"); run.Wait(2f); }
            Vector3 p = Aim(-8f, -16f);
            run.Press("F4"); run.Wait(1.5f);
            Assert.True(Shown);
            Assert.NotEmpty(Cells());
            Assert.True(Off(p) < .5f);
            run.Press("F4"); run.Wait(2f);
            Assert.False(Shown);
            Assert.Empty(Cells());
        }

        [Fact]
        public void FA1_the_crop_and_its_typed_pitch_survive_a_rescan_in_English()
        {
            // Beech sorts first in English, second in Russian (issue 11).
            Grid("Beech sapling", 6, 6);
            // After 31 s the crop, the pitch text and the area must stand; 30.0 m is five 6 m gaps
            // between six rows.
            run.Type("Grid pitch, m", "6");
            run.Wait(31f);
            Assert.True(Selected("Beech sapling"), run.Gui());
            Assert.Contains(Engine.Controls, c => c.Kind == "TextField" && c.Label == "Grid pitch, m" && c.Text == "6");
            Assert.Contains(Engine.Controls, c => c.Text == "Area: 30.0×30.0 m");
        }

        [Fact]
        public void FA2_Lock_grid_keeps_it_in_place_until_unlocked()
        {
            Grid("Carrot seedling", 3, 3);
            Vector3 p = Aim(-6f, -18f); run.Wait(0.5f);
            // Locking fixes the grid at the current aim; moving the aim 8 m aside must not move
            // it.
            run.Click("Lock grid at crosshair");
            Assert.StartsWith("Grid locked at X:", Mod.Status(run));
            Vector3 q = Aim(-14f, -18f); run.Wait(1.5f);
            Assert.True(Off(p) < .5f);
            run.Click("Unlock grid from coordinates"); run.Wait(1.5f);
            Assert.Equal("Grid follows crosshair again.", Mod.Status(run));
            // After unlocking, the grid moves to the newer aim q.
            Assert.True(Off(q) < .5f);
        }

        [Fact]
        public void FA3_PLANT_GRID_twice_plants_every_cell_without_seeds()
        {
            Grid("Carrot seedling", 2, 2);
            // Batch mode is switched on only when it is off, since the click flips it.
            if (!Mod.Get<bool>(farm, "BatchMode")) run.Click("Enable batch planting");
            Aim(-10f, -20f); run.Wait(0.5f);
            Inventory inv = Player.m_localPlayer.GetInventory();
            // Seed and seedling counts taken before planting, so the check holds whatever earlier
            // tests left.
            int seeds = inv.CountItems("$item_carrotseeds"), before = Seedlings();
            run.Click("PLANT GRID (CONFIRM TWICE)");
            // The first click only asks, naming 2 × 2 = 4 crops.
            Assert.StartsWith("Confirm creative placement of 4 crops", Mod.Status(run));
            run.Click("PLANT GRID (CONFIRM TWICE)"); run.Wait(1.5f);
            Assert.Equal(before + 4, Seedlings());
            // Seeds in the inventory stay the same, since planting takes none.
            Assert.Equal(seeds, inv.CountItems("$item_carrotseeds"));
            Assert.Equal("Planted: 4; skipped: 0", Mod.Status(run));
        }

        [Fact]
        public void FA4_Stop_planting_keeps_what_was_planted_and_plants_no_more()
        {
            // A 20 × 20 grid is 400 cells, too many to finish in 0.6 s, so Stop lands mid-run.
            Grid("Carrot seedling", 20, 20);
            if (!Mod.Get<bool>(farm, "BatchMode")) run.Click("Enable batch planting");
            Aim(-20f, -40f); run.Wait(0.5f);
            int before = Seedlings();
            run.Click("PLANT GRID (CONFIRM TWICE)"); run.Click("PLANT GRID (CONFIRM TWICE)"); run.Wait(0.6f);
            run.Click("Stop planting");
            Assert.Equal("Planting stopped: existing crops remain.", Mod.Status(run));
            int planted = Seedlings() - before;
            // Between 1 and 399 seedlings means planting had begun and did not complete.
            Assert.InRange(planted, 1, 399);
            run.Wait(1f);
            // A further second adds nothing, so no planting goes on after Stop.
            Assert.Equal(planted, Seedlings() - before);
        }

        [Fact]
        public void FA5_HARVEST_twice_picks_the_ripe_crops_around_me_but_not_wild_forage()
        {
            Vector3 me = Player.m_localPlayer.transform.position;
            // Ripe means not yet picked and within 10 m of where the player stands now.
            Func<List<Pickable>> ripe = () => Object.FindObjectsOfType<Pickable>().Where(k => k.name.StartsWith("Pickable_Carrot") && !k.m_picked && Vector3.Distance(k.transform.position, me) <= 10f).ToList();
            int crops = ripe().Count, drops = Object.FindObjectsOfType<ItemDrop>().Count(d => d.name.StartsWith("Carrot"));
            Assert.True(crops >= 2);
            Mod.Open(run, "Building", "Farming");
            run.Click("HARVEST (CLICK TWICE)");
            Assert.Contains("Harvest crops: " + crops, Mod.Toast(run));
            run.Click("HARVEST (CLICK TWICE)"); run.Wait(1.5f);
            Assert.Empty(ripe());
            // The Carrot drops grow by exactly the number of ripe crops found.
            Assert.Equal(drops + crops, Object.FindObjectsOfType<ItemDrop>().Count(d => d.name.StartsWith("Carrot")));
            // The wild raspberry bush must stay unpicked, because the menu harvest here matches
            // sown crops only.
            Assert.False(Object.FindObjectsOfType<Pickable>().Single(k => k.name.StartsWith("RaspberryBush")).m_picked);
        }

        [Fact]
        public void Harvest_matches_sown_crops_always_and_wild_ones_only_when_asked()
        {
            // The second argument asks for wild forage too; stone and branch pickables never
            // match, even then.
            Func<string, bool, bool> m = (name, wild) => (bool)Mod.Call(Mod.Type("FarmHarvestTools"), "ServerMatches", name, wild);
            Assert.True(m("Pickable_Carrot", false));
            Assert.True(m("Pickable_Barley", false));
            Assert.False(m("RaspberryBush", false));
            Assert.True(m("RaspberryBush", true));
            Assert.False(m("Pickable_Barley_Wild", false));
            Assert.True(m("Pickable_Barley_Wild", true));
            Assert.False(m("Pickable_Stone", true));
            Assert.False(m("Pickable_Branch", true));
        }
    }
}
