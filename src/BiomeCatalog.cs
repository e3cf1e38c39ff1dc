using System;

namespace WeltaVik
{
    /// <summary>
    /// Progression biome of an item, guessed from its prefab id and its shared name token, as
    /// NpcNameCatalog.Biome does for creatures. Items carry no biome of their own.
    /// </summary>
    internal static class BiomeCatalog
    {
        /// <summary>
        /// Tried in order and the first hit wins, so the later biomes come first: an item naming two
        /// materials ranks by the later one.
        /// </summary>
        private static readonly string[][] rules =
        {
            new[] { "Ashlands", "flametal", "charred", "blackwood", "asksvin", "volture", "bonemaw", "morgen", "grausten", "celestial", "valkyrie", "sulfur", "proustite", "molten" },
            new[] { "Mistlands", "blackcore", "eitr", "blackmarble", "yggdrasil", "carapace", "mandible", "seeker", "gjall", "dverger", "softtissue", "royaljelly", "magecap", "jotunpuff", "bugmeat" },
            new[] { "Plains", "blackmetal", "barley", "flax", "linen", "lox", "needle", "goblin", "cloudberr", "deathsquito", "padded" },
            new[] { "Mountain", "silver", "obsidian", "wolf", "dragon", "crystal", "onion", "drake", "fenris", "fenring", "golem" },
            new[] { "Swamp", "iron", "bonemass", "draugr", "ooze", "guck", "entrails", "turnip", "chain", "witheredbone", "blob", "leech", "elderbark" },
            new[] { "BlackForest", "copper", "bronze", "greydwarf", "troll", "carrot", "finewood", "roundlog", "corewood", "surtling", "ancientseed", "blueberr", "thistle", "elder" },
            new[] { "Ocean", "serpent", "chitin" },
            new[] { "Meadows", "stone", "flint", "wood", "leather", "rags", "club", "torch", "hammer", "hoe", "raspberr", "honey", "rawmeat", "boar", "deer", "neck", "eikthyr", "antler", "dandelion", "feather" },
        };

        internal static string Resolve(string prefabName, object sharedData)
        {
            // The fallback name table holds the north's new items, which the game may not name yet.
            if (ItemNameCatalog.Name(prefabName, false) != null || NpcNameCatalog.KnownNorth(prefabName)) return "DeepNorth";
            string text = ((prefabName ?? "") + "|" + Convert.ToString(GameBridge.Get(sharedData, "m_name"))).Replace("_", "").ToLowerInvariant();
            foreach (string[] rule in rules)
                for (int i = 1; i < rule.Length; i++)
                    if (text.Contains(rule[i])) return rule[0];
            return "Other";
        }
    }
}
