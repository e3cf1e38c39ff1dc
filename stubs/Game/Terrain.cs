// Stand-in for the host game's ground (ZoneSystem, Heightmap, TerrainComp, TerrainOp,
// ClutterSystem): each zone is a grid of base heights; a TerrainComp holds the level/smooth delta
// arrays the mod edits; Poke rebuilds the heights, which the zone's collider gives to Physics.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public class ZoneVegetation { public string m_name = "veg"; public GameObject m_prefab; public bool m_enable = true; public Heightmap.Biome m_biome = Heightmap.Biome.Meadows; }
    public static ZoneSystem m_instance;
    public static ZoneSystem instance => m_instance;
    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();

    void Awake() => m_instance = this;
    void OnDestroy() { if (m_instance == this) m_instance = null; }

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = 0f;
        Heightmap hm = Heightmap.FindHeightmap(p);
        return hm != null && hm.GetWorldHeight(p, out height);
    }
    public float GetGroundHeight(Vector3 p) { GetGroundHeight(p, out float h); return h; }
}

public class Heightmap : MonoBehaviour
{
    [Flags] public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
    static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    public int m_width = 64;
    public float m_scale = 1f;
    public Biome m_biome = Biome.Meadows;
    // Current local heights, (m_width+1)² row-major: base plus the zone's terrain deltas.
    public List<float> m_heights = new List<float>();
    internal float[] m_baseHeights;
    internal float m_minHeight, m_maxHeight;

    void Awake() => s_heightmaps.Add(this);
    void OnDestroy() => s_heightmaps.Remove(this);

    // One zone centred on centre; baseHeight(x, z) gives the world height of the untouched ground.
    public static Heightmap StandInCreate(Vector3 centre, Func<float, float, float> baseHeight)
    {
        var go = new GameObject("Terrain_" + Mathf.RoundToInt(centre.x / 64f) + "_" + Mathf.RoundToInt(centre.z / 64f)) { layer = LayerMask.NameToLayer("terrain") };
        go.transform.position = centre;
        var hm = go.AddComponent<Heightmap>();
        int n = hm.m_width + 1;
        hm.m_baseHeights = new float[n * n];
        for (int z = 0; z < n; z++)
            for (int x = 0; x < n; x++)
            {
                Vector3 w = hm.VertexToWorld(x, z);
                hm.m_baseHeights[z * n + x] = (baseHeight == null ? centre.y : baseHeight(w.x, w.z)) - centre.y;
            }
        hm.Regenerate();
        go.AddComponent<HeightmapCollider>().m_hmap = hm;
        return hm;
    }

    public static List<Heightmap> GetAllHeightmaps() => s_heightmaps;
    public static Heightmap FindHeightmap(Vector3 point) => s_heightmaps.Find(h => h != null && h.IsPointInside(point));

    float Half => m_width * m_scale * 0.5f;
    public bool IsPointInside(Vector3 p, float radius = 0f)
    {
        Vector3 c = transform.position;
        return Mathf.Abs(p.x - c.x) <= Half + radius && Mathf.Abs(p.z - c.z) <= Half + radius;
    }
    Vector3 VertexToWorld(int x, int z) => transform.position + new Vector3(x * m_scale - Half, 0f, z * m_scale - Half);

    public float GetHeight(int x, int y) => m_heights[y * (m_width + 1) + x];

    public void WorldToVertex(Vector3 worldPos, out int x, out int y)
    {
        Vector3 local = worldPos - transform.position;
        x = Mathf.FloorToInt((local.x + Half) / m_scale + 0.5f);
        y = Mathf.FloorToInt((local.z + Half) / m_scale + 0.5f);
    }

    // Bilinear height between the four vertices around the point.
    public bool GetWorldHeight(Vector3 worldPos, out float height)
    {
        height = 0f;
        if (!IsPointInside(worldPos)) return false;
        Vector3 local = worldPos - transform.position;
        float gx = Mathf.Clamp((local.x + Half) / m_scale, 0f, m_width), gz = Mathf.Clamp((local.z + Half) / m_scale, 0f, m_width);
        int x0 = Mathf.Min((int)gx, m_width - 1), z0 = Mathf.Min((int)gz, m_width - 1);
        float fx = gx - x0, fz = gz - z0;
        float a = Mathf.Lerp(GetHeight(x0, z0), GetHeight(x0 + 1, z0), fx), b = Mathf.Lerp(GetHeight(x0, z0 + 1), GetHeight(x0 + 1, z0 + 1), fx);
        height = transform.position.y + Mathf.Lerp(a, b, fz);
        return true;
    }

