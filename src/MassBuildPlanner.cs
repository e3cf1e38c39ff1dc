/*
 * Plans and places many copies of one building-piece prefab between two aimed ground points, A and
 * B, in line, floor-grid, perimeter or ring layouts. Buttons, hotkeys and the drag binding with
 * the mouse set the points, the rotation and the piece. Each change rebuilds a preview list of
 * positions and rotations, which DrawPreview shows as screen dots with a zone fill, or as ghost
 * pieces for floors. Start needs a second click within 10 seconds on an unchanged plan. The host
 * then copies the preview into a queue that Tick instantiates in small timed batches, while a
 * guest sends only the parameters, which the host rebuilds through CreateServerPlan with the same
 * limits. Created objects are recorded so Undo can destroy them through their network views, and
 * only a complete undo makes Redo of the same plan available.
 */
using System; using System.Collections; using System.Collections.Generic; using System.IO; using System.Globalization; using System.Reflection; using System.Security.Cryptography; using System.Threading; using System.Text; using System.Text.RegularExpressions; using BepInEx; using BepInEx.Configuration; using HarmonyLib; using UnityEngine; using UnityEngine.SceneManagement;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;
namespace WeltaVik
{
    // Single-area mass build planner. The host instantiates ordinary piece
    // prefabs in small batches; guests ask the host to build a validated plan.
    internal sealed class MassBuildPlanner
    {
        /// <summary>
        /// Catalogue filled by Refresh: prefabs whose label passes StructuralName and that carry
        /// both Piece and ZNetView components, de-duplicated by label and sorted by it.
        /// </summary>
        private readonly List<GameObject> pieces = new List<GameObject>();
        /// <summary>
        /// Planned pieces for the current parameters, already rotated by the selection yaw; every
        /// BuildPreview clears and refills it, and AddPreview stops adding at 4096.
        /// </summary>
        private readonly List<PlannedPiece> preview = new List<PlannedPiece>();
        private readonly ZoneFillPreview plannedZone = CreateZoneFill();
        private readonly MassGhostPreview floorGhosts = new MassGhostPreview();

        /// <summary>
        /// Bumped on every rebuild or clear of the preview; DrawPreview compares it with
        /// lastGhostVersion so floor ghosts are rebuilt only after the plan changes.
        /// </summary>
        private int previewVersion;

        /// <summary>
        /// Starts at -1 so the first floor draw always builds ghosts; drag start resets it to -1
        /// for the same reason.
        /// </summary>
        private int lastGhostVersion = -1;
        private GameObject markerA, markerB;
        /// <summary>
        /// Copy of the preview (or of the redo plan) consumed by Tick through index, so editing the
        /// preview during a build does not change what is spawned.
        /// </summary>
        private readonly List<PlannedPiece> queue = new List<PlannedPiece>();
        /// <summary>
        /// Objects spawned by the latest build or redo, in spawn order; TickUndo removes each one
        /// it destroys, so entries it skips stay for a later undo.
        /// </summary>
        private readonly List<GameObject> lastCreated = new List<GameObject>();
        /// <summary>
        /// successfulPlacementPlan holds, in the same order as lastCreated, the plan entries whose
        /// Instantiate returned an object; redoPlan is copied from it only after a complete undo.
        /// </summary>
        private readonly List<PlannedPiece> successfulPlacementPlan = new List<PlannedPiece>(), redoPlan = new List<PlannedPiece>();
        private GameObject redoPrefab;
        /// <summary>
        /// Network manager instance captured when the build started; Redo and TickUndo compare it
        /// by reference with the current one to detect a different world.
        /// </summary>
        private object redoWorld;
        private bool redoReady;
        private float redoUntil;
        /// <summary>
        /// Confirmation key for Redo: redo plan size plus world hash, checked together with the
        /// redoUntil deadline.
        /// </summary>
        private string redoStamp = "";
        private object createdWorld;
        private bool undoing;
        /// <summary>
        /// undoIndex walks undoQueue; undone and undoSkipped feed the final report and the decision
        /// whether Redo becomes available.
        /// </summary>
        private int undoIndex, undone, undoSkipped;
        private float undoUntil;
        /// <summary>
        /// Filled newest first from lastCreated when an undo is confirmed.
        /// </summary>
        private readonly List<GameObject> undoQueue = new List<GameObject>();
        /// <summary>
        /// Pending undo key: "GUEST_UNDO" on a guest, or live piece count plus world hash on the
        /// host.
        /// </summary>
        private string undoStamp = "";

        private Vector2 scroll;
        private string search = "", selectedName = "", info = "";
        /// <summary>
        /// Endpoints stored unrotated in world space; yaw is applied about their midpoint both in
        /// AddPreview and when drawing markers and fill.
        /// </summary>
        private Vector3 a, b;
        /// <summary>
        /// hasB means B is committed; when followUncommittedB is set, B still tracks the crosshair
        /// between marking A and committing B, feeding a live preview.
        /// </summary>
        private bool hasA, hasB, armed, dragging, rotating, placing, previewTruncated, followUncommittedB = true;
        /// <summary>
        /// Extra facing in steps of 90 degrees chosen in Draw, applied after the automatic piece
        /// orientation.
        /// </summary>
        private float extraPieceYaw;
        private string floorPitchXText = "0", floorPitchZText = "0";
        /// <summary>
        /// Manual floor grid pitch in metres; 0 on an axis means the prefab footprint is used
        /// instead.
        /// </summary>
        private float floorPitchXOverride, floorPitchZOverride;
        /// <summary>
        /// footprintCache may come from a size in the prefab label; rawOrientationFootprint is
        /// measured from meshes only and decides the automatic -90 degree turn.
        /// </summary>
        private Vector2 footprintCache = new Vector2(2f, 2f), rawOrientationFootprint = new Vector2(2f, 2f);
        /// <summary>
        /// Instance ID of the prefab whose footprints are cached; GetFootprint recomputes when the
        /// selection's ID differs.
        /// </summary>
        private int footprintPrefabId;
        /// <summary>
        /// shape indexes the labels in Draw: 0 wall, 1 floor, 2 beam, 3 roof, 4 perimeter, 5 ring.
        /// index is the next queue entry; placed and failed count the current run.
        /// </summary>
        private int shape, rows = 1, index, placed, failed;
        /// <summary>
        /// spacing is kept between 0.5 and 4 metres and yaw in degrees; the next* fields and
        /// confirmUntil are deadlines in unscaled time.
        /// </summary>
        private float spacing = 2f, yaw, nextCatalog, nextPreview, nextBuildBatch, confirmUntil;
        /// <summary>
        /// Stamp of the plan awaiting its second Build click; cleared by most parameter changes so
        /// a changed plan must be confirmed again.
        /// </summary>
        private string confirmation = "";
        /// <summary>
        /// placingPrefab is fixed when a run starts, so changing the selection during a build does
        /// not change what Tick spawns.
        /// </summary>
        private GameObject selectedPrefab, placingPrefab;
        private struct PlannedPiece { internal Vector3 Position; internal Quaternion Rotation; }
        internal struct ServerPlacement { internal Vector3 Position; internal Quaternion Rotation; }

        /// <summary>
        /// Host-side rebuild of a guest's request. It rejects out-of-range input, prefabs without
        /// Piece and ZNetView components, and labels that are not structural or do not fit the
        /// shape, then returns the fresh planner's preview, or null. Because the throwaway planner
        /// keeps zero floor-pitch overrides and zero extra yaw, guests always get the automatic
        /// floor pitch and default facing.
        /// </summary>
        internal static List<ServerPlacement> CreateServerPlan(GameObject prefab, Vector3 a, Vector3 b, int shape, int rows,
            float spacing, float yaw)
        {
            // NaN and infinities are tested explicitly because every comparison with NaN is false,
            // so a NaN spacing or yaw would slip through the range checks alone.
            if (prefab == null || shape < 0 || shape > 5 || rows < 1 || rows > 16 ||
                float.IsNaN(spacing) || float.IsInfinity(spacing) || spacing < .5f || spacing > 4f ||
                float.IsNaN(yaw) || float.IsInfinity(yaw) || yaw < 0f || yaw > 360f ||
                Vector3.Distance(a, b) > 60f) return null;

            Type pieceType = GameBridge.Type("Piece"), zType = GameBridge.Type("ZNetView");
            if (pieceType == null || zType == null || prefab.GetComponent(pieceType) == null || prefab.GetComponent(zType) == null) return null;

            // Each call uses a new planner, so no preview, confirmation or queue state from the
            // host's own planner leaks into the guest's plan.
            MassBuildPlanner planner = new MassBuildPlanner();
            planner.selectedPrefab = prefab;
            planner.selectedName = Id(prefab);
            planner.a = a; planner.b = b; planner.hasA = true; planner.hasB = true;
            planner.shape = shape; planner.rows = rows; planner.spacing = spacing; planner.yaw = yaw;
            if (!StructuralName(planner.selectedName) || !planner.MatchesShape(planner.selectedName)) return null;

            planner.BuildPreview();
            // A truncated plan is refused outright, so a guest never gets a partial build.
            if (planner.previewTruncated || planner.preview.Count < 1 || planner.preview.Count > 4096) return null;

            List<ServerPlacement> result = new List<ServerPlacement>();
            foreach (PlannedPiece piece in planner.preview)
                result.Add(new ServerPlacement { Position = piece.Position, Rotation = piece.Rotation });
            return result;
        }

