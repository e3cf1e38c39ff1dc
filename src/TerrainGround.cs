/*
 * Finds terrain points in world space from probes and from the main camera. Every ray goes through
 * FirstGroundRay, which sorts all hits nearest first and keeps the first one IsGround accepts, so
 * objects in front of the ground are looked through. Sample casts down from well above a probe
 * and, failing that, asks the game's zone system for a height through reflection. Aim falls back
 * to Sample under whatever the view ray hits.
 */
using System;
using UnityEngine;

namespace WeltaVik
{
    // Shared ground sampling for terrain ops and probes.
    internal static class TerrainGround
    {
        /// <summary>
        /// Heightmap is looked up by name at runtime; if it is absent, only the name test decides.
        /// GetComponentInParent also checks the collider's own object.
        /// </summary>
        private static bool IsGround(Collider collider)
        {
            if (collider == null) return false;

            // Any collider under a heightmap belongs to terrain.
            Type heightmap = GameBridge.Type("Heightmap");
            if (heightmap != null && collider.GetComponentInParent(heightmap) != null)
                return true;

            // Fall back to the obvious names.
            string name = collider.name ?? "";
            return name.IndexOf("terrain", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("heightmap", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool FirstGroundRay(Ray ray, float distance, out Vector3 position)
        {
            position = Vector3.zero;

            // RaycastAll returns hits unordered, so they are sorted nearest first; otherwise a
            // farther terrain hit could win over a nearer one.
            RaycastHit[] hits = Physics.RaycastAll(ray, distance);
            Array.Sort(hits, delegate (RaycastHit a, RaycastHit b)
            {
                return a.distance.CompareTo(b.distance);
            });

            for (int i = 0; i < hits.Length; i++)
            {
                // Non-ground hits such as trees or walls are skipped, so ground behind them is
                // still found.
                if (!IsGround(hits[i].collider)) continue;
                position = hits[i].point;
                return true;
            }

            return false;
        }

        // Ask the game for the ground height at a point through its own API.
        private static bool ZoneHeight(Vector3 point, out float height)
        {
            height = 0f;
            try
            {
                Type zs = GameBridge.Type("ZoneSystem");
                // Either field name may hold the singleton; without one there is nothing to ask.
                object instance = GameBridge.Get(zs, "instance") ?? GameBridge.Get(zs, "m_instance");
                if (instance == null) return false;

                foreach (System.Reflection.MethodInfo method in instance.GetType().GetMethods(GameBridge.Flags))
                {
                    if (method.Name != "GetGroundHeight") continue;

                    System.Reflection.ParameterInfo[] parameters = method.GetParameters();
                    // Out-parameter overload: Invoke writes the height into args[1], which is read
                    // back afterwards. A false result means no height here, so the loop tries any
                    // other GetGroundHeight overload instead of giving up.
                    if (parameters.Length == 2 &&
                        parameters[0].ParameterType == typeof(Vector3) &&
                        parameters[1].ParameterType.IsByRef &&
                        parameters[1].ParameterType.GetElementType() == typeof(float))
                    {
                        object[] args = new object[] { point, 0f };
                        object result = method.Invoke(instance, args);
                        if (result is bool && !(bool)result) continue;
                        height = (float)args[1];
                        return !float.IsNaN(height) && !float.IsInfinity(height);
                    }

                    if (parameters.Length == 1 &&
                        parameters[0].ParameterType == typeof(Vector3) &&
                        method.ReturnType == typeof(float))
                    {
                        height = (float)method.Invoke(instance, new object[] { point });
                        return !float.IsNaN(height) && !float.IsInfinity(height);
                    }
                }
            }
            catch
            {
                // API shape differed - geometry is the fallback.
            }

            return false;
        }

        // Ground point straight below (or above) the probe: first terrain hit
        // of a downward ray, else the game's own ground height.
        internal static bool Sample(Vector3 probe, out Vector3 ground)
        {
            ground = Vector3.zero;

            // The ray starts at least 550 above the probe and at least at y 550, so ground above
            // the probe is found too. Example: probe y 30 gives 580, and the 1200 ray reaches down
            // to y -620.
            float ceiling = Mathf.Max(550f, probe.y + 550f);
            Ray ray = new Ray(new Vector3(probe.x, ceiling, probe.z), Vector3.down);
            if (FirstGroundRay(ray, 1200f, out ground))
                return true;

            float height;
            if (ZoneHeight(probe, out height))
            {
                ground = new Vector3(probe.x, height, probe.z);
                return true;
            }

            return false;
        }

        // Terrain point under the screen centre of the main camera.
        internal static bool TryCrosshairGround(out Vector3 point)
        {
            point = Vector3.zero;

            Camera camera = UnityEngine.Camera.main;
            if (camera == null) return false;

            return FirstGroundRay(
                camera.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f)),
                600f,
                out point);
        }

        // Terrain point along the camera's view, falling back to sampling the
        // ground below any hit; also returns the flattened view direction.
        internal static bool Aim(out Vector3 point, out Vector3 direction)
        {
            point = Vector3.zero;
            direction = Vector3.forward;

            Camera camera = UnityEngine.Camera.main;
            if (camera == null)
                return false;

            // Looking almost straight up or down leaves a horizontal part too short to normalise
            // (squared length under 0.001), so world forward is used. direction is set before the
            // raycasts and stays valid when false is returned.
            direction = camera.transform.forward;
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.001f)
                direction = Vector3.forward;
            else direction.Normalize();

            if (FirstGroundRay(new Ray(camera.transform.position, camera.transform.forward), 200f, out point))
                return true;

            RaycastHit hit;
            // No terrain along the view within 200, but something else was hit: the ground below
            // or above that hit point is used instead.
            if (Physics.Raycast(camera.transform.position, camera.transform.forward, out hit, 200f) &&
                Sample(hit.point, out point))
                return true;

            return false;
        }
    }
}
