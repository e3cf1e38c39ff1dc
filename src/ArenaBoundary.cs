using System.Collections.Generic;
using UnityEngine;

namespace WeltaVik
{
    /// <summary>
    /// The arena's local boundary: four convex corners or a circle, drawn as corner runes, a
    /// ground-following outline and a translucent fill. Tests are horizontal only, so a creature on
    /// a ledge above the arena still counts as inside.
    /// </summary>
    internal sealed class ArenaBoundary
    {
        internal enum BoundaryShape { None, FourCorners, Circle }

        private readonly List<Vector3> corners = new List<Vector3>(4);
        private Vector3 centre;
        private readonly List<GameObject> runes = new List<GameObject>();
        private GameObject outlineObject; private LineRenderer outline; private Material outlineMaterial;
        private readonly ZoneFillPreview fill = CreateFill();
        private bool dirty = true;
        private float nextBuild;
        private int paletteRevision = -1;

        internal BoundaryShape Shape { get; private set; }
        internal int CornerCount { get { return corners.Count; } }
        internal float CircleRadius { get; private set; }
        internal bool Complete { get { return Shape == BoundaryShape.Circle || corners.Count == 4; } }

        internal Vector3 Center
        {
            get
            {
                if (Shape == BoundaryShape.Circle || corners.Count == 0) return centre;
                Vector3 sum = Vector3.zero; foreach (Vector3 c in corners) sum += c;
                return sum / corners.Count;
            }
        }

        internal float MaxRadius
        {
            get
            {
                if (Shape == BoundaryShape.Circle) return CircleRadius;
                Vector3 mid = Center; float max = 0f;
                foreach (Vector3 c in corners) max = Mathf.Max(max, Flat(c - mid).magnitude);
                return max;
            }
        }

        private static ZoneFillPreview CreateFill() { ZoneFillPreview z = new ZoneFillPreview(); z.SetColourKey("arena_boundary_fill"); return z; }

        private static Vector2 Flat(Vector3 v) { return new Vector2(v.x, v.z); }

        // Turn of a -> b -> c seen from above: the sign tells left from right, zero means a straight line.
        private static float Turn(Vector3 a, Vector3 b, Vector3 c) { return (b.x - a.x) * (c.z - b.z) - (b.z - a.z) * (c.x - b.x); }

        /// <summary>
        /// A fifth corner, or a corner after a circle, starts a new outline. The set is kept only if
        /// every turn has the same sign, which for four points means convex and not crossing itself.
        /// </summary>
        internal bool AddCorner(Vector3 p)
        {
            if (Shape != BoundaryShape.FourCorners || corners.Count == 4) corners.Clear();
            List<Vector3> next = new List<Vector3>(corners) { p };
            // Corners closer than this make a zero-length side that no later corner could fix.
            if (next.Count == 2 && Flat(next[1] - next[0]).magnitude < .5f) return false;
            if (next.Count >= 3)
            {
                float sign = 0f;
                for (int i = 0; i < next.Count; i++)
                {
                    float t = Turn(next[i], next[(i + 1) % next.Count], next[(i + 2) % next.Count]);
                    if (Mathf.Abs(t) < .05f || sign * t < 0f) return false;
                    sign = t;
                }
            }
            corners.Add(p); Shape = BoundaryShape.FourCorners; dirty = true;
            return true;
        }

        internal void BeginCircle(Vector3 c) { corners.Clear(); centre = c; Shape = BoundaryShape.Circle; CircleRadius = 3f; dirty = true; }

        internal void ChangeCircleSize(Vector3 aim) { if (Shape == BoundaryShape.Circle) SetRadius(Flat(aim - centre).magnitude); }

        /// <summary>Kept within the panel slider's 3–200 m.</summary>
        internal void SetRadius(float r)
        {
            r = Mathf.Clamp(r, 3f, 200f);
            if (Mathf.Approximately(r, CircleRadius)) return;
            CircleRadius = r; dirty = true;
        }

        internal bool Contains(Vector3 p)
        {
            if (Shape == BoundaryShape.Circle) return Flat(p - centre).sqrMagnitude <= CircleRadius * CircleRadius;
            if (corners.Count < 4) return false;
            // Inside a convex outline the point is on the same side of every edge.
            float sign = Turn(corners[0], corners[1], corners[2]);
            for (int i = 0; i < 4; i++) if (sign * Turn(corners[i], corners[(i + 1) % 4], p) < 0f) return false;
            return true;
        }

        internal void Clear() { corners.Clear(); Shape = BoundaryShape.None; CircleRadius = 0f; dirty = true; }