    public TerrainComp GetAndCreateTerrainCompiler()
    {
        TerrainComp comp = TerrainComp.FindTerrainCompiler(transform.position);
        if (comp != null) return comp;
        var go = new GameObject("_TerrainCompiler");
        go.transform.position = transform.position;
        go.AddComponent<ZNetView>();
        return go.AddComponent<TerrainComp>();
    }

    // Rebuilds the heights from the base and the zone's deltas (delay and flag are not used: done at once).
    public void Poke(int delay, bool delayed) => Regenerate();

    /// <summary>
    /// Only the height list and its minimum and maximum are rebuilt here. The game's Heightmap also
    /// rebuilds its render mesh and its collision mesh from the new heights.
    /// </summary>
    public void Regenerate()
    {
        TerrainComp comp = TerrainComp.FindTerrainCompiler(transform.position);
        bool deltas = comp != null && comp.m_initialized && comp.m_hmap == this;
        m_heights.Clear();
        m_minHeight = float.MaxValue; m_maxHeight = float.MinValue;
        for (int i = 0; i < m_baseHeights.Length; i++)
        {
            float h = m_baseHeights[i] + (deltas ? comp.m_levelDelta[i] + comp.m_smoothDelta[i] : 0f);
            m_heights.Add(h);
            m_minHeight = Mathf.Min(m_minHeight, h); m_maxHeight = Mathf.Max(m_maxHeight, h);
        }
    }
}

// The zone's ground for Physics: rays and spheres against the height grid.
public class HeightmapCollider : Collider
{
    public Heightmap m_hmap;

    // Height above the ground, the point held inside the zone's footprint.
    float Above(Vector3 p)
    {
        Vector3 c = m_hmap.transform.position;
        float half = m_hmap.m_width * m_hmap.m_scale * 0.5f;
        m_hmap.GetWorldHeight(new Vector3(Mathf.Clamp(p.x, c.x - half, c.x + half), p.y, Mathf.Clamp(p.z, c.z - half, c.z + half)), out float h);
        return p.y - h;
    }

    public override Bounds bounds
    {
        get
        {
            Vector3 c = m_hmap.transform.position;
            float size = m_hmap.m_width * m_hmap.m_scale;
            return new Bounds(new Vector3(c.x, c.y + (m_hmap.m_minHeight + m_hmap.m_maxHeight) * 0.5f, c.z), new Vector3(size, m_hmap.m_maxHeight - m_hmap.m_minHeight, size));
        }
    }

    /// <summary>
    /// Physics casts against the game's terrain mesh collider, which is made of triangles. Here the
    /// ray is instead clipped to the zone's box. It is then marched in quarter-cell steps over the
    /// bilinear surface, and the crossing is narrowed by 24 halvings. The normal comes from height
    /// differences half a cell to either side.
    /// </summary>
    public override bool StandInRaycast(Ray ray, float maxDistance, out RaycastHit hit)
    {
        hit = default(RaycastHit);
        if (m_hmap == null) return false;
        Vector3 o = ray.origin, d = ray.direction.normalized, c = m_hmap.transform.position;
        float half = m_hmap.m_width * m_hmap.m_scale * 0.5f, t0 = 0f, t1 = maxDistance;
        // Clip the ray to the zone's box: x, z footprint and the y range of its heights.
        if (!Clip(o.x, d.x, c.x - half, c.x + half, ref t0, ref t1) || !Clip(o.z, d.z, c.z - half, c.z + half, ref t0, ref t1)
            || !Clip(o.y, d.y, c.y + m_hmap.m_minHeight - 0.01f, c.y + m_hmap.m_maxHeight + 0.01f, ref t0, ref t1)) return false;
        float step = m_hmap.m_scale * 0.25f, a = t0;
        if (Above(o + d * a) < 0f) return false;
        while (a < t1)
        {
            float b = Mathf.Min(a + step, t1);
            if (Above(o + d * b) <= 0f)
            {
                for (int i = 0; i < 24; i++) { float m = (a + b) * 0.5f; if (Above(o + d * m) > 0f) a = m; else b = m; }
                Vector3 p = o + d * b;
                m_hmap.GetWorldHeight(p, out float h);
                p.y = h;
                float s = m_hmap.m_scale * 0.5f;
                m_hmap.GetWorldHeight(p + new Vector3(s, 0, 0), out float hx1); m_hmap.GetWorldHeight(p - new Vector3(s, 0, 0), out float hx0);
                m_hmap.GetWorldHeight(p + new Vector3(0, 0, s), out float hz1); m_hmap.GetWorldHeight(p - new Vector3(0, 0, s), out float hz0);
                hit.point = p;
                hit.normal = new Vector3(hx0 - hx1, 2f * s, hz0 - hz1).normalized;
                hit.distance = b;
                return true;
            }
            a = b;
        }
        return false;
    }

