/*
 * Aims from the main camera: TryAim casts a ray up to 125 units for a hit point and returns a
 * horizontal forward direction, and Right and Valid derive or check vectors for callers.
 */
using UnityEngine;
namespace WeltaVik
{
    internal static class AimHelpers
    {
        internal static bool TryAim(out Vector3 point, out Vector3 forward)
        {
            point = Vector3.zero; forward = Vector3.forward;
            Camera cam = Camera.main;
            if (cam == null) return false;
            forward = cam.transform.forward; forward.y = 0f;
            // When looking almost straight up or down, the flattened vector's squared length drops
            // below .01 and world forward is used instead.
            if (forward.sqrMagnitude < .01f) forward = Vector3.forward; else forward.Normalize();
            RaycastHit hit;
            // The ray uses the unflattened camera forward; forward is still set even when nothing
            // is hit.
            if (Physics.Raycast(cam.transform.position, cam.transform.forward, out hit, 125f)) { point = hit.point; return true; }
            return false;
        }
        /// <summary>
        /// For forward (0,0,1), Cross(up, forward) gives (1,0,0), the horizontal right-hand side.
        /// </summary>
        internal static Vector3 Right(Vector3 forward) { return Vector3.Cross(Vector3.up, forward).normalized; }
        internal static bool Valid(Vector3 v) { return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z) && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z); }
    }
}