        internal void Tick(bool active)
        {
            if (!active || Shape == BoundaryShape.None) { Hide(); return; }
            // Each rebuild samples the ground under the outline and fill, so a circle being dragged
            // rebuilds about seven times a second, not every frame.
            if (dirty && Time.unscaledTime >= nextBuild) { dirty = false; nextBuild = Time.unscaledTime + .15f; Build(); }
            Colour();
        }

        internal void Dispose()
        {
            foreach (GameObject rune in runes) if (rune != null) Object.Destroy(rune);
            runes.Clear();
            if (outlineObject != null) Object.Destroy(outlineObject); if (outlineMaterial != null) Object.Destroy(outlineMaterial);
            outlineObject = null; outline = null; outlineMaterial = null;
            fill.Cleanup(); dirty = true; paletteRevision = -1;
        }

        private void Hide()
        {
            foreach (GameObject rune in runes) if (rune != null) rune.GetComponent<RunicWorldMarker>().SetVisible(false);
            if (outlineObject != null && outlineObject.activeSelf) outlineObject.SetActive(false);
            fill.Hide();
            // Shown again later, the visuals are rebuilt at once in case the ground changed meanwhile.
            dirty = true;
        }

        private void Build()
        {
            while (runes.Count < corners.Count)
                runes.Add(RunicWorldMarker.Create("Hackheim_ArenaBoundaryRune_" + runes.Count, "arena_boundary_runes", (runes.Count + 1).ToString(), runes.Count));
            for (int i = 0; i < runes.Count; i++)
            {
                RunicWorldMarker marker = runes[i] == null ? null : runes[i].GetComponent<RunicWorldMarker>();
                if (marker == null) continue;
                if (i < corners.Count) marker.SetTarget(corners[i]);
                marker.SetVisible(i < corners.Count);
            }
            List<Vector3> path = new List<Vector3>();
            if (Shape == BoundaryShape.Circle)
            {
                // About one point per two metres of rim.
                int steps = Mathf.Clamp(Mathf.CeilToInt(Mathf.PI * CircleRadius), 32, 160);
                for (int i = 0; i < steps; i++)
                {
                    float a = Mathf.PI * 2f * i / steps;
                    path.Add(centre + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * CircleRadius);
                }
                fill.SetTerrain(centre, Vector3.forward, CircleRadius * 2f, CircleRadius * 2f, 0f, true, CircleRadius > 10f);
            }
            else
            {
                // An unfinished outline stays open: its closing side would only be a guess.
                int sides = corners.Count == 4 ? 4 : corners.Count - 1;
                for (int s = 0; s < sides; s++)
                {
                    Vector3 a = corners[s], b = corners[(s + 1) % corners.Count];
                    int steps = Mathf.Clamp(Mathf.CeilToInt(Flat(b - a).magnitude / 1.5f), 1, 80);
                    for (int i = 0; i < steps; i++) path.Add(Vector3.Lerp(a, b, i / (float)steps));
                }
                if (corners.Count < 4) path.Add(corners[corners.Count - 1]);
                if (corners.Count == 4) fill.SetQuad(corners[0], corners[1], corners[2], corners[3]); else fill.Hide();
            }
            if (!EnsureOutline()) return;
            outline.loop = Complete;
            outline.positionCount = path.Count;
            for (int i = 0; i < path.Count; i++)
            {
                Vector3 ground;
                // Lifted like TerrainEditor's outlines so the line is not buried in the grass.
                outline.SetPosition(i, (TerrainGround.Sample(path[i], out ground) ? ground : path[i]) + Vector3.up * .15f);
            }
            if (!outlineObject.activeSelf) outlineObject.SetActive(true);
        }

        private bool EnsureOutline()
        {
            if (outlineObject != null) return true;
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            if (shader == null) return false;
            outlineObject = new GameObject("Hackheim_ArenaBoundaryOutline_LocalOnly"); outlineObject.hideFlags = HideFlags.HideAndDontSave;
            outlineMaterial = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
            outline = outlineObject.AddComponent<LineRenderer>();
            outline.useWorldSpace = true; outline.startWidth = .09f; outline.endWidth = .09f; outline.sharedMaterial = outlineMaterial;
            paletteRevision = -1;
            return true;
        }

        private void Colour()
        {
            fill.UpdateColour();
            MarkerVisualSettings palette = Plugin.Instance == null ? null : Plugin.Instance.VisualMarkers;
            if (outline == null || palette == null || palette.Revision == paletteRevision) return;
            paletteRevision = palette.Revision;
            Color c = palette.Get("arena_boundary_outline");
            outline.startColor = c; outline.endColor = c;
        }
    }
}