        /// <summary>
        /// Shows where an endpoint ends up after the selection yaw. Example: A=(0,0,0), B=(10,0,0),
        /// yaw 90: the centre is (5,0,0), A's offset (-5,0,0) turns to (0,0,5), so A is drawn at
        /// (5,0,5).
        /// </summary>
        private Vector3 RotatedEndpoint(Vector3 point)
        {
            if (!hasA || !hasB) return point;
            Vector3 center = (a + b) * .5f;
            return center + (Quaternion.Euler(0f, yaw, 0f) * (point - center));
        }
        // While the drag binding is held in planning mode, the planning drag
        // owns the left mouse button.
        internal bool DragCapturesPrimary { get { return dragging || (armed && DragHeld(Plugin.Instance) && Input.GetMouseButton(0)); } }

        /// <summary>
        /// Static because it runs in a field initializer, where instance members are not available.
        /// </summary>
        private static ZoneFillPreview CreateZoneFill()
        { ZoneFillPreview z = new ZoneFillPreview(); z.SetColourKey("mass_fill"); return z; }
        /// <summary>
        /// Called from DrawPreview on every draw: creates each marker lazily the first time it is
        /// needed, then moves and shows or hides it. Markers are only hidden here; Reset destroys
        /// them.
        /// </summary>
        private void SyncEndpointMarkers()
        {
            bool visible = armed && GameBridge.Player()!=null;
            if (visible && hasA && markerA==null) markerA = RunicWorldMarker.Create("Hackheim_Mass_Point_A","mass_a","A",.7f);
            // While A exists and B follows the crosshair, B is shown before it
            // is committed. The build preview continues to require hasB.
            if (visible && (hasB || (hasA && followUncommittedB)) && markerB==null) markerB = RunicWorldMarker.Create("Hackheim_Mass_Point_B","mass_b","B",1.7f);
            // The marker falls back to plain transform moves and SetActive when the
            // RunicWorldMarker component is missing.
            if (markerA != null)
            {
                RunicWorldMarker live = markerA.GetComponent<RunicWorldMarker>();
                if (visible && hasA)
                {
                    // The marker follows the selection rotation around its centre.
                    Vector3 p = RotatedEndpoint(a);
                    if (live != null) live.SetTarget(p); else markerA.transform.position=p;
                }
                if (live != null) live.SetVisible(visible && hasA); else markerA.SetActive(visible && hasA);
            }
            if (markerB != null)
            {
                RunicWorldMarker live = markerB.GetComponent<RunicWorldMarker>();
                bool show = visible && (hasB || (hasA && followUncommittedB));
                if (show)
                {
                    Vector3 p = RotatedEndpoint(b);
                    if (live != null) live.SetTarget(p); else markerB.transform.position=p;
                }
                if (live != null) live.SetVisible(show); else markerB.SetActive(show);
            }
        }

        /// <summary>
        /// Both footprints are computed together, so callers that only need rawOrientationFootprint
        /// (AddPreview) call this just to refresh the cache. With no selection it returns 2×2 and
        /// leaves the cache untouched.
        /// </summary>
        private Vector2 GetFootprint()
        {
            if (selectedPrefab == null) return new Vector2(2f, 2f);
            int id = selectedPrefab.GetInstanceID();
            if (footprintPrefabId != id)
            {
                footprintCache = FloorFootprint(selectedPrefab);
                rawOrientationFootprint = FloorFootprint(selectedPrefab, false);
                footprintPrefabId = id;
            }
            return footprintCache;
        }

        // Enabling activates the visual tool; disabling hides the preview and
        // stops any running queue. Pieces already placed remain.
        internal bool ModeEnabled { get { return armed; } }
        /// <summary>
        /// The visual tool is activated only on an off-to-on change. Turning the mode on rebuilds
        /// the preview and returns early; turning it off also cancels any running placement or
        /// undo, and objects already created stay.
        /// </summary>
        internal void SetMode(Plugin plugin, bool on)
        {
            if (on && !armed) plugin.ActivateVisualTool("mass");
            armed = on; dragging = false; rotating = false; confirmation = "";
            if (!on) { plannedZone.Hide(); floorGhosts.Hide(); }
            if (on)
            {
                BuildPreview();
                plugin.NotifyVisualMode("массовой стройки", "mass building", true);
                return;
            }
            if (placing)
            {
                placing = false; queue.Clear();
                plugin.EndWork(false, plugin.T("Массовая стройка выключена: оставшаяся очередь остановлена.", "Mass build disabled: remaining local queue cancelled."));
            }
            if (undoing)
            {
                undoing = false; undoQueue.Clear();
                plugin.EndWork(false, plugin.T("Отмена строительства остановлена; уже удалённое не восстановить.", "Undo cancelled; already deleted pieces cannot be recovered."));
            }
            plugin.ClearConfirmationToast();
            plugin.NotifyVisualMode("массовой стройки", "mass building", false);
        }

        /// <summary>
        /// Hotkey entry for A or B; it differs from the panel buttons only in refusing while the
        /// mode is off.
        /// </summary>
        internal void SetPoint(Plugin plugin, bool first)
        {
            if (!armed) { plugin.Warn(plugin.T("Сначала включи массовую стройку.", "Enable mass building first.")); return; }
            SetCorner(plugin, first);
        }
        /// <summary>
        /// False when the binding is not configured, so dragging then needs no key.
        /// </summary>
        private static bool DragHeld(Plugin plugin) { return plugin.MassDragKey != null && plugin.MassDragKey.Value.IsPressed(); }

        private static string Id(GameObject o) { return o == null ? "" : GameBridge.Label(o); }
        /// <summary>
        /// Substring rules on the lowercased label decide which prefabs each shape lists. Perimeter
        /// and ring reuse the wall rules, and any other shape index matches nothing.
        /// </summary>
        private bool MatchesShape(string id)
        {
            string n = (id ?? "").ToLowerInvariant();
            if (shape == 0 || shape == 4 || shape == 5) return n.Contains("wall") || n.Contains("palisade") || n.Contains("fence") || n.Contains("arch");
            if (shape == 1)
            {
                // Accept only true floor/platform pieces; never treat walls,
                // stairs or decorative light pieces as floor tiles.
                if (n.Contains("wall") || n.Contains("brazier") || n.Contains("torch") || n.Contains("light") ||
                    n.Contains("decor") || n.Contains("stair") || n.Contains("roof") || n.Contains("rail") ||
                    n.Contains("gate") || n.Contains("door") || n.Contains("piece_fire") || n.Contains("chest")) return false;
                // Example: "wood_floor_2x2" passes, while "stone_stair" or a label containing both
                // "floor" and "torch" is rejected by the exclusions above.
                return n.Contains("floor") || n.Contains("_tile_") || n.EndsWith("_tile") || n.Contains("platform");
            }
            if (shape == 2) return n.Contains("beam") || n.Contains("pole") || n.Contains("log") || n.Contains("pillar") || n.Contains("column");
            if (shape == 3) return n.Contains("roof") || n.Contains("thatch") || n.Contains("shingle") || n.Contains("ridge");
            return false;
        }

