/*
 * Tests for the mod's name lookups, run on one shared World fixture and reached by reflection
 * through Mod.Call and Mod.Get. They cover four mod types: PrefabLocalization, BuildingPieceNames,
 * NpcNameCatalog and BiomeCatalog. Token and Display take a bool that picks Russian (true) or
 * English (false), whatever language the game has selected. The Revision test is the only one that
 * switches the game's language, and its finally block switches back to English, which the other
 * tests expect.
 */
using System;
using StandIn.Host;
using UnityEngine;
using Xunit;

namespace WeltaVik.Tests
{
    /// <summary>Names in the mod's language: the game's tables first, then the mod's own catalogues, then the id.</summary>
    public sealed class NamesTests : IClassFixture<World>
    {
        /// <summary>
        /// The fixture's host runner, used here only to step frames after a language switch.
        /// </summary>
        readonly HostRunner run;
        public NamesTests(World w) { run = w.Run; }

        /// <summary>
        /// Resolves the mod type by its name and invokes the named member; the result comes back as
        /// object, so the asserts compare boxed strings.
        /// </summary>
        static object Call(string type, string method, params object[] args) => Mod.Call(Mod.Type(type), method, args);
        /// <summary>
        /// Prefabs come from the running world's ZNetScene, so the fixture must have loaded a world
        /// first.
        /// </summary>
        static GameObject Prefab(string id) => ZNetScene.instance.GetPrefab(id);

        [Fact]
        public void Token_reads_either_language_without_switching_the_game_and_is_empty_when_unknown()
        {
            // Precondition and postcondition: the game stays in English before and after reading
            // the Russian table.
            Assert.Equal("English", Localization.instance.GetSelectedLanguage());
            Assert.Equal("Дерево", Call("PrefabLocalization", "Token", "$item_wood", true));
            Assert.Equal("Wood", Call("PrefabLocalization", "Token", "$item_wood", false));
            // An unknown token yields an empty string, not the token itself.
            Assert.Equal("", Call("PrefabLocalization", "Token", "$item_no_such_thing", true));
            Assert.Equal("English", Localization.instance.GetSelectedLanguage());
        }

        [Fact]
        public void Display_falls_back_from_the_game_name_to_the_item_catalogue_to_the_id()
        {
            // Boar has a game name, so the Russian table answers first.
            Assert.Equal("Кабан", Call("PrefabLocalization", "Display", Prefab("Boar"), true));
            Assert.Equal("Wood floor", Call("PrefabLocalization", "Display", Prefab("wood_floor"), false));
            // Bare GameObjects carry none of the game's name data, so Display must fall through to
            // the catalogue or the id; the "(Clone)" suffix is ignored when matching.
            var bare = new GameObject("Frostwood(Clone)");
            var unknown = new GameObject("FrozenKing_p2");
            try
            {
                Assert.Equal("Древесина севера", Call("PrefabLocalization", "Display", bare, true));
                // No catalogue entry: the id itself is shown, with the underscore and the case
                // change split into words, "FrozenKing_p2" → "Frozen King p2".
                Assert.Equal("Frozen King p2", Call("PrefabLocalization", "Display", unknown, true));
            }
            finally { UnityEngine.Object.DestroyImmediate(bare); UnityEngine.Object.DestroyImmediate(unknown); }
        }

        [Fact]
        public void Revision_changes_when_the_game_switches_its_language_and_the_tables_follow()
        {
            // Revision is read as an int field before the switch, to compare after it.
            int before = (int)Mod.Get(Mod.Type("PrefabLocalization"), "Revision");
            Localization.instance.SetLanguage("Russian");
            // One frame lets the mod notice the game's language change.
            run.Frames(1);
            try
            {
                Assert.NotEqual(before, (int)Mod.Get(Mod.Type("PrefabLocalization"), "Revision"));
                // Even with the game in Russian, false still reads English and true still reads
                // Russian.
                Assert.Equal("Wood", Call("PrefabLocalization", "Token", "$item_wood", false));
                Assert.Equal("Дерево", Call("PrefabLocalization", "Token", "$item_wood", true));
            }
            finally { Localization.instance.SetLanguage("English"); run.Frames(1); }
        }

        [Fact]
        public void Catalogues_prefer_their_curated_names_and_resolve_biomes()
        {
            // The catalogue's own name wins over the game's: PrefabLocalization gives "Wood floor"
            // for the same prefab.
            Assert.Equal("Wood floor 2x2", Call("BuildingPieceNames", "Display", Prefab("wood_floor"), false));
            Assert.Equal("Деревянная стена", Call("BuildingPieceNames", "Display", Prefab("woodwall"), true));
            Assert.Equal("Кабан", Call("NpcNameCatalog", "Display", Prefab("Boar"), "Boar", true));
            // A null prefab still resolves through the catalogue by id alone.
            Assert.Equal("Калл Фимбулбрингер", Call("NpcNameCatalog", "Display", null, "KallFimbulbringer", true));
            Assert.Equal("Deer", Call("NpcNameCatalog", "Display", Prefab("Deer"), "Deer", false));
            // Resolve maps an item id to a biome name; ids the catalogue does not know, such as
            // Coins, fall to "Other".
            Assert.Equal("DeepNorth", Call("BiomeCatalog", "Resolve", "Frostwood", null));
            Assert.Equal("Swamp", Call("BiomeCatalog", "Resolve", "IronScrap", null));
            Assert.Equal("Plains", Call("BiomeCatalog", "Resolve", "BlackMetalScrap", null));
            Assert.Equal("Meadows", Call("BiomeCatalog", "Resolve", "Wood", null));
            Assert.Equal("Ocean", Call("BiomeCatalog", "Resolve", "SerpentScale", null));
            Assert.Equal("Other", Call("BiomeCatalog", "Resolve", "Coins", null));
            // The drake's prefab id is its hatchling name.
            Assert.Equal("Mountain", Call("NpcNameCatalog", "Biome", null, "Hatchling"));
        }
    }
}
