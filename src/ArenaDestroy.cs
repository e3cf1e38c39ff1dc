using System;
using UnityEngine;

namespace WeltaVik
{
    // Removes a world object the way the game itself does, so every peer sees it go.
    internal static class ArenaDestroy
    {
        /// <summary>
        /// A networked object is destroyed through its ZNetView after the owner claims it; a plain
        /// object goes with Object.Destroy. False means it is still there, so callers keep it and
        /// retry later.
        /// </summary>
        internal static bool TryDestroy(GameObject go)
        {
            if (go == null) return true;
            Type viewType = GameBridge.Type("ZNetView");
            Component view = viewType == null ? null : go.GetComponent(viewType);
            if (view == null) { UnityEngine.Object.Destroy(go); return true; }
            try
            {
                // An invalid view has no network object behind it yet (or any more); a retry may
                // find it valid.
                if (!(GameBridge.Call(view, "IsValid") is bool valid) || !valid) return false;
                GameBridge.Call(view, "ClaimOwnership");
                // Only the owner's Destroy reaches the other peers.
                if (!(GameBridge.Call(view, "IsOwner") is bool owner) || !owner) return false;
                GameBridge.Call(view, "Destroy");
                return true;
            }
            catch (Exception e)
            {
                Plugin.Instance?.LogInternalWarning("Destroy " + GameBridge.Label(go) + ": " + e.GetType().Name);
                return false;
            }
        }
    }
}