        // Accept only structural piece names, not every decorative, light or
        // container prefab.
        private static bool StructuralName(string id)
        {
            // Wider filter than MatchesShape, used to build the catalogue and to check guest
            // requests; an empty or null label is never structural.
            if (string.IsNullOrEmpty(id)) return false;
            string n = id.ToLowerInvariant();
            return n.Contains("wall") || n.Contains("floor") || n.Contains("roof") || n.Contains("thatch") ||
                n.Contains("shingle") || n.Contains("ridge") || n.Contains("platform") || n.Contains("tile") ||
                n.Contains("fence") || n.Contains("palisade") || n.Contains("column") || n.Contains("beam") ||
                n.Contains("ladder") || n.Contains("stair") || n.Contains("pole") || n.Contains("arch");
        }
        /// <summary>
        /// Reads the scene's named-prefab dictionary through GameBridge, trying the "instance"
        /// member and then "m_instance". The 30-second deadline is set first, so a failed read is
        /// also not retried by Draw until it passes. The selection is re-resolved by name
        /// afterwards and becomes null if the label is gone.
        /// </summary>
        private void Refresh()
        {
            nextCatalog = Time.unscaledTime + 30f;
            pieces.Clear();
            object zs = GameBridge.Get(GameBridge.Type("ZNetScene"),"instance") ?? GameBridge.Get(GameBridge.Type("ZNetScene"),"m_instance");
            IDictionary map = GameBridge.Get(zs,"m_namedPrefabs") as IDictionary;
            Type pieceType = GameBridge.Type("Piece"), z = GameBridge.Type("ZNetView");
            if(map==null||pieceType==null||z==null)return;
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach(DictionaryEntry entry in map)
            {
                // seen.Add is checked last, so a label is claimed only by a prefab that passed all
                // the other filters.
                GameObject o=entry.Value as GameObject; if(o==null||!StructuralName(Id(o))||o.GetComponent(pieceType)==null||o.GetComponent(z)==null||!seen.Add(Id(o)))continue;
                pieces.Add(o);
            }
            pieces.Sort((x,y)=>string.Compare(Id(x),Id(y),StringComparison.OrdinalIgnoreCase));
            selectedPrefab = null;
            foreach(GameObject o in pieces)if(Id(o)==selectedName){selectedPrefab=o;break;}
        }
        private static bool Aim(out Vector3 point)
        {
            Vector3 ignored; return TerrainGround.Aim(out point, out ignored);
        }
        /// <summary>
        /// Marking A also puts B on A and clears hasB, so B then follows the crosshair until it is
        /// committed; marking B keeps A.
        /// </summary>
        private void SetCorner(Plugin plugin, bool first)
        {
            Vector3 p; if(!Aim(out p)){plugin.Warn(plugin.T("Наведи прицел на поверхность.","Aim at the ground."));return;}
            if(first){a=p;hasA=true;hasB=false;b=p;} else {b=p;hasB=true;}
            confirmation="";BuildPreview();
            plugin.Report(plugin.T(first?"Точка A захвачена.":"Точка B захвачена.", first?"Corner A captured.":"Corner B captured."));
        }
        /// <summary>
        /// Per-frame driver. The order matters: unloaded world first, then a running undo or
        /// placement, which returns early so planning input is ignored during work, then rotation
        /// and drag input.
        /// </summary>
        internal void Tick(Plugin plugin)
        {
            // With no player, everything in flight stops and the plugin's work display is closed,
            // so no batch runs against an unloaded world.
            if(GameBridge.Player()==null){dragging=false;if(undoing){undoing=false;undoQueue.Clear();plugin.EndWork(false,plugin.T("Мир выгружен: отмена строительства остановлена.","World unloaded: undo stopped."));}if(placing){placing=false;queue.Clear();plugin.EndWork(false,plugin.T("Мир выгружен: строительство остановлено.","World unloaded: construction stopped."));}return;}
            if(undoing){TickUndo(plugin);return;}
            if(placing)
            {
                if(Time.unscaledTime < nextBuildBatch) return;
                // Batches run at most every 0.075 s with four pieces each, which is about 53
                // pieces per second, so 700 pieces take at least about 13 seconds.
                nextBuildBatch = Time.unscaledTime + .075f;
                // Host rights and the prefab are checked again for every batch, so losing them
                // mid-run stops the queue.
                if(!GameBridge.IsWorldOwner() || GameBridge.Player()==null || placingPrefab==null)
                {
                    placing=false;queue.Clear();
                    plugin.EndWork(false,plugin.T("Строительство прервано: мир/префаб/права хоста недоступны.","Mass build stopped: world, prefab or host rights unavailable."));
                    return;
                }
                int budget=4;
                while(budget-->0&&index<queue.Count)
                {
                    // index moves on before Instantiate, so an entry that throws is counted as
                    // failed and is not retried.
                    PlannedPiece p=queue[index++];
                    // Successes are appended to lastCreated and successfulPlacementPlan together,
                    // keeping the two lists aligned for Undo and Redo.
                    try{GameObject o=Object.Instantiate(placingPrefab,p.Position,p.Rotation);if(o!=null){placed++;lastCreated.Add(o);successfulPlacementPlan.Add(p);}else failed++;}
                    catch(Exception ex){failed++;plugin.LogInternalWarning("MassBuild: "+ex.Message);}
                }
                plugin.UpdateWork(plugin.T("Массовая стройка: ","Mass construction: ")+placed+plugin.T(" установлено, "," placed, ")+failed+plugin.T(" ошибок"," failed"),index,queue.Count,-1);
                // The queue is cleared at the end, while lastCreated keeps the objects for Undo.
                if(index>=queue.Count){placing=false;queue.Clear();plugin.EndWork(failed==0,plugin.T("Установлено: ","Placed: ")+placed+plugin.T(", пропущено: ",", skipped: ")+failed);info="Placed "+placed+", failed "+failed;}
                return;
            }
            // While the mode is off or the UI holds input, a drag still ends when the mouse button
            // is released: B keeps its last value and hasB copies hasA.
            if(!armed||plugin.BlocksGameInput){if(dragging&&!Input.GetMouseButton(0)){dragging=false;hasB=hasA;BuildPreview();}return;}
            // Until B is committed, it follows the crosshair and feeds the live preview.
            if(hasA&&!hasB&&followUncommittedB&&Time.unscaledTime>=nextPreview)
            {
                nextPreview=Time.unscaledTime+.08f;
                // The uncommitted B is refreshed every 0.08 s; BuildPreview(true) lets the preview
                // run without a committed B.
                Vector3 liveAim; if(Aim(out liveAim)){b=liveAim;BuildPreview(true);}
            }
            // Rotation turns 3.5 degrees per unit of raw horizontal mouse movement and wraps with
            // Mathf.Repeat. Example: yaw 358 with x=1 becomes 361.5, which wraps to 1.5.
            if(rotating)
            {
                if(!Input.GetMouseButton(1))
                {
                    rotating=false;plugin.ShowInfo(plugin.T("Поворот области: ","Selection rotation: ")+yaw.ToString("0")+"°");
                }
                else
                {
                    // The try block guards against the axis lookup throwing; x then stays 0 and
                    // nothing rotates.
                    float x=0f;try{x=Input.GetAxisRaw("Mouse X");}catch{}
                    if(Mathf.Abs(x)>.0001f)
                    {
                        yaw=Mathf.Repeat(yaw+x*3.5f,360f);confirmation="";
                        BuildPreview(true);
                    }
                }
            }
            // Holding the drag binding and pressing LMB sets A; B is committed
            // when LMB is released.
            bool dragInput=DragHeld(plugin);
            // Drag start sets A and a committed B on the same aimed point, so the preview is valid
            // at once; nextPreview=0 lets the first move update straight away.
            if(!dragging&&dragInput&&Input.GetMouseButtonDown(0)){Vector3 p;if(Aim(out p)){a=p;hasA=true;b=p;hasB=true;lastGhostVersion=-1;dragging=true;nextPreview=0f;confirmation="";BuildPreview();}else plugin.Warn(plugin.T("Выделение не начато: наведи прицел на грунт.","Cannot begin selection: aim at terrain."));}
            if(dragging)
            {
                // While held, B moves at most every 0.035 s and only when the aim has moved more
                // than 2 cm (squared distance 0.0004).
                if(Input.GetMouseButton(0)){if(Time.unscaledTime>=nextPreview){nextPreview=Time.unscaledTime+.035f;Vector3 p;if(Aim(out p)&&(p-b).sqrMagnitude>.0004f){b=p;BuildPreview();}}}
                else{Vector3 p;if(Aim(out p))b=p;hasB=hasA;dragging=false;nextPreview=0f;BuildPreview();plugin.ShowInfo(plugin.T("Точка B зафиксирована. Проверь предпросмотр перед постройкой.","Point B fixed. Review the preview before building."));}
            }
        }
        /// <summary>
        /// Measures a prefab's horizontal size. Each mesh's bounds corners are carried into the
        /// prefab root's local space and their x and z extents are taken; a label size such as
        /// "2x2" wins when allowed. If nothing is usable, it falls back to 2×2.
        /// </summary>
        private static Vector2 FloorFootprint(GameObject prefab, bool allowNameDimensions = true)
        {
            if (prefab == null) return new Vector2(2f, 2f);
            // A name dimension such as 4x4 takes precedence over mesh bounds.
            // Renderer bounds expand with rotation; use the mesh bounds in the
            // prefab's local space instead.
            bool found=false;float minX=float.PositiveInfinity,maxX=float.NegativeInfinity,minZ=float.PositiveInfinity,maxZ=float.NegativeInfinity;
            foreach(MeshFilter filter in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                if(filter==null||filter.sharedMesh==null)continue;
                Bounds local=filter.sharedMesh.bounds;Vector3 lo=local.min,hi=local.max;
                for(int ix=0;ix<2;ix++)for(int iy=0;iy<2;iy++)for(int iz=0;iz<2;iz++)
                {
                    Vector3 part=new Vector3(ix==0?lo.x:hi.x,iy==0?lo.y:hi.y,iz==0?lo.z:hi.z);
                    Vector3 rootLocal=prefab.transform.InverseTransformPoint(filter.transform.TransformPoint(part));
                    minX=Mathf.Min(minX,rootLocal.x);maxX=Mathf.Max(maxX,rootLocal.x);minZ=Mathf.Min(minZ,rootLocal.z);maxZ=Mathf.Max(maxZ,rootLocal.z);found=true;
                }
            }
            // Matches single digits 1 to 9 not next to other digits: "wood_floor_2x2" gives (2,2),
            // while "10x10" does not match.
            Match named=Regex.Match(Id(prefab)??"",@"(?<![0-9])([1-9])x([1-9])(?![0-9])",RegexOptions.IgnoreCase);
            float nx,nz;if(allowNameDimensions&&named.Success&&float.TryParse(named.Groups[1].Value,out nx)&&float.TryParse(named.Groups[2].Value,out nz))return new Vector2(nx,nz);
            if(!found)return new Vector2(2f,2f);
            float x=maxX-minX,z=maxZ-minZ;
            // Reject implausible sizes; snap near-whole sizes of at least 1m.
            if(x<.25f||z<.25f||x>15f||z>15f)return new Vector2(2f,2f);
            float rx=Mathf.Round(x), rz=Mathf.Round(z);
            // Sizes within 0.34 m of a whole number of at least 1 are snapped: 2.3 becomes 2, 2.4
            // stays 2.4, and 0.8 becomes 1 but 0.6 stays.
            if(rx>=1f&&Mathf.Abs(x-rx)<.34f)x=rx;
            if(rz>=1f&&Mathf.Abs(z-rz)<.34f)z=rz;
            return new Vector2(x,z);
        }
        /// <summary>
        /// Only arms rotation; Tick turns the selection while the right mouse button stays held and
        /// clears the flag on release.
        /// </summary>
        internal void BeginRotation(Plugin plugin)
        {
            if(!armed||!hasA||!hasB){plugin.Warn(plugin.T("Сначала выдели область.","Select a region first."));return;}
            rotating=true;confirmation="";
        }
        internal void RotateSelection(Plugin plugin)
        {
            if(!armed||!hasA||!hasB)return;
            // Each call adds 15 degrees, wrapping 345 to 0.
            yaw=Mathf.Repeat(yaw+15f,360f);confirmation="";BuildPreview();
            plugin.ShowInfo(plugin.T("Область повёрнута: ","Selection rotated: ")+yaw.ToString("0")+"°");
        }
        /// <summary>
        /// Past 4096 entries, later pieces are dropped and previewTruncated is set, which blocks
        /// both Start and CreateServerPlan.
        /// </summary>
        private void AddPreview(Vector3 position,Vector3 along)
        {
            if(preview.Count>=4096){previewTruncated=true;return;}
            if(along.sqrMagnitude<.0001f)along=Vector3.forward;
            // Non-floor pieces wider than deep are turned by -90° so their long
            // side runs along the line; the position rotates with the selection.
            GetFootprint();
            // Rotation is selection yaw, then facing along the line, then an automatic -90 degrees
            // for non-floor pieces measured wider than deep, then extraPieceYaw. Example: a wall
            // whose mesh is 4×1 gets turned -90 degrees; a label size does not change this, as
            // rawOrientationFootprint ignores labels.
            Quaternion orientation=Quaternion.Euler(0f,yaw,0f)*Quaternion.LookRotation(along.normalized,Vector3.up)*Quaternion.Euler(0f,((shape!=1&&rawOrientationFootprint.x>rawOrientationFootprint.y+.1f)?-90f:0f)+extraPieceYaw,0f);
            // The same midpoint rotation as RotatedEndpoint, so pieces stay aligned with the drawn
            // markers and fill.
            Vector3 center=(a+b)*.5f;Vector3 finalPos=center+(Quaternion.Euler(0f,yaw,0f)*(position-center));
            preview.Add(new PlannedPiece{Position=finalPos,Rotation=orientation});
        }
        private void BuildPreview() { BuildPreview(false); }
        /// <summary>
        /// Every layout starts from A. dir is the horizontal A-to-B direction and becomes forward
        /// when the points are under 2 cm apart; side is perpendicular to it on the ground.
        /// </summary>
        private void BuildPreview(bool allowGhost)
        {
            preview.Clear();previewTruncated=false;previewVersion++;if(!hasA||(!hasB&&!allowGhost)||selectedPrefab==null)return;
            Vector3 c=b-a;c.y=0;float length=c.magnitude;Vector3 dir=length>.02f?c.normalized:Vector3.forward;
            Vector3 side=Vector3.Cross(Vector3.up,dir).normalized;if(side.sqrMagnitude<.1f)side=Vector3.right;
            float step=Mathf.Max(.5f,spacing);
            if(shape==1)
            {
                Vector2 fp=GetFootprint();
                // Example floor: a.x=0, b.x=5, pitch 2 gives cols=ceil(2.5)=3 with centres at 1, 3
                // and 5, so cells are centred and the grid can overrun the rectangle by up to one
                // cell. All floor pieces sit at a.y.
                float dx=Mathf.Max(.25f,floorPitchXOverride>0f?floorPitchXOverride:fp.x),dz=Mathf.Max(.25f,floorPitchZOverride>0f?floorPitchZOverride:fp.y);
                float originX=Mathf.Min(a.x,b.x),originZ=Mathf.Min(a.z,b.z);
                // A side over 80 cells is clamped and flagged, so a partial plan is never built.
                int cols=Mathf.Clamp(Mathf.CeilToInt(Mathf.Abs(b.x-a.x)/dx),1,80);
                int planRows=Mathf.Clamp(Mathf.CeilToInt(Mathf.Abs(b.z-a.z)/dz),1,80);
                // The floor grid can reach 80×80=6400 cells, so beyond the 80-cell clamp the 4096
                // cap in AddPreview can still truncate it.
                if(Mathf.CeilToInt(Mathf.Abs(b.x-a.x)/dx)>80||Mathf.CeilToInt(Mathf.Abs(b.z-a.z)/dz)>80)previewTruncated=true;
                for(int ix=0;ix<cols;ix++)for(int iz=0;iz<planRows;iz++)AddPreview(new Vector3(originX+(ix+.5f)*dx,a.y,originZ+(iz+.5f)*dz),Vector3.forward);
            }
            else if(shape<=3)
            {
                // Example line: length 10 at step 2 gives floor(5)+1=6 pieces at 0, 2, up to 10 m
                // from A, so both ends get a piece. At most 80 per row and 16 rows give 1280.
                int cols=Mathf.Clamp(Mathf.FloorToInt(length/step)+1,1,80);
                if(Mathf.FloorToInt(length/step)+1>80)previewTruncated=true;
                for(int row=0;row<rows;row++)for(int i=0;i<cols;i++)
                {
                    // Walls stack rows upward; beams and roofs use the first row only.
                    if((shape==2||shape==3)&&row>0)continue;
                    // Only walls reach rows above zero here, and each row rises by one step.
                    Vector3 p=a+dir*(i*step)+((shape==0?Vector3.up:side)*(row*step));
                    if(shape==1||shape==3)p.y=a.y;
                    AddPreview(p,dir);
                }
            }
            else if(shape==4)
            {
                // Four straight sides around the rectangle.
                int cols=Mathf.Clamp(Mathf.CeilToInt(Mathf.Abs(b.x-a.x)/step),1,64),rws=Mathf.Clamp(Mathf.CeilToInt(Mathf.Abs(b.z-a.z)/step),1,64);
                for(int row=0;row<rows;row++)
                {
                    float y=a.y+row*step;
                    for(int i=0;i<=cols;i++){float n=(float)i/cols;AddPreview(new Vector3(Mathf.Lerp(a.x,b.x,n),y,a.z),Vector3.right);AddPreview(new Vector3(Mathf.Lerp(a.x,b.x,n),y,b.z),Vector3.right);}
                    for(int i=1;i<rws;i++){float n=(float)i/rws;AddPreview(new Vector3(a.x,y,Mathf.Lerp(a.z,b.z,n)),Vector3.forward);AddPreview(new Vector3(b.x,y,Mathf.Lerp(a.z,b.z,n)),Vector3.forward);}
                }
            }
            else if(shape==5)
            {
                // A is the ring centre and the A-B distance is the radius. Example: radius 10 at
                // step 2 gives ceil(31.4)=32 pieces, clamped between 8 and 128 per row.
                float radius=Mathf.Max(.5f,length);
                int steps=Mathf.Clamp(Mathf.CeilToInt((Mathf.PI*2f*radius)/step),8,128);
                for(int row=0;row<rows;row++)
                    for(int i=0;i<steps;i++)
                    {
                        float angle=i*Mathf.PI*2f/steps;
                        Vector3 outward=new Vector3(Mathf.Cos(angle),0,Mathf.Sin(angle));
                        Vector3 p=a+outward*radius+Vector3.up*(row*step);
                        // Pieces run tangent to the ring.
                        AddPreview(p,new Vector3(-outward.z,0,outward.x));
                    }
            }
        }
        /// <summary>
        /// Multiplies each declared resource amount by the preview count and compares it with the
        /// amounts carried in inventory, matched by label. Example: 4 wood per piece × 50 pieces
        /// needs 200. Sums are long to avoid overflow, at most 12 entries are listed, and nothing
        /// is consumed.
        /// </summary>
        private string Materials(Plugin plugin)
        {
            if(selectedPrefab==null||preview.Count==0)return"";
            Type t=GameBridge.Type("Piece");IEnumerable resources=GameBridge.Get(t==null?null:selectedPrefab.GetComponent(t),"m_resources")as IEnumerable;
            if(resources==null)return plugin.T("Нет доступной таблицы ресурсов.","No material table available.");
            SortedDictionary<string,long> need=new SortedDictionary<string,long>(StringComparer.OrdinalIgnoreCase);
            foreach(object r in resources)if(r!=null){object item=GameBridge.Get(r,"m_resItem");GameObject original=item as GameObject;Component itemComponent=item as Component;if(original==null&&itemComponent!=null)original=itemComponent.gameObject;if(original==null)continue;int amount;try{amount=Convert.ToInt32(GameBridge.Get(r,"m_amount"));}catch{continue;}if(amount>0){string n=GameBridge.Label(original);need.TryGetValue(n,out long v);need[n]=v+(long)amount*preview.Count;}}
            if(need.Count==0)return plugin.T("Нет стоимости в таблице префаба.","Prefab declares no materials.");
            // Lightweight inventory sum; this is an estimate and never consumes.
            Dictionary<string,long> have=new Dictionary<string,long>(StringComparer.OrdinalIgnoreCase);IEnumerable items=GameBridge.Items();if(items!=null)foreach(object item in items){GameObject drop=GameBridge.Get(item,"m_dropPrefab")as GameObject;if(drop==null)continue;int stack;try{stack=Convert.ToInt32(GameBridge.Get(item,"m_stack"));}catch{continue;}string n=GameBridge.Label(drop);have.TryGetValue(n,out long v);have[n]=v+Math.Max(0,stack);}
            StringBuilder sb=new StringBuilder();sb.AppendLine(plugin.T("РАСЧЁТ МАТЕРИАЛОВ (без списания):","MATERIAL ESTIMATE (not consumed):"));int shown=0;foreach(KeyValuePair<string,long>kv in need){if(++shown>12){sb.AppendLine("...");break;}have.TryGetValue(kv.Key,out long h);sb.Append(kv.Key).Append(": ").Append(kv.Value).Append(" / ").Append(h);if(h<kv.Value)sb.Append(plugin.T(" · не хватает ", " · missing ")).Append(kv.Value-h);sb.AppendLine();}return sb.ToString();
        }
        /// <summary>
        /// The gates run in a set order: mode, other work, guest permission (which also sends a
        /// request), a complete plan, truncation, size, then the two-click confirmation. The FPS
        /// warning above 700 pieces does not stop the build.
        /// </summary>
        private void Start(Plugin plugin)
        {
            if(!armed){plugin.Warn(plugin.T("Сначала включи режим массовой стройки.","Enable mass building mode first."));return;}
            if(plugin.IsWorkActive){plugin.Warn(plugin.T("Дождись завершения другой массовой операции.","Finish the other batch operation first."));return;}
            if(!GameBridge.IsWorldOwner()){if(!plugin.TerrainAccess.Allowed("massbuild")){plugin.TerrainAccess.Request("massbuild");plugin.Warn(plugin.T("Массовая стройка: запроси разрешение хоста.","Mass building: request host permission first."));return;}}
            if(selectedPrefab==null||!hasA||!hasB||preview.Count==0){plugin.Warn(plugin.T("Выбери деталь и задай две точки.","Choose a piece and mark two corners."));return;}
            if(preview.Count>700)plugin.Warn(plugin.T("Больше 700 деталей могут сильно снизить FPS.","Over 700 pieces can significantly reduce FPS."));
            if(previewTruncated){plugin.Warn(plugin.T("План больше 4096 деталей. Уменьши участок, шаг или число рядов.","Plan exceeds 4096 pieces. Reduce area, rows, or adjust spacing."));return;}
            // Hard limits on area size and piece count.
            if((b-a).magnitude>60f||preview.Count>4096){plugin.Warn(plugin.T("Слишком большой участок: максимум 60 м и 4096 деталей.","Maximum 60m and 4096 pieces."));return;}
            // Any change to the plan requires a new confirmation.
            string stamp=selectedName+"|"+a.x.ToString("0.0")+"|"+a.z.ToString("0.0")+"|"+b.x.ToString("0.0")+"|"+b.z.ToString("0.0")+"|"+rows+"|"+spacing+"|"+shape+"|"+yaw;
            // The first click, a changed plan or a click after the 10-second deadline only stores
            // the stamp and asks again.
            if(confirmation!=stamp||Time.unscaledTime>confirmUntil){confirmation=stamp;confirmUntil=Time.unscaledTime+10f;plugin.Report(plugin.T("Подтверди создание ","Confirm placing ")+preview.Count+plugin.T(" деталей: нажми ещё раз в течение 10 секунд."," pieces: click again within 10 seconds."));return;}
            if(!GameBridge.IsWorldOwner())
            {
                // Guests cannot send a custom floor pitch to the host.
                if(shape==1)
                {
                    if(floorPitchXOverride>0f||floorPitchZOverride>0f){plugin.Warn(plugin.T("Ручной шаг пола доступен только хосту: сервер не принимает переопределённый шаг.","Custom floor spacing is host-only until server support is added."));return;}
                }
                plugin.ClearConfirmationToast();confirmation="";
                // Guests cannot send an independent piece facing either.
                if(Mathf.Abs(extraPieceYaw)>.01f){plugin.Warn(plugin.T("На гостевом клиенте независимая ориентация деталей пока недоступна: синхронизация сервера не поддерживает её.","Independent piece facing is not available to guests until the server protocol supports it."));return;}
                // Only the parameters are sent; the host rebuilds the plan itself, and guests keep
                // no lastCreated, so Undo for them is a host request too.
                plugin.HostActions.RequestMassBuild(selectedName,shape,rows,spacing,yaw,a,b);
                return;
            }
            // A new host build drops any pending redo and the previous undo history, captures the
            // current world instance, and starts the batched queue.
            queue.Clear();queue.AddRange(preview);placingPrefab=selectedPrefab;redoReady=false;redoPlan.Clear();redoPrefab=null;redoWorld=null;successfulPlacementPlan.Clear();lastCreated.Clear();undoQueue.Clear();undoStamp="";createdWorld=GameBridge.Get(GameBridge.Type("ZNet"),"m_instance");index=0;placed=0;failed=0;placing=true;confirmation="";plugin.BeginWork(plugin.T("Массовое строительство","Mass construction"),plugin.T("Размещение деталей","Placing pieces"),queue.Count);
        }

