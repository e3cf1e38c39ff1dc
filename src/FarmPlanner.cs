/*
 * Lays out a rows-by-columns planting grid in front of the player or at a locked point, shows it
 * with rune markers and optional grown-plant ghosts, and can spawn the selected crop at every
 * valid cell. Draw runs the settings panel and calls Refresh to rebuild the crop list from the
 * scene's prefab dictionary through GameBridge reflection. Tick samples terrain for each cell into
 * the parallel cached and cachedValid lists, and every marker, preview and planting routine reads
 * those two lists. Cells nearest the grid centre get their own rune objects, and the rest go into
 * one batched mesh. Batch planting needs two matching requests within 10 seconds; the world owner
 * then spawns three plants per Tick from a queue, and other clients pass the grid parameters to
 * HostActions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace WeltaVik
{
    internal sealed class FarmPlanner
    {
        /// <summary>
        /// Filled only by Refresh and sorted by display name; selection indexes into this list, so
        /// every re-sort must remap selection by Id.
        /// </summary>
        private readonly List<Crop> crops = new List<Crop>();
        /// <summary>
        /// columns and rows come from sliders limited to 1..20, so a grid has at most 400 cells.
        /// </summary>
        private int selection, columns = 6, rows = 6;
        /// <summary>
        /// Metres between neighbouring cell centres along both axes; Draw replaces it only with a
        /// parsed value between the suggested pitch and 10.
        /// </summary>
        private float spacing = 1.1f;
        private bool show, anchored, batchMode;
        /// <summary>
        /// Raw text-field contents. The text may be unparsable or out of range while spacing keeps
        /// its last accepted value.
        /// </summary>
        private string customSpacing = "1.1";
        private readonly TreeGhostPreview grownPlants = new TreeGhostPreview(24, 24000, "farm_growth");
        private readonly List<Vector3> growthPositions = new List<Vector3>(400);
        /// <summary>
        /// Caches the result of ResolveGrownPrefab so the reflection lookup runs again only when
        /// the selected planting prefab changes.
        /// </summary>
        private GameObject lastPlantPrefab, grownPrefab;
        private float nextGrowthPreviewRefresh;
        private GameObject plantingPrefab;
        /// <summary>
        /// World positions still to spawn, with plantingIndex as the cursor. Tick consumes it while
        /// planting is true.
        /// </summary>
        private readonly List<Vector3> plantingQueue = new List<Vector3>();
        private bool planting;
        private int plantedTotal, plantingErrors, plantingIndex;
        /// <summary>
        /// Together with plantingConfirmUntil, this holds the two-step confirmation. A second
        /// request counts only if it rebuilds the same stamp before the deadline.
        /// </summary>
        private string plantingConfirmStamp = "";
        private float plantingConfirmUntil;
        /// <summary>
        /// Records which language the crops list is currently sorted by. Refresh always sorts by
        /// Russian, so it resets this to true.
        /// </summary>
        private bool lastLanguageRussian = true;
        private int localeRevision = -1;
        /// <summary>
        /// fixedAnchor and fixedHeading hold the locked position. anchor and heading hold what the
        /// last Tick used, and marker meshes are built relative to that anchor.
        /// </summary>
        private Vector3 fixedAnchor, fixedHeading = Vector3.forward, anchor, heading = Vector3.forward;
        private float nextScan;
        /// <summary>
        /// Grid parameters that the current cached contents were built with; Tick compares them
        /// against the live values to decide on a rebuild.
        /// </summary>
        private float cachedSpacing;
        private bool cacheIsAnchored;
        private int cachedRows, cachedCols;
        /// <summary>
        /// Row-major: the cell at (row, col) sits at index row * columns + col, lifted 0.12 m above
        /// the sampled ground. cachedValid holds the matching terrain-sample result for the same
        /// index.
        /// </summary>
        private readonly List<Vector3> cached = new List<Vector3>();
        private readonly List<bool> cachedValid = new List<bool>();
        private GameObject markerRoot;
        private Mesh markerMesh;
        private Material markerOutline;
        private Material markerGlow;
        /// <summary>
        /// Reusable mesh buffers, cleared and refilled on each rebuild so large grids do not
        /// reallocate.
        /// </summary>
        private readonly List<Vector3> markerVertices = new List<Vector3>(22000);
        private readonly List<int> outlineIndices = new List<int>(42000), glowIndices = new List<int>(42000);
        /// <summary>
        /// Most individual rune objects shown at once. EnsureStableRuneLayout drops to 16 when the
        /// grid has more than 100 cells.
        /// </summary>
        private const int DetailedRuneBudget = 36;
        private readonly List<int> detailedRuneCells = new List<int>(DetailedRuneBudget);
        private readonly HashSet<int> detailedRuneSet = new HashSet<int>();
        /// <summary>
        /// A value of -1 cannot match real dimensions, so it forces the next EnsureStableRuneLayout
        /// to rebuild.
        /// </summary>
        private int runeLayoutRows = -1;
        private int runeLayoutColumns = -1;
        /// <summary>
        /// Indexed by position in detailedRuneCells, not by cell number, so each rune object is
        /// reused when the layout's cells change.
        /// </summary>
        private readonly List<GameObject> detailedRunes = new List<GameObject>();
        /// <summary>
        /// Copied once from the shared rune mesh and reused for every batched cell until
        /// ClearMarkers drops them.
        /// </summary>
        private Vector3[] sharedRuneVertices;
        private int[] sharedRuneTriangles;
        private float nextDetailedRuneUpdate;
        private float nextFarmGeometryTick;
        /// <summary>
        /// Set when a geometry change arrives inside the 0.08 s throttle window, so a later Tick
        /// rebuilds even if nothing else changed.
        /// </summary>
        private bool pendingFarmGeometry;
        internal bool BatchMode => batchMode;
        /// <summary>
        /// Falls back to a fixed cyan when the plugin or its VisualMarkers table is absent.
        /// </summary>
        private Color CurrentMarkerColor => Plugin.Instance != null && Plugin.Instance.VisualMarkers != null ? Plugin.Instance.VisualMarkers.Get("farm") : new Color(0.10f, 0.94f, 1.00f, 1f);
        /// <summary>
        /// Radius comes from the prefab's m_growRadius and drives the default and suggested
        /// spacing.
        /// </summary>
        private sealed class Crop { internal string Russian, English, Id; internal float Radius; }
        /// <summary>
        /// Matches lowercase substrings of the id and localization text. Seed variants are tested
        /// before the bare crop names because an id like seedcarrot also contains carrot. Within
        /// the later checks, the first listed substring that is present wins. If nothing matches, a
        /// localization that does not start with $ is returned, otherwise the id. Refresh passes an
        /// empty localization, so there the result falls through to the id.
        /// </summary>
        private static string RussianPlant(string id, string localization)
        {
            string text = (id ?? "").ToLowerInvariant() + " " + (localization ?? "").ToLowerInvariant();
            if (text.Contains("seedcarrot") || text.Contains("carrotseed") || text.Contains("seed_carrot")) return "Семенная морковь";
            if (text.Contains("seedturnip") || text.Contains("turnipseed") || text.Contains("seed_turnip")) return "Семенная репа";
            if (text.Contains("seedonion") || text.Contains("onionseed") || text.Contains("seed_onion")) return "Семенной лук";
            if (text.Contains("carrot")) return "Морковь";
            if (text.Contains("turnip")) return "Репа";
            if (text.Contains("onion")) return "Лук";
            if (text.Contains("barley")) return "Ячмень";
            if (text.Contains("flax")) return "Лён";
            if (text.Contains("magecap")) return "Магический гриб";
            if (text.Contains("jotunpuff")) return "Йотунский гриб";
            if (text.Contains("vine")) return "Лоза";
            if (text.Contains("fiddlehead")) return "Папоротник";
            if (text.Contains("beech")) return "Бук";
            if (text.Contains("fir")) return "Пихта";
            if (text.Contains("pine")) return "Сосна";
            if (text.Contains("birch")) return "Берёза";
            if (text.Contains("oak")) return "Дуб";
            if (text.Contains("ash")) return "Ясень";
            if (!string.IsNullOrEmpty(localization) && !localization.StartsWith("$", StringComparison.Ordinal)) return localization;
            return id;
        }

        /// <summary>
        /// Same substring order as RussianPlant but tested on the id alone. If nothing matches,
        /// underscores become spaces, for example Some_Plant gives Some Plant, and null gives an
        /// empty string.
        /// </summary>
        private static string EnglishPlant(string id)
        {
            string text = (id ?? "").ToLowerInvariant();
            if (text.Contains("seedcarrot") || text.Contains("carrotseed")) return "Carrot seeds";
            if (text.Contains("seedturnip") || text.Contains("turnipseed")) return "Turnip seeds";
            if (text.Contains("seedonion") || text.Contains("onionseed")) return "Onion seeds";
            if (text.Contains("carrot")) return "Carrot";
            if (text.Contains("turnip")) return "Turnip";
            if (text.Contains("onion")) return "Onion";
            if (text.Contains("barley")) return "Barley";
            if (text.Contains("flax")) return "Flax";
            if (text.Contains("magecap")) return "Magecap";
            if (text.Contains("jotunpuff")) return "Jotun puff";
            if (text.Contains("vine")) return "Vine";
            if (text.Contains("fiddlehead")) return "Fiddlehead";
            if (text.Contains("beech")) return "Beech";
            if (text.Contains("fir")) return "Fir";
            if (text.Contains("pine")) return "Pine";
            if (text.Contains("birch")) return "Birch";
            if (text.Contains("oak")) return "Oak";
            if (text.Contains("ash")) return "Ash";
            return (id ?? "").Replace('_', ' ');
        }

        /// <summary>
        /// Returns an empty string when the key is empty, when no Localization instance exists,
        /// when the call throws, or when Localize hands back the key itself, which signals an
        /// untranslated token.
        /// </summary>
        private static string LocalizedPlant(string key)
        {
            if (string.IsNullOrEmpty(key)) return "";
            object instance = GameBridge.Get(GameBridge.Type("Localization"), "m_instance");
            if (instance == null) return "";
            try { string value = Convert.ToString(GameBridge.Call(instance, "Localize", key)); return value == key ? "" : value; }
            catch { return ""; }
        }
        internal bool IsAnchored { get { return anchored; } }
        internal bool IsVisible { get { return show; } }
        /// <summary>
        /// The visual tool is activated only on an off-to-on change. Turning the mode off also
        /// unlocks the grid, empties the caches, hides markers and ghosts, and leaves batch mode.
        /// </summary>
        internal void SetMode(bool enabled)
        {
            if (enabled && !show && Plugin.Instance != null) Plugin.Instance.ActivateVisualTool("farm");
            bool changed = show != enabled;
            show = enabled;
            if (changed && Plugin.Instance != null) Plugin.Instance.NotifyVisualMode("фермерства", "farming", enabled);
            if (!show) { anchored = false; cached.Clear(); cachedValid.Clear(); HideMarkers(); HideGrowthPreview(); batchMode = false; }
        }
        /// <summary>
        /// Both the farming grid and batch mode must be on before the two-step planting flow
        /// starts.
        /// </summary>
        internal void TriggerBatchPlanting(Plugin plugin)
        {
            if (!show) { plugin.Warn(plugin.T("Включи фермерство.", "Enable farming mode first.")); return; }
            if (!batchMode) { plugin.Warn(plugin.T("Сначала включи режим пакетной посадки.", "Enable batch planting mode before using Shift+LMB.")); return; }
            StartMassPlanting(plugin);
        }

        /// <summary>
        /// Turns the mode on if needed and then toggles, so calling this while the grid is already
        /// locked unlocks it.
        /// </summary>
        internal void AnchorAtCrosshair(Plugin plugin)
        {
            if (!show) SetMode(true);
            ToggleAnchor(plugin);
        }
        internal void ToggleAnchor(Plugin plugin)
        {
            // Assigns show directly rather than through SetMode, so no tool activation or mode
            // notification happens on this path.
            show = true;
            if (anchored) { anchored = false; plugin.Report(plugin.T("Сетка снова следует за прицелом.", "Grid follows crosshair again.")); return; }
            if (!TerrainGround.Aim(out Vector3 point, out Vector3 viewHeading)) { plugin.Report(plugin.T("Наведи прицел на поверхность для фиксации сетки.", "Aim at terrain before locking the grid.")); return; }
            fixedAnchor = point;
            // Flattening the view direction keeps the grid level. When looking almost straight
            // down, the projection is near zero and the heading falls back to world forward.
            fixedHeading = Vector3.ProjectOnPlane(viewHeading, Vector3.up).normalized;
            if (fixedHeading.sqrMagnitude < 0.01f) fixedHeading = Vector3.forward;
            anchored = true;
            // Emptying the cache makes the next Tick rebuild even if the new anchor is within the
            // 0.3 m threshold.
            cached.Clear();
            plugin.Report(plugin.T("Сетка закреплена в точке ", "Grid locked at ") + FixedCoordinates);
        }
        /// <summary>
        /// Uses the invariant culture so the coordinates always print with a decimal point, for
        /// example X:12.3 Y:40.0 Z:-5.6.
        /// </summary>
        internal string FixedCoordinates => "X:" + fixedAnchor.x.ToString("0.0", CultureInfo.InvariantCulture) + " Y:" + fixedAnchor.y.ToString("0.0", CultureInfo.InvariantCulture) + " Z:" + fixedAnchor.z.ToString("0.0", CultureInfo.InvariantCulture);

        /// <summary>
        /// Rebuilds crops from every scene prefab that carries a Plant component, skipping repeated
        /// names case-insensitively, then restores the selection and schedules the next rescan.
        /// </summary>
        private void Refresh()
        {
            string keptId = selection >= 0 && selection < crops.Count ? crops[selection].Id : null;
            crops.Clear();
            // Tries the instance field first and then m_instance, since either may hold the scene
            // singleton.
            object zNetScene = GameBridge.Get(GameBridge.Type("ZNetScene"), "instance") ?? GameBridge.Get(GameBridge.Type("ZNetScene"), "m_instance");
            IDictionary prefabs = GameBridge.Get(zNetScene, "m_namedPrefabs") as IDictionary;
            Type plantType = GameBridge.Type("Plant");
            if (prefabs != null && plantType != null)
            {
                HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (DictionaryEntry entry in prefabs)
                {
                    GameObject prefab = entry.Value as GameObject;
                    if (prefab == null || !seen.Add(prefab.name)) continue;
                    Component plant = prefab.GetComponent(plantType);
                    if (plant == null) continue;
                    object raw = GameBridge.Get(plant, "m_growRadius");
                    float radius = 0.5f;
                    try { if (raw != null) radius = Convert.ToSingle(raw, CultureInfo.InvariantCulture); } catch { }
                    // Values outside (0, 15] are replaced with the default; a radius of 20 or 0
                    // becomes 0.5.
                    if (radius <= 0 || radius > 15f) radius = 0.5f;
                    string localized = Convert.ToString(GameBridge.Get(plant, "m_name")) ?? "";
                    string ru = PrefabLocalization.Token(localized, true);
                    string en = PrefabLocalization.Token(localized, false);
                    // Uses the built-in name tables only when the localization token yields
                    // nothing.
                    if (string.IsNullOrWhiteSpace(ru)) ru = RussianPlant(prefab.name, "");
                    if (string.IsNullOrWhiteSpace(en)) en = EnglishPlant(prefab.name);
                    crops.Add(new Crop { Russian = ru, English = en, Id = prefab.name, Radius = radius });
                }
            }
            if (crops.Count == 0)
            {
                crops.Add(new Crop { Russian = "Морковь", English = "Carrot", Id = "Carrot", Radius = 0.5f });
                crops.Add(new Crop { Russian = "Репа", English = "Turnip", Id = "Turnip", Radius = 0.5f });
                crops.Add(new Crop { Russian = "Лук", English = "Onion", Id = "Onion", Radius = 0.5f });
                crops.Add(new Crop { Russian = "Ячмень", English = "Barley", Id = "Barley", Radius = 0.5f });
                crops.Add(new Crop { Russian = "Лён", English = "Flax", Id = "Flax", Radius = 0.5f });
            }
            // Always sorts by the Russian name. Draw re-sorts by the English name when that
            // language is active.
            crops.Sort((a, b) => string.Compare(a.Russian, b.Russian, StringComparison.OrdinalIgnoreCase));
            lastLanguageRussian = true;
            localeRevision = PrefabLocalization.Revision;
            // The fallback list above means there is always at least one crop here, so the clamp
            // range is never negative. The selection is kept by prefab Id across rescans.
            int kept = keptId == null ? -1 : crops.FindIndex(c => c.Id == keptId);
            selection = kept >= 0 ? kept : Mathf.Clamp(selection, 0, crops.Count - 1);
            // Default spacing is twice the grow radius plus 0.1, with a floor of 1 m. A radius of
            // 0.5 gives 1.1, which matches the initial value. A typed pitch stays while the crop does.
            if (kept < 0)
            {
                spacing = Mathf.Max(1f, crops[selection].Radius * 2f + 0.1f);
                customSpacing = spacing.ToString("0.0", CultureInfo.InvariantCulture);
            }
            // The list is rescanned at most every 30 seconds unless it is empty or the
            // localization revision changes.
            nextScan = Time.unscaledTime + 30f;
        }

        /// <summary>
        /// First advances any running batch planting, then moves the grid to the locked or aimed
        /// point and rebuilds markers and ghosts only when the geometry changed.
        /// </summary>
        internal void Tick()
        {
            if (planting)
            {
                Plugin plugin = Plugin.Instance;
                // Planting aborts if the plugin is gone, this client stopped being the world
                // owner, the player is absent, or the prefab was destroyed.
                if (plugin == null || !GameBridge.IsWorldOwner() || GameBridge.Player() == null || plantingPrefab == null)
                {
                    planting = false;
                    plantingQueue.Clear();
                    if (plugin != null) plugin.CancelWork(plugin.T("Посадка прервана.", "Mass planting cancelled."));
                }
                else
                {
                    // Spawns at most three plants per Tick to spread the load; a 36-cell queue
                    // finishes after 12 Ticks.
                    int budget = 3;
                    while (budget-- > 0 && plantingIndex < plantingQueue.Count)
                    {
                        try
                        {
                            // Removes the 0.12 m marker lift so the plant is placed at the sampled
                            // ground height.
                            Vector3 position = plantingQueue[plantingIndex] - Vector3.up * 0.12f;
                            if (UnityEngine.Object.Instantiate(plantingPrefab, position, Quaternion.identity) != null) plantedTotal++;
                            else plantingErrors++;
                        }
                        catch (Exception exception) { plantingErrors++; plugin.LogInternalWarning("Farm planting: " + exception.Message); }
                        // The cursor advances even after a failure, so one bad cell cannot stall
                        // the queue.
                        plantingIndex++;
                    }
                    plugin.UpdateWork(plugin.T("Посажено: ", "Planted: ") + plantedTotal + plugin.T(" · пропущено: ", " · skipped: ") + plantingErrors, plantingIndex, plantingQueue.Count);
                    if (plantingIndex >= plantingQueue.Count)
                    {
                        planting = false;
                        plantingQueue.Clear();
                        plugin.EndWork(plantingErrors == 0, plugin.T("Посажено: ", "Planted: ") + plantedTotal + plugin.T("; пропущено: ", "; skipped: ") + plantingErrors);
                    }
                }
            }
            // Runs after the planting step, so hiding the grid does not pause a batch that is
            // already running.
            if (!show || GameBridge.Player() == null) { HideMarkers(); return; }
            // Colours are reapplied every Tick so a changed marker colour shows without
            // rebuilding; the outline is the marker colour moved 83% toward black.
            if (markerGlow != null) markerGlow.color = CurrentMarkerColor;
            if (markerOutline != null) markerOutline.color = Color.Lerp(CurrentMarkerColor, Color.black, 0.83f);
            Vector3 currentAnchor, currentHeading;
            if (anchored) { currentAnchor = fixedAnchor; currentHeading = fixedHeading; }
            else if (!TerrainGround.Aim(out currentAnchor, out currentHeading)) { cached.Clear(); cachedValid.Clear(); HideMarkers(); HideGrowthPreview(); return; }
            // A rebuild is needed after a move over 0.3 m, a turn past about 5.7 degrees (cosine
            // 0.995), a size or spacing change, a lock change, or a deferred rebuild.
            bool changed = pendingFarmGeometry || Vector3.Distance(currentAnchor, anchor) > 0.3f || Vector3.Dot(currentHeading, heading) < 0.995f || cachedRows != rows || cachedCols != columns || Mathf.Abs(spacing - cachedSpacing) > 0.01f || cacheIsAnchored != anchored;
            anchor = currentAnchor; heading = currentHeading; cacheIsAnchored = anchored;
            // Unchanged geometry only refreshes the ghosts and, on their own timer, the detailed
            // runes.
            if (!changed && cached.Count > 0)
            {
                if (batchMode) RefreshGrowthPreview(); else HideGrowthPreview();
                if (Time.unscaledTime >= nextDetailedRuneUpdate) UpdateDetailedRunes();
                return;
            }
            // Rebuilds are limited to one every 0.08 s. The flag ensures that a change arriving
            // during the wait is still applied later.
            if (Time.unscaledTime < nextFarmGeometryTick) { pendingFarmGeometry = true; return; }
            pendingFarmGeometry = false;
            nextFarmGeometryTick = Time.unscaledTime + 0.08f;
            cachedRows = rows; cachedCols = columns; cachedSpacing = spacing;
            cached.Clear(); cachedValid.Clear();
            Vector3 right = AimHelpers.Right(heading);
            for (int row = 0; row < rows; row++)
            {
                for (int col = 0; col < columns; col++)
                {
                    // Centres the grid on the anchor, with columns along right and rows along
                    // heading. For 6 columns at 1.1 m, column 0 sits at (0 - 2.5) * 1.1 = -2.75 m
                    // and column 5 at +2.75 m.
                    Vector3 target = anchor + right * ((col - (columns - 1) * 0.5f) * spacing) + heading * ((row - (rows - 1) * 0.5f) * spacing);
                    bool sampled = TerrainGround.Sample(target, out Vector3 sampledPoint);
                    // A cell whose sample fails keeps its flat target position but is marked
                    // invalid, so indices still follow row * columns + col.
                    cached.Add((sampled ? sampledPoint : target) + Vector3.up * 0.12f);
                    cachedValid.Add(sampled);
                }
            }
            // Both marker passes call EnsureStableRuneLayout, which reads the cachedRows and
            // cachedCols values just assigned above.
            UpdateDetailedRunes();
            RebuildFarRunes();
            if (batchMode) RefreshGrowthPreview(); else HideGrowthPreview();
        }



        /// <summary>
        /// Runes with a RunicWorldMarker are hidden through it; others are deactivated directly.
        /// </summary>
        private void HideMarkers()
        {
            if (markerRoot != null && markerRoot.activeSelf) markerRoot.SetActive(false);
            foreach (GameObject rune in detailedRunes) if (rune != null) { RunicWorldMarker marker = rune.GetComponent<RunicWorldMarker>(); if (marker != null) marker.SetVisible(false); else rune.SetActive(false); }
        }
        /// <summary>
        /// Picks the cells nearest the grid centre by squared distance and breaks ties by index, so
        /// the same dimensions always give the same set. In a 3x3 grid the centre is (1,1), so cell
        /// 4 comes first. The set is rebuilt only when the dimensions change.
        /// </summary>
        private void EnsureStableRuneLayout()
        {
            if (runeLayoutRows == cachedRows && runeLayoutColumns == cachedCols) return;
            runeLayoutRows = cachedRows; runeLayoutColumns = cachedCols;
            detailedRuneCells.Clear(); detailedRuneSet.Clear();
            if (cachedRows <= 0 || cachedCols <= 0) return;
            List<int> candidates = new List<int>(cachedRows * cachedCols);
            for (int i = 0; i < cachedRows * cachedCols; i++) candidates.Add(i);
            float cx = (cachedCols - 1) * 0.5f, cz = (cachedRows - 1) * 0.5f;
            candidates.Sort(delegate(int a, int b) { int ax = a % cachedCols, ay = a / cachedCols, bx = b % cachedCols, by = b / cachedCols; float da = (ax - cx) * (ax - cx) + (ay - cz) * (ay - cz); float db = (bx - cx) * (bx - cx) + (by - cz) * (by - cz); int result = da.CompareTo(db); return result != 0 ? result : a.CompareTo(b); });
            // Grids over 100 cells get 16 detailed runes, smaller ones up to 36. A 6x6 grid
            // therefore has every cell detailed, and the batched mesh stays hidden.
            int limit = Math.Min(candidates.Count, cachedRows * cachedCols > 100 ? 16 : DetailedRuneBudget);
            for (int i = 0; i < limit; i++) { detailedRuneCells.Add(candidates[i]); detailedRuneSet.Add(candidates[i]); }
        }
        /// <summary>
        /// Runs at most every 0.22 s and creates no more than six new rune objects per call. When
        /// that limit is hit, the next update is pulled forward to 0.018 s so creation continues
        /// over the following Ticks.
        /// </summary>
        private void UpdateDetailedRunes()
        {
            nextDetailedRuneUpdate = Time.unscaledTime + 0.22f;
            if (!show || cached.Count == 0) { HideMarkers(); return; }
            EnsureStableRuneLayout();
            int creationBudget = 6;
            for (int runePosition = 0; runePosition < detailedRuneCells.Count; runePosition++)
            {
                int cell = detailedRuneCells[runePosition];
                if (cell >= cached.Count) continue;
                while (detailedRunes.Count <= runePosition) detailedRunes.Add(null);
                GameObject rune = detailedRunes[runePosition];
                if (rune == null)
                {
                    if (creationBudget <= 0) { nextDetailedRuneUpdate = Time.unscaledTime + 0.018f; continue; }
                    creationBudget--;
                    rune = RunicWorldMarker.Create("Hackheim_Farm_Cell_" + cell, "farm_runes", "", cell * 0.37f);
                    detailedRunes[runePosition] = rune;
                }
                RunicWorldMarker marker = rune.GetComponent<RunicWorldMarker>();
                if (marker != null)
                {
                    // Cells whose terrain sample failed keep their rune but hide it.
                    bool visible = cell < cachedValid.Count && cachedValid[cell];
                    if (visible) marker.SetTarget(cached[cell]);
                    marker.SetVisible(visible);
                }
            }
            // Hides runes beyond the current layout, for example when a grid grows past 100 cells
            // and the layout drops from 36 cells to 16.
            for (int runePosition = detailedRuneCells.Count; runePosition < detailedRunes.Count; runePosition++) { GameObject rune = detailedRunes[runePosition]; if (rune != null) { RunicWorldMarker marker = rune.GetComponent<RunicWorldMarker>(); if (marker != null) marker.SetVisible(false); } }
        }
        /// <summary>
        /// Merges every valid cell that has no detailed rune into one mesh placed at the anchor,
        /// using the shared rune shape and a single submesh.
        /// </summary>
        private void RebuildFarRunes()
        {
            EnsureStableRuneLayout();
            // If every cell already has a detailed rune, or no renderer could be created, the
            // batched mesh is hidden instead.
            if (!show || cached.Count <= detailedRuneCells.Count || !EnsureMarkers()) { if (markerRoot != null) markerRoot.SetActive(false); return; }
            if (sharedRuneVertices == null || sharedRuneTriangles == null) { Mesh source = RunicWorldMarker.SharedToolRuneMesh("farm_runes"); sharedRuneVertices = source.vertices; sharedRuneTriangles = source.triangles; }
            markerVertices.Clear(); glowIndices.Clear();
            for (int i = 0; i < cached.Count; i++)
            {
                if (detailedRuneSet.Contains(i) || i >= cachedValid.Count || !cachedValid[i]) continue;
                // In grids over 100 cells the batched runes are drawn at about half size and
                // lower, 0.38 scale at 0.48 m instead of 0.75 at 1 m.
                bool many = cached.Count > 100;
                // Vertices are stored relative to the anchor because markerRoot is moved to the
                // anchor below.
                Vector3 offset = cached[i] - anchor + Vector3.up * (many ? 0.48f : 1f);
                float scale = many ? 0.38f : 0.75f;
                int first = markerVertices.Count;
                for (int v = 0; v < sharedRuneVertices.Length; v++) markerVertices.Add(offset + sharedRuneVertices[v] * scale);
                for (int t = 0; t < sharedRuneTriangles.Length; t++) glowIndices.Add(first + sharedRuneTriangles[t]);
            }
            markerMesh.Clear();
            // An empty index list means every remaining cell was invalid, so the root is hidden
            // rather than left showing an empty mesh.
            if (glowIndices.Count == 0) { markerRoot.SetActive(false); return; }
            markerMesh.SetVertices(markerVertices);
            markerMesh.SetTriangles(glowIndices, 0);
            markerMesh.RecalculateBounds();
            markerRoot.transform.position = anchor;
            if (!markerRoot.activeSelf) markerRoot.SetActive(true);
        }

        /// <summary>
        /// Destroys every created object and resets the layout and shared-mesh caches, so the next
        /// use rebuilds everything from scratch.
        /// </summary>
        internal void ClearMarkers()
        {
            foreach (GameObject rune in detailedRunes) if (rune != null) UnityEngine.Object.Destroy(rune);
            detailedRunes.Clear();
            if (markerRoot != null) UnityEngine.Object.Destroy(markerRoot);
            if (markerMesh != null) UnityEngine.Object.Destroy(markerMesh);
            if (markerOutline != null) UnityEngine.Object.Destroy(markerOutline);
            if (markerGlow != null) UnityEngine.Object.Destroy(markerGlow);
            markerRoot = null; markerMesh = null; markerOutline = null; markerGlow = null;
            grownPlants.Cleanup(); lastPlantPrefab = null; grownPrefab = null;
            cached.Clear(); cachedValid.Clear();
            detailedRuneCells.Clear(); detailedRuneSet.Clear(); runeLayoutRows = -1; runeLayoutColumns = -1;
            sharedRuneVertices = null; sharedRuneTriangles = null;
        }

        /// <summary>
        /// Creates the root, mesh and both materials once, trying three shaders in turn. It returns
        /// false only when none of the shaders is found. DontSave keeps these objects out of saved
        /// scenes.
        /// </summary>
        private bool EnsureMarkers()
        {
            if (markerRoot != null) return true;
            Shader shader = Shader.Find("Unlit/Color");
            if (shader == null) shader = Shader.Find("Sprites/Default");
            if (shader == null) shader = Shader.Find("Standard");
            if (shader == null) return false;
            markerRoot = new GameObject("Hackheim_Farming_3D_Grid_LocalOnly");
            markerRoot.hideFlags = HideFlags.DontSave;
            markerMesh = new Mesh(); markerMesh.name = "Hackheim_Farming_Batched_3D_Markers"; markerMesh.hideFlags = HideFlags.DontSave;
            markerRoot.AddComponent<MeshFilter>().sharedMesh = markerMesh;
            markerOutline = new Material(shader); markerOutline.name = "Hackheim_Farm_Dark_Outline"; markerOutline.color = Color.Lerp(CurrentMarkerColor, Color.black, 0.83f); markerOutline.hideFlags = HideFlags.DontSave;
            markerGlow = new Material(shader); markerGlow.name = "Hackheim_Farm_Bright_Cyan"; markerGlow.color = CurrentMarkerColor; markerGlow.hideFlags = HideFlags.DontSave;
            MeshRenderer renderer = markerRoot.AddComponent<MeshRenderer>();
            // The renderer is given only the glow material.
            renderer.sharedMaterial = markerGlow;
            renderer.receiveShadows = false;
            return true;
        }


        /// <summary>
        /// Adds the sides of a hexagonal prism: 12 vertices as bottom and top pairs at 60-degree
        /// steps, and two triangles per side with no end caps.
        /// </summary>
        private void AddStake(Vector3 basePos, float radius, float height, List<int> faces)
        {
            int first = markerVertices.Count;
            for (int i = 0; i < 6; i++)
            {
                float angle = i * Mathf.PI / 3f;
                float x = Mathf.Sin(angle) * radius, z = Mathf.Cos(angle) * radius;
                markerVertices.Add(basePos + new Vector3(x, 0, z));
                markerVertices.Add(basePos + new Vector3(x, height, z));
            }
            for (int i = 0; i < 6; i++) { int a = first + 2 * i, b = first + 2 * ((i + 1) % 6); faces.Add(a); faces.Add(b); faces.Add(a + 1); faces.Add(a + 1); faces.Add(b); faces.Add(b + 1); }
        }

        /// <summary>
        /// Adds a six-vertex double pyramid whose middle ring is squashed to 0.45 of the radius
        /// along z, giving eight triangles.
        /// </summary>
        private void AddBeacon(Vector3 pos, float radius, List<int> faces)
        {
            int first = markerVertices.Count;
            markerVertices.Add(pos + Vector3.up * radius * 1.5f);
            markerVertices.Add(pos + new Vector3(radius, 0, 0));
            markerVertices.Add(pos + new Vector3(0, 0, radius * 0.45f));
            markerVertices.Add(pos + new Vector3(-radius, 0, 0));
            markerVertices.Add(pos + new Vector3(0, 0, -radius * 0.45f));
            markerVertices.Add(pos - Vector3.up * radius * 1.5f);
            int[] order = { 0, 1, 2, 0, 2, 3, 0, 3, 4, 0, 4, 1, 5, 2, 1, 5, 3, 2, 5, 4, 3, 5, 1, 4 };
            foreach (int id in order) faces.Add(first + id);
        }

        /// <summary>
        /// Builds a bar of the given width from one 2D point to another in the local XY plane,
        /// rotated about Y by angle degrees. Front and back quads at z ±0.12 use opposite winding
        /// so the stroke shows from both sides.
        /// </summary>
        private void AddRuneStroke(Vector3 p, Vector2 from, Vector2 to, float width, float angle, List<int> faces)
        {
            Vector2 dir = (to - from).normalized * width * 0.5f, normal = new Vector2(-dir.y, dir.x);
            Quaternion rot = Quaternion.Euler(0, angle, 0);
            int first = markerVertices.Count;
            for (int z = 0; z < 2; z++)
            {
                float dz = z == 0 ? 0.12f : -0.12f;
                markerVertices.Add(p + rot * new Vector3(from.x - normal.x, from.y - normal.y, dz));
                markerVertices.Add(p + rot * new Vector3(from.x + normal.x, from.y + normal.y, dz));
                markerVertices.Add(p + rot * new Vector3(to.x + normal.x, to.y + normal.y, dz));
                markerVertices.Add(p + rot * new Vector3(to.x - normal.x, to.y - normal.y, dz));
                int i = first + z * 4;
                if (z == 0) { faces.Add(i); faces.Add(i + 1); faces.Add(i + 2); faces.Add(i); faces.Add(i + 2); faces.Add(i + 3); }
                else { faces.Add(i); faces.Add(i + 2); faces.Add(i + 1); faces.Add(i); faces.Add(i + 3); faces.Add(i + 2); }
            }
        }

        /// <summary>
        /// Five connected strokes, each 0.05 wide, form a closed glyph about 0.27 by 0.38 in local
        /// units.
        /// </summary>
        private void AddRune(Vector3 p, float angle, List<int> faces)
        {
            AddRuneStroke(p, new Vector2(-.13f, -.19f), new Vector2(-.13f, .19f), .05f, angle, faces);
            AddRuneStroke(p, new Vector2(-.13f, .19f), new Vector2(.14f, .09f), .05f, angle, faces);
            AddRuneStroke(p, new Vector2(.14f, .09f), new Vector2(-.13f, .0f), .05f, angle, faces);
            AddRuneStroke(p, new Vector2(-.13f, .0f), new Vector2(.14f, -.1f), .05f, angle, faces);
            AddRuneStroke(p, new Vector2(.14f, -.1f), new Vector2(-.13f, -.19f), .05f, angle, faces);
        }

        /// <summary>
        /// Builds a two-submesh mesh with one stake and beacon per cell: dark parts go in submesh
        /// 0, and the inner stake and rune go in submesh 1. Each cell's rune is turned 31 degrees
        /// more than the previous one.
        /// </summary>
        private void RebuildMarkers()
        {
            if (!show || cached.Count == 0) { HideMarkers(); return; }
            if (!EnsureMarkers()) return;
            markerVertices.Clear(); outlineIndices.Clear(); glowIndices.Clear();
            int index = 0;
            foreach (Vector3 world in cached)
            {
                Vector3 p = world - anchor;
                float angle = index * 31f; index++;
                AddStake(p, 0.095f, 0.70f, outlineIndices);
                AddStake(p + Vector3.up * 0.015f, 0.052f, 0.68f, glowIndices);
                Vector3 beacon = p + Vector3.up * 0.94f;
                AddBeacon(beacon, 0.20f, outlineIndices);
                AddRune(beacon, angle, glowIndices);
            }
            markerMesh.Clear();
            markerMesh.SetVertices(markerVertices);
            markerMesh.subMeshCount = 2;
            markerMesh.SetTriangles(outlineIndices, 0);
            markerMesh.SetTriangles(glowIndices, 1);
            markerMesh.RecalculateNormals();
            markerMesh.RecalculateBounds();
            markerRoot.transform.position = anchor;
            if (!markerRoot.activeSelf) markerRoot.SetActive(true);
        }

        private void HideGrowthPreview() { grownPlants.Hide(); }

        /// <summary>
        /// Returns the first non-null grown model, either listed directly in m_grownPrefabs or
        /// found through an entry's m_prefab, and otherwise m_grownPrefab. The result is null when
        /// no Plant component is present.
        /// </summary>
        private static GameObject ResolveGrownPrefab(GameObject plantedPrefab)
        {
            if (plantedPrefab == null) return null;
            Type plantType = GameBridge.Type("Plant");
            Component plant = plantType == null ? null : plantedPrefab.GetComponent(plantType);
            if (plant == null) return null;
            IEnumerable grown = GameBridge.Get(plant, "m_grownPrefabs") as IEnumerable;
            if (grown != null)
                foreach (object item in grown)
                {
                    GameObject prefab = item as GameObject ?? GameBridge.Get(item, "m_prefab") as GameObject;
                    if (prefab != null) return prefab;
                }
            return GameBridge.Get(plant, "m_grownPrefab") as GameObject;
        }

        /// <summary>
        /// Limited to one refresh every 0.15 s. The ghosts are hidden when the selected crop has no
        /// grown model.
        /// </summary>
        private void RefreshGrowthPreview()
        {
            if (!show || !batchMode || cached.Count == 0) { HideGrowthPreview(); return; }
            if (Time.unscaledTime < nextGrowthPreviewRefresh) return;
            nextGrowthPreviewRefresh = Time.unscaledTime + 0.15f;
            GameObject selectedPlant = FindSelectedCropPrefab();
            if (selectedPlant != lastPlantPrefab) { lastPlantPrefab = selectedPlant; grownPrefab = ResolveGrownPrefab(selectedPlant); }
            if (grownPrefab == null) { HideGrowthPreview(); return; }
            growthPositions.Clear();
            // Removes the 0.12 m marker lift so the ghosts stand on the ground, and skips invalid
            // cells.
            for (int i = 0; i < cached.Count; i++) if (i < cachedValid.Count && cachedValid[i]) growthPositions.Add(cached[i] - Vector3.up * 0.12f);
            grownPlants.Display(grownPrefab, growthPositions, Plugin.Instance == null ? null : Plugin.Instance.VisualMarkers);
        }
        /// <summary>
        /// Scans the prefab dictionary on every call for a case-insensitive name match that carries
        /// both Plant and ZNetView, so a prefab without ZNetView counts as not found.
        /// </summary>
        private GameObject FindSelectedCropPrefab()
        {
            if (crops.Count == 0 || selection < 0 || selection >= crops.Count) return null;
            string expected = crops[selection].Id;
            object zNetScene = GameBridge.Get(GameBridge.Type("ZNetScene"), "instance") ?? GameBridge.Get(GameBridge.Type("ZNetScene"), "m_instance");
            IDictionary prefabs = GameBridge.Get(zNetScene, "m_namedPrefabs") as IDictionary;
            if (prefabs == null) return null;
            Type plantType = GameBridge.Type("Plant"), netType = GameBridge.Type("ZNetView");
            if (plantType == null || netType == null) return null;
            foreach (DictionaryEntry entry in prefabs)
            {
                GameObject prefab = entry.Value as GameObject;
                if (prefab != null && string.Equals(prefab.name, expected, StringComparison.OrdinalIgnoreCase) && prefab.GetComponent(plantType) != null && prefab.GetComponent(netType) != null) return prefab;
            }
            return null;
        }
        /// <summary>
        /// Checks run in this order: no active work, a present player, terrain permission for
        /// non-owners, a built grid, a loaded prefab and at least one valid cell. Only then does
        /// the confirmation step run.
        /// </summary>
        private void StartMassPlanting(Plugin plugin)
        {
            if (planting || plugin.IsWorkActive) { plugin.Warn(plugin.T("Сначала закончи текущую операцию.", "Finish the active batch first.")); return; }
            if (GameBridge.Player() == null) return;
            if (!GameBridge.IsWorldOwner() && !plugin.TerrainAccess.Allowed("farming")) { plugin.TerrainAccess.Request("farming"); return; }
            if (!show || cached.Count == 0) { plugin.Warn(plugin.T("Включи сетку и наведи прицел на грунт.", "Enable the grid and aim at the ground.")); return; }
            GameObject prefab = FindSelectedCropPrefab();
            if (prefab == null) { plugin.Warn(plugin.T("Выбранное растение не найдено в префабах мира.", "Selected crop prefab is not loaded in the world.")); return; }
            int count = 0;
            // Counts valid cells but stops at 400, so larger valid sets plant only their first 400
            // cells in row-major order.
            for (int i = 0; i < cached.Count && count < 400; i++) if (i < cachedValid.Count && cachedValid[i]) count++;
            if (count == 0) { plugin.Warn(plugin.T("Нет пригодных точек посадки.", "No valid planting cells.")); return; }
            // The stamp covers the prefab, cell count, anchor x and z to 0.1 m, and spacing.
            // Moving or resizing the grid between the two clicks asks for confirmation again.
            string stamp = prefab.name + "|" + count + "|" + anchor.x.ToString("0.0") + "|" + anchor.z.ToString("0.0") + "|" + spacing.ToString("0.0");
            // The first request, or any request after the 10-second window, only arms the
            // confirmation and returns.
            if (plantingConfirmStamp != stamp || Time.unscaledTime > plantingConfirmUntil)
            {
                plantingConfirmStamp = stamp;
                plantingConfirmUntil = Time.unscaledTime + 10f;
                plugin.Report(plugin.T("Подтверди творческую посадку ", "Confirm creative placement of ") + count + plugin.T(" растений повторным нажатием за 10 секунд.", " crops by clicking again within 10 seconds.") + (count > 100 ? plugin.T(" Внимание: более 100 растений могут снизить FPS.", " Warning: planting over 100 crops can reduce FPS.") : ""));
                return;
            }
            plugin.ClearConfirmationToast();
            // A non-owner sends the grid parameters rather than the cell list and resets the
            // stamp, so the next request needs a new confirmation.
            if (!GameBridge.IsWorldOwner())
            {
                plantingConfirmStamp = "";
                plugin.HostActions.RequestCropPlant(prefab.name, columns, rows, spacing, anchor, heading);
                return;
            }
            plantingQueue.Clear();
            // Queues the first count valid cells, which matches the capped count shown in the
            // confirmation message.
            for (int i = 0; i < cached.Count && plantingQueue.Count < count; i++) if (i < cachedValid.Count && cachedValid[i]) plantingQueue.Add(cached[i]);
            plantingPrefab = prefab;
            plantingIndex = 0; plantedTotal = 0; plantingErrors = 0;
            planting = true;
            plantingConfirmStamp = "";
            plugin.BeginWork(plugin.T("Пакетная посадка", "Batch planting"), plugin.T("Размещение растений", "Placing plants"), plantingQueue.Count);
        }

        /// <summary>
        /// Draws the panel and keeps the crop list, sort order, spacing, grid size and lock state
        /// in step with the user's choices.
        /// </summary>
        internal void Draw(Plugin plugin)
        {
            bool nextShow = plugin.ModeToggle(show, plugin.T("ВКЛЮЧИТЬ фермерскую сетку и 3D-предпросмотр", "ENABLE farming grid and 3D preview"));
            if (nextShow != show) SetMode(nextShow);
            GUILayout.Label(plugin.T("ФЕРМЕРСТВО — СЕТКА ПОСАДКИ", "FARMING — PLANT SPACING GRID"));
            GUILayout.Label(plugin.T("Яркие 3D-метки показывают места посадки даже днём. Сажай обычным культиватором.", "Bright 3D beacons show planting locations in daylight. Plant with a normal cultivator."));
            // Rescans when the list is empty, the 30-second timer has expired, or the localization
            // revision changed.
            if (crops.Count == 0 || Time.unscaledTime > nextScan || localeRevision != PrefabLocalization.Revision) Refresh();
            if (crops.Count == 0) return;
            // After a language switch, re-sorts by the active language's names and finds the
            // previously selected crop again by its Id.
            if (lastLanguageRussian != plugin.RU)
            {
                string selectedId = crops[Mathf.Clamp(selection, 0, crops.Count - 1)].Id;
                crops.Sort((a, b) => string.Compare(plugin.RU ? a.Russian : a.English, plugin.RU ? b.Russian : b.English, StringComparison.OrdinalIgnoreCase));
                selection = Mathf.Max(0, crops.FindIndex(c => c.Id == selectedId));
                lastLanguageRussian = plugin.RU;
            }
            List<string> names = new List<string>();
            // Only the first 60 names are offered, so crops sorted after them cannot be selected
            // here.
            for (int i = 0; i < crops.Count && i < 60; i++) names.Add(plugin.RU ? crops[i].Russian : crops[i].English);
            int previousSelection = selection;
            selection = GUILayout.SelectionGrid(Mathf.Clamp(selection, 0, names.Count - 1), names.ToArray(), 4);
            // Choosing another crop resets spacing to twice its radius plus 0.1 with a 1 m floor,
            // discarding any typed value.
            if (selection != previousSelection) { spacing = Mathf.Max(1f, crops[selection].Radius * 2f + 0.1f); customSpacing = spacing.ToString("0.0", CultureInfo.InvariantCulture); }
            // The suggestion's floor is 0.5 m, lower than the 1 m default. With a radius of 0.2,
            // the default is 1.0, yet a typed 0.6 is accepted.
            float suggested = Mathf.Max(0.5f, crops[selection].Radius * 2f + 0.1f);
            GUILayout.Label(plugin.T("Рекомендуемый шаг, м: ", "Suggested pitch, m: ") + suggested.ToString("0.0", CultureInfo.InvariantCulture) + " | m_growRadius = " + crops[selection].Radius.ToString("0.0", CultureInfo.InvariantCulture));
            GUILayout.BeginHorizontal(); GUILayout.Label(plugin.T("Шаг сетки, м", "Grid pitch, m"), GUILayout.Width(125)); customSpacing = GUILayout.TextField(customSpacing, GUILayout.Width(70));
            // A comma is read as a decimal point. Unparsable or out-of-range text leaves spacing
            // at its previous value.
            if (float.TryParse(customSpacing.Replace(',', '.'), System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out float typed) && typed >= suggested && typed <= 10) spacing = typed; GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal(); GUILayout.Label(plugin.T("X: ", "X: ") + columns, GUILayout.Width(55)); columns = Mathf.RoundToInt(GUILayout.HorizontalSlider(columns, 1, 20));
            GUILayout.Label(plugin.T("Y: ", "Y: ") + rows, GUILayout.Width(55)); rows = Mathf.RoundToInt(GUILayout.HorizontalSlider(rows, 1, 20)); GUILayout.EndHorizontal();
            // Area is measured between the outermost cell centres; 6 columns at 1.1 m span 5.5 m.
            GUILayout.Label(plugin.T("Зона: ", "Area: ") + ((columns - 1) * spacing).ToString("0.0") + "×" + ((rows - 1) * spacing).ToString("0.0") + " m");
            GUILayout.BeginHorizontal(); if (GUILayout.Button(anchored ? plugin.T("Отвязать сетку от координат", "Unlock grid from coordinates") : plugin.T("Закрепить сетку по прицелу", "Lock grid at crosshair"), GUILayout.Height(27))) ToggleAnchor(plugin); GUILayout.EndHorizontal();
            GUILayout.Label(anchored ? plugin.T("ЗАКРЕПЛЕНО: ", "LOCKED: ") + FixedCoordinates : plugin.T("Сетка следует за прицелом.", "Grid follows the crosshair."));
            GUILayout.Label(plugin.T("Горячая клавиша фиксации: ЛКМ по умолчанию (можно переназначить).", "Grid anchor hotkey: LMB by default (rebind in Settings)."));
            GUILayout.Label(plugin.T("Шаг зависит от действительного радиуса роста. Грунт нужно заранее вспахать; учитывай биом и препятствия.", "Spacing uses prefab grow radius when available. Cultivate ground and respect biome/obstructions."));
            GUILayout.Space(6);
            GUILayout.Label(plugin.T("ПАКЕТНАЯ ПОСАДКА · ТВОРЧЕСКИЙ РЕЖИМ (ТЕСТ)", "BATCH PLANTING · CREATIVE MODE (TEST)"));
            bool nextBatchMode = plugin.ModeToggle(batchMode, plugin.T("Включить пакетную посадку и 3D-проекции выросших растений", "Enable batch planting and 3D projections of grown crops"));
            if (nextBatchMode != batchMode) { batchMode = nextBatchMode; nextGrowthPreviewRefresh = 0f; if (!batchMode) HideGrowthPreview(); plugin.ShowInfo(batchMode ? plugin.T("Пакетная посадка включена. Shift+ЛКМ — посадить по сетке.", "Batch planting enabled. Shift+LMB to plant the grid.") : plugin.T("Пакетная посадка выключена.", "Batch planting disabled.")); }
            GUILayout.Label(plugin.T("Полупрозрачные проекции используют реальные префабы выросших растений. Если взрослая модель не найдена, подмена конусами не производится.", "Translucent projections use actual grown plant prefabs. No fake cones appear when a grown model is unavailable."));
            GUILayout.Label(plugin.T("Создаёт выбранные растения в 400 точках сетки максимум, без расхода семян. При большом количестве возможны просадки FPS.", "Creates crops at up to 400 grid points without seed costs. Does not replace vanilla cultivator planting."));
            // The plant button is disabled while planting, and the stop button is enabled only
            // while planting; GUI.enabled is restored afterwards.
            GUI.enabled = !planting;
            if (GUILayout.Button(plugin.T("ПОСАДИТЬ ПО СЕТКЕ (2 НАЖАТИЯ)", "PLANT GRID (CONFIRM TWICE)"), GUILayout.Height(30))) TriggerBatchPlanting(plugin);
            GUI.enabled = planting;
            // Stopping empties the queue but leaves already spawned plants and the counters as
            // they are.
            if (GUILayout.Button(plugin.T("Остановить посадку", "Stop planting"))) { planting = false; plantingQueue.Clear(); plugin.CancelWork(plugin.T("Посадка остановлена: уже посаженные растения останутся.", "Planting stopped: existing crops remain.")); }
            GUI.enabled = true;
        }

        internal void DrawPreview() { }
    }
}