    static bool Clip(float o, float d, float min, float max, ref float t0, ref float t1)
    {
        if (Mathf.Abs(d) < 1e-7f) return o >= min && o <= max;
        float a = (min - o) / d, b = (max - o) / d;
        t0 = Mathf.Max(t0, Mathf.Min(a, b)); t1 = Mathf.Min(t1, Mathf.Max(a, b));
        return t0 <= t1;
    }

    public override bool StandInOverlaps(Vector3 centre, float radius) => m_hmap != null && m_hmap.IsPointInside(centre, radius) && Above(centre) <= radius;
}

public class TerrainComp : MonoBehaviour
{
    static readonly List<TerrainComp> s_instances = new List<TerrainComp>();
    static readonly int s_dataHash = "TCData".GetStableHashCode();
    public int m_width;
    public Heightmap m_hmap;
    public ZNetView m_nview;
    public bool m_initialized;
    public float[] m_levelDelta, m_smoothDelta;
    public bool[] m_modifiedHeight;
    public int m_operations;
    public Vector3 m_lastOpPoint;
    public float m_lastOpRadius;
    uint m_loadedRevision;

    void Awake() { s_instances.Add(this); m_nview = GetComponent<ZNetView>(); Initialize(); }
    void OnDestroy() => s_instances.Remove(this);

    public static TerrainComp FindTerrainCompiler(Vector3 pos)
    {
        Heightmap hm = Heightmap.FindHeightmap(pos);
        return hm == null ? null : s_instances.Find(c => c != null && c.m_hmap == hm);
    }

    public void Initialize()
    {
        m_hmap = Heightmap.FindHeightmap(transform.position);
        if (m_hmap == null) return;
        m_width = m_hmap.m_width;
        int n = (m_width + 1) * (m_width + 1);
        m_levelDelta = new float[n]; m_smoothDelta = new float[n]; m_modifiedHeight = new bool[n];
        m_initialized = true;
        CheckLoad();
    }