        /// <summary>
        /// On a guest the request is sent after a second click within 10 seconds. On the host, undo
        /// needs the same world instance that the build recorded and at least one live created
        /// object. The key holds the live count, so pieces vanishing between the two clicks restart
        /// the confirmation.
        /// </summary>
        private void Undo(Plugin plugin)
        {
            if(plugin.IsWorkActive||placing||undoing){plugin.Warn(plugin.T("Дождись завершения текущей операции.","Finish the current operation first."));return;}
            object world=GameBridge.Get(GameBridge.Type("ZNet"),"m_instance");
            if(!GameBridge.IsWorldOwner())
            {
                // Guests ask the host to undo their latest construction.
                if(!plugin.TerrainAccess.Allowed("massbuild")){plugin.TerrainAccess.Request("massbuild");return;}
                if(undoStamp!="GUEST_UNDO"||Time.unscaledTime>undoUntil){undoStamp="GUEST_UNDO";undoUntil=Time.unscaledTime+10f;plugin.Report(plugin.T("Отменить последние детали, построенные тобой через сервер? Повтори за 10 секунд.","Undo your latest server-side construction? Click again in 10 seconds."));return;}
                undoStamp="";plugin.ClearConfirmationToast();plugin.HostActions.RequestMassUndo();return;
            }
            if(world==null||world!=createdWorld){plugin.Warn(plugin.T("Отмена доступна только в том же мире у хоста.","Undo requires the original world and host rights."));return;}
            int live=0;
            foreach(GameObject o in lastCreated) if(o!=null) live++;
            if(live==0){plugin.Warn(plugin.T("Нет созданных в этой сессии деталей для отмены.","No pieces created this session to undo."));return;}
            string stamp=live+"|"+world.GetHashCode();
            if(undoStamp!=stamp||Time.unscaledTime>undoUntil){undoStamp=stamp;undoUntil=Time.unscaledTime+10f;plugin.Report(plugin.T("Отмена последних ","Undo the last ")+live+plugin.T(" деталей: нажми повторно в течение 10 секунд."," placed pieces: click again within 10 seconds."));return;}
            // Queued newest first, leaving out destroyed entries.
            undoQueue.Clear();for(int i=lastCreated.Count-1;i>=0;i--)if(lastCreated[i]!=null)undoQueue.Add(lastCreated[i]);
            // nextBuildBatch=0 lets the first undo batch run on the next Tick.
            undoing=true;undoIndex=undone=undoSkipped=0;nextBuildBatch=0f;undoStamp="";
            plugin.BeginWork(plugin.T("Отмена последней массовой стройки","Undo last mass build"),plugin.T("Проверка сетевых прав","Checking network authority"),undoQueue.Count);
        }

