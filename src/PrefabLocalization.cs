using System;
using System.Collections;
using UnityEngine;

namespace WeltaVik
{
    /// <summary>
    /// Names in the mod's language from the game's own translation tables. The mod's language is
    /// chosen apart from the game's, so the other table is loaded into a private Localization
    /// object and the game's own one is never switched.
    /// </summary>
    internal static class PrefabLocalization
    {
        private static object source;
        private static string sourceLanguage;
        private static int revision, syncedFrame = -1;
        /// <summary>Index 0 Russian, 1 English; null until first asked for.</summary>
        private static readonly IDictionary[] tables = new IDictionary[2];

        internal static int Revision { get { Sync(); return revision; } }

        // The game's table is its selected language only: a new Localization or a language switch
        // makes the cached tables stale.
        private static void Sync()
        {
            // Names are asked for by the hundred in one frame; the game's table cannot change within it.
            if (Time.frameCount == syncedFrame) return;
            syncedFrame = Time.frameCount;
            object game = GameBridge.Get(GameBridge.Type("Localization"), "m_instance");
            string language = null;
            try { language = game == null ? null : Convert.ToString(GameBridge.Call(game, "GetSelectedLanguage")); } catch { }
            if (game == source && language == sourceLanguage) return;
            source = game; sourceLanguage = language; tables[0] = tables[1] = null; revision++;
        }

        private static IDictionary Table(bool russian)
        {
            Sync();
            if (source == null) return null;
            int i = russian ? 0 : 1;
            if (tables[i] != null) return tables[i];
            string language = russian ? "Russian" : "English";
            object owner = source;
            if (language != sourceLanguage)
            {
                // A failed load keeps an empty table, so a broken game API costs one try per revision,
                // not one per name.
                try
                {
                    owner = Activator.CreateInstance(source.GetType(), true);
                    (GameBridge.Get(owner, "m_translations") as IDictionary)?.Clear();
                    GameBridge.Call(owner, "SetupLanguage", language);
                }
                catch { owner = null; }
            }
            return tables[i] = GameBridge.Get(owner, "m_translations") as IDictionary ?? new Hashtable();
        }

        /// <summary>The table keeps tokens without their "$". "" when there is no translation.</summary>
        internal static string Token(string token, bool russian)
        {
            if (string.IsNullOrEmpty(token)) return "";
            IDictionary table = Table(russian);
            string key = token[0] == '$' ? token.Substring(1) : token;
            return table != null && table.Contains(key) ? Convert.ToString(table[key]) ?? "" : "";
        }

        /// <summary>Name tokens of the components that name a prefab, in the order they are tried.</summary>
        private static readonly string[][] nameFields =
        {
            new[] { "ItemDrop", "m_itemData", "m_shared", "m_name" },
            new[] { "Piece", "m_name" },
            new[] { "Character", "m_name" },
            new[] { "Plant", "m_name" },
        };

        internal static string Display(GameObject prefab, bool russian)
        {
            if (prefab == null) return "";
            foreach (string[] path in nameFields)
            {
                Type type = GameBridge.Type(path[0]);
                object value = type == null ? null : prefab.GetComponent(type);
                for (int i = 1; i < path.Length && value != null; i++) value = GameBridge.Get(value, path[i]);
                string name = Token(Convert.ToString(value), russian);
                if (name.Length > 0) return name;
            }
            string id = GameBridge.Label(prefab);
            return ItemNameCatalog.Name(id, russian) ?? IdName(id);
        }

        internal static string IdName(string id) => NpcNameCatalog.Humanize(id);
    }
}
