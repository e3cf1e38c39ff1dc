using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace WeltaVik
{
    /// <summary>
    /// A reversible full-map reveal and the rename of the mod's old map-pin prefix.
    /// </summary>
    internal sealed class MapTools
    {
        const string PoiPrefix = "[HackHeim POI]";
        // Prefixes earlier releases wrote: the project's former name, and the old spelling.
        static readonly string[] LegacyPoiPrefixes = { "[EvroNex POI]", "[Hackheim POI]" };
        bool tempReveal;
        internal bool TempReveal => tempReveal;
        object revealedMap;
        bool[] savedExplored, savedOthers;
        Color32[] savedFog;
        float nextPoiCheck;

        static object Minimap()
        {
            Type type = GameBridge.Type("Minimap");
            return GameBridge.Get(type, "instance") ?? GameBridge.Get(type, "m_instance");
        }

        /// <summary>
        /// The reveal keeps a copy of both explored masks and of the fog texture, then lets the
        /// game explore everything; toggling again puts the copies back.
        /// </summary>
        internal void ToggleTemporary()
        {
            Plugin p = Plugin.Instance;
            if (tempReveal) { Restore(); p?.ShowInfo(p.T("Карта возвращена к исследованному.", "Map restored to what was explored.")); return; }
            object map = Minimap();
            bool[] explored = GameBridge.Get(map, "m_explored") as bool[];
            Texture2D fog = GameBridge.Get(map, "m_fogTexture") as Texture2D;
            if (explored == null || fog == null) { p?.Warn(p.T("Карта недоступна: войди в мир.", "Map unavailable: enter a world.")); return; }
            savedExplored = (bool[])explored.Clone();
            savedOthers = (GameBridge.Get(map, "m_exploredOthers") as bool[])?.Clone() as bool[];
            savedFog = fog.GetPixels32();
            revealedMap = map; tempReveal = true;
            GameBridge.Call(map, "ExploreAll");
            p?.ShowInfo(p.T("Вся карта временно открыта. Нажми ещё раз, чтобы вернуть прежнюю.", "Whole map revealed for now. Press again to restore it."));
        }

        /// <summary>
        /// The masks are written into the game's own arrays, which the minimap keeps referencing,
        /// so the map is exactly as explored as before the reveal.
        /// </summary>
        void Restore()
        {
            object map = revealedMap;
            tempReveal = false; revealedMap = null;
            if (map != null && map == Minimap())
            {
                if (GameBridge.Get(map, "m_explored") is bool[] explored) Array.Copy(savedExplored, explored, Math.Min(explored.Length, savedExplored.Length));
                if (savedOthers != null && GameBridge.Get(map, "m_exploredOthers") is bool[] others) Array.Copy(savedOthers, others, Math.Min(others.Length, savedOthers.Length));
                if (GameBridge.Get(map, "m_fogTexture") is Texture2D fog) { fog.SetPixels32(savedFog); fog.Apply(); }
            }
            savedExplored = savedOthers = null; savedFog = null;
        }

        /// <summary>
        /// A different or missing minimap means the world went away with the reveal: nothing is
        /// left to restore.
        /// </summary>
        internal void TickTemporary()
        {
            if (tempReveal && revealedMap != Minimap()) { revealedMap = null; Restore(); }
        }

        /// <summary>
        /// Checked every 2 s. A legacy pin whose new name already exists at the same spot (within
        /// 1 m) is a duplicate and is removed instead of renamed.
        /// </summary>
        internal void RefreshLegacyPoiNames()
        {
            if (Time.unscaledTime < nextPoiCheck) return;
            nextPoiCheck = Time.unscaledTime + 2f;
            object map = Minimap();
            if (!(GameBridge.Get(map, "m_pins") is IList pins)) return;
            for (int i = pins.Count - 1; i >= 0; i--)
            {
                object pin = pins[i];
                string name = GameBridge.Get(pin, "m_name") as string;
                string legacy = name == null ? null : Array.Find(LegacyPoiPrefixes, x => name.StartsWith(x, StringComparison.Ordinal));
                if (legacy == null) continue;
                string renamed = PoiPrefix + name.Substring(legacy.Length);
                Vector3 at = GameBridge.Get(pin, "m_pos") is Vector3 v ? v : Vector3.zero;
                bool duplicate = false;
                foreach (object other in pins)
                    if (other != pin && GameBridge.Get(other, "m_name") as string == renamed && GameBridge.Get(other, "m_pos") is Vector3 o && (o - at).sqrMagnitude <= 1f) { duplicate = true; break; }
                if (duplicate) GameBridge.Call(map, "RemovePin", pin);
                else GameBridge.Set(pin, "m_name", renamed);
            }
        }
    }
}