        /// <summary>
        /// Destroys queued pieces two at a time, at most every 0.12 s, which is about 16 per
        /// second. A piece is skipped unless its network view reports IsValid and IsOwner as true
        /// booleans, and destruction goes through that view's Destroy.
        /// </summary>
        private void TickUndo(Plugin plugin)
        {
            if(Time.unscaledTime<nextBuildBatch)return;
            nextBuildBatch=Time.unscaledTime+.12f;
            // Losing host rights or changing world stops the undo; pieces already destroyed stay
            // gone.
            if(!GameBridge.IsWorldOwner() || createdWorld!=GameBridge.Get(GameBridge.Type("ZNet"),"m_instance"))
            {
                undoing=false;undoQueue.Clear();plugin.EndWork(false,plugin.T("Изменились права/мир; отмена прервана.","World/host authority changed; undo stopped."));return;
            }
            int budget=2;Type z=GameBridge.Type("ZNetView");
            while(budget-->0&&undoIndex<undoQueue.Count)
            {
                GameObject o=undoQueue[undoIndex++];if(o==null||z==null){undoSkipped++;continue;}
                try
                {
                    Component c=o.GetComponent(z);if(c==null || !(GameBridge.Call(c,"IsValid") is bool) || !(bool)GameBridge.Call(c,"IsValid") || !(GameBridge.Call(c,"IsOwner") is bool) || !(bool)GameBridge.Call(c,"IsOwner")){undoSkipped++;continue;}
                    // Use the network view's own destruction path.
                    GameBridge.Call(c,"Destroy");lastCreated.Remove(o);undone++;
                }
                catch(Exception ex){undoSkipped++;plugin.LogInternalWarning("MassBuild undo: "+ex.Message);}
            }
            plugin.UpdateWork(plugin.T("Отмена деталей: ","Undo pieces: ")+undoIndex,undoIndex,undoQueue.Count,-1);
            if(undoIndex>=undoQueue.Count)
            {
                // Redo only opens when every piece of the last run was destroyed and none was
                // skipped. Example: 53 planned, 50 spawned, 50 undone allows redo of those 50
                // positions; if one was already destroyed by other means, undone is 49 and redo
                // stays closed.
                redoReady=undoSkipped==0&&undone==successfulPlacementPlan.Count&&undone>0;redoPlan.Clear();
                if(redoReady){redoPlan.AddRange(successfulPlacementPlan);redoPrefab=placingPrefab;redoWorld=createdWorld;}
                // Cleared in every case, so a partial undo can never later enable redo.
                successfulPlacementPlan.Clear();
                undoing=false;undoQueue.Clear();
                plugin.EndWork(undoSkipped==0,plugin.T("Запрошено удалений: ","Destroy requests: ")+undone+plugin.T("; пропущено: ","; skipped: ")+undoSkipped);
            }
        }

