/*
 * Makes the game level one heightmap vertex to an exact height. Install adds Harmony prefixes to
 * TerrainOp.Awake and TerrainComp.LevelTerrain, and patches nothing unless both targets exist. Arm
 * records where the next op will appear; AwakePrefix turns the first TerrainOp waking near that
 * spot into a plain level op with PreciseLevelRadius. ExactVertexLevelPrefix spots that radius in
 * LevelTerrain and writes one vertex's delta itself. The armed state is static and shared, so one
 * op is prepared per Arm.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeltaVik
{
    // Reshapes an armed terrain op so that it levels exactly one grid vertex.
    internal static class TerrainHook
    {
        /// <summary>
        /// A marker: ExactVertexLevelPrefix takes over only for radii within 0.00001 of this value,
        /// so ordinary levelling runs the game's own code.
        /// </summary>
        internal const float PreciseLevelRadius = 0.337123f;

        private static bool armed;
        private static bool configured;
        private static UnityEngine.Vector3 expectedPosition;
        private static int precisionErrors;

        internal static bool Installed { get; private set; }
        internal static bool Configured { get { return configured; } }

        /// <summary>
        /// Returns 2 when both patches apply, or 0 if a target or prefix is missing or patching
        /// throws; Installed then stays false and Arm throws.
        /// </summary>
        internal static int Install(Harmony harmony)
        {
            Installed = false;
            Type terrainOp = GameBridge.Type("TerrainOp");
            Type comp = GameBridge.Type("TerrainComp");
            MethodInfo awake = terrainOp == null ? null : terrainOp.GetMethod(
                "Awake", GameBridge.Flags, null, Type.EmptyTypes, null);
            MethodInfo prefix = typeof(TerrainHook).GetMethod(
                "AwakePrefix", BindingFlags.Public | BindingFlags.Static);
            MethodInfo exactLevel = null;
            if (comp != null)
                exactLevel = comp.GetMethod("LevelTerrain", GameBridge.Flags, null,
                    new[] { typeof(Vector3), typeof(float), typeof(bool) }, null);
            MethodInfo exactPrefix = typeof(TerrainHook).GetMethod(
                "ExactVertexLevelPrefix", BindingFlags.Public | BindingFlags.Static);
            if (awake == null || prefix == null || exactLevel == null || exactPrefix == null) return 0;
            try
            {
                harmony.Patch(exactLevel, new HarmonyMethod(exactPrefix));
                harmony.Patch(awake, new HarmonyMethod(prefix));
                Installed = true;
                return 2;
            }
            catch (Exception ex)
            {
                if (Plugin.Instance != null)
                    Plugin.Instance.Report("Terrain precision hook unavailable: " + ex.Message);
                Installed = false;
                return 0;
            }
        }

        /// <summary>
        /// Clearing configured lets the next matching op be set up even if an earlier arm already
        /// configured one.
        /// </summary>
        internal static void Arm(Vector3 position)
        {
            if (!Installed) throw new InvalidOperationException("Terrain precision hooks unavailable");
            armed = true;
            configured = false;
            expectedPosition = position;
        }

        /// <summary>
        /// configured keeps its value until the next Arm.
        /// </summary>
        internal static void Disarm()
        {
            armed = false;
        }

        public static bool AwakePrefix(object __instance)
        {
            bool ok = true;
            if (!armed || configured) return true;
            Component component = __instance as Component;
            // __instance is the TerrainOp being constructed.
            if (component == null) return true;
            // Only an op within 0.5 units of the armed spot is changed; 0.25 is the squared
            // distance.
            if ((component.transform.position - expectedPosition).sqrMagnitude > 0.25f) return true;
            try
            {
                object settings = GameBridge.Get(component, "m_settings");
                // A false prefix result skips the original Awake, so an op with unreadable
                // settings never runs.
                if (settings == null) return false;
                // Every write, and the write-back of settings below, must succeed for configured
                // to be set; the result only levels, with no raise, smoothing, painting or square
                // shape.
                ok &= GameBridge.Set(settings, "m_level", true);
                ok &= GameBridge.Set(settings, "m_levelOffset", 0f);
                ok &= GameBridge.Set(settings, "m_levelRadius", PreciseLevelRadius);
                ok &= GameBridge.Set(settings, "m_raise", false);
                ok &= GameBridge.Set(settings, "m_raiseDelta", 0f);
                ok &= GameBridge.Set(settings, "m_raiseRadius", 0f);
                ok &= GameBridge.Set(settings, "m_square", false);
                ok &= GameBridge.Set(settings, "m_smooth", false);
                ok &= GameBridge.Set(settings, "m_paintCleared", false);
                ok &= GameBridge.Set(settings, "m_paintHeightCheck", false);
                if (ok && GameBridge.Set(component, "m_settings", settings)) configured = true;
            }
            catch (Exception ex)
            {
                if (Plugin.Instance != null)
                    Plugin.Instance.Report("Precise terrain setup failed: " + ex.Message);
            }
            // On failure or exception configured is false and the original Awake is skipped, so a
            // half-edited op never runs.
            return configured;
        }

        // For the precise radius, writes the level delta of the single vertex
        // under the target instead of running the game's levelling.
        public static bool ExactVertexLevelPrefix(object __instance,
            Vector3 __0, float __1)
        {
            // __0 and __1 are LevelTerrain's point and radius. Past this check every path returns
            // false, errors included, so the game's own levelling never runs for the precise
            // radius.
            if (Mathf.Abs(__1 - PreciseLevelRadius) > 0.00001f) return true;
            try
            {
                Component component = __instance as Component;
                if (component == null) throw new InvalidOperationException("TerrainComp instance absent");
                Component terrain = GameBridge.Get(component, "m_hmap") as Component;
                if (terrain == null) throw new InvalidOperationException("Heightmap missing on TerrainComp");
                object widthValue = GameBridge.Get(component, "m_width");
                object scaleValue = GameBridge.Get(terrain, "m_scale");
                if (widthValue == null || scaleValue == null) throw new InvalidOperationException("Terrain grid metadata unavailable");
                int width = Convert.ToInt32(widthValue);
                float scale = Convert.ToSingle(scaleValue);
                if (width <= 1 || width > 512 || scale <= 0f) throw new InvalidOperationException("Invalid terrain grid");

                MethodInfo worldToVertex = terrain.GetType().GetMethod(
                    "WorldToVertex", GameBridge.Flags, null,
                    new[] { typeof(Vector3), typeof(int).MakeByRefType(), typeof(int).MakeByRefType() }, null);
                if (worldToVertex == null) throw new MissingMethodException("Heightmap.WorldToVertex");
                // WorldToVertex writes its two by-ref ints into parameters[1] and parameters[2],
                // read back after the call.
                object[] parameters = new object[] { __0, 0, 0 };
                worldToVertex.Invoke(terrain, parameters);
                int x = Convert.ToInt32(parameters[1]);
                int z = Convert.ToInt32(parameters[2]);
                // Rows hold width + 1 vertices, so 0..width is valid; outside it nothing changes.
                // Example: width 64, x 3, z 2 gives index 2 * 65 + 3 = 133.
                if (x < 0 || x > width || z < 0 || z > width) return false;
                int index = z * (width + 1) + x;

                float[] levelDelta = GameBridge.Get(component, "m_levelDelta") as float[];
                float[] smoothDelta = GameBridge.Get(component, "m_smoothDelta") as float[];
                bool[] modified = GameBridge.Get(component, "m_modifiedHeight") as bool[];
                if (levelDelta == null || smoothDelta == null || modified == null ||
                    index < 0 || index >= levelDelta.Length || index >= smoothDelta.Length || index >= modified.Length)
                    throw new InvalidOperationException("TerrainComp arrays unavailable");

                float current = Convert.ToSingle(GameBridge.Call(terrain, "GetHeight", new object[] { x, z }));
                float desiredRelative = __0.y - component.transform.position.y;
                if (float.IsNaN(desiredRelative) || float.IsInfinity(desiredRelative))
                    throw new InvalidOperationException("Invalid desired height");
                // The pending smooth delta is moved into the level delta and then zeroed. Example:
                // target y 32.5 on a comp at y 30 gives 2.5; with current 2.0, smooth 0.1 and
                // level delta 0.4, the result is 0.4 + 0.6 = 1.0, clamped to -8..8.
                float countedDelta = desiredRelative - current + smoothDelta[index];
                levelDelta[index] = Mathf.Clamp(levelDelta[index] + countedDelta, -8f, 8f);
                smoothDelta[index] = 0f;
                modified[index] = true;
                return false;
            }
            catch (Exception ex)
            {
                // The counter is compared before it increments, so only the first five errors are
                // reported; later ones are blocked silently.
                if (precisionErrors++ < 5 && Plugin.Instance != null)
                    Plugin.Instance.Report("Terrain exact vertex BLOCKED: " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }
    }
}
