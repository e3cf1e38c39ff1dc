/*
 * Maps creature prefab ids to Russian or English display names and sorts them into Deep North,
 * boss aspect or a guessed biome. Display tries the curated names table by exact id, then the
 * deepNorth rows by normalized id or the game's English name, then the game's own localized name,
 * and last a humanized id. KnownNorth combines the DeepNorthPrefabs set, the deepNorth keys and a
 * few substring tests, and Biome consults it before its own id guesses. Normalize gives every
 * comparison the same key form, so underscores, hyphens, spaces and letter case never block a
 * match. All tables are static readonly and are only read.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeltaVik
{
    /// <summary>
    /// Сводка NPC: префабы, русские и английские имена, биом.
    /// </summary>
    internal static class NpcNameCatalog
    {
        /// <summary>
        /// Prefab id to a two-element array, Russian at index 0 and English at index 1. Keys are
        /// compared ignoring case, so "troll" finds the "Troll" entry.
        /// </summary>
        private static readonly Dictionary<string, string[]> names =
            new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
            {
            { "Aspect_Eikthyr", new[]{"Аспект молниеносного оленя","Aspect of the Lightning Stag"} },
            { "Aspect_Elder", new[]{"Аспект живого леса","Aspect of the Living Forest"} },
            { "Aspect_Bonemass", new[]{"Аспект извивающихся мертвецов","Aspect of the Writhing Dead"} },
            { "Aspect_Moder", new[]{"Аспект матери драконов","Aspect of the Dragon Mother"} },
            { "Aspect_Yagluth", new[]{"Аспект искажённой души","Aspect of the Twisted Soul"} },
            { "Aspect_SeekerQueen", new[]{"Аспект ползучей матери","Aspect of the Crawling Matriarch"} },
            { "Aspect_Fader", new[]{"Аспект изумрудного пламени","Aspect of the Emerald Flame"} },
            { "Aspect_TentaRoot", new[]{"Аспект корней","Aspect of the Roots"} },
            { "FrozenKing", new[]{"Калл Фимбулбрингер","Kall Fimbulbringer"} },
            { "FrozenKing_0", new[]{"Калл Фимбулбрингер (I)","Kall Fimbulbringer (I)"} },
            { "FrozenKing_p2", new[]{"Калл Фимбулбрингер (II)","Kall Fimbulbringer (II)"} },
            { "FrozenKing_p3", new[]{"Калл Фимбулбрингер (III)","Kall Fimbulbringer (III)"} },
            { "TrollFrost", new[]{"Древний тролль","Gammeltroll"} },
            { "JotunWarrior", new[]{"Криген","Krigen"} },
            { "JotunWarriorDualWield", new[]{"Криген с двумя клинками","Krigen dual wielder"} },
            { "JotunWitch", new[]{"Хексен","Hexen"} },
            { "Elaking", new[]{"Элакинг","Elaking"} },
            { "ElakingMole", new[]{"Безглазый","Eyeless One"} },
            { "ElakingLantern", new[]{"Фонарь элакинга","Elaking lantern"} },
            { "Bjorn_spiritcaller", new[]{"Призванный медведь","Summoned bear"} },
            { "Moose_spiritcaller", new[]{"Призванный лось","Summoned moose"} },
            { "Wolf_spiritcaller", new[]{"Призванный волк","Summoned wolf"} },
            { "Boar_spiritcaller", new[]{"Призванный кабан","Summoned boar"} },
            { "Moose_calf", new[]{"Лосёнок","Moose calf"} },
            { "Seal_Pup", new[]{"Детёныш тюленя","Seal pup"} },
            { "DvergerDeepNorth", new[]{"Пленённый двергр","Imprisoned Dvergr"} },
            { "GoblinDeepNorth", new[]{"Пленный фулинг","Captive Fuling"} },
            { "ShadowPerson", new[]{"Тень","Shadow"} },
            { "BlobMork", new[]{"Бесформенная масса","Shapeless pulp"} },
            { "BlobMorkMini", new[]{"Малая масса","Tiny pulp"} },
            { "Ghost_Void", new[]{"Пустота","The Void"} },
            { "Tendril_back", new[]{"Щупальце (заднее)","Tendril (back)"} },
            { "TentaRoot_wild", new[]{"Дикий корень","Wild root"} },
            { "Skeleton_aspect", new[]{"Скелет-аспект","Aspect skeleton"} },
            { "Skeleton_DeepNorth", new[]{"Скелет Глубокого севера","Deep North skeleton"} },
            { "FrostWisp", new[]{"Ледяной огонёк","Frost wisp"} },
            { "Barka", new[]{"Барка","Barka"} },
            { "FallenWarrior", new[]{"Падший воин","Fallen Warrior"} },
            { "Writhan", new[]{"Ритан","Writhan"} },
            { "Frysling", new[]{"Фрислинг","Frysling"} },
            { "Tendril", new[]{"Щупальце","Tendril"} },
            { "Deer_White", new[]{"Белый олень","White deer"} },
            { "Greydwarf_Frozen", new[]{"Замёрзший грейдворф","Frozen greydwarf"} },
            { "Greydwarf_Shaman_Frozen", new[]{"Замёрзший шаман грейдворфов","Frozen greydwarf shaman"} },
            { "Eikthyr", new[]{"Эйктюр","Eikthyr"} },
            { "gd_king", new[]{"Древний","The Elder"} },
            { "Bonemass", new[]{"Масса костей","Bonemass"} },
            { "Dragon", new[]{"Моудер","Moder"} },
            { "GoblinKing", new[]{"Яглут","Yagluth"} },
            { "SeekerQueen", new[]{"Королева","The Queen"} },
            { "Fader", new[]{"Фейдер","Fader"} },
            { "Troll", new[]{"Тролль","Troll"} },
            { "Greydwarf", new[]{"Грейдворф","Greydwarf"} },
            { "Greydwarf_Elite", new[]{"Грейдворф-зверь","Greydwarf brute"} },
            { "Greydwarf_Shaman", new[]{"Шаман грейдворфов","Greydwarf shaman"} },
            { "Skeleton", new[]{"Скелет","Skeleton"} },
            { "Skeleton_Poison", new[]{"Гнилой скелет","Rancid remains"} },
            { "Draugr", new[]{"Драугр","Draugr"} },
            { "Draugr_Elite", new[]{"Элитный драугр","Draugr elite"} },
            { "Blob", new[]{"Слизень","Blob"} },
            { "BlobElite", new[]{"Масса","Ooze"} },
            { "Abomination", new[]{"Мерзость","Abomination"} },
            { "Wraith", new[]{"Призрак","Wraith"} },
            { "Fenring", new[]{"Фенринг","Fenring"} },
            { "Wolf", new[]{"Волк","Wolf"} },
            { "Hatchling", new[]{"Дракончик","Drake"} },
            { "StoneGolem", new[]{"Каменный голем","Stone golem"} },
            { "Goblin", new[]{"Фулинг","Fuling"} },
            { "GoblinArcher", new[]{"Лучник-фулинг","Fuling archer"} },
            { "GoblinBrute", new[]{"Берсерк-фулинг","Fuling berserker"} },
            { "GoblinBruteBros", new[]{"Братья-берсерки","Fuling berserker brothers"} },
            { "GoblinShaman", new[]{"Шаман-фулинг","Fuling shaman"} },
            { "Deathsquito", new[]{"Комар смерти","Deathsquito"} },
            { "Lox", new[]{"Быкозавр","Lox"} },
            { "Serpent", new[]{"Морской змей","Serpent"} },
            { "Seeker", new[]{"Искатель","Seeker"} },
            { "SeekerBrood", new[]{"Потомство искателя","Seeker brood"} },
            { "SeekerBrute", new[]{"Солдат-искатель","Seeker soldier"} },
            { "Gjall", new[]{"Гьялл","Gjall"} },
            { "Tick", new[]{"Клещ","Tick"} },
            { "Dverger", new[]{"Двергр","Dvergr"} },
            { "DvergerMage", new[]{"Маг-двергр","Dvergr mage"} },
            { "DvergerMageFire", new[]{"Огненный маг-двергр","Dvergr fire mage"} },
            { "DvergerMageIce", new[]{"Ледяной маг-двергр","Dvergr ice mage"} },
            { "DvergerMageSupport", new[]{"Маг поддержки двергров","Dvergr support mage"} },
            { "Haldor", new[]{"Хальдор","Haldor"} },
            { "Hildir", new[]{"Хильдир","Hildir"} },
            { "BogWitch", new[]{"Болотная ведьма","Bog witch"} },
            { "Boar", new[]{"Кабан","Boar"} },
            { "Deer", new[]{"Олень","Deer"} },
            { "Neck", new[]{"Никс","Neck"} },
            { "Hare", new[]{"Заяц","Hare"} },
            { "Chicken", new[]{"Курица","Chicken"} },
            { "Hen", new[]{"Курица","Hen"} },
            { "Asksvin", new[]{"Асксвин","Asksvin"} },
            { "Volture", new[]{"Вольтюр","Volture"} },
            { "FallenValkyrie", new[]{"Падшая валькирия","Fallen Valkyrie"} },
            { "Morgen", new[]{"Морген","Morgen"} },
            { "Charred_Melee", new[]{"Обугленный воин","Charred warrior"} },
            { "Charred_Archer", new[]{"Обугленный лучник","Charred marksman"} },
            { "Charred_Mage", new[]{"Обугленный колдун","Charred warlock"} },
            { "BlobLava", new[]{"Лавовый слизень","Lava blob"} },
        };

        /// <summary>
        /// The curated table wins; the north table is matched by id or by the game's English name,
        /// so a new creature the game already names in English still gets its Russian name.
        /// </summary>
        internal static string Display(GameObject prefab, string id, bool russian)
        {
            // Each value array in names has exactly two entries, so index 0 or 1 is always present
            // once the lookup succeeds.
            string[] pair;
            // A null id becomes the empty string, which matches no key, so control falls through
            // to the other sources.
            if (names.TryGetValue(id ?? "", out pair)) return pair[russian ? 0 : 1];
            // The game's localized name in the requested language, or "" when there is no prefab;
            // it is reused as the final fallback.
            string game = prefab == null ? "" : PrefabLocalization.Display(prefab, russian);
            // When English is requested, game already is the English name, so a second
            // PrefabLocalization call is needed only for Russian; without a prefab this stays "".
            string english = prefab == null || !russian ? game : PrefabLocalization.Display(prefab, false);
            // The id is tried against every deepNorth row before the English name is, so an id
            // match always wins. A row matches when the candidate equals its normalized key or
            // starts with that key plus "0": "Krigen_01" normalizes to "krigen01" and hits the
            // "Krigen" row. The English name "Eyeless One" becomes "eyelessone" and returns
            // "Безглазый" for Russian. The Length check keeps an empty candidate from testing any
            // rows.
            foreach (string a in new[] { Normalize(id), Normalize(english) })
                foreach (string[] d in deepNorth)
                    if (a.Length > 0 && (a == Normalize(d[0]) || a.StartsWith(Normalize(d[0]) + "0", StringComparison.Ordinal))) return d[russian ? 1 : 2];
            // For example, an unknown id "GoblinBruteBros" with no localized name comes back as
            // "Goblin Brute Bros".
            return game.Length > 0 ? game : Humanize(id);
        }

        /// <summary>
        /// True when an id belongs to the Deep North. The exact case-insensitive set is checked
        /// first, then the deepNorth keys under the same equal-or-key-plus-"0" rule that Display
        /// uses, then substring patterns.
        /// </summary>
        internal static bool KnownNorth(string id)
        {
            // A null id is turned into "", which is not in the set; Normalize then yields "",
            // which equals no key and contains none of the patterns, so the result is false.
            if (DeepNorthPrefabs.Contains(id ?? "")) return true;
            string a = Normalize(id);
            foreach (string[] d in deepNorth)
            {
                // Unlike Display, there is no length guard here; an empty a cannot equal any
                // non-empty key, and it cannot start with a key followed by "0".
                if (a == Normalize(d[0]) || a.StartsWith(Normalize(d[0]) + "0", StringComparison.Ordinal)) return true;
            }
            // These catch ids that appear in neither table, such as "AspectOfRoots"
            // ("aspectofroots") or "FrozenKing_p4" ("frozenkingp4").
            return a.Contains("fimbul") || a.Contains("aspectof") || a.StartsWith("frozenking");
        }

        /// <summary>
        /// Matches boss aspects by the normalized id. "Aspect_Eikthyr" becomes "aspecteikthyr" and
        /// passes the prefix test; "BlobAspect" passes only through the exact "blobaspect" test.
        /// "Skeleton_aspect" becomes "skeletonaspect", which meets no condition, so it returns
        /// false.
        /// </summary>
        internal static bool BossAspect(string id)
        {
            string a = Normalize(id);
            return a.StartsWith("aspect", StringComparison.Ordinal) ||
                   a.Contains("bossaspect") || a.Contains("aspectboss") ||
                   a.Contains("fimbulbringer") || a.StartsWith("frozenking") ||
                   a == "blobaspect";
        }
        /// <summary>
        /// Key form for every comparison in this class. For example, "Fallen Warrior" and
        /// "Fallen_Warrior" both become "fallenwarrior"; null becomes "".
        /// </summary>
        private static string Normalize(string s) => (s ?? "").Replace("_", "").Replace("-", "").Replace(" ", "").ToLowerInvariant();

        /// <summary>Сырая строка m_biome шаблона Character; иначе биом угадывается по идентификатору.</summary>
        internal static string Biome(GameObject prefab, string id)
        {
            // The Character type is resolved through GameBridge rather than referenced directly;
            // if no type comes back or prefab is null, ch is null.
            Type tc = GameBridge.Type("Character");
            object ch = tc != null && prefab != null ? prefab.GetComponent(tc) : null;
            // The ?? ensures raw is never null, so the Equals calls below cannot throw.
            string raw = Convert.ToString(GameBridge.Get(ch, "m_biome")) ?? "";
            // Only a Deep North value of m_biome settles the answer here. Any other value falls
            // through to the id-based guesses below.
            if (raw.Equals("DeepNorth", StringComparison.OrdinalIgnoreCase) || raw.Equals("Deep North", StringComparison.OrdinalIgnoreCase)) return "DeepNorth";
            // This runs before the substring tests, so "Wolf_spiritcaller" and "TrollFrost" return
            // DeepNorth instead of Mountain or BlackForest.
            if (KnownNorth(id)) return "DeepNorth";

            // The tests below run in order and the first hit wins. "GoblinKing" contains "goblin"
            // and so gives Plains, "gd_king" becomes "gdking" for BlackForest, and "SeekerQueen"
            // contains "seeker" for Mistlands.
            string x = Normalize(id);
            if (x.Contains("valkyrie") || x.Contains("charred") || x.Contains("morgen")) return "Ashlands";
            if (x.Contains("eikthyr") || x == "boar" || x == "deer" || x == "neck") return "Meadows";
            if (x.Contains("greydwarf") || x.Contains("troll") || x == "gdking") return "BlackForest";
            if (x.Contains("bonemass") || x.Contains("draugr") || x.Contains("abomination")) return "Swamp";
            // "dragon" must match exactly, while "wolf", "drake", "hatchling" and "golem" may
            // appear anywhere in the id.
            if (x.Contains("wolf") || x.Contains("drake") || x.Contains("hatchling") || x == "dragon" || x.Contains("golem")) return "Mountain";
            if (x.Contains("goblin") || x.Contains("lox") || x.Contains("deathsquito")) return "Plains";
            if (x.Contains("seeker") || x.Contains("gjall") || x.Contains("dverger")) return "Mistlands";
            if (x.Contains("serpent")) return "Ocean";
            // An id that matches no rule, such as "Fader", ends here.
            return "Other";
        }

        /// <summary>
        /// Each row holds a key, a Russian name and an English name. Keys are normalized before
        /// comparison and may match either a prefab id or the game's English name, plus numbered
        /// variants that follow the key with "0". Rows are scanned in order, and "MooseCalf" never
        /// collides with "Moose", because the plain key needs equality or a following "0".
        /// </summary>
        private static readonly string[][] deepNorth =
        {
            new[]{"KallFimbulbringer","Калл Фимбулбрингер","Kall Fimbulbringer"},
            new[]{"AspectOfLightningStag","Аспект молниеносного оленя","Aspect of the Lightning Stag"},
            new[]{"AspectOfCrawlingMatriarch","Аспект ползучей матери","Aspect of the Crawling Matriarch"},
            new[]{"AspectOfEmeraldFlame","Аспект изумрудного пламени","Aspect of the Emerald Flame"},
            new[]{"AspectOfTwistedSoul","Аспект искажённой души","Aspect of the Twisted Soul"},
            new[]{"AspectOfLivingForest","Аспект живого леса","Aspect of the Living Forest"},
            new[]{"AspectOfWrithingDead","Аспект извивающихся мертвецов","Aspect of the Writhing Dead"},
            new[]{"AspectOfDragonMother","Аспект матери драконов","Aspect of the Dragon Mother"},
            new[]{"Gammeltroll","Древний тролль","Gammeltroll"},
            new[]{"Barka","Барка","Barka"},
            new[]{"EyelessOne","Безглазый","Eyeless One"},
            new[]{"Krigen","Криген","Krigen"},
            new[]{"Hexen","Хексен","Hexen"},
            new[]{"Elaking","Элакинг","Elaking"},
            new[]{"Frysling","Фрислинг","Frysling"},
            new[]{"FallenWarrior","Падший воин","Fallen Warrior"},
            new[]{"BjornSpiritcaller","Заклинатель духов медведя","Bjorn spiritcaller"},
            new[]{"MooseSpiritcaller","Заклинатель духов лося","Moose spiritcaller"},
            new[]{"BoarSpiritcaller","Заклинатель духов кабана","Boar spiritcaller"},
            new[]{"WolfSpiritcaller","Заклинатель духов волка","Wolf spiritcaller"},
            new[]{"MooseCalf","Лосёнок","Moose calf"},
            new[]{"Moose","Лось","Moose"},
            new[]{"BabySeal","Детёныш тюленя","Baby seal"},
            new[]{"Seal","Тюлень","Seal"},
            new[]{"Writhan","Ритан","Writhan"},
            new[]{"Shadow","Тень","Shadow"},
            new[]{"ShapelessPulp","Бесформенная масса","Shapeless pulp"},
            new[]{"TinyPulp","Малая масса","Tiny pulp"},
            new[]{"FrostWisp","Ледяной огонёк","Frost wisp"},
            new[]{"ImprisonedDvergr","Пленённый двергр","Imprisoned dvergr"},
            new[]{"CaptiveFuling","Пленный фулинг","Captive fuling"},
            new[]{"Tendril","Щупальце","Tendril"},
            new[]{"TheVoid","Пустота","The Void"},
        };
        /// <summary>
        /// Exact prefab ids counted as Deep North, compared ignoring case. KnownNorth checks this
        /// set first, before any normalization.
        /// </summary>
        private static readonly HashSet<string> DeepNorthPrefabs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Aspect_Bonemass","Aspect_Eikthyr","Aspect_Elder","Aspect_Fader","Aspect_Moder","Aspect_SeekerQueen","Aspect_TentaRoot","Aspect_Yagluth",
            "Barka","Bjorn_sleeping","Bjorn_spiritcaller","BlobAspect","BlobMork","BlobMorkMini","Boar_spiritcaller",
            "Deer_White","Draugr_Elite_sleeping","Draugr_Ranged_sleeping","Draugr_sleeping","DvergerDeepNorth","Elaking","ElakingLantern","ElakingMole",
            "FallenWarrior","FrostWisp","FrozenKing","FrozenKing_0","FrozenKing_p2","FrozenKing_p3","Frysling",
            "Ghost_Void","Ghost_sleeping","GoblinDeepNorth","Greydwarf_Frozen","Greydwarf_Shaman_Frozen","JotunWarrior","JotunWarriorDualWield","JotunWitch",
            "Moose","Moose_calf","Moose_spiritcaller","Seal","Seal_Pup","ShadowPerson","Skeleton_DeepNorth","Skeleton_aspect",
            "Tendril","Tendril_back","TentaRoot_wild","TrollFrost","Troll_sleeping","Wolf_spiritcaller","Writhan",
        };

        /// <summary>
        /// Turns an id into a readable label. Null or empty input gives "". Underscores and hyphens
        /// become spaces, and a space goes before each capital that follows a lowercase letter or a
        /// digit: "Troll2Frost" gives "Troll2 Frost" and "FrozenKing_p2" gives "Frozen King p2". A
        /// run of capitals such as "ABCTest" is left unsplit.
        /// </summary>
        internal static string Humanize(string id)
        {
            if (string.IsNullOrEmpty(id)) return "";
            string s = id.Replace('_', ' ').Replace('-', ' ');
            // The scan runs from the end toward index 1, so each Insert shifts only characters
            // already examined, and the next index still points at the intended character.
            for (int i = s.Length - 1; i > 0; i--)
                if (char.IsUpper(s[i]) && (char.IsLower(s[i - 1]) || char.IsDigit(s[i - 1]))) s = s.Insert(i, " ");
            return s;
        }
    }
}
