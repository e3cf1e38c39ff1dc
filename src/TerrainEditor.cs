/*
 * Plans and applies terrain edits that set heightmap grid vertices to exact heights inside a zone
 * around the crosshair, and draws the zone preview. Plan scans the loaded heightmaps, picks a
 * target height for each vertex from the mode, the reference height and the optional edge feather,
 * and fills pending; applying first makes the TerrainComp of every touched zone owned and
 * writable. Tick then writes 48 vertices per call into those compilers' delta arrays and saves
 * each touched zone, and while running is set no new plan can start. TickPreview follows the aim
 * and replans the preview at a throttled rate, BuildContour caches the outline segments, and
 * DrawPreview paints them during GUI repaint. Finish and the stop paths turn the applied vertices
 * into undo and redo steps, which StartHistory replays as ordinary jobs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace WeltaVik
{
    /// <summary>
    /// Holds one terrain job at a time. It keeps the zone settings edited in the settings window,
    /// the pending vertex plan, the progress index, the per-zone compiler cache, and the undo and
    /// redo lists.
    /// </summary>
    internal sealed class TerrainEditor
    {
        public bool Visible { get; private set; }
        /// <summary>
        /// index is the next position in pending that Tick will apply. taskKind records what the
        /// running job is (0 new edit, 1 undo, 2 redo) and decides how Finish rotates the history
        /// lists. anchor and direction are the zone centre and the horizontal forward axis taken
        /// from the last aim.
        /// </summary>
        private int index, taskKind; private bool running, hasAim, manuallyHidden; private Vector3 anchor, direction = Vector3.forward;
        /// <summary>
        /// Each numeric setting has a text twin edited in the GUI; Validate and DimensionRow parse
        /// the text into the float. savedLength and savedWidth hold the user's zone size while a
        /// foundation job temporarily replaces it, and each way that job ends writes them back.
        /// </summary>
        private float length = 8f, width = 6f, depth = 2f, step = 4f; private string lengthText = "8", widthText = "6", depthText = "2", stepText = "4", wallText = "3"; private float wallThickness = 3f; private bool lastSuccess, bypassVanillaLimit = true, foundationJob; private float savedLength, savedWidth;
        /// <summary>
        /// mode is the index in the settings selection grid: 0 dig, 1 raise, 2 perimeter wall, 3
        /// level, 4 wall X, 5 platform, 6 wall Y, 7 slope.
        /// </summary>
        private string cornerText = "0", planeOffsetText = "0"; private int mode;
        private bool slopeDown; private bool smoothEdge;
        /// <summary>
        /// planeReference chooses the reference height in Plan: 0 is the ground nearest the
        /// crosshair, 1 the lowest, 2 the median and 3 the highest footprint vertex.
        /// referenceHeight keeps the value chosen by the last plan so the slope outline can be
        /// drawn.
        /// </summary>
        private float cornerRadius; private bool circularBrush; private int planeReference; private float planeOffset, referenceHeight;
        /// <summary>
        /// clampedLastPlan counts the vertices that failed the height-limit preflight in the last
        /// Plan. plannedPlane is the flat target Y shown in the status line and the gold outline.
        /// nextContourBuild throttles BuildContour.
        /// </summary>
        private int clampedLastPlan; private float nextContourBuild, plannedPlane;
        /// <summary>
        /// previewHasPlane is false only in raise mode, where targets follow the ground rather than
        /// a plane. nextAimRefresh and nextPreviewPlan are unscaled-time deadlines that throttle
        /// TickPreview. previewPlaneStale hides the gold outline after the aim has moved but before
        /// a replan catches up.
        /// </summary>
        private bool previewHasPlane; private float nextAimRefresh, nextPreviewPlan; private bool previewPlaneStale;
        /// <summary>
        /// Side length in metres above which the preview switches to slower refresh rates and
        /// sparser outline sampling, and the settings show a red FPS warning.
        /// </summary>
        private const float FpsWarningSideMetres = 20f;
        /// <summary>
        /// Hides every preview element without stopping a running job. Tick never checks Visible,
        /// so an apply that is in progress still finishes and saves.
        /// </summary>
        internal void DisableMode(Plugin plugin)
        {
            Visible = false;
            manuallyHidden = true;
            contourLines.Clear(); targetPlaneLines.Clear(); featherContourLines.Clear();
            zoneFill.Hide();
            if (running)
                plugin.Warn(plugin.T("Правка грунта выполняется; предпросмотр скрыт, обработка продолжается.", "Terrain edit is underway; preview hidden while operation completes."));
            else
                plugin.NotifyVisualMode("ландшафта", "terrain", false);
        }
        internal bool IsBusy { get { return running; } }
        /// <summary>
        /// Progress is derived from index over pending. ProgressDone is clamped to
        /// 0..pending.Count, and ProgressRatio treats an empty plan as complete (1) rather than
        /// dividing by zero.
        /// </summary>
        internal int ProgressDone { get { return Mathf.Clamp(index, 0, pending.Count); } }
        internal int ProgressTotal { get { return pending.Count; } }
        internal float ProgressRatio { get { return pending.Count == 0 ? 1f : Mathf.Clamp01((float)index / pending.Count); } }
        internal bool LastSuccess { get { return lastSuccess; } }
        internal void CleanupVisuals() { zoneFill.Cleanup(); }

        internal void HidePreviewFill()
        {
            zoneFill.Hide();
        }

        private bool LargePreviewArea { get { return length > FpsWarningSideMetres || width > FpsWarningSideMetres; } }

        /// <summary>
        /// Turns a comma into a dot before an invariant-culture parse, so "2,5" reads as 2.5 and
        /// "1,000" reads as 1. A null string is parsed as empty and fails. NaN and infinities are
        /// rejected, so later geometry never receives them.
        /// </summary>
        private static bool ReadNumber(string raw, out float n)
        {
            return float.TryParse((raw ?? "").Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out n) && !float.IsNaN(n) && !float.IsInfinity(n);
        }

        /// <summary>
        /// Parses every text field and checks its range before any plan or history job. planeOffset
        /// is parsed and checked only in level mode. The corner radius may be at most half the
        /// shorter side, for example 3 m for an 8 × 6 zone. It also requires a local player and
        /// terrain permission; each failure reports one message and returns false.
        /// </summary>
        private bool Validate(Plugin plugin)
        {
            if (!ReadNumber(lengthText, out length) || !ReadNumber(widthText, out width) || !ReadNumber(depthText, out depth) || !ReadNumber(stepText, out step) || !ReadNumber(cornerText, out cornerRadius) || (mode == 3 && !ReadNumber(planeOffsetText, out planeOffset)) || !ReadNumber(wallText, out wallThickness)) { plugin.Report(plugin.T("Размеры должны быть числами.", "Dimensions must be numbers.")); return false; }
            if (length < 1 || width < 1 || length > 200 || width > 200 || depth < 0.1f || depth > 32 || step < 1 || step > 20 || cornerRadius < 0 || cornerRadius > Mathf.Min(length, width) * .5f || wallThickness < 1 || wallThickness > 16 || (mode == 3 && (planeOffset < -32 || planeOffset > 32))) { plugin.Report(plugin.T("Размеры 1–200 м; высота 0.1–32 м; ширина стены 1–16 м.", "Area 1–200m; height 0.1–32m; wall thickness 1–16m.")); return false; }
            if (GameBridge.Player() == null) { plugin.Report(plugin.T("Сначала зайди в мир.", "Enter a world first.")); return false; }
            if (!plugin.CanEditTerrain) { plugin.Report(plugin.T("Нет разрешения хоста на терраформинг. Хост: F1 → Ландшафт → Разрешить гостям. Подожди подтверждения.", "Host permission required. Host: F1 → Terrain → Allow guests. Await approval.")); return false; }
            return true;
        }

        /// <summary>
        /// Stores the crosshair ground hit and the horizontal aim in anchor and direction. On
        /// failure hasAim is cleared, which stops BuildContour and DrawPreview from using an
        /// outdated anchor.
        /// </summary>
        private bool Target(Plugin plugin)
        {
            Vector3 a, d;
            if (!TerrainGround.Aim(out a, out d)) { plugin.Report(plugin.T("Наведи прицел на землю.", "Aim at real ground.")); hasAim = false; return false; }
            anchor = a; direction = d; hasAim = true; return true;
        }

        /// <summary>
        /// Returns a vertex's world height: GetHeight gives the height in the heightmap's local
        /// frame, so the heightmap's world Y is added. A destroyed heightmap (Unity null) throws,
        /// so callers can skip the vertex or abort.
        /// </summary>
        private static float Height(Vertex v)
        {
            if (v.heightmap == null) throw new InvalidOperationException("Heightmap is no longer loaded");
            return Convert.ToSingle(GameBridge.Call(v.heightmap, "GetHeight", v.x, v.z), CultureInfo.InvariantCulture) + v.heightmap.transform.position.y;
        }

        /// <summary>
        /// Shallow clone used whenever a vertex moves between pending, completed and the history
        /// lists. Changing target on one copy, as StartHistory does for undo, then never edits
        /// another list's entry.
        /// </summary>
        private static Vertex Copy(Vertex v)
        {
            return new Vertex { heightmap = v.heightmap, x = v.x, z = v.z, position = v.position, scale = v.scale, before = v.before, target = v.target };
        }

        /// <summary>
        /// Packs a horizontal position into one key. x and z are rounded to centimetres; x goes in
        /// the upper 32 bits and z, masked to 32 bits, in the lower. Example: x 1.234 and z 5.678
        /// become 123 and 568.
        /// </summary>
        private static long VertexKey(Vector3 p)
        {
            long x = (long)Math.Round(p.x * 100.0), z = (long)Math.Round(p.z * 100.0);
            return (x << 32) ^ (z & 0xFFFFFFFFL);
        }

        /// <summary>
        /// Signed distance from a local point to the brush outline: negative inside, zero on the
        /// edge, positive outside. u runs along the right axis and spans length; v runs along
        /// direction and spans width. With circularBrush and no forced radius, the brush is a disk
        /// with radius half the shorter side. Otherwise it is a rectangle with corners rounded by
        /// r. A forcedRadius of 0 or more overrides both the corner setting and the circle.
        /// </summary>
        private float RoundedDistance(float u, float v, float forcedRadius = -1f)
        {
            float halfX = length * .5f, halfZ = width * .5f;
            if (circularBrush && forcedRadius < 0f) return new Vector2(u, v).magnitude - Mathf.Min(halfX, halfZ);
            float r = Mathf.Clamp(forcedRadius >= 0f ? forcedRadius : cornerRadius, 0f, Mathf.Min(halfX, halfZ));
            // q is how far the point lies beyond the inner rectangle, which is shrunk by r.
            // Example, an 8 × 6 zone with r 0: the point u 5, v 0 gives q (1, -3) and an outside
            // part of 1, so the distance is 1. The centre gives q (-4, -3) and a distance of -3.
            float qx = Mathf.Abs(u) - (halfX - r), qz = Mathf.Abs(v) - (halfZ - r);
            float ox = Mathf.Max(qx, 0f), oz = Mathf.Max(qz, 0f);
            return Mathf.Sqrt(ox * ox + oz * oz) + Mathf.Min(Mathf.Max(qx, qz), 0f) - r;
        }
        /// <summary>
        /// Edge blend weight: 1 inside the zone, 0 at or beyond width metres outside, and a
        /// smoothstep curve in between. Example with width 4 and distance 1: t is 0.75, so the
        /// weight is 0.5625 × 1.5 = 0.84375. A width of zero or less gives a hard edge.
        /// </summary>
        private static float FeatherWeight(float signedDistance, float width)
        {
            if (signedDistance <= 0f) return 1f; if (width <= 0f || signedDistance >= width) return 0f;
            float t = 1f - Mathf.Clamp01(signedDistance / width); return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Gathers each loaded heightmap grid vertex whose brush distance is within outerFade, with
        /// its current world height. A heightmap whose centre lies farther than half the zone
        /// diagonal plus 50 m plus the fade is skipped before its grid is read. The result is
        /// sorted by z, then by x.
        /// </summary>
        private List<Vertex> CollectVertices(float outerFade = 0f)
        {
            var result = new List<Vertex>();
            Type heightType = GameBridge.Type("Heightmap");
            if (heightType == null) return result;
            UnityEngine.Object[] maps = UnityEngine.Object.FindObjectsOfType(heightType);
            if (maps == null) return result;
            Vector3 right = AimHelpers.Right(direction);
            float bound = Mathf.Sqrt(length * length + width * width) * .5f + 50f + outerFade;
            for (int m = 0; m < maps.Length; m++)
            {
                Component hm = maps[m] as Component;
                if (hm == null || Vector2.Distance(new Vector2(anchor.x, anchor.z), new Vector2(hm.transform.position.x, hm.transform.position.z)) > bound) continue;
                object widthObj = GameBridge.Get(hm, "m_width");
                object scaleObj = GameBridge.Get(hm, "m_scale");
                if (widthObj == null || scaleObj == null) continue;
                int w = Convert.ToInt32(widthObj, CultureInfo.InvariantCulture);
                float scale = Convert.ToSingle(scaleObj, CultureInfo.InvariantCulture);
                // Skips a grid whose reflected width or scale falls outside these limits rather
                // than walking a huge or degenerate index range.
                if (w < 2 || w > 512 || scale <= 0 || scale > 10) continue;
                // spanX and spanZ are the zone half-extents grown by the fade and one grid step.
                // boundsX and boundsZ turn the rotated rectangle into half-extents along the world
                // axes, so only grid indices inside that box are visited. The grid origin is the
                // heightmap centre minus half its size, and indices are clamped to 0..w.
                float spanX = length * .5f + outerFade + scale, spanZ = width * .5f + outerFade + scale;
                float boundsX = Mathf.Abs(right.x) * spanX + Mathf.Abs(direction.x) * spanZ;
                float boundsZ = Mathf.Abs(right.z) * spanX + Mathf.Abs(direction.z) * spanZ;
                float origin = w * scale * .5f, originX = hm.transform.position.x - origin, originZ = hm.transform.position.z - origin;
                int minXIndex = Mathf.Clamp(Mathf.FloorToInt((anchor.x - boundsX - originX) / scale), 0, w);
                int maxXIndex = Mathf.Clamp(Mathf.CeilToInt((anchor.x + boundsX - originX) / scale), 0, w);
                int minZIndex = Mathf.Clamp(Mathf.FloorToInt((anchor.z - boundsZ - originZ) / scale), 0, w);
                int maxZIndex = Mathf.Clamp(Mathf.CeilToInt((anchor.z + boundsZ - originZ) / scale), 0, w);
                for (int z = minZIndex; z <= maxZIndex; z++) for (int x = minXIndex; x <= maxXIndex; x++)
                {
                    Vector3 wp = hm.transform.position + new Vector3(x * scale - origin, 0f, z * scale - origin);
                    Vector3 d = wp - anchor;
                    float u = Vector3.Dot(d, right), v = Vector3.Dot(d, direction);
                    // Bounds-gate to the zone footprint before testing the brush shape.
                    if (Mathf.Abs(u) > length * .5f + outerFade + .001f || Mathf.Abs(v) > width * .5f + outerFade + .001f) continue;
                    // A vertex is kept if it lies inside the brush or within the fade ring.
                    // Perimeter mode (2) also keeps only vertices within the wall width of the
                    // inner edge. Wall X (4) and wall Y (6) replace the shape test with a centred
                    // strip of wall width across v or u, so corner rounding and the circle do not
                    // apply to them. The scale × 0.2 slack admits a vertex that sits just past the
                    // strip edge.
                    float brushSigned = RoundedDistance(u, v, -1f);
                    bool supported = brushSigned <= outerFade + .001f;
                    // The wall is never thinner than one grid step; for example, a 1 m wall on a 2
                    // m grid uses 2 m.
                    float wallWidth = Mathf.Max(scale, wallThickness);
                    if (mode == 2) supported = supported && (-brushSigned) <= wallWidth + scale * .2f;
                    if (mode == 4) supported = Mathf.Abs(v) <= wallWidth * .5f + scale * .2f;
                    if (mode == 6) supported = Mathf.Abs(u) <= wallWidth * .5f + scale * .2f;
                    if (!supported) continue;
                    var item = new Vertex { heightmap = hm, x = x, z = z, scale = scale, position = wp };
                    // A terrain zone can unload between FindObjectsOfType and reading its grid.
                    // Never let that race abort the whole scan.
                    try { item.before = Height(item); }
                    catch { continue; }
                    if (float.IsNaN(item.before) || float.IsInfinity(item.before)) continue;
                    // position.y is overwritten with the sampled ground, so later preview and
                    // distance code works on the real height.
                    item.position.y = item.before; result.Add(item);
                }
            }
            result.Sort(delegate(Vertex a, Vertex b) { int c = a.position.z.CompareTo(b.position.z); return c != 0 ? c : a.position.x.CompareTo(b.position.x); });
            return result;
        }

        /// <summary>
        /// Checks one vertex against the game's ±8 m cap, measured from the unedited base ground.
        /// If the zone already has a TerrainComp, its level and smooth deltas are subtracted from
        /// the current height to recover the base; with no compiler, the current height is the
        /// base. Example: current 12 with deltas 3 and 1 gives a base of 8, so a target of 17 needs
        /// 9 and is refused. Any exception becomes false with a reason.
        /// </summary>
        private static bool WithinGameHeightLimit(Vertex v, Dictionary<Component, object> compCache, out string reason)
        {
            reason = "";
            try
            {
                float before = v.before;
                Type compType = GameBridge.Type("TerrainComp");
                object comp;
                // The cache stores null as well, so a zone without a compiler is looked up once
                // per preflight instead of once per vertex.
                if (!compCache.TryGetValue(v.heightmap, out comp))
                {
                    comp = compType == null ? null : GameBridge.Call(compType, "FindTerrainCompiler", v.heightmap.transform.position);
                    compCache[v.heightmap] = comp;
                }
                if (comp != null)
                {
                    int width = Convert.ToInt32(GameBridge.Get(v.heightmap, "m_width"));
                    // The delta arrays are row-major with width + 1 entries per row, matching the
                    // indexing in ApplyVertex.
                    int index = v.z * (width + 1) + v.x;
                    float[] levelDelta = GameBridge.Get(comp, "m_levelDelta") as float[];
                    float[] smoothDelta = GameBridge.Get(comp, "m_smoothDelta") as float[];
                    if (levelDelta == null || smoothDelta == null || index < 0 || index >= levelDelta.Length || index >= smoothDelta.Length)
                    {
                        // Never let an unverifiable vertex silently slip past the limit.
                        reason = "TerrainComp edit buffers unavailable";
                        return false;
                    }
                    before -= levelDelta[index] + smoothDelta[index];
                }
                float required = v.target - before;
                if (float.IsNaN(required) || float.IsInfinity(required) || required > 7.95f || required < -7.95f)
                {
                    reason = "Vertex (" + v.x + "," + v.z + ") target-base=" + required.ToString("0.00", CultureInfo.InvariantCulture) + "m";
                    return false;
                }
                return true;
            }
            catch (Exception ex) { reason = "Preflight failed: " + ex.GetType().Name + " " + ex.Message; return false; }
        }

        /// <summary>
        /// Invokes a parameterless method by reflection if it exists. It returns false for a null
        /// target or a missing method; an exception thrown by the method itself still propagates.
        /// </summary>
        private static bool TryNoArg(object target, string methodName)
        {
            if (target == null) return false;
            MethodInfo method = target.GetType().GetMethod(methodName, GameBridge.Flags, null, Type.EmptyTypes, null);
            if (method == null) return false;
            method.Invoke(target, null);
            return true;
        }
        /// <summary>
        /// Makes every zone in pending writable before any vertex changes. For each distinct
        /// heightmap it creates the zone's TerrainComp and requires a valid network view. It
        /// initialises and loads the compiler if needed, claims ownership, re-checks that ownership
        /// was granted, and confirms the three delta arrays exist. The results fill
        /// terrainCompCache for ApplyVertex; any failure clears the cache and returns false with
        /// the exception type and message.
        /// </summary>
        private bool PrepareCompilers(out string error)
        {
            error = ""; terrainCompCache.Clear();
            try
            {
                // The heightmap == null test uses Unity's overloaded comparison, so it also
                // catches a zone destroyed after the scan.
                foreach (Vertex item in pending) if (item.heightmap == null) throw new InvalidOperationException("One of the heightmap zones unloaded"); else if (!terrainCompCache.ContainsKey(item.heightmap))
                {
                    // Preparing and checking all zones here makes success mean "whole area processable",
                    // not "first zone processable"; no world data is written yet.
                    // Create the game's per-zone TerrainComp and claim ownership of only the zones being edited.
                    object comp = GameBridge.Call(item.heightmap, "GetAndCreateTerrainCompiler");
                    if (comp == null) throw new InvalidOperationException("TerrainComp not available");
                    object nv = GameBridge.Get(comp, "m_nview");
                    if (nv == null || !Convert.ToBoolean(GameBridge.Call(nv, "IsValid"))) throw new InvalidOperationException("Terrain zone has no valid network view: " + item.heightmap.name);
                    object initialized = GameBridge.Get(comp, "m_initialized");
                    // Initialize runs only when m_initialized is present and false; CheckLoad is
                    // attempted in every case.
                    if (initialized is bool && !(bool)initialized) TryNoArg(comp, "Initialize");
                    TryNoArg(comp, "CheckLoad");
                    // Ownership is requested only when missing and is then checked again, because
                    // the claim may not have taken effect. Without ownership the whole preparation
                    // fails.
                    if (!Convert.ToBoolean(GameBridge.Call(nv, "IsOwner"))) GameBridge.Call(nv, "ClaimOwnership");
                    if (!Convert.ToBoolean(GameBridge.Call(nv, "IsOwner"))) throw new InvalidOperationException("ZDO ownership not granted for " + item.heightmap.name + "; wait for the zone to load and try again");
                    if (!(GameBridge.Get(comp, "m_levelDelta") is float[]) || !(GameBridge.Get(comp, "m_smoothDelta") is float[]) || !(GameBridge.Get(comp, "m_modifiedHeight") is bool[])) throw new InvalidOperationException("TerrainComp not initialized for zone: " + item.heightmap.name);
                    terrainCompCache[item.heightmap] = comp;
                }
                return true;
            }
            catch (Exception ex) { error = ex.GetType().Name + ": " + ex.Message; terrainCompCache.Clear(); return false; }
        }

        /// <summary>
        /// Builds the per-vertex plan from the current settings and aim. With apply false it only
        /// fills pending as a preview. With apply true it also preflights, prepares the zone
        /// compilers, clears redo and sets running, so Tick starts writing. notify false suppresses
        /// only the final status report, not the error reports. The 6000-vertex cap bounds both the
        /// scan and the job length.
        /// </summary>
        private void Plan(Plugin plugin, bool apply, bool notify = true)
        {
            if (running) { plugin.Report(plugin.T("Сначала останови операцию.", "Stop the running job first.")); return; }
            if (!Validate(plugin) || !Target(plugin)) return;
            // The fade ring is scanned only when edge smoothing applies; walls and the perimeter
            // never get it.
            var source = CollectVertices(smoothEdge && mode != 2 && mode != 4 && mode != 6 ? step : 0f);
            if (source.Count == 0) { plugin.Report(plugin.T("Нет загруженных вершин ландшафта в зоне.", "No loaded terrain vertices in area.")); return; }
            if (source.Count > 6000) { plugin.Report(plugin.T("В зоне больше 6000 вершин. Уменьши размеры.", "More than 6000 vertices. Reduce area.")); return; }
            float min = float.MaxValue, max = float.MinValue;
            Vertex aimNearest = null; float aimDist = float.MaxValue;
            var heights = new List<float>(source.Count);
            // Statistics use only footprint vertices (distance ≤ 0.001), not the fade ring. They
            // collect the min, the max, a height list for the median, and the vertex horizontally
            // nearest the anchor, whose height is the crosshair reference.
            foreach (var v in source) { Vector3 d = v.position - anchor; if (RoundedDistance(Vector3.Dot(d, AimHelpers.Right(direction)), Vector3.Dot(d, direction), -1f) <= .001f) { min = Mathf.Min(min, v.before); max = Mathf.Max(max, v.before); heights.Add(v.before); float dist = (v.position.x - anchor.x) * (v.position.x - anchor.x) + (v.position.z - anchor.z) * (v.position.z - anchor.z); if (dist < aimDist) { aimDist = dist; aimNearest = v; } } }
            if (heights.Count == 0) { plugin.Report(plugin.T("Нет вершин внутри ровной зоны.", "No vertices within the flat footprint.")); return; }
            heights.Sort(); float aim = aimNearest != null ? aimNearest.before : min;
            // The median is heights[count / 2], the upper middle for an even count: heights 1, 2,
            // 3, 4 give 3. If no nearest vertex was found, the crosshair reference falls back to
            // the minimum.
            referenceHeight = planeReference == 1 ? min : planeReference == 2 ? heights[heights.Count / 2] : planeReference == 3 ? max : aim;
            // plannedPlane by mode: dig is depth below the lowest footprint vertex, whatever the
            // reference. Slope records its midpoint, reference ± depth/2. Level uses reference + Y
            // offset, and the others use reference + depth. Example: platform with reference 10
            // and depth 2 plans Y 12.
            plannedPlane = mode == 0 ? min - depth : mode == 7 ? referenceHeight + (slopeDown ? -depth : depth) * .5f : mode == 3 ? referenceHeight + planeOffset : referenceHeight + depth;
            previewHasPlane = mode != 1;
            // Recording the signature here keeps TickPreview from replanning for settings this
            // plan already used.
            pending.Clear(); completed.Clear(); index = 0; taskKind = 0; lastPreviewSignature = PreviewSignature();
            // The next preview replan is allowed 0.22 s later, or 0.85 s later for zones over 20
            // m.
            previewPlaneStale = false; nextPreviewPlan = Time.unscaledTime + (LargePreviewArea ? .85f : .22f);
            foreach (Vertex v in source)
            {
                float target; Vertex item;
                // Raise adds depth to each vertex's own height. Dig uses Min, so it only cuts and
                // never lifts ground that is already below the plane. The other modes target the
                // plane.
                if (mode == 1) target = v.before + depth;
                else if (mode == 0) target = Mathf.Min(v.before, plannedPlane);
                else if (mode == 7)
                {
                    // Slope fraction along the aim: -width/2 maps to 0 and +width/2 maps to 1.
                    // Example: width 6 and a vertex 1.5 m ahead give 0.75, so an uphill target is
                    // reference + 0.75 × depth.
                    float along = Mathf.Clamp01(Vector3.Dot(v.position - anchor, direction) / Mathf.Max(width, .01f) + .5f);
                    target = referenceHeight + (slopeDown ? -depth : depth) * along;
                }
                else target = plannedPlane;
                if (smoothEdge && mode != 2 && mode != 4 && mode != 6)
                {
                    // Blend only outside the zone into the terrain already present under those vertices.
                    Vector3 delta = v.position - anchor;
                    float u = Vector3.Dot(delta, AimHelpers.Right(direction)), w = Vector3.Dot(delta, direction);
                    // Example with step 4: a vertex 1 m outside the edge moves about 84% of the
                    // way to its target, while one 4 m or more outside stays where it is.
                    float blend = FeatherWeight(RoundedDistance(u, w, -1f), step);
                    target = Mathf.Lerp(v.before, target, blend);
                }
                // Changes under 2.5 cm are dropped, so ground already at height produces no work;
                // fade-ring vertices with zero blend fall out here too.
                if (Mathf.Abs(target - v.before) < .025f) continue;
                item = Copy(v); item.target = target; pending.Add(item);
            }
            if (pending.Count == 0) { plugin.Report(plugin.T("Участок уже имеет нужную высоту.", "Area is already at target height.")); return; }
            clampedLastPlan = 0; string clampReason = "";
            if (apply && !bypassVanillaLimit)
            {
                // Preflight only when writing. Dragging a preview must not sample all of TerrainComp
                // every frame.
                var preflightCache = new Dictionary<Component, object>();
                // Every pending vertex is checked and counted, and the first reason is kept for
                // the message.
                foreach (Vertex v in pending) { string reason; if (!WithinGameHeightLimit(v, preflightCache, out reason)) { clampedLastPlan++; if (clampReason.Length == 0) clampReason = reason; } }
            }
            // Refuse the whole plan if any vertex would exceed the game's +/-8m edit cap;
            // `bypassVanillaLimit` skips this preflight.
            if (clampedLastPlan > 0)
            {
                // A refused plan leaves pending empty, so no gold outline or half plan remains
                // from it.
                running = false; pending.Clear();
                current = plugin.T("ОТМЕНЕНО: часть вершин превысит предел +/-8 м от исходного грунта. ", "CANCELLED: some vertices would exceed vanilla +/-8m edit limit. ") + clampedLastPlan + " " + clampReason;
                plugin.Report(current);
                return;
            }
            if (apply)
            {
                string prepError;
                if (!PrepareCompilers(out prepError)) { running = false; plugin.Report(plugin.T("Запись земли заблокирована: ", "Terrain edit blocked: ") + prepError); return; }
                // Redo is cleared only once every zone is ready; a blocked apply leaves both
                // histories as they were.
                redoHistory.Clear();
            }
            // Visibility follows the preview setting. BuildContour(true) ignores the throttle, so
            // the outline matches the new plan at once.
            manuallyHidden = false; Visible = plugin.TerrainPreview.Value;
            if (Visible) BuildContour(true);
            // running becomes true only after every check has passed. From here Tick drives
            // pending and index until Finish or a stop.
            running = apply;
            current = plugin.T(apply ? "Операция выполняется. " : "Предпросмотр: ", apply ? "Applying. " : "Preview: ") + pending.Count + plugin.T(" вершин, фактический уровень Y=", " vertices, exact plane Y=") + plannedPlane.ToString("0.00", CultureInfo.InvariantCulture) + " (ref " + referenceHeight.ToString("0.00", CultureInfo.InvariantCulture) + ")";
            if (notify) plugin.Report(current);
            if (apply) plugin.BeginWork(plugin.T("Изменение ландшафта", "Terrain processing"), plugin.T("Подготовка грунта: вершины", "Processing terrain vertices"), pending.Count);
        }

        /// <summary>
        /// Joins every input that changes a plan, so TickPreview can detect settings edits. Text
        /// fields are used as typed, so "2" and "2.0" count as different.
        /// </summary>
        private string PreviewSignature()
        {
            return mode + "/" + lengthText + "/" + widthText + "/" + depthText + "/" + stepText + "/" + wallText + "/" + bypassVanillaLimit + "/" + planeReference + "/" + planeOffsetText + "/" + smoothEdge + "/" + cornerText + "/" + circularBrush + "/" + slopeDown;
        }

        /// <summary>
        /// Apply entry for the crosshair hotkey and the Apply button. A guest without permission
        /// sends an access request, but Plan still runs now, and Validate reports the missing
        /// permission until it is granted.
        /// </summary>
        public void TriggerAtCrosshair(Plugin plugin)
        {
            if (!ModeEnabled) { plugin.Warn(plugin.T("Сначала включи режим ландшафта (F3).", "Enable terrain mode first (F3).")); return; }
            if (!plugin.CanEditTerrain && !GameBridge.IsWorldOwner()) plugin.TerrainAccess.Request("terrain");
            Plan(plugin, true, true);
        }

        /// <summary>
        /// Changes depth by 0.25 m per wheel unit, clamped to 0.1–32: depth 2 with wheel 1 becomes
        /// 2.25. An unchanged value returns early. Rewriting depthText changes the preview
        /// signature, and nextPreviewPlan 0 lets TickPreview replan on its next refresh.
        /// </summary>
        internal void AdjustHeightFromWheel(Plugin plugin, float wheel)
        {
            float older = depth;
            depth = Mathf.Clamp(depth + (wheel * .25f), .1f, 32f);
            if (Mathf.Abs(depth - older) < .001f) return;
            depthText = depth.ToString("0.00", CultureInfo.InvariantCulture); nextPreviewPlan = 0f;
            plugin.Report(plugin.T("Высота / глубина: ", "Height / depth: ") + depth.ToString("0.00", CultureInfo.InvariantCulture) + " m");
        }

        /// <summary>
        /// True only when both plugin settings are on and the preview is visible, so DisableMode
        /// alone is enough to make it false.
        /// </summary>
        internal bool ModeEnabled { get { return Plugin.Instance != null && Plugin.Instance.TerrainArmed.Value && Plugin.Instance.TerrainPreview.Value && Visible; } }

        /// <summary>
        /// Disabling clears both settings and hides everything. Enabling first turns off the
        /// blueprint tool, marks this tool active, and draws an outline at once if the aim hits
        /// ground.
        /// </summary>
        public void SetMode(Plugin plugin, bool enabled)
        {
            if (!enabled) { plugin.TerrainArmed.Value = false; plugin.TerrainPreview.Value = false; DisableMode(plugin); return; }
            if (plugin.BlueprintController.ModeEnabled) plugin.BlueprintController.SetMode(plugin, false);
            plugin.ActivateVisualTool("terrain");
            plugin.TerrainArmed.Value = true; plugin.TerrainPreview.Value = true; Visible = true; manuallyHidden = false;
            if (Target(plugin)) BuildContour(true);
            plugin.NotifyVisualMode("ландшафта", "terrain", true);
        }
        public void TogglePreview(Plugin plugin) { SetMode(plugin, !ModeEnabled); }

        /// <summary>
        /// Replays a history list as a normal job: undo (kind 1) targets each vertex's recorded
        /// before height, and redo (kind 2) its recorded target. Entries are copied, so the history
        /// keeps both heights. Validate checks the player and permission, and PrepareCompilers
        /// checks zone ownership. If preparation fails, running stays false and no job starts.
        /// </summary>
        private void StartHistory(List<Vertex> history, int kind, Plugin plugin)
        {
            if (running || history.Count == 0 || !Validate(plugin)) return;
            pending.Clear(); completed.Clear(); index = 0; taskKind = kind;
            foreach (Vertex h in history) { Vertex item = Copy(h); item.target = kind == 1 ? h.before : h.target; pending.Add(item); }
            string err; if (!PrepareCompilers(out err)) { plugin.Report(plugin.T("Отмена недоступна: ", "Undo unavailable: ") + err); return; }
            running = true; current = kind == 1 ? "Undo running" : "Redo running"; plugin.Report(current);
            plugin.BeginWork(kind == 1 ? plugin.T("Отмена изменений грунта", "Undo terrain edit") : plugin.T("Повтор изменений грунта", "Redo terrain edit"), plugin.T("Обработка вершин", "Processing vertices"), pending.Count);
        }
        private void Undo(Plugin plugin) { StartHistory(undoHistory, 1, plugin); }
        private void Redo(Plugin plugin) { StartHistory(redoHistory, 2, plugin); }
        internal void UndoByHotkey(Plugin plugin) { Undo(plugin); }
        internal void RedoByHotkey(Plugin plugin) { Redo(plugin); }
        /// <summary>
        /// Ends a successful job and rotates history by taskKind. A new edit makes its completed
        /// vertices the undo step and clears redo. An undo moves the undo list to redo, and a redo
        /// moves it back. Because lists move whole, an undo followed by a redo reapplies the same
        /// targets. Foundation jobs restore the user's zone size and skip EndWork; BeginFoundation
        /// never calls BeginWork.
        /// </summary>
        private void Finish()
        {
            bool wasFoundation = foundationJob;
            running = false; lastSuccess = true;
            if (foundationJob) { foundationJob = false; length = savedLength; width = savedWidth; }
            if (taskKind == 0) { undoHistory = new List<Vertex>(completed); redoHistory.Clear(); }
            else if (taskKind == 1) { redoHistory = new List<Vertex>(undoHistory); undoHistory.Clear(); }
            else if (taskKind == 2) { undoHistory = new List<Vertex>(redoHistory); redoHistory.Clear(); }
            current = (taskKind == 1 ? "Undo" : taskKind == 2 ? "Redo" : "Terrain edit") + " finished; strokes=" + completed.Count;
            if (!wasFoundation && Plugin.Instance != null) Plugin.Instance.EndWork(true, Plugin.Instance.T("Грунт обработан", "Terrain processing complete"));
        }

        /// <summary>
        /// One labelled text field and a slider bound to the same value. Typed text updates number
        /// only when it parses. The slider shows number clamped to min..max; when dragged, it
        /// writes back a value rounded to two decimals and reformats the text. A typed value
        /// outside the range stays in number until Validate rejects it. fpsSensitive turns the text
        /// red above 20 m.
        /// </summary>
        private void DimensionRow(string caption, ref string raw, ref float number, float min, float max, bool fpsSensitive = false)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(caption, GUILayout.Width(145f));
            float existing;
            bool fpsWarning = fpsSensitive && ReadNumber(raw, out existing) && existing > FpsWarningSideMetres;
            Color oldTextColour = GUI.contentColor;
            if (fpsWarning) GUI.contentColor = new Color(1f, .30f, .35f, 1f);
            string edited = GUILayout.TextField(raw, GUILayout.Width(76));
            GUI.contentColor = oldTextColour;
            if (edited != raw) { raw = edited; float n; if (ReadNumber(raw, out n)) number = n; }
            float selected = GUILayout.HorizontalSlider(Mathf.Clamp(number, min, max), min, max, GUILayout.MinWidth(100f), GUILayout.ExpandWidth(true));
            if (Mathf.Abs(selected - Mathf.Clamp(number, min, max)) > .001f) { number = (float)Math.Round(selected, 2); raw = number.ToString("0.##", CultureInfo.InvariantCulture); }
            GUILayout.Label(min.ToString("0.#") + "–" + max.ToString("0.#"), GUILayout.Width(65));
            GUILayout.EndHorizontal();
        }
        /// <summary>
        /// Draws the settings window on each GUI pass and writes the chosen values straight into
        /// the fields that Plan and the preview read. The order of the mode grid defines the mode
        /// numbers used throughout this class.
        /// </summary>
        public void DrawSettings(Plugin plugin)
        {
            GUILayout.Label(plugin.T("ЛАНДШАФТ 2.0 — ТОЧНАЯ СЕТКА", "TERRAIN 2.0 — PRECISE GRID"));
            bool enabled = plugin.ModeToggle(ModeEnabled, plugin.T("Включить: предпросмотр и применение по прицелу", "Enable: preview and crosshair apply") + " [" + plugin.TerrainDisableKey.Value + "]");
            if (enabled != ModeEnabled) SetMode(plugin, enabled);
            GUILayout.Space(4f);
            if (GameBridge.IsWorldOwner())
            {
                plugin.AllowGuestTerrainEdits.Value = GUILayout.Toggle(plugin.AllowGuestTerrainEdits.Value, plugin.T("РАЗРЕШИТЬ ГОСТЯМ МЕНЯТЬ ЛАНДШАФТ (нужен Hackheim у друга)", "ALLOW GUEST TERRAIN EDITS (guest must install Hackheim)"));
                GUILayout.Label(plugin.T("Включай только для доверенных игроков. Разрешение отключается здесь же. Защита действует для этого мода, а не для чужих модифицированных клиентов.", "Enable for trusted guests only. This controls Hackheim, not arbitrary modified clients."));
            }
            else { GUILayout.Label(plugin.T("Разрешение хоста: ", "Host approval: ") + plugin.TerrainAccess.Status); if (GUILayout.Button(plugin.T("Проверить доступ к терраформингу", "Check terrain permission"))) plugin.TerrainAccess.Request("terrain"); }

            GUILayout.Space(4f);
            GUILayout.Label(plugin.T("Сначала сделай резервную копию мира. Каждая кисть меняет одну вершину. ", "Back up the world. Each precise brush targets one vertex. "));
            mode = GUILayout.SelectionGrid(mode, new[]
            {
                plugin.T("Яма", "Dig"),
                plugin.T("Насыпь", "Raise"),
                plugin.T("Стена периметр", "Perimeter"),
                plugin.T("Выравнивание", "Level"),
                plugin.T("Стена X", "Wall X"),
                plugin.T("Площадка ↑", "Platform ↑"),
                plugin.T("Стена Y", "Wall Y"),
                plugin.T("Склон", "Slope")
            }, 4);

            GUILayout.Space(3f);
            DimensionRow(plugin.T("Длина, м", "Length, m"), ref lengthText, ref length, 1f, 200f, true);
            DimensionRow(plugin.T("Ширина, м", "Width, m"), ref widthText, ref width, 1f, 200f, true);
            float previewLength, previewWidth;
            // The area warning reads the text fields, so it reacts while typing even before Plan
            // runs.
            if (ReadNumber(lengthText, out previewLength) && ReadNumber(widthText, out previewWidth) && (previewLength > FpsWarningSideMetres || previewWidth > FpsWarningSideMetres))
            {
                Color old = GUI.contentColor; GUI.contentColor = new Color(1f, .28f, .32f, 1f);
                GUILayout.Label(plugin.T("⚠ Площадь ", "⚠ Area ") + previewLength.ToString("0.##", CultureInfo.InvariantCulture) + " × " + previewWidth.ToString("0.##", CultureInfo.InvariantCulture) + plugin.T(" м: зона больше 20 × 20 м — возможное снижение FPS при предпросмотре.", " m: zone exceeds 20 x 20 m — preview may reduce FPS.")); GUI.contentColor = old;
            }
            DimensionRow(plugin.T("Глубина / высота, м", "Height / depth"), ref depthText, ref depth, .1f, 32f);
            DimensionRow(plugin.T("Ширина сглаживания краёв, м", "Edge smoothing width, m"), ref stepText, ref step, 1f, 20f);
            // The corner slider tops out at half the shorter side, but never below 0.5 m, so the
            // slider keeps a range even while length or width hold a value below 1.
            float maxCorner = Mathf.Max(.5f, Mathf.Min(length, width) * .5f);
            DimensionRow(plugin.T("Скругление углов, м", "Corner rounding, m"), ref cornerText, ref cornerRadius, 0f, maxCorner);
            bool oldCircular = circularBrush; circularBrush = GUILayout.Toggle(circularBrush, plugin.T("Круглая кисть (диаметр = меньшая сторона зоны)", "Circular brush (diameter = shorter zone side)"));
            // Toggling the circle forces the next outline rebuild and aim refresh without waiting
            // for their throttles.
            if (oldCircular != circularBrush) { nextContourBuild = 0; nextAimRefresh = 0; }
            GUILayout.Label(plugin.T("Скругление от 0 до половины меньшей стороны. Круглая кисть строит настоящий круг, а не квадратную сетку.", "Rounding from zero to half the shorter side. Circular brush draws a true disk, not a square grid."));
            if (mode == 2 || mode == 4 || mode == 6) { DimensionRow(plugin.T("Толщина земляной стены, м", "Earth wall thickness, m"), ref wallText, ref wallThickness, 1f, 16f); GUILayout.Label(plugin.T("Стена: сплошная горизонтальная площадка по ширине полосы.", "Wall: full-width solid strip with a horizontal flat top.")); }
            // The bypass skips the ±8 m checks in Plan, BeginFoundation and ApplyVertex, and it is
            // part of the preview signature.
            bypassVanillaLimit = GUILayout.Toggle(bypassVanillaLimit, plugin.T("Эксперимент: не блокировать высоту ±8 м (игра всё ещё может ограничивать её)", "Experimental: bypass mod +/-8m preflight (game may still clamp)"));
            if (mode == 0) GUILayout.Label(plugin.T("ЯМА: ровное дно ниже самой низкой точки зоны на заданную глубину. Только срезает.", "PIT: flat bottom H metres below zone's lowest vertex. Cuts only."));
            // The reference choice is shown only for modes whose target depends on it; dig always
            // uses the lowest vertex, and raise uses each vertex's own height.
            if (mode == 3 || mode == 5 || mode == 2 || mode == 4 || mode == 6 || mode == 7)
            {
                GUILayout.Label(plugin.T("Базовая высота плоскости (по фактической сетке грунта):", "Plane reference height (actual terrain grid):"));
                planeReference = GUILayout.SelectionGrid(planeReference, new[] { plugin.T("Под прицелом", "Under crosshair"), plugin.T("Самая низкая", "Lowest"), plugin.T("Медиана", "Median"), plugin.T("Самая высокая", "Highest") }, 2);
            }
            if (mode == 3) { GUILayout.Label(plugin.T("ВЫРАВНИВАНИЕ: срезает выступы и заполняет низины до одной Y.", "LEVEL: cuts hills and fills dips to the same world-space Y.")); DimensionRow(plugin.T("Поправка Y, м", "Y offset, m"), ref planeOffsetText, ref planeOffset, -32, 32); }
            if (mode == 7) { slopeDown = GUILayout.Toggle(slopeDown, plugin.T("Склон вниз вместо подъёма", "Downhill slope instead of uphill")); GUILayout.Label(plugin.T("Склон: от выбранной базовой высоты до ±H вдоль направления прицела. Используй сглаживание краёв.", "Slope: gradient from selected reference to ±H along aim direction. Enable edge feathering.")); }
            if (mode == 5) GUILayout.Label(plugin.T("ПЛОЩАДКА: цель Y = высота выбранного грунта + H; ровная верхняя поверхность.", "PLATFORM: target Y = selected ground reference + H; flat top."));
            smoothEdge = GUILayout.Toggle(smoothEdge, plugin.T("Сгладить края: плавный склон СНАРУЖИ площадки", "Smooth edges: outside transition slope"));
            if (smoothEdge) GUILayout.Label(plugin.T("Внутри выделения остаётся ровная плоскость. Снаружи создаётся плавный переход шириной 1–20 м к существующей земле. Рекомендуется 4–8 м; чем шире, тем меньше заметны ступеньки сетки.", "The inside stays flat. Outside, smoothly blend into existing ground over 1–20m. Use 4–8m to minimize grid stair steps."));
            GUILayout.Label(plugin.T("Предпросмотр и применение по прицелу связаны с переключателем «Включить».", "Preview and crosshair apply are linked to the Enable switch."));
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(plugin.T("Предпросмотр", "Preview"))) Plan(plugin, false, true);
            if (GUILayout.Button(plugin.T("Выполнить", "Apply"))) TriggerAtCrosshair(plugin);
            // Stop keeps pending and index, so the status line shows how far the job got; the
            // compiler cache is dropped, the applied part becomes the undo step, and a foundation
            // job restores the saved zone size.
            if (GUILayout.Button(plugin.T("Стоп", "Stop"))) { if (running) { running = false; terrainCompCache.Clear(); if (taskKind == 0 && completed.Count > 0) undoHistory = new List<Vertex>(completed); plugin.EndWork(false, plugin.T("Обработка остановлена пользователем", "Processing stopped by user")); } if (foundationJob) { foundationJob = false; length = savedLength; width = savedWidth; } current = "Stopped"; lastSuccess = false; }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(plugin.T("Отменить последнее", "Undo last"))) Undo(plugin);
            if (GUILayout.Button(plugin.T("Повторить", "Redo"))) Redo(plugin);
            if (GUILayout.Button(plugin.T(ModeEnabled ? "Выключить режим" : "Включить режим", ModeEnabled ? "Disable mode" : "Enable mode"))) SetMode(plugin, !ModeEnabled);
            GUILayout.EndHorizontal();
            // The status line shows the current message plus the applied position and plan size;
            // after a stop it shows how far the job got.
            GUILayout.Label(current + "  " + index + "/" + pending.Count);
            if (previewHasPlane && pending.Count > 0) GUILayout.Label(plugin.T("Золотая рамка — высота цели; обе рамки следуют за прицелом до начала операции.", "Gold outline = target height. Both outlines follow crosshair until apply."));
            GUILayout.Label(plugin.T("Точность ограничена сеткой высот Valheim (~1 м). Нативный предел ±8 м может по-прежнему действовать. Отмена применяется как обратная операция и не заменяет резервную копию.", "Resolution depends on vanilla grid (~1m). Game may still clamp +/-8m. Undo is another terrain edit, not a replacement for a world backup."));
        }

        /// <summary>
        /// Asks the clutter system to reset grass around the anchor, within half the zone diagonal
        /// plus 5 m, once a job finishes. Failures are reported and swallowed, so Finish still
        /// runs.
        /// </summary>
        private void RefreshGroundClutter()
        {
            try
            {
                Type t = GameBridge.Type("ClutterSystem");
                object inst = GameBridge.Get(t, "instance") ?? GameBridge.Get(t, "m_instance");
                if (inst != null) GameBridge.Call(inst, "ResetGrass", anchor, Mathf.Sqrt(length * length + width * width) * .5f + 5f);
            }
            catch (Exception ex) { if (Plugin.Instance != null) Plugin.Instance.Report("Grass refresh: " + ex.Message); }
        }

        /// <summary>
        /// Starts a job that shapes the ground to a plane through centre at targetY with normal
        /// supportNormal, blending into existing ground over featherWidth when feather is set.
        /// Spans are limited to 50 m, and a normal with y at or below 0.49 (a plane steeper than
        /// about 60.7°) is refused. Length and width stay at the spans until the job ends, because
        /// SaveBatch and RefreshGroundClutter take their radius from them. Every failure path
        /// restores the user's size.
        /// </summary>
        internal bool BeginFoundation(Vector3 centre,Vector3 forward,float spanX,float spanZ,float targetY,Vector3 supportNormal,bool feather,float featherWidth,out string error)
        {
            error=""; if(running || Plugin.Instance==null || !Plugin.Instance.CanEditTerrain){error="Terrain busy / host permission missing";return false;}
            if(spanX<1||spanZ<1||spanX>50||spanZ>50||!AimHelpers.Valid(centre)||!AimHelpers.Valid(new Vector3(0,targetY,0))||float.IsNaN(featherWidth)||featherWidth<0||featherWidth>20||!AimHelpers.Valid(supportNormal)||supportNormal.y<=.49f){error="Invalid foundation area";return false;}
            supportNormal.Normalize();
            // The forward axis is flattened to horizontal; a forward that is nearly vertical falls
            // back to world forward.
            anchor=centre; direction=forward; direction.y=0; if(direction.sqrMagnitude<.001f)direction=Vector3.forward; else direction.Normalize();
            savedLength=length; savedWidth=width; length=spanX; width=spanZ;
            // The scan runs as a sharp-cornered level zone so the perimeter and wall filters do
            // not apply; try/finally restores mode, corner and circle even if the scan throws.
            int oldMode=mode; float oldCorner=cornerRadius; bool oldCircular=circularBrush; mode=3; cornerRadius=0; circularBrush=false;
            List<Vertex> vertices; try { vertices=CollectVertices(feather?featherWidth:0); } finally { mode=oldMode; cornerRadius=oldCorner; circularBrush=oldCircular; }
            if(vertices.Count==0||vertices.Count>6000){length=savedLength;width=savedWidth;error="No ground grid / area too large";return false;}
            pending.Clear();completed.Clear();index=0;taskKind=0;
            foreach(Vertex v in vertices)
            {
                // Distance uses forcedRadius 0, a sharp rectangle, matching the square-cornered
                // scan above.
                Vector3 d=v.position-anchor; float rect=RoundedDistance(Vector3.Dot(d,AimHelpers.Right(direction)),Vector3.Dot(d,direction),0f);
                float blend=feather?FeatherWeight(rect,featherWidth):1f;
                // Height of the support plane at this vertex, solved from n·(p − centre) = 0.
                // Example: normal (0.6, 0.8, 0) and a vertex 2 m along +x give targetY − 1.2/0.8 =
                // targetY − 1.5.
                float target=targetY-(supportNormal.x*d.x+supportNormal.z*d.z)/supportNormal.y;
                if(float.IsNaN(target)||float.IsInfinity(target)){pending.Clear();length=savedLength;width=savedWidth;error="Invalid sloped foundation height";return false;}
                float blended=Mathf.Lerp(v.before,target,blend);
                if(Mathf.Abs(v.before-blended)<.025f)continue;
                Vertex item=Copy(v);item.target=blended;pending.Add(item);
            }
            // Nothing to change counts as immediate success, and no job is started.
            if(pending.Count==0){lastSuccess=true;length=savedLength;width=savedWidth;return true;}
            // Unlike Plan, this preflight stops at the first failing vertex and refuses the whole
            // foundation with that reason.
            if(!bypassVanillaLimit)
            {
                var cache=new Dictionary<Component,object>();
                foreach(Vertex v in pending)
                {
                    string reason; if(!WithinGameHeightLimit(v,cache,out reason)){error=reason;pending.Clear();length=savedLength;width=savedWidth;return false;}
                }
            }
            if(!PrepareCompilers(out error)){pending.Clear();length=savedLength;width=savedWidth;return false;}
            // lastSuccess stays false until Finish sets it. Redo is cleared because this job
            // creates a new undo step.
            lastSuccess=false;running=true;foundationJob=true;redoHistory.Clear();
            current="Blueprint foundation: "+pending.Count+" vertices"; return true;
        }

        /// <summary>
        /// Commits one zone after a batch. It re-checks validity and ownership, increments
        /// m_operations, records the anchor and half the zone diagonal as the last operation, and
        /// then saves. The metadata is set before Save so that Save runs with it in place. Forcing
        /// the ZDO out is best effort, and its failure is only reported. Poke runs whenever Save
        /// returned.
        /// </summary>
        private void SaveBatch(Component heightmap, object comp)
        {
            object nv = GameBridge.Get(comp, "m_nview");
            if (nv == null || !Convert.ToBoolean(GameBridge.Call(nv, "IsValid")) || !Convert.ToBoolean(GameBridge.Call(nv, "IsOwner"))) throw new InvalidOperationException("Terrain compiler lost zone ownership");
            object ops = GameBridge.Get(comp, "m_operations");
            if (ops == null || !GameBridge.Set(comp, "m_operations", Convert.ToInt32(ops) + 1)) throw new MissingFieldException("TerrainComp.m_operations");
            if (!GameBridge.Set(comp, "m_lastOpPoint", anchor) || !GameBridge.Set(comp, "m_lastOpRadius", Mathf.Sqrt(length * length + width * width) * .5f)) throw new MissingFieldException("TerrainComp operation metadata");
            GameBridge.Call(comp, "Save", false);
            // Preferred replication path: force this zone's ZDO out, then poke the heightmap locally.
            try {
                // The uid is read from the field or else from GetUID; the manager instance also
                // tries two field names.
                object zdo = GameBridge.Call(nv, "GetZDO");
                object uid = GameBridge.Get(zdo, "m_uid");
                if (uid == null && zdo != null) uid = GameBridge.Call(zdo, "GetUID");
                object zdoMan = GameBridge.Get(GameBridge.Type("ZDOMan"), "instance") ?? GameBridge.Get(GameBridge.Type("ZDOMan"), "m_instance");
                if (zdoMan != null && uid != null) GameBridge.Call(zdoMan, "ForceSendZDO", uid);
            } catch (Exception ex) { if (Plugin.Instance != null) Plugin.Instance.Report("Terrain sync fast-path: " + ex.Message); }
            GameBridge.Call(heightmap, "Poke", 0, false);
        }

        /// <summary>
        /// Per-frame preview update that runs only while idle. At most every 0.09 s (0.28 s for
        /// large zones) it re-aims. A move of over 0.25 m (0.7 m), or a turn past a dot of 0.998
        /// (0.995), about 3.6° (5.7°), counts as an aim change.
        /// </summary>
        public void TickPreview()
        {
            if (running) return;
            if (Visible && Plugin.Instance != null && Plugin.Instance.TerrainPreview.Value && Time.unscaledTime >= nextAimRefresh)
            {
                nextAimRefresh = Time.unscaledTime + (LargePreviewArea ? .28f : .09f); Vector3 a, d;
                if (TerrainGround.Aim(out a, out d))
                {
                    bool aimChanged = !hasAim || Vector2.Distance(new Vector2(a.x, a.z), new Vector2(anchor.x, anchor.z)) > (LargePreviewArea ? .7f : .25f) || Vector3.Dot(d, direction) < (LargePreviewArea ? .995f : .998f);
                    bool paramsChanged = PreviewSignature() != lastPreviewSignature;
                    anchor = a; direction = d; hasAim = true;
                    // Recompute the per-vertex height plan against the current aim + parameters
                    // whenever a plan already exists, so the "Under crosshair" reference follows
                    // the crosshair instead of staying at the value from the last plan.
                    bool shouldReplan = (aimChanged || paramsChanged) && previewHasPlane && pending.Count > 0 && Plugin.Instance.CanEditTerrain;
                    // Plan rebuilds the outline itself, hence the return. While the replan is
                    // still throttled, the gold outline is marked stale, so BuildContour leaves it
                    // out instead of drawing old heights at the new position.
                    if (shouldReplan && Time.unscaledTime >= nextPreviewPlan) { Plan(Plugin.Instance, false, false); return; }
                    if (shouldReplan) previewPlaneStale = true;
                    BuildContour(aimChanged || paramsChanged);
                }
                else { hasAim = false; contourLines.Clear(); targetPlaneLines.Clear(); featherContourLines.Clear(); zoneFill.Hide(); }
            }
        }
        /// <summary>
        /// Runs the active job in batches of at most 48 vertices per call, so a large plan spreads
        /// over frames. Authority is checked first; losing it stops the job and keeps what was
        /// applied as the undo step. Each call records the zones it touched and saves each once at
        /// the end of the batch.
        /// </summary>
        public void Tick()
        {
            if (!running) return;
            if (GameBridge.Player() == null || Plugin.Instance == null || !Plugin.Instance.CanEditTerrain) { running = false; lastSuccess = false; if (taskKind == 0 && completed.Count > 0) undoHistory = new List<Vertex>(completed); if (foundationJob) { foundationJob = false; length = savedLength; width = savedWidth; } current = "Stopped: no authority"; if (Plugin.Instance != null) Plugin.Instance.EndWork(false, Plugin.Instance.T("Нет разрешения на обработку грунта", "Terrain permission lost")); return; }
            var dirty = new Dictionary<Component, object>();
            try
            {
                for (int processed = 0; processed < 48 && index < pending.Count; processed++)
                {
                    // index advances even for vertices that ApplyVertex skips or that throw. Only
                    // vertices actually written enter completed, so undo touches just those.
                    Vertex v = pending[index++]; if (ApplyVertex(v, dirty)) completed.Add(Copy(v));
                }
                foreach (var kv in dirty) SaveBatch(kv.Key, kv.Value);
            }
            catch (Exception ex)
            {
                // Save what already changed so no zone is left with unsaved partial data.
                foreach (var kv in dirty) { try { SaveBatch(kv.Key, kv.Value); } catch { } }
                running = false; lastSuccess = false; if (foundationJob) { foundationJob = false; length = savedLength; width = savedWidth; } if (taskKind == 0 && completed.Count > 0) undoHistory = new List<Vertex>(completed);
                current = "Terrain stopped: " + ex.GetType().Name + " " + ex.Message;
                if (Plugin.Instance != null) { Plugin.Instance.Report(current); Plugin.Instance.EndWork(false, Plugin.Instance.T("Обработка грунта остановлена", "Terrain processing stopped")); }
                return;
            }
            // Foundation jobs do not update the progress window.
            if (Plugin.Instance != null && !foundationJob) Plugin.Instance.UpdateWork(Plugin.Instance.T("Обработка вершин грунта", "Processing terrain vertices"), index, pending.Count);
            // On completion the compiler cache is released, grass is reset, history is rotated,
            // and nextAimRefresh 0 makes the next TickPreview re-aim at once.
            if (index >= pending.Count) { terrainCompCache.Clear(); RefreshGroundClutter(); Finish(); nextAimRefresh = 0f; }
        }

        /// <summary>
        /// Writes one vertex into its zone's TerrainComp delta arrays. The current height already
        /// includes the level and smooth deltas, so the new level delta is the old deltas plus the
        /// missing difference; smooth is folded in and zeroed. Example: level 1, smooth 0.5,
        /// current 10.5 and local target 12 give 1 + 0.5 + 12 − 10.5 = 3. It returns false within
        /// 2.5 cm, and throws on lost ownership, a grid mismatch or, without the bypass, a total
        /// delta past 7.95 m.
        /// </summary>
        private bool ApplyVertex(Vertex v, Dictionary<Component, object> dirty)
        {
            if (v.heightmap == null) throw new InvalidOperationException("Zone unloaded; edit stopped");
            object comp;
            if (!terrainCompCache.TryGetValue(v.heightmap, out comp)) { comp = GameBridge.Call(v.heightmap, "GetAndCreateTerrainCompiler"); if (comp == null) throw new InvalidOperationException("Terrain compiler unavailable"); terrainCompCache[v.heightmap] = comp; }
            object ownerObj = GameBridge.Call(comp, "IsOwner");
            if (!(ownerObj is bool) || !(bool)ownerObj) throw new InvalidOperationException("Terrain zone is not locally owned; edit refused");
            int width = Convert.ToInt32(GameBridge.Get(comp, "m_width"), CultureInfo.InvariantCulture);
            // The locals index and current shadow the fields with the same names; the job's
            // progress index is not changed here.
            int index = v.z * (width + 1) + v.x;
            float[] levelDelta = GameBridge.Get(comp, "m_levelDelta") as float[];
            float[] smoothDelta = GameBridge.Get(comp, "m_smoothDelta") as float[];
            bool[] modified = GameBridge.Get(comp, "m_modifiedHeight") as bool[];
            if (v.x < 0 || v.z < 0 || v.x > width || v.z > width || levelDelta == null || smoothDelta == null || modified == null || index < 0 || index >= levelDelta.Length || index >= smoothDelta.Length || index >= modified.Length) throw new InvalidOperationException("Terrain compiler grid mismatch");
            float current = Convert.ToSingle(GameBridge.Call(v.heightmap, "GetHeight", v.x, v.z), CultureInfo.InvariantCulture);
            float requiredDelta = v.target - ((Component)comp).transform.position.y;
            float final = levelDelta[index] + smoothDelta[index] + requiredDelta - current;
            if (float.IsNaN(final) || float.IsInfinity(final) || (!bypassVanillaLimit && Mathf.Abs(final) > 7.95f)) throw new InvalidOperationException("Terrain edit delta invalid or protected +/-8m limit at " + v.x + "," + v.z);
            // The limit check above runs first, so a vertex beyond the limit throws even if no
            // change would be needed.
            if (Mathf.Abs(requiredDelta - current) < .025f) return false;
            levelDelta[index] = final; smoothDelta[index] = 0f; modified[index] = true; dirty[v.heightmap] = comp;
            return true;
        }

        /// <summary>
        /// Brush outline in world space, grown outward by expansion metres. Circles use 64 points,
        /// and walls (4, 6) are always sharp rectangles. Otherwise a sharp rectangle has 4 points
        /// and a rounded one has four 9-point arcs in 11.25° steps. Growing also adds expansion to
        /// the corner radius, so with cornerRadius 0 and step 4 the feather outline gets 4 m
        /// rounded corners.
        /// </summary>
        private List<Vector3> ContourPath(float expansion = 0f)
        {
            var path = new List<Vector3>(); Vector3 right = AimHelpers.Right(direction);
            float halfX = length * .5f + expansion, halfZ = width * .5f + expansion;
            if (circularBrush && mode != 4 && mode != 6)
            {
                float r = Mathf.Min(length, width) * .5f + expansion; int steps = 64;
                for (int i = 0; i < steps; i++) { float a = Mathf.PI * 2f * i / steps; path.Add(anchor + right * (Mathf.Cos(a) * r) + direction * (Mathf.Sin(a) * r)); }
                return path;
            }
            float corner = mode == 4 || mode == 6 ? 0f : Mathf.Clamp(cornerRadius, 0f, Mathf.Min(length * .5f, width * .5f)) + expansion;
            if (corner < .01f) { path.Add(anchor - right * halfX - direction * halfZ); path.Add(anchor + right * halfX - direction * halfZ); path.Add(anchor + right * halfX + direction * halfZ); path.Add(anchor - right * halfX + direction * halfZ); return path; }
            // Arc centres run (+,+), (−,+), (−,−), (+,−), and arc c sweeps from c × 90° to (c+1) ×
            // 90°, so the path goes counter-clockwise in (u, v) with straight sides between arcs.
            float[] cx = { halfX - corner, -halfX + corner, -halfX + corner, halfX - corner };
            float[] cz = { halfZ - corner, halfZ - corner, -halfZ + corner, -halfZ + corner };
            for (int c = 0; c < 4; c++) for (int i = 0; i <= 8; i++)
            {
                float angle = (c * 90f + i * 11.25f) * Mathf.Deg2Rad;
                float u = cx[c] + Mathf.Cos(angle) * corner, v = cz[c] + Mathf.Sin(angle) * corner;
                path.Add(anchor + right * u + direction * v);
            }
            return path;
        }
        /// <summary>
        /// Rebuilds the cached line lists that DrawPreview draws. Each outline edge is cut into 1
        /// to 150 pieces no longer than spacing, and each point is dropped onto the ground with
        /// TerrainGround.Sample and raised 0.13 m. A failed sample breaks the line rather than
        /// bridging the gap.
        /// </summary>
        private void BuildContour(bool force)
        {
            // width/length inputs remain user-controlled up to 200 m. Preview only may reduce
            // its sampling density to prevent huge contours from collapsing FPS;
            // the actual smoothed footprint still uses the full requested dimensions.
            if (!Visible || !hasAim || (!force && Time.unscaledTime < nextContourBuild)) return;
            nextContourBuild = Time.unscaledTime + (LargePreviewArea ? .38f : .17f);
            contourLines.Clear(); targetPlaneLines.Clear(); featherContourLines.Clear();
            // Large zones sample at a 72nd of the perimeter, but no less than 2.25 m: a 100 × 100
            // zone gives 400 / 72 ≈ 5.6 m.
            float spacing = LargePreviewArea ? Mathf.Max(2.25f,2f*(length+width)/72f) : 1.5f;
            if(smoothEdge && mode!=2&&mode!=4&&mode!=6) SampleContour(ContourPath(step),featherContourLines,spacing);
            zoneFill.SetTerrain(anchor, direction, length, width, cornerRadius, circularBrush && mode != 4 && mode != 6, LargePreviewArea);
            // The main outline has no expansion. The gold target edges reuse its corner points but
            // as straight segments at the planned height + 0.08 m; for a slope, each endpoint
            // takes its height from its own position along the aim.
            var path = ContourPath();
            for (int i = 0; i < path.Count; i++)
            {
                Vector3 a = path[i], b = path[(i + 1) % path.Count]; int steps = Mathf.Clamp(Mathf.CeilToInt(Vector3.Distance(a, b) / spacing), 1, 150);
                Vector3 prev = Vector3.zero; bool ok = false;
                for (int s = 0; s <= steps; s++)
                {
                    Vector3 p; if (!TerrainGround.Sample(Vector3.Lerp(a, b, s / (float)steps), out p)) { ok = false; continue; } p.y += .13f;
                    if (ok) contourLines.Add(new[] { prev, p }); prev = p; ok = true;
                }
                // Target-height edges, drawn only while the computed plan is current; level mode is flat.
                if (!previewPlaneStale && previewHasPlane && pending.Count > 0) { Vector3 planeA = a, planeB = b; if (mode == 7) { float alongA = Vector3.Dot(a - anchor, direction), alongB = Vector3.Dot(b - anchor, direction); planeA.y = referenceHeight + (slopeDown ? -depth : depth) * Mathf.Clamp01(alongA / Mathf.Max(width, .01f) + .5f) + .08f; planeB.y = referenceHeight + (slopeDown ? -depth : depth) * Mathf.Clamp01(alongB / Mathf.Max(width, .01f) + .5f) + .08f; } else { planeA.y = plannedPlane + .08f; planeB.y = plannedPlane + .08f; } targetPlaneLines.Add(new[] { planeA, planeB }); }
            }
        }

        /// <summary>
        /// Same ground-following sampling as the main outline, used for the feather ring, with
        /// points raised 0.15 m.
        /// </summary>
        private static void SampleContour(List<Vector3> path,List<Vector3[]> lines,float spacing)
        {
            for(int i=0;i<path.Count;i++)
            {
                Vector3 a=path[i],b=path[(i+1)%path.Count]; int steps=Mathf.Clamp(Mathf.CeilToInt(Vector3.Distance(a,b)/spacing),1,150);
                Vector3 prev=Vector3.zero;bool ok=false;
                for(int s=0;s<=steps;s++)
                {
                    Vector3 p;
                    if(!TerrainGround.Sample(Vector3.Lerp(a,b,s/(float)steps),out p)){ok=false;continue;}
                    p.y+=.15f;
                    if(ok)lines.Add(new[]{prev,p});
                    prev=p;ok=true;
                }
            }
        }

        /// <summary>
        /// Called from OnGUI. The fill colour is refreshed on every event, but lines are drawn only
        /// during Repaint. A missing camera, player or aim, or a hidden preview, hides the fill.
        /// </summary>
        public void DrawPreview()
        {
            if (!Visible || !hasAim || Camera.main == null || GameBridge.Player() == null) { zoneFill.Hide(); return; }
            zoneFill.UpdateColour();
            if (Event.current != null && Event.current.type != EventType.Repaint) return;
            Camera cam = Camera.main;
            Color line = Plugin.Instance != null && Plugin.Instance.VisualMarkers != null
                ? Plugin.Instance.VisualMarkers.Get("zone_line")
                : new Color(.96f, .16f, .22f, .95f);
            // Lines use the same render offset as the zone fill.
            Vector3 fillOff = zoneFill.TerrainRenderOffset;
            // The zone outline uses the configured marker colour, the target height is drawn in
            // gold, and the feather ring is drawn in a thinner blue.
            foreach (Vector3[] edge in contourLines) DrawLine(cam, edge, line, 2.5f, fillOff);
            foreach (Vector3[] edge in targetPlaneLines) DrawLine(cam, edge, new Color(1f, .75f, .2f, .9f), 2.5f, fillOff);
            foreach (Vector3[] edge in featherContourLines) DrawLine(cam, edge, new Color(.24f, .81f, 1f, .9f), 1.7f, fillOff);
        }

        /// <summary>
        /// Draws a world-space segment as a rotated GUI rectangle. A segment with an end behind the
        /// camera is skipped, screen Y is flipped because GUI coordinates start at the top, and
        /// segments shorter than 0.1 px are ignored. The GUI matrix and colour are restored so
        /// later GUI drawing is not rotated.
        /// </summary>
        private static void DrawLine(Camera cam, Vector3[] edge, Color colour, float thickness,Vector3 offset)
        {
            Vector3 p0 = cam.WorldToScreenPoint(edge[0] + offset), p1 = cam.WorldToScreenPoint(edge[1] + offset);
            if (p0.z <= 0 || p1.z <= 0) return; p0.y = Screen.height - p0.y; p1.y = Screen.height - p1.y;
            Vector2 v = new Vector2(p1.x - p0.x, p1.y - p0.y); if (v.sqrMagnitude < .01f) return;
            Matrix4x4 oldMatrix = GUI.matrix; Color oldColour = GUI.color; GUI.color = colour;
            GUIUtility.RotateAroundPivot(Mathf.Atan2(v.y, v.x) * Mathf.Rad2Deg, new Vector2(p0.x,p0.y));
            GUI.DrawTexture(new Rect(p0.x, p0.y, v.magnitude, thickness), Texture2D.whiteTexture);
            GUI.matrix = oldMatrix; GUI.color = oldColour;
        }
        /// <summary>
        /// The current plan in apply order; Tick walks it through index. Preview plans also use it,
        /// and its count gates the gold outline.
        /// </summary>
        private readonly List<Vertex> pending = new List<Vertex>();
        /// <summary>
        /// Copies of the vertices actually written by the running job; Finish or a stop turns them
        /// into the undo step.
        /// </summary>
        private readonly List<Vertex> completed = new List<Vertex>();
        /// <summary>
        /// Each list holds one step and is replaced whole, never appended to.
        /// </summary>
        private List<Vertex> undoHistory = new List<Vertex>(), redoHistory = new List<Vertex>();
        private readonly ZoneFillPreview zoneFill = new ZoneFillPreview();
        /// <summary>
        /// Status message shown in the settings window and passed to Report.
        /// </summary>
        private string current = "";
        // Arrays hold only separate line-list pairs (two vertices per edge).
        private readonly List<Vector3[]> contourLines = new List<Vector3[]>();
        private readonly List<Vector3[]> targetPlaneLines = new List<Vector3[]>();
        private readonly List<Vector3[]> featherContourLines = new List<Vector3[]>();
        /// <summary>
        /// Signature of the settings used by the last Plan, compared in TickPreview.
        /// </summary>
        private string lastPreviewSignature = "";
        /// <summary>
        /// Maps each heightmap to its TerrainComp. PrepareCompilers fills it and ApplyVertex reads
        /// it; it is cleared on completion, on the Stop button, and when preparation fails.
        /// </summary>
        private readonly Dictionary<Component, object> terrainCompCache = new Dictionary<Component, object>();
        /// <summary>
        /// One grid vertex: its heightmap, integer grid indices, grid step, world position, world
        /// height when scanned (before) and planned world height (target).
        /// </summary>
        private sealed class Vertex { internal Component heightmap; internal int x,z; internal float scale,before,target; internal Vector3 position; }
    }
}