        /// <summary>
        /// Re-queues the exact undone positions with the prefab used before, ignoring the current
        /// selection and preview. It needs a second click within 10 seconds and the same world
        /// instance as the undone build.
        /// </summary>
        private void Redo(Plugin plugin)
        {
            if(!redoReady||redoPrefab==null||redoPlan.Count==0){plugin.Warn(plugin.T("Повтор доступен только после полной успешной отмены последней стройки.","Redo requires a complete successful undo of the previous build."));return;}
            if(placing||undoing||plugin.IsWorkActive||!GameBridge.IsWorldOwner()||redoWorld!=GameBridge.Get(GameBridge.Type("ZNet"),"m_instance")){plugin.Warn(plugin.T("Повтор невозможен: изменилась сессия, права или идёт другая операция.","Redo unavailable: world/authority changed or another operation is active."));return;}
            string stamp=redoPlan.Count+"|"+redoWorld.GetHashCode();
            if(redoStamp!=stamp||Time.unscaledTime>redoUntil){redoStamp=stamp;redoUntil=Time.unscaledTime+10f;plugin.ShowConfirmation(plugin.T("Подтверди повтор стройки за 10 секунд.","Confirm redo of construction within 10 seconds."));return;}
            redoReady=false;redoStamp="";plugin.ClearConfirmationToast();
            queue.Clear();queue.AddRange(redoPlan);redoPlan.Clear();placingPrefab=redoPrefab;
            successfulPlacementPlan.Clear();lastCreated.Clear();undoQueue.Clear();undoStamp="";
            // createdWorld is restored so the redone pieces can be undone again.
            createdWorld=redoWorld;index=0;placed=0;failed=0;placing=true;
            plugin.BeginWork(plugin.T("Повтор массовой стройки","Redo mass build"),plugin.T("Размещение восстановленных деталей","Recreating undone pieces"),queue.Count);
        }