    // Takes the saved deltas from the zone's ZDO when they are newer than what is loaded.
    public void CheckLoad()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        byte[] data = zdo?.GetByteArray(s_dataHash);
        if (!m_initialized || data == null || zdo.DataRevision == m_loadedRevision) return;
        var r = new BinaryReader(new MemoryStream(data));
        m_operations = r.ReadInt32();
        for (int i = 0; i < m_levelDelta.Length; i++) { m_levelDelta[i] = r.ReadSingle(); m_smoothDelta[i] = r.ReadSingle(); m_modifiedHeight[i] = r.ReadBoolean(); }
        m_loadedRevision = zdo.DataRevision;
        m_hmap.Regenerate();
    }

    public bool IsOwner() => m_nview != null && m_nview.IsOwner();

    // Writes the deltas into the zone's ZDO (the flag is not used).
    public void Save(bool delayed)
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null || !m_initialized) return;
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write(m_operations);
        for (int i = 0; i < m_levelDelta.Length; i++) { w.Write(m_levelDelta[i]); w.Write(m_smoothDelta[i]); w.Write(m_modifiedHeight[i]); }
        zdo.Set(s_dataHash, ms.ToArray());
        m_loadedRevision = zdo.DataRevision;
    }

    public void ApplyOperation(TerrainOp op)
    {
        TerrainOp.Settings s = op.m_settings;
        Vector3 p = op.transform.position;
        if (s.m_level) LevelTerrain(p + Vector3.up * s.m_levelOffset, s.m_levelRadius, s.m_square);
        if (s.m_raise) RaiseTerrain(p, s.m_raiseRadius, s.m_raiseDelta, s.m_square);
        if (s.m_smooth) SmoothTerrain(p, s.m_smoothRadius, s.m_square);
        m_operations++;
        m_lastOpPoint = p; m_lastOpRadius = s.GetRadius();
        Save(false);
        m_hmap.Poke(0, false);
    }

    // Every vertex within the radius (a square when square) whose world position is worldPos.
    IEnumerable<int> Vertices(Vector3 worldPos, float radius, bool square)
    {
        m_hmap.WorldToVertex(worldPos, out int cx, out int cz);
        int r = Mathf.CeilToInt(radius / m_hmap.m_scale) + 1, n = m_width + 1;
        for (int z = Mathf.Max(0, cz - r); z <= Mathf.Min(m_width, cz + r); z++)
            for (int x = Mathf.Max(0, cx - r); x <= Mathf.Min(m_width, cx + r); x++)
            {
                Vector3 v = m_hmap.transform.position + new Vector3(x * m_hmap.m_scale - m_width * m_hmap.m_scale * 0.5f, 0f, z * m_hmap.m_scale - m_width * m_hmap.m_scale * 0.5f);
                float dx = v.x - worldPos.x, dz = v.z - worldPos.z;
                if (square ? Mathf.Abs(dx) <= radius && Mathf.Abs(dz) <= radius : dx * dx + dz * dz <= radius * radius) yield return z * n + x;
            }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LevelTerrain(Vector3 worldPos, float radius, bool square)
    {
        float target = worldPos.y - transform.position.y;
        foreach (int i in Vertices(worldPos, radius, square))
        {
            m_levelDelta[i] = Mathf.Clamp(target - m_hmap.m_baseHeights[i], -8f, 8f);
            m_smoothDelta[i] = 0f;
            m_modifiedHeight[i] = true;
        }
    }

    public void RaiseTerrain(Vector3 worldPos, float radius, float delta, bool square)
    {
        foreach (int i in Vertices(worldPos, radius, square))
        {
            m_levelDelta[i] = Mathf.Clamp(m_levelDelta[i] + delta, -8f, 8f);
            m_modifiedHeight[i] = true;
        }
    }

    // Pulls each vertex towards the mean of the area.
    public void SmoothTerrain(Vector3 worldPos, float radius, bool square)
    {
        var list = new List<int>(Vertices(worldPos, radius, square));
        if (list.Count == 0) return;
        float mean = 0f;
        foreach (int i in list) mean += m_hmap.m_heights[i];
        mean /= list.Count;
        foreach (int i in list) { m_smoothDelta[i] += (mean - m_hmap.m_heights[i]) * 0.5f; m_modifiedHeight[i] = true; }
    }
}

// A terrain operation placed in the world: applied once to the zones under it when it wakes.
public class TerrainOp : MonoBehaviour
{
    [Serializable]
    public class Settings
    {
        /// <summary>
        /// m_paintCleared and m_paintHeightCheck are carried but never read in this stub, so no
        /// operation here paints the ground. In the game, terrain operations can also paint it.
        /// </summary>
        public bool m_level, m_raise, m_smooth, m_square = true, m_paintCleared = true, m_paintHeightCheck;
        public float m_levelOffset, m_levelRadius = 2f, m_raiseDelta, m_raiseRadius = 2f, m_smoothRadius = 2f;
        public float GetRadius() => Mathf.Max(m_level ? m_levelRadius : 0f, Mathf.Max(m_raise ? m_raiseRadius : 0f, m_smooth ? m_smoothRadius : 0f));
    }
    public Settings m_settings = new Settings();

    void Awake()
    {
        if (ZNetView.m_forceDisableInit) return;
        foreach (var hm in Heightmap.GetAllHeightmaps().ToArray())
            if (hm.IsPointInside(transform.position, m_settings.GetRadius()))
            {
                TerrainComp comp = hm.GetAndCreateTerrainCompiler();
                if (comp.IsOwner()) comp.ApplyOperation(this);
            }
    }
}

public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem m_instance;
    public static ClutterSystem instance => m_instance;
    // Areas whose grass was rebuilt (centre, radius), newest last.
    public List<KeyValuePair<Vector3, float>> m_grassResets = new List<KeyValuePair<Vector3, float>>();
    void Awake() => m_instance = this;
    void OnDestroy() { if (m_instance == this) m_instance = null; }
    /// <summary>
    /// This stub only records the area. The game's ClutterSystem rebuilds the grass there.
    /// </summary>
    public void ResetGrass(Vector3 center, float radius) => m_grassResets.Add(new KeyValuePair<Vector3, float>(center, radius));
}
