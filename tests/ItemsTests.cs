/*
 * Tests items and storage through the menu: chest scan and search, quick stack and equipment
 * loadouts stored in a tab-separated file. It also covers workshop repair with Stop, the recipe
 * and loot browser with export, and the quality glow hotkey. ItemsTests share one World fixture
 * with the player at the origin and rely on its chest at x = 4 and the starting inventory.
 * ItemsOwnWorldTests reuse its static helpers but start their own HostRunner, needing a guest or a
 * loadout file written before the menu reads it.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using StandIn.Host;
using UnityEngine;
using Xunit;

namespace WeltaVik.Tests
{
    /// <summary>IT: items and storage (chests, quick stack, loadouts, repair, recipe/loot browser, glow).</summary>
    public sealed class ItemsTests : IClassFixture<World>
    {
        readonly HostRunner run;
        public ItemsTests(World w) { run = w.Run; run.MovePlayer(Vector3.zero); }

        internal static Inventory Bag => Player.m_localPlayer.GetInventory();
        /// <summary>
        /// Takes the first carried item whose drop prefab has this name; First throws if none is
        /// carried.
        /// </summary>
        internal static ItemDrop.ItemData Item(string id) => Bag.GetAllItems().First(i => i.m_dropPrefab.name == id);
        internal static GameObject Prefab(string id) => ZNetScene.instance.GetPrefab(id);
        /// <summary>
        /// The test chest is the container standing within 0.1 m of x = 4.
        /// </summary>
        internal static Container Chest() => UnityEngine.Object.FindObjectsOfType<Container>().First(c => Mathf.Abs(c.transform.position.x - 4f) < .1f);
        /// <summary>
        /// UTF-8 then base64, the form in which loadout names and item lists appear in the file.
        /// </summary>
        internal static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
        internal static string LoadoutFile => Path.Combine(Paths.ConfigPath, "HackheimMenu", "equipment_loadouts.tsv");
        static bool Previewing(HostRunner r) => Mod.Get<bool>(Mod.Get(r.Plugin, "modelPreview"), "Visible");

        [Fact]
        public void IT1_Scan_finds_the_chest_within_the_radius_and_search_filters_its_items()
        {
            Mod.Open(run, "Items", "Storage");
            run.Type("Search", "");
            // From (-20, 0, -3) the chest at x = 4 is about 24.2 m away, beyond the first scan's
            // radius but within 45 m.
            run.MovePlayer(new Vector3(-20f, 0f, -3f));
            run.Click("Scan");
            Assert.Equal("Accessible chests found: 0", Mod.Toast(run));
            run.SetSlider("Search", 45f);
            run.Click("Scan");
            Assert.Equal("Accessible chests found: 1", Mod.Toast(run));
            Assert.Contains("Coins [Coins] ×20", run.Gui());
            run.Type("Search", "amb");
            string gui = run.Gui();
            Assert.Contains("Amber [Amber] ×2", gui);
            Assert.DoesNotContain("[Coins]", gui);
            Assert.Contains("matching items: 1", gui);
            // The radius goes back to 20 for later tests in the shared world.
            run.SetSlider("Search", 20f);
        }

        [Fact]
        public void IT2_Quick_stack_moves_the_carried_wood_into_the_chest_on_the_second_press()
        {
            Bag.AddItem(Prefab("Wood"), 5);
            int wood = Bag.CountItems("Wood"), boxed = Chest().GetInventory().CountItems("Wood");
            Mod.Open(run, "Items", "Storage");
            run.Click("Quick stack matches");
            // The first press only warns, and the wood count must still be unchanged.
            Assert.Contains("second time", Mod.Toast(run));
            Assert.Equal(wood, Bag.CountItems("Wood"));
            run.Click("Quick stack matches");
            Assert.Equal("Items/stacks transferred: 1", Mod.Toast(run));
            Assert.Equal(0, Bag.CountItems("Wood"));
            Assert.Equal(boxed + wood, Chest().GetInventory().CountItems("Wood"));
        }

        [Fact]
        public void IT3_Save_equipped_writes_the_loadout_line()
        {
            Player.m_localPlayer.EquipItem(Item("Club"));
            Mod.Open(run, "Player", "Combat");
            run.Type("Saves equipped", "Brawler");
            run.Click("Save equipped");
            Assert.Equal("Loadout saved: Brawler", Mod.Toast(run));
            Assert.Contains("◆ Brawler (1)", run.Gui());
            // A loadout line is V1, the base64 name and the base64 item list joined by tabs.
            Assert.Contains("V1\t" + B64("Brawler") + "\t" + B64("Club#2"), File.ReadAllLines(LoadoutFile));
        }

        [Fact]
        public void IT4_Equip_selected_puts_the_saved_items_back_on()
        {
            Player p = Player.m_localPlayer;
            ItemDrop.ItemData club = Item("Club"), torch = Item("Torch");
            p.EquipItem(club);
            Mod.Open(run, "Player", "Combat");
            run.Type("Saves equipped", "Melee"); run.Click("Save equipped");
            p.EquipItem(torch);
            run.Type("Saves equipped", "Light"); run.Click("Save equipped");
            // Equipping the torch has taken the club off, so Melee has something to restore.
            Assert.False(club.m_equipped);
            run.Click("Melee (1)");
            run.Click("Equip selected");
            Assert.Equal("Loadout equipped: Melee", Mod.Toast(run));
            // Equipping Melee puts the club back on and the torch off.
            Assert.True(club.m_equipped);
            Assert.False(torch.m_equipped);
        }

        [Fact]
        public void IT5_Delete_loadout_removes_it_on_the_second_press()
        {
            Player.m_localPlayer.EquipItem(Item("Club"));
            Mod.Open(run, "Player", "Combat");
            run.Type("Saves equipped", "Spare"); run.Click("Save equipped");
            run.Click("Delete loadout");
            Assert.Contains("again within 10 seconds", Mod.Toast(run));
            // After the first press the loadout is still in the file.
            Assert.Contains(File.ReadAllLines(LoadoutFile), l => l.Contains(B64("Spare")));
            run.Click("Delete loadout");
            Assert.Equal("Loadout deleted.", Mod.Toast(run));
            Assert.DoesNotContain(File.ReadAllLines(LoadoutFile), l => l.Contains(B64("Spare")));
            Assert.DoesNotContain("Spare (", run.Gui());
        }

        [Fact]
        public void IT6_Repair_all_fixes_worn_gear_at_the_open_workbench_and_Stop_halts_it()
        {
            ItemDrop.ItemData axe = Item("AxeStone"), club = Item("Club");
            // Both tools are worn to 10, so each is eligible for repair.
            axe.m_durability = 10f; club.m_durability = 10f;
            run.MovePlayer(new Vector3(3f, 0f, 3f)); run.Use("piece_workbench");
            Mod.Open(run, "Items", "Workshop");
            // Stop follows the start at once; after a second exactly one item has been repaired,
            // leaving the other at 10 for the second run.
            run.Click("REPAIR ALL ELIGIBLE"); run.Click("Stop");
            run.Wait(1f);
            Assert.Equal("Repair stopped.", Mod.Status(run));
            Assert.Equal(1, new[] { axe, club }.Count(i => i.m_durability == 10f));
            run.Click("REPAIR ALL ELIGIBLE");
            run.Wait(1f);
            // The second run repairs only the item still worn.
            Assert.Equal("Items repaired: 1", Mod.Status(run));
            Assert.Equal(axe.GetMaxDurability(), axe.m_durability);
            Assert.Equal(club.GetMaxDurability(), club.m_durability);
            // Using the workbench again leaves it as the test found it.
            run.Use("piece_workbench");
        }

        [Fact]
        public void IT7_Recipes_and_loot_filter_by_category_and_biome_and_open_the_3D_preview()
        {
            Mod.Open(run, "Items", "Recipes & loot");
            run.Click("Recipes"); run.Click("Reload");
            run.Click("Armour");
            string gui = run.Gui();
            Assert.Contains("Leather tunic  [Armour]", gui);
            Assert.DoesNotContain("Stone axe", gui);
            run.Click("Leather tunic");
            Assert.Contains("Selected: Leather tunic", run.Gui());
            Assert.True(Previewing(run));
            run.Click("Creature loot"); run.Click("BlackForest");
            gui = run.Gui();
            Assert.Contains("Greyling  [creature]", gui);
            Assert.DoesNotContain("Boar", gui);
            run.Click("Greyling");
            // The loot line gives the drop, its count range and its chance.
            Assert.Contains("Resin · count 1..2 · chance 1", run.Gui());
            // The meadow items under their own biome: all categories, then Meadows.
            run.Click("Recipes"); run.Click("All"); run.Click("Meadows");
            Assert.Contains("Stone axe  [Weapons]", run.Gui());
            // Clicks the second control labelled All.
            run.Click("All", 2);
        }

        [Fact]
        public void IT8_Export_writes_the_recipe_and_the_loot_catalogue()
        {
            Mod.Open(run, "Items", "Recipes & loot");
            run.Click("Recipes"); run.Click("Export");
            string[] recipes = File.ReadAllLines(Path.Combine(Paths.ConfigPath, "Hackheim_recipe_catalog.txt"));
            // The exported recipe line is tab-separated and carries no color markup.
            Assert.Contains(recipes, l => l.StartsWith("Stone axe\tWorkbench\t") && l.Contains("• Wood × 5") && !l.Contains("<color"));
            run.Click("Creature loot"); run.Click("Export");
            string[] loot = File.ReadAllLines(Path.Combine(Paths.ConfigPath, "Hackheim_loot_catalog.txt"));
            Assert.Contains(loot, l => l.StartsWith("Boar\tNPC\t") && l.Contains("count 1..2"));
            run.Click("Recipes");
        }

        [Fact]
        public void IT9_Glow_hotkey_hides_and_restores_the_upgrade_glow_and_saves_the_choice()
        {
            // The glow hotkey is bound to F6 in the plugin's config before the menu is closed.
            run.Configure("Hotkeys", "QualityGlowKey", "F6");
            Mod.Close(run);
            Player.m_localPlayer.EquipItem(Item("Club"));
            run.Frames(2);
            GameObject glow = Player.m_localPlayer.GetComponentsInChildren<Transform>(true).First(t => t.name == "glow").gameObject;
            string cfg = Path.Combine(Paths.ConfigPath, "sellalio.hack.client.cfg");
            run.Press("F6");
            Assert.False(glow.activeSelf);
            // The hidden state is written to the config file at once.
            Assert.Contains("HideQualityGlow = true", File.ReadAllText(cfg));
            run.Press("F6");
            Assert.True(glow.activeSelf);
            Assert.Equal("Upgrade glow restored.", Mod.Toast(run));
            Assert.Contains("HideQualityGlow = false", File.ReadAllText(cfg));
        }
    }

    /// <summary>IT rules that need a world of their own (a host with a guest; a fresh loadout file).</summary>
    public sealed class ItemsOwnWorldTests
    {
        static Inventory Bag => ItemsTests.Bag;
        static GameObject Prefab(string id) => ItemsTests.Prefab(id);
        static Container Chest() => ItemsTests.Chest();
        static string B64(string s) => ItemsTests.B64(s);
        static string LoadoutFile => ItemsTests.LoadoutFile;

        [Fact]
        public void Quick_stack_matches_prefab_and_quality_skips_locked_chests_and_is_refused_to_a_guest()
        {
            // A free port lets the host accept the guest that joins later.
            int port = Guest.FreePort();
            using var host = HostRunner.Start("host", port: port, playerName: "Hosty");
            World.Dismiss(host);
            Inventory box = Chest().GetInventory();
            // Resin stacks with the carried resin; the chest's stone has quality 2 and so does not
            // match; torches are one per stack.
            box.AddItem(Prefab("Resin"), 1); box.AddItem(Prefab("Torch"), 1);
            box.AddItem(Prefab("Stone"), 1).m_quality = 2;
            // A private chest holds the only raspberry, so skipping locked chests leaves the
            // carried raspberries in place.
            Container locked = UnityEngine.Object.Instantiate(Prefab("piece_chest_wood"), new Vector3(1f, 0f, 1f), Quaternion.identity).GetComponent<Container>();
            locked.m_privacy = Container.PrivacySetting.Private;
            locked.GetInventory().AddItem(Prefab("Raspberry"), 1);
            Mod.Open(host, "Items", "Storage");
            host.Click("Quick stack matches"); host.Click("Quick stack matches");
            Assert.Equal("Items/stacks transferred: 2", Mod.Toast(host)); // wood and resin
            Assert.Equal(0, Bag.CountItems("Resin"));
            Assert.Equal(20, Bag.CountItems("Stone"));        // other quality in the chest
            Assert.Equal(1, Bag.CountItems("Torch"));         // does not stack
            Assert.Equal(5, Bag.CountItems("Raspberry"));     // only a locked chest holds it
            using var guest = new Guest(host, port, "Gus");
            // The guest runs the same menu steps by script, and its log must show the refusal.
            foreach (string c in new[] { "press F1", "wait 0.5", "click Items", "click Storage", "click Quick stack matches", "click Quick stack matches" }) guest.Do(c);
            Assert.Contains("Quick stack is host/solo only.", guest.Log());
        }

        [Fact]
        public void Loadout_file_keeps_valid_V1_lines_up_to_12_and_names_are_unique_ignoring_case()
        {
            using var fresh = HostRunner.Start("single");
            World.Dismiss(fresh);
            Directory.CreateDirectory(Path.GetDirectoryName(LoadoutFile));
            // The file holds a V0 line, a loadout with an empty item list, Sword, P1 to P12, and a
            // second P1.
            var lines = new[] { "V0\t" + B64("Old") + "\t" + B64("Club#2"), "V1\t" + B64("Empty") + "\t" + B64(""), "V1\t" + B64("Sword") + "\t" + B64("SwordIron#1") }
                .Concat(Enumerable.Range(1, 12).Select(i => "V1\t" + B64("P" + i) + "\t" + B64("Club#2"))).Append("V1\t" + B64("P1") + "\t" + B64("Torch#1"));
            File.WriteAllLines(LoadoutFile, lines);
            Mod.Open(fresh, "Player", "Combat");
            string gui = fresh.Gui();
            // Only valid V1 lines are kept, and the cap of 12 means Sword and P1 to P11 are listed
            // while P12 is not.
            Assert.Contains("Sword (1)", gui); Assert.Contains("P11 (1)", gui);
            Assert.DoesNotContain("P12 (", gui); Assert.DoesNotContain("Old (", gui); Assert.DoesNotContain("Empty (", gui);
            // p1 clashes with P1 because names are compared ignoring case.
            fresh.Type("Saves equipped", "p1"); fresh.Click("Save equipped");
            Assert.Equal("That loadout name exists.", Mod.Toast(fresh));
            fresh.Type("Saves equipped", "New"); fresh.Click("Save equipped");
            Assert.Equal("Maximum 12 loadouts.", Mod.Toast(fresh));
            fresh.Click("Sword (1)"); fresh.Click("Equip selected");
            // Sword is refused on equip because SwordIron#1 is not carried.
            Assert.Equal("Missing loadout item: SwordIron#1", Mod.Toast(fresh));
        }
    }
}
