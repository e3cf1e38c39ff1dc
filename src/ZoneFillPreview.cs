using System.Collections.Generic;
using UnityEngine;

namespace WeltaVik
{
    /// <summary>
    /// Translucent local-only zone fill. The host builds a throwaway planner for every guest
    /// request, so the object, mesh and material are made only when something is first shown.
    /// </summary>
    internal sealed class ZoneFillPreview
    {
        private string key = "zone_fill";
        private GameObject root; private Mesh mesh; private Material material;
        private int paletteRevision = -1;
        private readonly List<Vector3> vertices = new List<Vector3>();
        private readonly List<int> triangles = new List<int>();

        /// <summary>
        /// The terrain fill floats this far above the sampled ground so it does not flicker into it;
        /// outlines add the same lift to stay on its edge.
        /// </summary>
        internal Vector3 TerrainRenderOffset { get { return new Vector3(0f, .08f, 0f); } }

        internal void SetColourKey(string colourKey) { key = colourKey; paletteRevision = -1; }

        internal void SetQuad(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            Begin(); Face(a, b, c, d); Show();
        }

        internal void SetExtrudedQuad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float height)
        {
            Vector3 up = Vector3.up * height;
            Begin();
            Face(a, b, c, d); Face(a + up, b + up, c + up, d + up);
            Face(a, b, b + up, a + up); Face(b, c, c + up, b + up); Face(c, d, d + up, c + up); Face(d, a, a + up, d + up);
            Show();
        }

        /// <summary>
        /// Same footprint as TerrainEditor's outline: length along the right axis, width along
        /// direction, the disk's radius half the shorter side.
        /// </summary>
        internal void SetTerrain(Vector3 anchor, Vector3 direction, float length, float width, float cornerRadius, bool circular, bool largeArea)
        {
            Vector3 right = AimHelpers.Right(direction);
            float hx = length * .5f, hz = width * .5f;
            // A disk is a rounded square whose corner radius is its half side.
            if (circular) hx = hz = Mathf.Min(hx, hz);
            float r = circular ? hx : Mathf.Clamp(cornerRadius, 0f, Mathf.Min(hx, hz));
            // Every grid point is a ground ray, so large zones get a coarser grid. Points outside the
            // rounded outline are pulled onto it, which keeps the edge round without a finer grid.
            int n = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(length, width) / (largeArea ? 4f : 1.5f)), 2, largeArea ? 16 : 24);
            Begin();
            for (int i = 0; i <= n; i++)
                for (int j = 0; j <= n; j++)
                {
                    float u = Mathf.Lerp(-hx, hx, i / (float)n), v = Mathf.Lerp(-hz, hz, j / (float)n);
                    float cu = Mathf.Clamp(u, r - hx, hx - r), cv = Mathf.Clamp(v, r - hz, hz - r);
                    Vector2 bend = new Vector2(u - cu, v - cv);
                    if (bend.magnitude > r) bend = bend.normalized * r;
                    Vector3 p = anchor + right * (cu + bend.x) + direction * (cv + bend.y), ground;
                    // A missed sample sits at the anchor's height rather than leaving a hole.
                    p.y = TerrainGround.Sample(p, out ground) ? ground.y : anchor.y;
                    vertices.Add(p + TerrainRenderOffset);
                }
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++) { int k = i * (n + 1) + j; Quad(k, k + n + 1, k + n + 2, k + 1); }
            Show();
        }

        internal void UpdateColour()
        {
            MarkerVisualSettings palette = Plugin.Instance == null ? null : Plugin.Instance.VisualMarkers;
            // Only a palette edit changes the colour, so the material is touched once per edit.
            if (material == null || palette == null || palette.Revision == paletteRevision) return;
            paletteRevision = palette.Revision;
            material.color = palette.Get(key);
        }

        internal void Hide() { if (root != null && root.activeSelf) root.SetActive(false); }

        internal void Cleanup()
        {
            if (root != null) Object.Destroy(root); if (mesh != null) Object.Destroy(mesh); if (material != null) Object.Destroy(material);
            root = null; mesh = null; material = null; paletteRevision = -1;
        }

        private void Begin() { vertices.Clear(); triangles.Clear(); }

        private void Face(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            int i = vertices.Count; vertices.Add(a); vertices.Add(b); vertices.Add(c); vertices.Add(d);
            Quad(i, i + 1, i + 2, i + 3);
        }

        // Both windings, so the fill shows from above and below whatever culling the shader does.
        private void Quad(int a, int b, int c, int d)
        {
            triangles.Add(a); triangles.Add(b); triangles.Add(c); triangles.Add(a); triangles.Add(c); triangles.Add(d);
            triangles.Add(c); triangles.Add(b); triangles.Add(a); triangles.Add(d); triangles.Add(c); triangles.Add(a);
        }

        private void Show()
        {
            if (!Ensure()) return;
            mesh.Clear(); mesh.SetVertices(vertices); mesh.SetTriangles(triangles, 0); mesh.RecalculateBounds();
            if (!root.activeSelf) root.SetActive(true);
            UpdateColour();
        }

        private bool Ensure()
        {
            if (root != null) return true;
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Legacy Shaders/Transparent/Diffuse");
            if (shader == null) return false;
            // HideAndDontSave objects outlive scene loads, so Cleanup has to destroy each one itself.
            root = new GameObject("Hackheim_ZoneFill_LocalOnly"); root.hideFlags = HideFlags.HideAndDontSave;
            mesh = new Mesh(); mesh.name = "Hackheim_ZoneFill"; mesh.hideFlags = HideFlags.HideAndDontSave;
            root.AddComponent<MeshFilter>().sharedMesh = mesh;
            material = new Material(shader); material.hideFlags = HideFlags.HideAndDontSave;
            MeshRenderer r = root.AddComponent<MeshRenderer>();
            r.sharedMaterial = material; r.receiveShadows = false; r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            paletteRevision = -1;
            return true;
        }
    }
}
