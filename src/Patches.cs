using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeltaVik
{
    /// <summary>
    /// The game methods the mod hooks: the cinematic player (so the welcome card waits for the
    /// intro film), the pause menu's Escape handling, and player and cursor input while the menu
    /// holds them. Each target is found by name; a missing one is skipped, not fatal.
    /// </summary>
    internal static class Patches
    {
        static Harmony harmony;
        internal static bool IntroCinematicActive { get; private set; }
        // Unscaled time the last film stopped; below zero while none has.
        internal static float IntroCinematicStoppedAt { get; private set; } = -1f;

        internal static void Install(Harmony h)
        {
            harmony = h;
            Hook("CinematicsManager", "Play", null, nameof(CinematicStarted));
            Hook("CinematicsManager", "Stop", null, nameof(CinematicStopped));
            Hook("Menu", "Update", nameof(MenuAllowed), null);
            // PlayerController reads movement, attacks and mouse look; Player reads interact and
            // hotbar keys. Both ask TakeInput first, so typing in the menu never moves or acts.
            Hook("PlayerController", "TakeInput", null, nameof(HoldInput));
            Hook("Player", "TakeInput", null, nameof(HoldInput));
            // The camera would lock the cursor again every frame while the menu needs it.
            Hook("GameCamera", "UpdateMouseCapture", nameof(InputFree), null);
        }

        static void Hook(string type, string method, string prefix, string postfix)
        {
            Type target = GameBridge.Type(type);
            if (target == null) return;
            foreach (MethodInfo original in AccessTools.GetDeclaredMethods(target))
            {
                if (original.Name != method || original.IsAbstract) continue;
                try
                {
                    harmony.Patch(original, prefix == null ? null : new HarmonyMethod(typeof(Patches), prefix),
                        postfix == null ? null : new HarmonyMethod(typeof(Patches), postfix));
                }
                catch (Exception e) { Plugin.Instance?.LogInternalWarning("Patch " + type + "." + method + ": " + e.Message); }
            }
        }

        internal static void Shutdown()
        {
            harmony?.UnpatchAll(harmony.Id);
            IntroCinematicActive = false;
        }

        static void CinematicStarted() { IntroCinematicActive = true; }

        static void CinematicStopped()
        {
            // Stop also runs when nothing plays; only the end of a film counts.
            if (!IntroCinematicActive) return;
            IntroCinematicActive = false;
            IntroCinematicStoppedAt = Time.unscaledTime;
        }

        static bool Blocked => Plugin.Instance != null && Plugin.Instance.BlocksGameInput;

        /// <summary>
        /// The pause menu must not open on the Escape that closes the mod's menu. Update order
        /// decides whether the game sees that press before or after the mod closes, so the game's
        /// menu waits while ours is up and on the closing frame itself.
        /// </summary>
        static bool MenuAllowed() => !Blocked && (Plugin.Instance == null || Plugin.Instance.suppressGameEscapeFrame != Time.frameCount);

        static void HoldInput(ref bool __result) { if (Blocked) __result = false; }

        static bool InputFree() => !Blocked;
    }
}
