/*
 * Maps item prefab IDs to a pair of readable names and returns one of them. Index 0 of each pair
 * is the Russian name and index 1 is the English name. Name returns null for an unknown or null
 * ID, so a caller can move on to another source. The table is a static dictionary that is built
 * once and only read after that.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeltaVik
{
    // Readable Russian and English fallback names for vanilla prefab IDs.
    internal static class ItemNameCatalog
    {
        /// <summary>
        /// Every value must be a two-element array in the order Russian then English, because Name
        /// picks the element by that position. Keys are matched with OrdinalIgnoreCase, so
        /// "frostwood" finds the "Frostwood" entry. Two keys that differ only by case would make
        /// the initializer's Add throw when the class is first used.
        /// </summary>
        private static readonly Dictionary<string, string[]> Known = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            // Ballista bolts.
            { "BoltSilver_OdinShip", new[] { "Серебряный болт баллисты", "Ballista Silver Arrow" } },
            { "BoltBronze_OdinShip", new[] { "Бронзовый болт баллисты", "Ballista Bronze Arrow" } },
            { "BoltIron_OdinShip", new[] { "Железный болт баллисты", "Ballista Iron Arrow" } },
            { "BoltBone_OdinShip", new[] { "Костяной болт баллисты", "Ballista Bone Arrow" } },

            // Materials and produce.
            { "Frostwood", new[] { "Древесина севера", "Timberwood" } },
            { "FrozenFuel", new[] { "Жидкий мороз", "Liquid Frost" } },
            { "FrostCore", new[] { "Морозное ядро", "Frostcore" } },
            { "OozeMork", new[] { "Мёртвая пульпа", "Dead Pulp" } },
            { "BarkaBranch", new[] { "Замёрзшая ветвь", "Frozen Branch" } },
            { "MoleClaws", new[] { "Длинные когти", "Long Claws" } },
            { "FrozenKingDrop", new[] { "Жертвенная кровь", "Sacrificial Blood" } },
            { "SealBlubber", new[] { "Жир тюленя", "Seal Blubber" } },
            { "SealHide", new[] { "Шкура тюленя", "Seal Pelt" } },
            { "MooseHide", new[] { "Шкура лося", "Moose Hide" } },
            { "MooseMeat", new[] { "Мясо лося", "Moose Meat" } },
            { "Voidplasm", new[] { "Эктоплазма", "Ectoplasm" } },
            { "Oat", new[] { "Овёс", "Oats" } },
            { "Kale", new[] { "Капуста кейл", "Kale" } },
            { "Poteitr", new[] { "Потейрт", "Poteitr" } },
            { "Lingonberry", new[] { "Брусника", "Lingonberries" } },

            // Weapons and trophies.
            { "StaffSpiritCaller", new[] { "Призыватель духов", "Spirit Caller" } },
            { "StaffThunderBlood", new[] { "Удар молнии", "Lightning Strike" } },
            { "StaffFrostOrbs", new[] { "Северное возмездие", "Northern Vengeance" } },
            { "KnifeVoid", new[] { "Призыватель пустоты", "Voidcaller" } },
            { "BowGold", new[] { "Северный лук", "Nord Bow" } },
            { "AxeGold", new[] { "Северный топор", "Nord Axe" } },
            { "SwordGold", new[] { "Северный меч", "Nord Sword" } },
            { "ShieldGold", new[] { "Северный щит", "Nord Shield" } },
            { "TrophyBarka", new[] { "Трофей Барки", "Barka Trophy" } },
            { "TrophyElaking", new[] { "Трофей элакинга", "Elaking Trophy" } },
            { "TrophyMole", new[] { "Трофей Безглазого", "Eyeless One Trophy" } },
            { "TrophyMoose", new[] { "Трофей лося", "Moose Trophy" } },
            { "TrophySeal", new[] { "Трофей тюленя", "Seal Trophy" } },

            // Cooking
            { "BakedPoteitr", new[] { "Запечённый потейрт", "Baked Poteitr" } },
            { "CookedMooseMeat", new[] { "Приготовленное мясо лося", "Cooked Moose Meat" } },
            { "FishSoup", new[] { "Рыбный суп", "Fish Soup" } },
            { "Lingondricka", new[] { "Брусничный сок", "Lingonberry Juice" } },
            { "MeatballsMashedPoteitr", new[] { "Фрикадельки с потейртом", "Meatballs and Poteitr" } },
        };

        // Null when the id is not listed, so callers fall through to their next source.
        internal static string Name(string id, bool russian)
        {
            // Example: Name("OAT", false) matches "Oat" despite the case and returns pair[1],
            // "Oats". Name("Oat", true) returns pair[0], "Овёс".
            string[] pair;
            // The null check comes first because Dictionary.TryGetValue throws on a null key. With
            // this check, a null ID returns null like any unlisted ID.
            return id != null && Known.TryGetValue(id, out pair) ? pair[russian ? 0 : 1] : null;
        }
    }
}
