// Stand-in for the Unity engine: colliders and scene queries (ray, sphere cast, overlap) computed against the
// enabled colliders of active objects. No physics simulation runs.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Answers scene queries directly from the current transforms, and no physics simulation runs.
    /// Colliders walks all live objects that match the layer mask and trigger setting, and each
    /// collider shape tests itself in its own way. Raycast and SphereCast keep the nearest hit,
    /// while the All variants keep one hit per collider in object creation order.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    /// <summary>
    /// Only NameToLayer is offered, looked up in a fixed table, whereas Unity's LayerMask is a
    /// struct holding a mask value, with GetMask and LayerToName, and reads its names from the
    /// project's settings.
    /// </summary>
    public static class LayerMask
    {
        // The engine's built-in layers plus the host game's named layers.
        static readonly string[] names = new string[32];
        static LayerMask()
        {
            var t = new (int, string)[] { (0, "Default"), (1, "TransparentFX"), (2, "Ignore Raycast"), (4, "Water"), (5, "UI"), (8, "effect"), (9, "character"), (10, "piece"), (11, "terrain"), (12, "item"), (13, "ghost"), (14, "character_trigger"), (15, "static_solid"), (16, "piece_nonsolid"), (17, "character_ghost"), (18, "hitbox"), (19, "skybox"), (20, "Default_small"), (21, "WaterVolume"), (22, "weapon"), (23, "blocker"), (24, "pathblock"), (25, "viewblock"), (26, "character_net"), (27, "character_noenv"), (28, "vehicle"), (29, "prop"), (30, "smoke") };
            foreach (var (i, n) in t) names[i] = n;
        }
        public static int NameToLayer(string name) => Array.IndexOf(names, name);
    }

    public struct RaycastHit
    {
        Collider col;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        // Settable so a collider from another assembly can report itself from StandInRaycast.
        public Collider collider { get => col; set => col = value; }
        public Transform transform => col != null ? col.transform : null;
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        // Hooks for shapes the engine does not know (the game's terrain); the built-in shapes override them.
        public virtual bool StandInRaycast(Ray ray, float maxDistance, out RaycastHit hit) { hit = default; return false; }
        public virtual bool StandInOverlaps(Vector3 centre, float radius) => false;
        internal virtual bool SphereCast(Ray ray, float radius, float maxDistance, out RaycastHit hit) => StandInRaycast(ray, maxDistance, out hit);
        internal virtual void FitTo(Bounds local) { }
        internal bool Live => enabled && !destroyed && gameObject != null && gameObject.activeInHierarchy;
        internal float Scale => Math.Max(Math.Abs(transform.lossyScale.x), Math.Max(Math.Abs(transform.lossyScale.y), Math.Abs(transform.lossyScale.z)));
        protected static RaycastHit Hit(Collider c, Ray ray, float t, Vector3 normal) => new RaycastHit { collider = c, distance = t, point = ray.GetPoint(t), normal = normal.normalized };
    }

    // A box in the transform's local space (rotation and scale honoured).
    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        public override Bounds bounds => Physics.WorldBox(transform, center, size);
        internal override void FitTo(Bounds b) { center = b.center; size = b.size; }
        public override bool StandInRaycast(Ray ray, float maxDistance, out RaycastHit hit) => Physics.LocalBoxCast(this, center, size * .5f, ray, 0, maxDistance, out hit);
        /// <summary>
        /// The box is grown by the radius along each local axis, which gives square edges where a
        /// swept sphere has rounded ones, so a cast passing close to a corner can hit here where
        /// Unity misses. The reported point is the sphere's centre at contact, whereas Unity
        /// reports the contact point on the collider's surface.
        /// </summary>
        internal override bool SphereCast(Ray ray, float radius, float maxDistance, out RaycastHit hit) => Physics.LocalBoxCast(this, center, size * .5f, ray, radius, maxDistance, out hit);
        public override bool StandInOverlaps(Vector3 c, float radius) => (Physics.LocalBoxClosest(transform, center, size * .5f, c) - c).sqrMagnitude <= radius * radius;
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = .5f;
        Vector3 C => transform.TransformPoint(center);
        float R => radius * Scale;
        public override Bounds bounds => new Bounds(C, Vector3.one * (2 * R));
        internal override void FitTo(Bounds b) { center = b.center; radius = Math.Max(b.extents.x, Math.Max(b.extents.y, b.extents.z)); }
        public override bool StandInRaycast(Ray ray, float maxDistance, out RaycastHit hit) => SphereCast(ray, 0, maxDistance, out hit);
        internal override bool SphereCast(Ray ray, float r, float max, out RaycastHit hit)
        {
            hit = default; var c = C;
            if ((ray.origin - c).sqrMagnitude <= (R + r) * (R + r) || !Geometry.RaySphere(ray.origin, ray.direction, c, R + r, out float t) || t > max) return false;
            var n = ray.GetPoint(t) - c; hit = Hit(this, ray, t, n); hit.point = c + n.normalized * R; return true;
        }
        public override bool StandInOverlaps(Vector3 p, float r) => (p - C).sqrMagnitude <= (R + r) * (R + r);
    }

    // A segment with hemispherical caps along the chosen local axis (0 = X, 1 = Y, 2 = Z).
    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = .5f, height = 2f;
        public int direction = 1;
        void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            var axis = Vector3.zero; axis[direction] = 1; var s = transform.lossyScale;
            float other = 0; for (int i = 0; i < 3; i++) if (i != direction) other = Math.Max(other, Math.Abs(s[i]));
            r = radius * other; float half = Math.Max(0, height * Math.Abs(s[direction]) * .5f - r) / Math.Max(1e-6f, Math.Abs(s[direction]));
            a = transform.TransformPoint(center - axis * half); b = transform.TransformPoint(center + axis * half);
        }
        public override Bounds bounds { get { Segment(out var a, out var b, out var r); var bb = new Bounds(a, Vector3.one * 2 * r); bb.Encapsulate(new Bounds(b, Vector3.one * 2 * r)); return bb; } }
        internal override void FitTo(Bounds b) { center = b.center; var e = b.extents; direction = e.y >= e.x && e.y >= e.z ? 1 : e.x >= e.z ? 0 : 2; height = e[direction] * 2; radius = Math.Max(e[(direction + 1) % 3], e[(direction + 2) % 3]); }
        public override bool StandInRaycast(Ray ray, float maxDistance, out RaycastHit hit) => SphereCast(ray, 0, maxDistance, out hit);
        internal override bool SphereCast(Ray ray, float extra, float max, out RaycastHit hit)
        {
            hit = default; Segment(out var a, out var b, out float r); r += extra;
            Vector3 o = ray.origin, d = ray.direction;
            if ((Geometry.ClosestOnSegment(o, a, b) - o).sqrMagnitude <= r * r) return false;
            float best = float.PositiveInfinity;
            // Cylinder body, then the two caps.
            Vector3 ba = b - a, oa = o - a; float baba = Vector3.Dot(ba, ba), bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa), rdoa = Vector3.Dot(d, oa), oaoa = Vector3.Dot(oa, oa);
            float qa = baba - bard * bard, qb = baba * rdoa - baoa * bard, qc = baba * oaoa - baoa * baoa - r * r * baba, h = qb * qb - qa * qc;
            if (baba > 1e-9f && qa > 1e-9f && h >= 0) { float t = (-qb - (float)Math.Sqrt(h)) / qa, y = baoa + t * bard; if (t >= 0 && y > 0 && y < baba) best = t; }
            if (Geometry.RaySphere(o, d, a, r, out float t1) && t1 < best) best = t1;
            if (Geometry.RaySphere(o, d, b, r, out float t2) && t2 < best) best = t2;
            if (best > max) return false;
            // With a cast radius, r includes it, so p is the sphere's centre at contact rather
            // than the point on the capsule's surface that Unity reports as hit.point.
            var p = ray.GetPoint(best); hit = Hit(this, ray, best, p - Geometry.ClosestOnSegment(p, a, b)); return true;
        }
        public override bool StandInOverlaps(Vector3 p, float extra) { Segment(out var a, out var b, out float r); return (Geometry.ClosestOnSegment(p, a, b) - p).sqrMagnitude <= (r + extra) * (r + extra); }
    }

    // Tested as the box of its mesh's local bounds.
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        Bounds B => sharedMesh != null ? sharedMesh.bounds : default;
        public override Bounds bounds => sharedMesh == null ? base.bounds : Physics.WorldBox(transform, B.center, B.size);
        internal override void FitTo(Bounds b) { if (sharedMesh == null) sharedMesh = GetComponent<MeshFilter>()?.sharedMesh; }
        /// <summary>
        /// Unity tests the mesh's triangles, so rays, casts and overlaps here can report hits in
        /// the empty parts of the mesh's bounding box where Unity finds none.
        /// </summary>
        public override bool StandInRaycast(Ray ray, float maxDistance, out RaycastHit hit) { hit = default; return sharedMesh != null && Physics.LocalBoxCast(this, B.center, B.extents, ray, 0, maxDistance, out hit); }
        internal override bool SphereCast(Ray ray, float radius, float maxDistance, out RaycastHit hit) { hit = default; return sharedMesh != null && Physics.LocalBoxCast(this, B.center, B.extents, ray, radius, maxDistance, out hit); }
        public override bool StandInOverlaps(Vector3 c, float radius) => sharedMesh != null && (Physics.LocalBoxClosest(transform, B.center, B.extents, c) - c).sqrMagnitude <= radius * radius;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5, AllLayers = -1;
        public static bool queriesHitTriggers { get; set; } = true;

        static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
            foreach (var g in StandIn.Engine.objects.ToArray())
            {
                if (g.destroyed || (mask & (1 << g.layer)) == 0 || !g.activeInHierarchy) continue;
                foreach (var c in g.components.ToArray()) if (c is Collider col && col.Live && (triggers || !col.isTrigger)) yield return col;
            }
        }
        static List<RaycastHit> Cast(Ray ray, float radius, float max, int mask, QueryTriggerInteraction q)
        {
            var l = new List<RaycastHit>();
            if (ray.direction.sqrMagnitude < .5f) return l;
            foreach (var c in Colliders(mask, q))
            {
                RaycastHit h; bool ok;
                try { ok = radius > 0 ? c.SphereCast(ray, radius, max, out h) : c.StandInRaycast(ray, max, out h); }
                catch (Exception e) { StandIn.Engine.Log("Exception in " + c.GetType().FullName + ".StandInRaycast: " + e); continue; }
                if (!ok || h.distance > max || h.distance < 0) continue;
                if (h.collider == null) h.collider = c;
                l.Add(h);
            }
            return l;
        }
        static bool Closest(List<RaycastHit> l, out RaycastHit hit) { hit = default; if (l.Count == 0) return false; hit = l.OrderBy(h => h.distance).First(); return true; }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(new Ray(origin, direction), out _, maxDistance, layerMask, q);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(new Ray(origin, direction), out hitInfo, maxDistance, layerMask, q);
        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(ray, out _, maxDistance, layerMask, q);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Closest(Cast(ray, 0, maxDistance, layerMask, q), out hitInfo);
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Cast(ray, 0, maxDistance, layerMask, q).ToArray();
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => RaycastAll(new Ray(origin, direction), maxDistance, layerMask, q);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Closest(Cast(new Ray(origin, direction), radius, maxDistance, layerMask, q), out hitInfo);
        public static bool SphereCast(Ray ray, float radius, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => SphereCast(ray.origin, radius, ray.direction, out _, maxDistance, layerMask, q);
        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => SphereCast(ray.origin, radius, ray.direction, out hitInfo, maxDistance, layerMask, q);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Cast(new Ray(origin, direction), radius, maxDistance, layerMask, q).ToArray();
        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => SphereCastAll(ray.origin, radius, ray.direction, maxDistance, layerMask, q);
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Colliders(layerMask, q).Where(c => Overlaps(c, position, radius)).ToArray();
        static bool Overlaps(Collider c, Vector3 p, float r) { try { return c.StandInOverlaps(p, r); } catch (Exception e) { StandIn.Engine.Log("Exception in " + c.GetType().FullName + ".StandInOverlaps: " + e); return false; } }
        static int Fill(Collider[] found, Collider[] results) { int n = Math.Min(found.Length, results.Length); Array.Copy(found, results, n); return n; }

        internal static Bounds WorldBox(Transform t, Vector3 c, Vector3 size)
        {
            var e = size * .5f; var b = new Bounds(t.TransformPoint(c - e), Vector3.zero);
            for (int i = 1; i < 8; i++) b.Encapsulate(t.TransformPoint(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            return b;
        }
        // The ray is taken into the collider's local space, where the box is axis aligned; the parameter stays world distance.
        internal static bool LocalBoxCast(Collider c, Vector3 center, Vector3 ext, Ray ray, float radius, float max, out RaycastHit hit)
        {
            hit = default; var t = c.transform; var s = t.lossyScale;
            var o = t.InverseTransformPoint(ray.origin); var d = t.InverseTransformVector(ray.direction);
            var inflate = new Vector3(radius / Math.Max(1e-6f, Math.Abs(s.x)), radius / Math.Max(1e-6f, Math.Abs(s.y)), radius / Math.Max(1e-6f, Math.Abs(s.z)));
            Vector3 min = center - ext - inflate, mx = center + ext + inflate;
            if (o.x > min.x && o.x < mx.x && o.y > min.y && o.y < mx.y && o.z > min.z && o.z < mx.z) return false;
            if (!Geometry.RayBox(o, d, min, mx, out float dist, out Vector3 n) || dist > max) return false;
            var wn = t.TransformDirection(new Vector3(n.x / (s.x == 0 ? 1 : s.x), n.y / (s.y == 0 ? 1 : s.y), n.z / (s.z == 0 ? 1 : s.z)));
            hit = new RaycastHit { collider = c, distance = dist, point = ray.GetPoint(dist), normal = wn.normalized };
            return true;
        }
        internal static Vector3 LocalBoxClosest(Transform t, Vector3 center, Vector3 ext, Vector3 p)
        {
            var l = t.InverseTransformPoint(p); Vector3 a = center - ext, b = center + ext;
            return t.TransformPoint(new Vector3(Mathf.Clamp(l.x, a.x, b.x), Mathf.Clamp(l.y, a.y, b.y), Mathf.Clamp(l.z, a.z, b.z)));
        }
    }
}
