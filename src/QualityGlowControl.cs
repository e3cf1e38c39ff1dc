using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeltaVik
{
    /// <summary>
    /// Hides, on this client only, the glow that upgraded items carry as a visual child (a child
    /// object whose name holds "glow"), on the local player's equipped items and on dropped items.
    /// Nothing is destroyed: hidden children are remembered and shown again by Restore.
    /// </summary>
    internal sealed class QualityGlowControl
    {
        // The hand and back slots of the player's visual equipment, where weapons and shields sit.
        static readonly string[] EquippedSlots = { "m_rightItemInstance", "m_leftItemInstance", "m_rightBackItemInstance", "m_leftBackItemInstance" };
        readonly List<GameObject> hidden = new List<GameObject>();
        bool lastHide;
        float nextScan;

        /// <summary>
        /// Called every frame. While hiding, newly equipped or dropped items are caught by a scan
        /// every 0.5 s, and at once when hiding was just switched on.
        /// </summary>
        internal void Tick(bool hide)
        {
            bool changed = hide != lastHide;
            lastHide = hide;
            if (!hide) { if (changed || hidden.Count > 0) Restore(); return; }
            if (!changed && Time.unscaledTime < nextScan) return;
            nextScan = Time.unscaledTime + .5f;
            // Picked-up and despawned items take their hidden children with them.
            hidden.RemoveAll(g => g == null);
            Component player = GameBridge.Player() as Component;
            Type vis = GameBridge.Type("VisEquipment"), drop = GameBridge.Type("ItemDrop");
            Component equipment = player == null || vis == null ? null : player.GetComponent(vis);
            foreach (string slot in EquippedSlots) HideGlow(GameBridge.Get(equipment, slot) as GameObject);
            if (drop != null)
                foreach (UnityEngine.Object raw in UnityEngine.Object.FindObjectsOfType(drop))
                    if (raw is Component c && c != null) HideGlow(c.gameObject);
        }

        void HideGlow(GameObject item)
        {
            if (item == null) return;
            foreach (Transform child in item.GetComponentsInChildren<Transform>())
                if (child != item.transform && child.gameObject.activeSelf && child.name.IndexOf("glow", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    child.gameObject.SetActive(false);
                    hidden.Add(child.gameObject);
                }
        }

        internal void Restore()
        {
            // Children of items destroyed meanwhile are gone and are simply dropped.
            foreach (GameObject go in hidden) if (go != null) go.SetActive(true);
            hidden.Clear();
        }
    }
}