        internal void BuildByHotkey(Plugin plugin) { if(armed)Start(plugin); }
        /// <summary>
        /// Ignored while a placement or undo is running.
        /// </summary>
        internal void RedoByHotkey(Plugin plugin) { if(!placing&&!undoing)Redo(plugin); }
        internal void UndoByHotkey(Plugin plugin) { if(!placing&&!undoing)Undo(plugin); }
        /// <summary>
        /// Draws the IMGUI panel and applies its changes at once: changing the shape drops a
        /// selection that no longer fits, and a combined check rebuilds the preview when rows,
        /// pitch or yaw move. Most changes also clear the pending build confirmation.
        /// </summary>
        internal void Draw(Plugin plugin)
        {
            bool nextMode=plugin.ModeToggle(armed,plugin.T("ВКЛЮЧИТЬ массовую стройку и предпросмотр","ENABLE mass building and preview"));
            if(nextMode!=armed)SetMode(plugin,nextMode);
            GUILayout.Label(plugin.T("МАССОВАЯ СТРОЙКА · ПЕРЕТАСКИВАНИЕ","MASS BUILDING · DRAG PLANNING"));
            GUILayout.Label(plugin.T("Порядок: включи режим → выбери тип → деталь → точка A → точка B → проверь зелёные маркеры → дважды нажми «Построить». Альтернатива: удерживай клавишу перетаскивания и ЛКМ.","How to: enable → select category/piece → mark A/B → check green markers → confirm BUILD twice. Or hold the drag binding + LMB."));
            // The catalogue is cached and refreshed at most every 30 seconds.
            if(pieces.Count==0||Time.unscaledTime>nextCatalog)Refresh();
            string[] labels = new []{plugin.T("Стена","Wall"),plugin.T("Пол","Floor"),plugin.T("Балка","Beam"),plugin.T("Крыша","Roof"),plugin.T("Периметр","Perimeter"),plugin.T("Кольцо","Ring")};
            int nextShape=GUILayout.SelectionGrid(shape,labels,3);
            if(nextShape!=shape){shape=nextShape;confirmation="";
                if(selectedPrefab!=null&&!MatchesShape(Id(selectedPrefab))){selectedName="";selectedPrefab=null;plugin.HideModelPreview();}
                BuildPreview();}
            GUILayout.Label(plugin.T("Список автоматически отфильтрован по типу операции. Выбор детали открывает 3D-просмотр.","Only matching prefab categories are shown. Selecting a piece opens the 3D viewer."));
            GUILayout.BeginHorizontal();GUILayout.Label(plugin.T("Поиск детали","Search piece"),GUILayout.Width(125f));search=GUILayout.TextField(search);
            if(GUILayout.Button(plugin.T("Обновить","Refresh"),GUILayout.Width(95f)))Refresh();
            GUILayout.EndHorizontal();
            scroll=GUILayout.BeginScrollView(scroll,GUILayout.Height(145f));
            int shown=0;
            foreach(GameObject o in pieces)
            {
                if(o==null)continue;string n=Id(o);if(!MatchesShape(n))continue;
                string display=BuildingPieceNames.Display(o,plugin.RU);
                // The search matches either the raw label or the display name, ignoring case.
                if(!string.IsNullOrEmpty(search)&&n.IndexOf(search,StringComparison.OrdinalIgnoreCase)<0&&display.IndexOf(search,StringComparison.OrdinalIgnoreCase)<0)continue;
                // Counting continues past 100 while buttons stop, so the label below shows the
                // full number of matches.
                if(++shown>100)continue;
                if(GUILayout.Button((selectedName==n?"◆ ":"")+display,GUILayout.Height(22)))
                {selectedName=n;selectedPrefab=o;confirmation="";BuildPreview();plugin.ShowModelPreview(o,display);}
            }
            GUILayout.EndScrollView();
            GUILayout.Label(plugin.T("Подходящих деталей: ","Matching pieces: ")+shown+plugin.T(" (показано до 100, в каталоге "," (up to 100 shown, catalog ")+pieces.Count+")");
            // The spacing slider is disabled for floors, whose pitch comes from the footprint or
            // the X/Z overrides.
            GUILayout.BeginHorizontal();GUILayout.Label(plugin.T("Ряды: ","Rows: ")+rows,GUILayout.Width(125f));int nr=Mathf.RoundToInt(GUILayout.HorizontalSlider(rows,1f,16f));GUILayout.Label(shape==1?plugin.T("Автошаг пола","Auto floor pitch"):plugin.T("Шаг: ","Pitch: ")+spacing.ToString("0.00")+" m",GUILayout.Width(128f));bool wasEnabled=GUI.enabled;if(shape==1)GUI.enabled=false;float ns=GUILayout.HorizontalSlider(spacing,.5f,4f);GUI.enabled=wasEnabled;GUILayout.EndHorizontal();
            if(shape==1&&selectedPrefab!=null){Vector2 autoPitch=FloorFootprint(selectedPrefab);GUILayout.Label(plugin.T("Пол: автоматическая сетка по двум осям, размер детали: ","Floor: auto-fill in both axes, prefab footprint: ")+autoPitch.x.ToString("0.00")+"×"+autoPitch.y.ToString("0.00")+" m");}
            GUILayout.Label(plugin.T("Поворот области: ","Selection rotation: ")+yaw.ToString("0")+"°");
            float nextYaw=GUILayout.HorizontalSlider(yaw,0f,360f);
            // The slider returns fractional rows; they are rounded above, so only whole rows from
            // 1 to 16 are stored.
            if(nr!=rows||Mathf.Abs(ns-spacing)>.001f||Mathf.Abs(nextYaw-yaw)>.01f){rows=nr;spacing=ns;yaw=nextYaw;confirmation="";BuildPreview();}
            // Clear drops both points and the preview but keeps the selection and undo state.
            GUILayout.BeginHorizontal();if(GUILayout.Button(plugin.T("Точка A по прицелу","A at crosshair")))SetCorner(plugin,true);if(GUILayout.Button(plugin.T("Точка B по прицелу","B at crosshair")))SetCorner(plugin,false);if(GUILayout.Button(plugin.T("Очистить","Clear"))){hasA=false;hasB=false;preview.Clear();previewVersion++;confirmation="";floorGhosts.Hide();}GUILayout.EndHorizontal();
            GUILayout.Label(plugin.T("Удерживай Shift+ПКМ и двигай мышь для плавного поворота области.","Hold Shift+RMB and move the mouse to rotate the region smoothly."));
            if(GUILayout.Button(plugin.T("Поворот области +15° (кнопка)","Rotate selection +15° (button)")))RotateSelection(plugin);
            if(shape==1)
            {
                Vector2 native=GetFootprint();GUILayout.Label(plugin.T("Шаг сетки X/Z (0 = авто). Авторазмер: ","Floor pitch X/Z (0 = auto). Detected: ")+native.x.ToString("0.##")+" × "+native.y.ToString("0.##")+" м");
                GUILayout.BeginHorizontal();GUILayout.Label("X",GUILayout.Width(20));string ox=GUILayout.TextField(floorPitchXText,GUILayout.Width(75));GUILayout.Label("Z",GUILayout.Width(20));string oz=GUILayout.TextField(floorPitchZText,GUILayout.Width(75));GUILayout.EndHorizontal();
                // A comma decimal is accepted ("2,5" reads as 2.5). Both fields must parse to
                // 0–15, otherwise the previous overrides stay in force while the text keeps what
                // was typed.
                if(ox!=floorPitchXText||oz!=floorPitchZText){floorPitchXText=ox;floorPitchZText=oz;float px,pz;if(float.TryParse(ox.Replace(',' ,'.'),NumberStyles.Float,CultureInfo.InvariantCulture,out px)&&float.TryParse(oz.Replace(',' ,'.'),NumberStyles.Float,CultureInfo.InvariantCulture,out pz)&&px>=0&&pz>=0&&px<=15&&pz<=15){floorPitchXOverride=px;floorPitchZOverride=pz;confirmation="";BuildPreview();}}
                GUILayout.Label(plugin.T("Ручной шаг предназначен для нестандартных модовых деталей. Гости используют автоматическую серверную сетку.","Manual pitch is for nonstandard mod pieces; guests must use the server's automatic pitch."));
            }
            // The selected cell is round(extraPieceYaw/90) modulo 4, so 0, 90, 180 and 270 degrees
            // map to Along, Across, Reverse and Left.
            GUILayout.Label(plugin.T("Ориентация деталей независимо от области","Piece orientation independent of region"));int currentTurn=Mathf.RoundToInt(extraPieceYaw/90f)%4;int nextTurn=GUILayout.SelectionGrid(currentTurn,new []{plugin.T("По линии","Along"),plugin.T("Поперёк","Across"),plugin.T("Обратно","Reverse"),plugin.T("Влево","Left")},4);if(nextTurn!=currentTurn){extraPieceYaw=nextTurn*90f;confirmation="";BuildPreview();}
            followUncommittedB=GUILayout.Toggle(followUncommittedB,plugin.T("Тянуть точку B за прицелом после установки A","Follow crosshair with point B after marking A"));
            GUILayout.Label(plugin.T("Точки A/B — кнопками или переназначаемыми клавишами. Перетаскивание: удерживай ","A/B: buttons or rebindable keys. Drag: hold ")+plugin.MassDragKey.Value+plugin.T(" и ЛКМ (не строит автоматически)."," + LMB (planning only)."));
            GUILayout.Label(plugin.T("Режим: ","Mode: ")+(armed?plugin.T("ВКЛЮЧЁН","ENABLED"):plugin.T("ВЫКЛЮЧЕН","DISABLED")));
            GUILayout.Label(plugin.T("Предпросмотр: ","Preview: ")+preview.Count+plugin.T(" деталей. Используй только строительные префабы."," pieces. Use only compatible building prefabs."));
            if(preview.Count>700)GUILayout.Label(plugin.T("Внимание: больше 700 деталей могут снизить FPS.","Warning: over 700 pieces can lower FPS."));
            if(previewTruncated)GUILayout.Label(plugin.T("ПРЕВЫШЕН ЛИМИТ 4096: размещение блокировано.","OVER 4096 PIECES: placement is blocked."));
            string materials=Materials(plugin);if(!string.IsNullOrEmpty(materials))GUILayout.TextArea(materials,GUILayout.MinHeight(60f));
            // Each GUI.enabled assignment greys out the buttons drawn after it, until it is reset
            // to true.
            GUI.enabled=armed&&!placing;
            if(GUILayout.Button(plugin.T("ПОСТРОИТЬ ПО ПЛАНУ (2 НАЖАТИЯ)","BUILD PLANNED PIECES (CONFIRM TWICE)"),GUILayout.Height(33f)))Start(plugin);
            // Enabled while any reference remains, even a destroyed one; Undo counts live pieces
            // itself. A guest's pieces are placed and tracked by the host, so a guest may always ask.
            GUI.enabled=!placing&&!undoing&&(lastCreated.Count>0||!GameBridge.IsWorldOwner());
            if(GUILayout.Button(plugin.T("ОТМЕНИТЬ ПОСЛЕДНЮЮ МАССОВУЮ СТРОЙКУ (2 НАЖАТИЯ)","UNDO LAST MASS BUILD (CLICK TWICE)"),GUILayout.Height(30f)))Undo(plugin);
            GUI.enabled=!placing&&!undoing&&redoReady;
            if(GUILayout.Button(plugin.T("ПОВТОРИТЬ ОТМЕНЁННУЮ СТРОЙКУ (2 НАЖАТИЯ)","REDO UNDONE BUILD (CONFIRM TWICE)"),GUILayout.Height(30f)))Redo(plugin);
            // One Stop button serves both jobs; undo has priority because the two are never meant
            // to run together.
            GUI.enabled=placing||undoing;
            if(GUILayout.Button(plugin.T("Остановить оставшиеся детали","Stop remaining pieces")))
            { if(undoing){undoing=false;undoQueue.Clear();plugin.EndWork(false,plugin.T("Отмена остановлена; уже удалённые детали не восстановить.","Undo stopped; already removed pieces cannot be restored."));} else {placing=false;queue.Clear();plugin.EndWork(false,plugin.T("Очередь остановлена. Уже созданные детали остаются.","Queue stopped. Already placed pieces remain."));} }
            GUI.enabled=true;
            GUILayout.Label(plugin.T("Внимание: это тестовый инструмент без проверки материалов, опор и снапа. Перед применением создай копию мира.","TEST: no material, snap or structural support checks yet. Back up your world first."));
            GUILayout.Label(info);
        }

