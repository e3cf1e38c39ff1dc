// Stand-in for the Unity engine: meshes, materials, shaders, textures, cameras, renderers and lights as data
// holders. Nothing is drawn; geometry (bounds, camera projection) is computed so callers can measure with it.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public struct CombineInstance { public Mesh mesh; public int subMeshIndex; public Matrix4x4 transform; }

    public sealed class Mesh : Object
    {
        Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        List<int[]> subs = new List<int[]> { new int[0] };
        public Mesh() { name = ""; }
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; private set; }
        public int vertexCount => verts.Length;
        public int subMeshCount { get => subs.Count; set { while (subs.Count < value) subs.Add(new int[0]); if (value >= 1 && subs.Count > value) subs.RemoveRange(value, subs.Count - value); } }
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set { verts = (Vector3[])(value ?? new Vector3[0]).Clone(); RecalculateBounds(); } }
        public int[] triangles { get => subs.SelectMany(s => s).ToArray(); set => SetTriangles(value ?? new int[0], 0, true, true); }
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetTriangles(List<int> t, int submesh) => SetTriangles(t.ToArray(), submesh, true, false);
        // Like Unity, 16-bit indices cannot address more than 65535 vertices.
        void SetTriangles(int[] t, int submesh, bool calculateBounds, bool only)
        {
            if (indexFormat == IndexFormat.UInt16 && verts.Length > 65535) { Debug.LogError("Mesh: 16-bit indices cannot address " + verts.Length + " vertices"); return; }
            if (t.Any(i => i < 0 || i >= verts.Length)) { Debug.LogError("Mesh: triangles refer to out of bounds vertices"); return; }
            if (only) subs = new List<int[]> { new int[0] };
            subMeshCount = Math.Max(subMeshCount, submesh + 1); subs[submesh] = (int[])t.Clone(); if (calculateBounds) RecalculateBounds();
        }
        public void Clear() { verts = new Vector3[0]; norms = new Vector3[0]; subs = new List<int[]> { new int[0] }; bounds = default; }
        public void RecalculateBounds()
        {
            var b = new Bounds(verts.Length > 0 ? verts[0] : Vector3.zero, Vector3.zero);
            foreach (var v in verts) b.Encapsulate(v);
            bounds = b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            foreach (var s in subs) for (int i = 0; i + 2 < s.Length; i += 3)
                { var f = Vector3.Cross(verts[s[i + 1]] - verts[s[i]], verts[s[i + 2]] - verts[s[i]]); n[s[i]] += f; n[s[i + 1]] += f; n[s[i + 2]] += f; }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = n;
        }
        /// <summary>
        /// hasLightmapData is ignored in this stub, while Unity uses it to carry each part's
        /// lightmap scale and offset into the combined mesh.
        /// </summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices, bool hasLightmapData)
        {
            var v = new List<Vector3>(); var nn = new List<Vector3>(); var ss = new List<List<int>>();
            foreach (var ci in combine)
            {
                if (ci.mesh == null) continue;
                var m = ci.mesh; int b = v.Count; var mat = useMatrices ? ci.transform : Matrix4x4.identity;
                v.AddRange(m.verts.Select(p => mat.MultiplyPoint3x4(p)));
                nn.AddRange(m.norms.Length == m.verts.Length ? m.norms.Select(p => mat.MultiplyVector(p).normalized) : new Vector3[m.verts.Length]);
                var tri = m.subs[Math.Min(Math.Max(ci.subMeshIndex, 0), m.subs.Count - 1)].Select(i => i + b);
                if (mergeSubMeshes) { if (ss.Count == 0) ss.Add(new List<int>()); ss[0].AddRange(tri); } else ss.Add(tri.ToList());
            }
            if (v.Count > 65535 && indexFormat == IndexFormat.UInt16) { Debug.LogError("Mesh.CombineMeshes: " + v.Count + " vertices need IndexFormat.UInt32"); return; }
            verts = v.ToArray(); norms = nn.ToArray();
            subs = ss.Count == 0 ? new List<int[]> { new int[0] } : ss.Select(s => s.ToArray()).ToList();
            RecalculateBounds();
        }
        internal override Object CloneAsset() { var m = (Mesh)base.CloneAsset(); m.verts = (Vector3[])verts.Clone(); m.norms = (Vector3[])norms.Clone(); m.subs = subs.Select(s => (int[])s.Clone()).ToList(); return m; }
        // Box-shaped stand-ins with Unity's primitive sizes; a plane or quad is a flat pair of triangles.
        internal static Mesh Primitive(PrimitiveType t)
        {
            var m = new Mesh { name = t.ToString() };
            if (t == PrimitiveType.Plane) m.vertices = new[] { new Vector3(-5, 0, -5), new Vector3(5, 0, -5), new Vector3(-5, 0, 5), new Vector3(5, 0, 5) };
            else if (t == PrimitiveType.Quad) m.vertices = new[] { new Vector3(-.5f, -.5f, 0), new Vector3(.5f, -.5f, 0), new Vector3(-.5f, .5f, 0), new Vector3(.5f, .5f, 0) };
            if (m.vertexCount > 0) { m.triangles = new[] { 0, 2, 1, 2, 3, 1 }; m.RecalculateNormals(); return m; }
            var e = t == PrimitiveType.Capsule || t == PrimitiveType.Cylinder ? new Vector3(.5f, 1, .5f) : new Vector3(.5f, .5f, .5f);
            m.vertices = Enumerable.Range(0, 8).Select(i => new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)).ToArray();
            m.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            m.RecalculateNormals();
            return m;
        }
    }

    public sealed class Shader : Object
    {
        // The built-in shaders callers ask for, with their properties and render queues.
        static readonly Dictionary<string, (int queue, string[] props)> builtIn = new Dictionary<string, (int, string[])>
        {
            ["Standard"] = (2000, new[] { "_Color", "_MainTex", "_Cutoff", "_Glossiness", "_Metallic", "_EmissionColor", "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite" }),
            ["Sprites/Default"] = (3000, new[] { "_MainTex", "_Color" }),
            ["Unlit/Color"] = (2000, new[] { "_Color" }),
            ["Unlit/Transparent"] = (3000, new[] { "_MainTex" }),
            ["Legacy Shaders/Transparent/Diffuse"] = (3000, new[] { "_Color", "_MainTex" }),
        };
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        internal HashSet<string> props;
        internal int queue;
        Shader() { }
        // An unknown name gives null, as in a player build.
        public static Shader Find(string name)
        {
            if (name == null || !builtIn.TryGetValue(name, out var d)) return null;
            return found.TryGetValue(name, out var s) ? s : found[name] = new Shader { name = name, queue = d.queue, props = new HashSet<string>(d.props) };
        }
    }

    public class Material : Object
    {
        readonly Shader sh;
        int queue = -1;
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public Material(Shader shader) { sh = shader; name = ""; }
        Material(Material source) { sh = source.sh; queue = source.queue; values = new Dictionary<string, object>(source.values); name = source.name; }
        public Shader shader => sh;
        public int renderQueue { get => queue >= 0 ? queue : sh != null ? sh.queue : 2000; set => queue = value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => values.TryGetValue("_MainTex", out var t) ? t as Texture : null; set => values["_MainTex"] = value; }
        public bool HasProperty(string n) => sh != null && sh.props.Contains(n);
        public void SetColor(string n, Color c) => values[n] = c;
        public Color GetColor(string n) => values.TryGetValue(n, out var v) && v is Color c ? c : HasProperty(n) ? Color.white : default;
        public void SetInt(string n, int i) => values[n] = (float)i;
        public float GetFloat(string n) => values.TryGetValue(n, out var v) && v is float f ? f : 0f;
        internal Material Copy(string suffix) => new Material(this) { name = name + suffix };
        internal override Object CloneAsset() => new Material(this);
    }

    public enum TextureFormat { Alpha8 = 1, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, Default = 7 }

    public class Texture : Object
    {
        protected int w, h;
        public int width => w;
        public int height => h;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        Color32[] px;
        static Texture2D white;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// The format and mipChain arguments are ignored: every texture here keeps one Color32 per
        /// pixel and has no mip levels, while Unity allocates the requested format and mip chain.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { w = width; h = height; px = new Color32[w * h]; name = ""; }
        public static Texture2D whiteTexture { get { if (white == null) { white = new Texture2D(4, 4) { name = "UnityWhite" }; for (int i = 0; i < 16; i++) white.px[i] = Color.white; } return white; } }
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < w && y < h) px[y * w + x] = c; }
        public Color32[] GetPixels32() => (Color32[])px.Clone();
        public void SetPixels32(Color32[] colors) { if (colors.Length != px.Length) throw new ArgumentException("Array size must be at least width*height"); px = (Color32[])colors.Clone(); }
        /// <summary>
        /// Apply does nothing in this stub, while Unity uploads the pixels to the GPU. Pixels set
        /// here are read back only through GetPixels32.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        internal override Object CloneAsset() { var t = (Texture2D)base.CloneAsset(); t.px = (Color32[])px.Clone(); return t; }
    }

    public sealed class RenderTexture : Texture
    {
        /// <summary>
        /// The depth and format arguments are dropped in this stub. Only the width and height are
        /// kept, and they feed the camera's aspect when this is its target.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { w = width; h = height; name = ""; }
        /// <summary>
        /// Create always reports success and Release does nothing, since no GPU texture exists in
        /// this stub, unlike Unity.
        /// </summary>
        public bool Create() => true;
        public void Release() { }
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public sealed class Camera : Behaviour
    {
        public float fieldOfView = 60f, nearClipPlane = .3f, farClipPlane = 1000f, orthographicSize = 5f;
        public bool orthographic, allowHDR;
        public int cullingMask = -1;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor = new Color(.19f, .3f, .47f, 0);
        public RenderTexture targetTexture;
        // The first enabled camera tagged MainCamera, else any enabled camera.
        public static Camera main { get { var all = FindObjectsOfType<Camera>().Where(c => c.enabled).ToArray(); return all.FirstOrDefault(c => c.CompareTag("MainCamera")) ?? all.FirstOrDefault(); } }
        float W => targetTexture != null ? targetTexture.width : Screen.width;
        float H => targetTexture != null ? targetTexture.height : Screen.height;
        float Aspect => H > 0 ? W / H : 1f;
        float TanHalf => (float)Math.Tan(fieldOfView * Mathf.Deg2Rad * .5f);
        /// <summary>
        /// Render is an empty body here, while Unity draws the camera's view into its target. Tests
        /// can measure with the projection methods below but get no image.
        /// </summary>
        public void Render() { }
        // Camera space here: x right, y up, z forward (depth), from the transform's position and rotation.
        Vector3 WorldToViewportPoint(Vector3 p)
        {
            var l = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            if (orthographic) return new Vector3(l.x / (orthographicSize * Aspect) * .5f + .5f, l.y / orthographicSize * .5f + .5f, l.z);
            return new Vector3(l.x / (l.z * TanHalf * Aspect) * .5f + .5f, l.y / (l.z * TanHalf) * .5f + .5f, l.z);
        }
        Vector3 ViewportToWorldPoint(Vector3 v)
        {
            float nx = v.x * 2 - 1, ny = v.y * 2 - 1;
            var l = orthographic ? new Vector3(nx * orthographicSize * Aspect, ny * orthographicSize, v.z) : new Vector3(nx * TanHalf * Aspect * v.z, ny * TanHalf * v.z, v.z);
            return transform.position + transform.rotation * l;
        }
        public Vector3 WorldToScreenPoint(Vector3 p) { var v = WorldToViewportPoint(p); return new Vector3(v.x * W, v.y * H, v.z); }
        // From the near plane, as Unity's rays start.
        public Ray ViewportPointToRay(Vector3 v)
        {
            var o = ViewportToWorldPoint(new Vector3(v.x, v.y, nearClipPlane));
            return new Ray(o, orthographic ? transform.forward : o - transform.position);
        }
    }

    public class Renderer : Component
    {
        [NonSerialized] bool instanced;
        Material[] mats = new Material[0];
        Bounds? local;
        public bool enabled = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set { if (mats.Length == 0) mats = new Material[1]; mats[0] = value; } }
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = (Material[])(value ?? new Material[0]).Clone(); }
        // Like Unity, the first read of material(s) gives this renderer its own copies.
        public Material material { get { Own(); return sharedMaterial; } set { sharedMaterial = value; instanced = true; } }
        public Material[] materials { get { Own(); return sharedMaterials; } set { sharedMaterials = value; instanced = true; } }
        void Own() { if (!instanced) { instanced = true; for (int i = 0; i < mats.Length; i++) mats[i] = mats[i]?.Copy(" (Instance)"); } }
        internal virtual Mesh BoundsMesh => GetComponent<MeshFilter>()?.sharedMesh;
        public Bounds localBounds { get => local ?? BoundsMesh?.bounds ?? default; set => local = value; }
        // World axis-aligned box around the local bounds under the transform.
        public Bounds bounds => local.HasValue || BoundsMesh != null ? Physics.WorldBox(transform, localBounds.center, localBounds.size) : new Bounds(transform.position, Vector3.zero);
    }
    public sealed class MeshRenderer : Renderer { }
    public sealed class MeshFilter : Component { public Mesh sharedMesh { get; set; } }
    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
        public bool updateWhenOffscreen;
        internal override Mesh BoundsMesh => sharedMesh;
    }
    public sealed class LineRenderer : Renderer
    {
        Vector3[] pts = new Vector3[0];
        public float startWidth = 1, endWidth = 1;
        public Color startColor = Color.white, endColor = Color.white;
        public bool useWorldSpace = true, loop;
        public int positionCount { get => pts.Length; set => Array.Resize(ref pts, Math.Max(0, value)); }
        public void SetPosition(int i, Vector3 p) { if (i >= 0 && i < pts.Length) pts[i] = p; }
        /// <summary>
        /// A LineRenderer's bounds here ignore its points: unless localBounds is set, they give a
        /// zero-size box at the transform's position, while Unity's bounds enclose the line.
        /// </summary>
        internal override Mesh BoundsMesh => null;
    }
    public sealed class TextMesh : Component
    {
        public string text = "";
        public int fontSize;
        public float characterSize = 1;
        public TextAnchor anchor;
        public Color color = Color.white;
    }
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3 }
    public sealed class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1;
        public int cullingMask = -1;
    }
    public struct LOD { public Renderer[] renderers; }
    public sealed class LODGroup : Component
    {
        LOD[] lods = new LOD[0];
        /// <summary>
        /// There is no way to set LODs in this stub, so GetLODs always gives an empty array, while
        /// Unity returns the LODs configured on the group.
        /// </summary>
        public LOD[] GetLODs() => (LOD[])lods.Clone();
    }
}
