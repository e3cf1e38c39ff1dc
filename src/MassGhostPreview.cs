/*
 * Builds a hidden preview mesh of raised translucent boxes with outlined tops, one per planned
 * tile, and fades it in and out. MassGhostPreview creates its GameObject, mesh and two materials
 * lazily on the first Build. It rebuilds the geometry only when the plan revision changes, and it
 * passes colors to a GhostFade component on the same object. GhostFade eases an opacity value each
 * frame toward the target set by Show or Hide, and writes the faded colors into the two materials.
 * Cleanup destroys everything, so the next Build starts from scratch.
 */
using System.Collections.Generic;
using UnityEngine;
namespace WeltaVik
{
    // Semi-transparent mesh preview that fades in and out.
    internal sealed class MassGhostPreview
    {
        /// <summary>
        /// One tile footprint to preview; Build rotates the corner offsets by Rotation and adds
        /// Position.
        /// </summary>
        internal struct Ghost { internal Vector3 Position; internal Quaternion Rotation; }
        private GameObject root; private Mesh mesh; private Material translucent;
        private Material redOutline; private GhostFade fade;
        /// <summary>
        /// The plan revision the current mesh was built for; -1 means no mesh yet, so any real
        /// revision forces a rebuild.
        /// </summary>
        private int revision = -1;
        private Color fillColor = new Color(0.25f, 1f, .65f, .22f);
        private Color borderColor = new Color(1f, 0.2f, 0.32f, .9f);
        /// <summary>
        /// Creates the preview objects once and returns true while they exist. If no shader is
        /// found it returns false and leaves root null, so every later Build tries again.
        /// </summary>
        private bool Ensure()
        {
            if (root != null) return true;
            // Shaders are tried in order, and the first one the runtime can find is used for both
            // materials.
            Shader shader = Shader.Find("Unlit/Transparent") ?? Shader.Find("Legacy Shaders/Transparent/Diffuse") ?? Shader.Find("Sprites/Default");
            if (shader == null) return false;
            root = new GameObject("Hackheim_MassFloor_GhostMesh_LocalOnly"); root.hideFlags = HideFlags.HideAndDontSave;
            mesh = new Mesh(); mesh.name = "Hackheim_MassFloor_Ghost"; mesh.hideFlags = HideFlags.HideAndDontSave;
            // 36 vertices a tile overflow 16-bit indices past 1,820 tiles; previews allow 4,096.
            mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            root.AddComponent<MeshFilter>().sharedMesh = mesh;
            translucent = new Material(shader); redOutline = new Material(shader);
            translucent.hideFlags = HideFlags.HideAndDontSave; redOutline.hideFlags = HideFlags.HideAndDontSave;
            // Both queues sit past the standard transparent queue of 3000, and the outline draws
            // after the fill so it stays on top.
            translucent.renderQueue = 3001; redOutline.renderQueue = 3002;
            // Both materials start fully transparent; GhostFade sets the real colors once opacity
            // rises.
            translucent.color = new Color(1f, 1f, 1f, 0f); redOutline.color = new Color(1f, 1f, 1f, 0f);
            MeshRenderer r = root.AddComponent<MeshRenderer>();
            r.sharedMaterials = new Material[] { translucent, redOutline };
            r.receiveShadows = false; r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // The renderer and its materials must exist before this AddComponent, because
            // GhostFade's Awake caches sharedMaterials as soon as it is added.
            fade = root.AddComponent<GhostFade>(); fade.SetColors(fillColor, borderColor);
            return true;
        }
        /// <summary>
        /// Adds one quad as four vertices and twelve indices: the two triangles are listed in both
        /// windings, so the quad shows from either side whatever the culling.
        /// </summary>
        private static void Face(List<Vector3> vertices, List<int> faces, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        { int i = vertices.Count; vertices.Add(a); vertices.Add(b); vertices.Add(c); vertices.Add(d);
          faces.Add(i); faces.Add(i + 1); faces.Add(i + 2); faces.Add(i); faces.Add(i + 2); faces.Add(i + 3);
          faces.Add(i + 2); faces.Add(i + 1); faces.Add(i); faces.Add(i + 3); faces.Add(i + 2); faces.Add(i); }
        /// <summary>
        /// Adds a flat strip of the given width centred on edge a–b, using only the edge's
        /// horizontal direction.
        /// </summary>
        private static void Border(List<Vector3> vertices, List<int> indices, Vector3 a, Vector3 b, float width)
        {
            // Edges shorter than about 0.003 horizontally are skipped, since their perpendicular
            // cannot be normalised.
            Vector3 d = b - a; d.y = 0; if (d.sqrMagnitude < .00001f) return;
            // A thin strip is built from the perpendicular of each edge.
            Vector3 side = new Vector3(-d.z, 0, d.x).normalized * (width * .5f);
            Face(vertices, indices, a - side, b - side, b + side, a + side);
        }
        /// <summary>
        /// Fills the mesh from the ghosts and shows it. Vertices are stored relative to centre, and
        /// root is then moved to centre, so the world positions come out right.
        /// </summary>
        internal void Build(IList<Ghost> ghosts, Vector2 size, Vector3 centre, int planRevision)
        {
            if (!Ensure()) return;
            // An unchanged revision reuses the existing mesh and only restarts the fade-in.
            if (revision == planRevision) { fade.Show(); return; }
            revision = planRevision;
            List<Vector3> vertices = new List<Vector3>(ghosts.Count * 48);
            List<int> bodyTriangles = new List<int>(ghosts.Count * 72);
            List<int> borderTriangles = new List<int>(ghosts.Count * 96);
            // Half extents are at least 0.12, so a size of (0.1, 2) gives boxes 0.24 by 2.
            float hx = Mathf.Max(.12f, size.x * .5f), hy = Mathf.Max(.12f, size.y * .5f);
            for (int gi = 0; gi < ghosts.Count; gi++)
            {
                Ghost g = ghosts[gi];
                // The corners sit 0.045 above each ghost's position, in its rotated frame, and are
                // offset by centre into the root's local space.
                Vector3 a = g.Position + g.Rotation * new Vector3(-hx, .045f, -hy) - centre;
                Vector3 b = g.Position + g.Rotation * new Vector3(hx, .045f, -hy) - centre;
                Vector3 c = g.Position + g.Rotation * new Vector3(hx, .045f, hy) - centre;
                Vector3 d = g.Position + g.Rotation * new Vector3(-hx, .045f, hy) - centre;
                Vector3 up = Vector3.up * .16f;
                // Each ghost gets a top and four side faces, 20 vertices and 60 body indices, plus
                // four top-edge strips, 16 vertices and 48 border indices: 36 vertices in all.
                Face(vertices, bodyTriangles, a + up, b + up, c + up, d + up);
                Face(vertices, bodyTriangles, a, b, b + up, a + up); Face(vertices, bodyTriangles, b, c, c + up, b + up);
                Face(vertices, bodyTriangles, c, d, d + up, c + up); Face(vertices, bodyTriangles, d, a, a + up, d + up);
                Border(vertices, borderTriangles, a + up, b + up, .045f); Border(vertices, borderTriangles, b + up, c + up, .045f); Border(vertices, borderTriangles, c + up, d + up, .045f); Border(vertices, borderTriangles, d + up, a + up, .045f);
            }
            // Submesh 0 (body) draws with the translucent material and submesh 1 (border) with
            // redOutline, matching the renderer's material order.
            mesh.Clear(); mesh.SetVertices(vertices); mesh.subMeshCount = 2; mesh.SetTriangles(bodyTriangles, 0);
            mesh.SetTriangles(borderTriangles, 1); mesh.RecalculateBounds();
            root.transform.position = centre;
            fade.Show();
        }
        /// <summary>
        /// Takes the fill and outline colors from the palette, with alpha taken from each entry's
        /// opacity, and forwards them only when they differ. Before the first successful Build,
        /// fade is null and the palette is ignored.
        /// </summary>
        internal void Tint(MarkerVisualSettings palette)
        {
            if (palette == null || fade == null) return;
            Color fill = palette.Get("mass_piece_fill"); fill.a = palette.GetOpacity("mass_piece_fill");
            Color outline = palette.Get("mass_piece_outline"); outline.a = palette.GetOpacity("mass_piece_outline");
            if (fill != fillColor || outline != borderColor) { fillColor = fill; borderColor = outline; fade.SetColors(fill, outline); }
        }
        /// <summary>
        /// Only sets the fade target; the mesh fades out over the following frames and is kept for
        /// reuse.
        /// </summary>
        internal void Hide() { if (fade != null) fade.Hide(); }
        /// <summary>
        /// Destroying root also removes its GhostFade. Resetting revision makes the next Build
        /// regenerate the geometry.
        /// </summary>
        internal void Cleanup()
        {
            if (root != null) Object.Destroy(root); if (mesh != null) Object.Destroy(mesh);
            if (translucent != null) Object.Destroy(translucent); if (redOutline != null) Object.Destroy(redOutline);
            root = null; mesh = null; translucent = redOutline = null; fade = null; revision = -1;
        }
    }
    /// <summary>
    /// Eases the preview's opacity toward a target and applies the base colors scaled by it to the
    /// renderer's first two materials.
    /// </summary>
    internal sealed class GhostFade : MonoBehaviour
    {
        private MeshRenderer rendererCache; private Material[] materials; private Color fill, outline; private float opacity, wanted;
        /// <summary>
        /// The cached array holds the same material objects that MassGhostPreview created, so
        /// setting their color changes what is drawn.
        /// </summary>
        private void Awake() { rendererCache = GetComponent<MeshRenderer>(); if (rendererCache != null) materials = rendererCache.sharedMaterials; }
        internal void SetColors(Color a, Color b) { fill = a; outline = b; Apply(); }
        internal void Show() => wanted = 1f;
        internal void Hide() => wanted = 0f;
        private void Apply()
        {
            if (materials == null || materials.Length < 2) return;
            // The stored colors keep their full alpha; only the copies written to the materials
            // are scaled by opacity.
            Color a = fill; Color b = outline; a.a *= opacity; b.a *= opacity;
            if (materials[0] != null) materials[0].color = a; if (materials[1] != null) materials[1].color = b;
            // Below an opacity of 0.002 the renderer is switched off, so a fully faded preview
            // costs no draw.
            if (rendererCache != null) rendererCache.enabled = opacity > .002f;
        }
        /// <summary>
        /// Opacity moves 5 units per unscaled second, so a full fade takes 0.2 s (about 12 frames
        /// at 60 fps) and still runs while game time is paused; once it settles, Apply is no longer
        /// called.
        /// </summary>
        private void LateUpdate() { float next = Mathf.MoveTowards(opacity, wanted, Time.unscaledDeltaTime * 5f); if (!Mathf.Approximately(opacity, next)) { opacity = next; Apply(); } }
    }
}