        // Draws the endpoint markers and either floor ghosts or point dots
        // with the planned zone fill.
        internal void DrawPreview()
        {
            // Runs on every draw and uses GUI drawing calls, so it must be called during an IMGUI
            // pass.
            SyncEndpointMarkers();
            if(!armed||GameBridge.Player()==null||Camera.main==null||preview.Count==0){plannedZone.Hide();floorGhosts.Hide();return;}
            // Floors are previewed as ghost pieces.
            if(shape==1 && selectedPrefab!=null)
            {
                plannedZone.Hide();
                // Ghosts are rebuilt only when the preview version has changed, while the tint is
                // refreshed on every draw.
                if(lastGhostVersion!=previewVersion)
                {
                    List<MassGhostPreview.Ghost> ghosts=new List<MassGhostPreview.Ghost>(preview.Count);
                    foreach(PlannedPiece piece in preview){MassGhostPreview.Ghost g=new MassGhostPreview.Ghost();g.Position=piece.Position;g.Rotation=piece.Rotation;ghosts.Add(g);}
                    floorGhosts.Build(ghosts,FloorFootprint(selectedPrefab),(a+b)*.5f,previewVersion);
                    lastGhostVersion=previewVersion;
                }
                floorGhosts.Tint(Plugin.Instance==null?null:Plugin.Instance.VisualMarkers);
                return;
            }
            floorGhosts.Hide();
            Camera cam=Camera.main;
            Color dotColor=Plugin.Instance!=null && Plugin.Instance.VisualMarkers!=null
                ? Plugin.Instance.VisualMarkers.Get("mass_points")
                : new Color(.18f,1f,.43f,.88f);
            Color old=GUI.color; GUI.color=dotColor;
            float minX=float.MaxValue,minZ=float.MaxValue,maxX=float.MinValue,maxZ=float.MinValue,baseGroundY=float.MaxValue;
            foreach(PlannedPiece p in preview)
            {
                minX=Mathf.Min(minX,p.Position.x);maxX=Mathf.Max(maxX,p.Position.x);minZ=Mathf.Min(minZ,p.Position.z);maxZ=Mathf.Max(maxZ,p.Position.z);baseGroundY=Mathf.Min(baseGroundY,p.Position.y);
                // Points behind the camera or off screen are skipped; the y flip converts screen
                // coordinates (origin bottom-left) to GUI coordinates (origin top-left).
                Vector3 s=cam.WorldToScreenPoint(p.Position+Vector3.up*.2f); if(s.z<=0||s.x<0||s.y<0||s.x>Screen.width||s.y>Screen.height)continue;
                GUI.DrawTexture(new Rect(s.x-4,Screen.height-s.y-4,8,8),Texture2D.whiteTexture);
            }
            GUI.color=old;
            // The fill needs the pieces to spread more than 1 cm on both x and z, so a straight
            // line along a world axis shows dots only.
            if(maxX-minX>.01f&&maxZ-minZ>.01f)
            {
                // Place the fill slightly below the lowest piece.
                float fillY=baseGroundY-.08f;
                // Fill the planning rectangle, rotated with the selection.
                float sx=Mathf.Min(a.x,b.x),ex=Mathf.Max(a.x,b.x),sz=Mathf.Min(a.z,b.z),ez=Mathf.Max(a.z,b.z);
                Vector3 center=(a+b)*.5f;Quaternion rotation=Quaternion.Euler(0f,yaw,0f);
                Vector3 c1=center+(rotation*(new Vector3(sx,fillY,sz)-center));
                Vector3 c2=center+(rotation*(new Vector3(ex,fillY,sz)-center));
                Vector3 c3=center+(rotation*(new Vector3(ex,fillY,ez)-center));
                Vector3 c4=center+(rotation*(new Vector3(sx,fillY,ez)-center));
                plannedZone.SetQuad(c1,c2,c3,c4);
                plannedZone.UpdateColour(); return;
            }
            plannedZone.Hide();
        }
        internal void Reset()
        {
            // Unlike SetMode, this sends no EndWork notice and keeps the selected piece and layout
            // settings, while it drops all queues, undo and redo state and both points.
            if(markerA!=null)Object.Destroy(markerA);if(markerB!=null)Object.Destroy(markerB);markerA=null;markerB=null;
            plannedZone.Cleanup();
            floorGhosts.Cleanup();
            armed=false;dragging=false;placing=false;undoing=false;previewTruncated=false;queue.Clear();undoQueue.Clear();lastCreated.Clear();successfulPlacementPlan.Clear();redoPlan.Clear();redoReady=false;redoPrefab=null;redoWorld=null;createdWorld=null;preview.Clear();hasA=false;hasB=false;confirmation="";
        }
    }
}
