/*
 * Lets a player mark a box around placed building pieces and capture them as prefab id, offset and
 * rotation records. The records can be saved to and loaded from tab-separated files, shown as a
 * ghost that follows the crosshair, and pasted back a few pieces per frame, optionally after the
 * terrain under the floor is levelled. Capture is a small state machine in captureStep:
 * AdvanceCaptureStep, SetCaptureCorner and SetCaptureThirdCorner move it from 0 to 4.
 * UpdatePlacement, Mapped, LowestVisibleOffset and Prepare share the placement values
 * previewAnchor, previewBasis, placementPivotLocal and placementBottom. Tick drives foundation
 * waiting, piece creation and undo, while Draw builds the IMGUI panel and DrawPreview draws the
 * overlays. Destructive actions need a second press within 10 seconds that matches a stored id
 * string.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace WeltaVik
{
    internal sealed class BlueprintEditor
    {
        /// <summary>
        /// Raised by InvalidateGhost and by every ghost rebuild in DrawPreview. DrawPreview and
        /// DrawGhostFootprint compare their own stored copy against it to learn that their cached
        /// ghost or footprint bounds are stale.
        /// </summary>
        int ghostBlueprintRevision;
        /// <summary>
        /// Ghost mesh preview. It is built in blueprint-local space and placed every frame with
        /// SetPose, so moving the crosshair alone does not rebuild it.
        /// </summary>
        readonly BlueprintGhostPreview blueprintGhost = new BlueprintGhostPreview();
        /// <summary>
        /// Current blueprint. Offsets are relative to the centre of the capture footprint and
        /// rotations are world rotations as captured.
        /// </summary>
        readonly List<Part> blueprint = new List<Part>();
        readonly List<string> library = new List<string>();
        readonly List<GameObject> prefabs = new List<GameObject>();
        /// <summary>
        /// Lookup from piece label to prefab, ignoring case. When two prefabs share a label,
        /// GetPrefabs keeps the first one it meets.
        /// </summary>
        readonly Dictionary<string, GameObject> prefabById = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
        bool ghostRenderedMirror;
        bool ghostRenderedMirrorZ;
        /// <summary>
        /// The NaN start value and the -1 revision below make the first DrawPreview always rebuild
        /// the ghost, because NaN is never approximately equal to any rotation.
        /// </summary>
        float ghostRenderedRotation = float.NaN;
        float ghostRenderedTiltX, ghostRenderedTiltZ;
        int ghostRenderedBlueprintRevision = -1;
        /// <summary>
        /// Cache of the mirrored X/Z extents of all part offsets for DrawGhostFootprint. It stays
        /// valid while boundsRevision equals ghostBlueprintRevision and both mirror flags match.
        /// </summary>
        int boundsRevision = -1;
        bool boundsMirror, boundsMirrorZ;
        float boundsMinX, boundsMaxX, boundsMinZ, boundsMaxZ;
        /// <summary>
        /// Index pairs into the 8 box corners, where corner bit 1 selects +x, bit 2 selects +y and
        /// bit 4 selects +z. Each pair differs in exactly one bit, so the 12 pairs are the 12 box
        /// edges; {0,4}, for example, joins (-x,-y,-z) to (-x,-y,+z).
        /// </summary>
        static readonly int[,] GhostEdges = { {0,1},{0,2},{1,3},{2,3},{4,5},{4,6},{5,7},{6,7},{0,4},{1,5},{2,6},{3,7} };
        /// <summary>
        /// Shared scratch array filled by DrawGhostPiece so drawing a piece allocates nothing.
        /// Because it is static, overlapping calls would overwrite each other's corners.
        /// </summary>
        static readonly Vector3[] GhostPoints = new Vector3[8];
        /// <summary>
        /// Upper bound on ghost pieces. DrawPreview derives a sampling stride from it for larger
        /// blueprints.
        /// </summary>
        const int MaxGhostPreviewPieces = 1400;
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        string name = "Мой_чертёж", chosen = "", areaX = "12", areaZ = "12", areaY = "12", heightOffset = "0";
        string nudgeEastText = "0", nudgeNorthText = "0";
        /// <summary>
        /// Parsed copies of the text fields. Dimensions parses them strictly with errors, and
        /// UpdatePlacement refreshes the nudges and lift leniently.
        /// </summary>
        float width = 12f, length = 12f, height = 12f, nudgeEast, nudgeNorth, lift;
        Vector2 listScroll;
        readonly float[] rotationSteps = { 1f, 5f, 15f, 30f, 45f, 90f };
        /// <summary>
        /// Index into rotationSteps; 3 selects a 30 degree step by default.
        /// </summary>
        int rotationStepIndex = 3;
        float rotationDegrees;
        float tiltX, tiltZ;
        bool mirror, mirrorZ;
        bool planningOnly;
        bool showPreview;
        bool running;
        bool modeEnabled;
        bool draggingOrientation;
        float previousDragX;
        Vector3 cornerA, cornerB, cornerC;
        bool hasCornerA, hasCornerB, hasCornerC;
        bool copyModeEnabled;
        /// <summary>
        /// Capture stage: 0 waits for A, 1 for B, 2 for C, 3 for height, and 4 is ready to copy.
        /// Advancing from 4 starts a new selection at A.
        /// </summary>
        int captureStep;
        bool captureFloorLocked;
        Vector3 captureFloorPoint;
        /// <summary>
        /// Frame number of the last crosshair terrain hit for the live third corner. -1 forces
        /// TryLiveThirdCorner to aim again.
        /// </summary>
        int liveThirdFrame = -1;
        bool liveThirdValid;
        Vector3 liveThirdPosition;
        Vector3 captureFloorNormal = Vector3.up;
        /// <summary>
        /// Kept at 0.5 m or more by SetCaptureHeight and the text field in Draw. captureHeightText
        /// mirrors it for the UI.
        /// </summary>
        float captureHeight = 12f;
        string captureHeightText = "12";
        /// <summary>
        /// anchor and basis are snapshots taken when a paste starts. The preview pair is recomputed
        /// by UpdatePlacement while aiming.
        /// </summary>
        Vector3 anchor, previewAnchor;
        Quaternion basis;
        Quaternion previewBasis;
        /// <summary>
        /// Blueprint-local XZ centre of the floor parts (or of all parts in legacy mode) that is
        /// kept under the crosshair. It is valid only while placementPivotValid is true.
        /// </summary>
        Vector3 placementPivotLocal;
        bool placementPivotValid;
        bool preserveCapturedRotation = true;
        /// <summary>
        /// Orientation stored with the blueprint. Capture sets it to identity, meaning offsets are
        /// world-aligned; version-1 files have none, and hasCaptureRotation then stays false.
        /// </summary>
        Quaternion captureBasis = Quaternion.identity;
        GameObject captureRuneA, captureRuneB, captureRuneC, captureRuneTop;
        bool followAim = true;
        bool alignGround = true;
        bool autoFoundation = true;
        bool featherFoundation = true;
        string foundationFadeText = "4";
        float foundationFade = 4f;
        /// <summary>
        /// Terrain progress units counted into the combined foundation-plus-pieces progress bar.
        /// </summary>
        int foundationWorkUnits;
        bool hasCaptureRotation;
        string placementFailure = "";
        /// <summary>
        /// Ground-facing floor normal from LowestVisibleOffset. The support normal is copied into
        /// placementSupportNormal and then drives the foundation slope and the footprint overlay.
        /// </summary>
        Vector3 cachedSupportNormal = Vector3.up;
        Vector3 placementSupportNormal = Vector3.up;
        bool waitingFoundation;
        string deletePending = "";
        int anchorMode; // 0=lowest ground-facing floor, 1=legacy lowest part
        /// <summary>
        /// Cache for LowestVisibleOffset. It is reused only while the floor mode, part count,
        /// rotation, mirrors, tilts, basis and pivot all match within small tolerances.
        /// </summary>
        bool bottomCacheValid;
        bool cachedFloorOnly;
        float placementBottom;
        float cachedBottom;
        Vector3 cachedPivotLocal;
        float cachedRotationDegrees;
        bool cachedMirror, cachedMirrorZ;
        float cachedTiltX, cachedTiltZ;
        Quaternion cachedBasis;
        int cachedPartCount;
        /// <summary>
        /// Confirmation key for paste. A second paste press counts only if the same key is rebuilt
        /// before confirmUntil.
        /// </summary>
        string confirmId = "";
        string info = "";
        float deleteUntil, confirmUntil;
        /// <summary>
        /// placed and skipped are counters for the running paste; cursor is the next queue index
        /// Tick will create.
        /// </summary>
        int placed, skipped, cursor;
        /// <summary>
        /// Parts to create during a paste. Here Offset holds a world position and Rotation a world
        /// rotation.
        /// </summary>
        readonly List<Part> queue = new List<Part>();
        /// <summary>
        /// Parallel lists filled together in Tick: the created objects and the world-space parts
        /// used to create them. Undo removes the objects, and redo re-creates the parts.
        /// </summary>
        readonly List<GameObject> lastPasteObjects = new List<GameObject>();
        readonly List<Part> lastPasteParts = new List<Part>();
        /// <summary>
        /// World object read from ZNet's m_instance when a paste or redo starts. Undo and redo
        /// compare it by reference, so they refuse to run after the world changes.
        /// </summary>
        object pasteWorld, pasteRedoWorld;
        float pasteCompletedAt;
        bool pasteUndoRunning, pasteRedoReady;
        int pasteUndoIndex, pasteRemoved, pasteRejected;
        float nextPasteUndoTick, pasteUndoConfirmUntil, pasteRedoConfirmUntil, pasteUndoDeadline;
        /// <summary>
        /// Retry counters indexed like pasteUndoQueue, used while waiting for network ownership of
        /// a piece.
        /// </summary>
        int[] pasteUndoRetries;
        readonly List<GameObject> pasteUndoQueue = new List<GameObject>();
        readonly List<Part> pasteRedoParts = new List<Part>();
        string pasteUndoConfirm = "", pasteRedoConfirm = "";
        /// <summary>
        /// Sorted and case-insensitive, so the material summary and the TSV export list resources
        /// alphabetically.
        /// </summary>
        readonly SortedDictionary<string, long> calculatedResources = new SortedDictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        readonly SortedDictionary<string, long> inventoryResourceCounts = new SortedDictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        string materialSummary = "";
        int missingRecipePieces;
        int missingResourceRows;
        bool showOnlyMissingResources;
        /// <summary>
        /// Piece count above which capture, load and paste show a performance warning.
        /// </summary>
        const int HeavyBlueprintWarningThreshold = 700;

        /// <summary>
        /// Marks the ghost and the footprint bounds as stale whenever the blueprint contents or the
        /// tilt change.
        /// </summary>
        void InvalidateGhost()
        {
            ghostBlueprintRevision++;
            blueprintGhost.Invalidate();
        }

        /// <summary>
        /// Inverse of the anchor computation in UpdatePlacement. It adds the rotated local pivot
        /// and the bottom offset back onto previewAnchor, which yields the aimed point plus lift
        /// and nudges.
        /// </summary>
        Vector3 PlacementPivotWorld()
        {
            return previewAnchor + previewBasis * placementPivotLocal + Vector3.up * placementBottom;
        }

        readonly ZoneFillPreview zoneFill = CreateZoneFill();
        readonly ZoneFillPreview captureZoneFill = CreateCaptureZoneFill();

        /// <summary>
        /// Uses round-trip format with the invariant culture, so saved floats parse back to the
        /// same value on any locale.
        /// </summary>
        static string N(float v) { return v.ToString("R", Inv); }
        /// <summary>
        /// Accepts a comma as the decimal separator, so "1,5" parses as 1.5. float.Parse throws on
        /// bad text, and every caller catches that.
        /// </summary>
        static float P(string s) { return float.Parse(s.Trim().Replace(',', '.'), Inv); }
        static string Dir { get { return Path.Combine(Paths.ConfigPath, "EvroNex_Blueprints"); } }
        /// <summary>
        /// Keeps only letters, digits, '_', '-' and spaces, stopping once 48 characters have been
        /// kept, then trims. For example, "  My/House.v2 " becomes "MyHousev2", a single file name
        /// inside Dir.
        /// </summary>
        static string Clean(string s)
        {
            StringBuilder b = new StringBuilder();
            string t = (s ?? "").Trim();
            for (int i = 0; i < t.Length; i++)
            {
                char ch = t[i];
                if (b.Length >= 48) break;
                if (char.IsLetterOrDigit(ch) || ch == '_' || ch == '-' || ch == ' ') b.Append(ch);
            }
            return b.ToString().Trim(' ', '.');
        }
        /// <summary>
        /// Throws ArgumentException when nothing is left after cleaning. Save, Load and
        /// DeleteSelected catch it and report the message.
        /// </summary>
        static string PathFor(string label)
        {
            string clean = Clean(label);
            if (clean.Length == 0) throw new ArgumentException("Blueprint name is empty");
            return Path.Combine(Dir, clean + ".ampbp");
        }

        /// <summary>
        /// Strict validation used only by Prepare. A bad size or lift fails through the exception
        /// from P, while a bad nudge fails through TryParse. Each failure reports a message and
        /// returns false so the paste or preview is abandoned.
        /// </summary>
        bool Dimensions(Plugin plugin)
        {
            try
            {
                width = P(areaX); length = P(areaZ); height = P(areaY); lift = P(heightOffset);
            }
            catch
            {
                plugin.Report(plugin.T("Некорректный размер или высота.", "Invalid size or height."));
                return false;
            }
            // AimHelpers.Valid is applied to the three sizes together, alongside an explicit
            // finiteness check of the lift.
            if (width < .5f || length < .5f || height < .5f || !AimHelpers.Valid(new Vector3(width, height, length)) || float.IsNaN(lift) || float.IsInfinity(lift))
            { plugin.Report(plugin.T("Размеры должны быть конечными и больше 0,5 м.", "Dimensions must be finite and at least 0.5 m.")); return false; }
            if (!float.TryParse(nudgeEastText.Trim().Replace(',', '.'), NumberStyles.Float, Inv, out nudgeEast) ||
                !float.TryParse(nudgeNorthText.Trim().Replace(',', '.'), NumberStyles.Float, Inv, out nudgeNorth) ||
                float.IsNaN(nudgeEast) || float.IsInfinity(nudgeEast) || float.IsNaN(nudgeNorth) || float.IsInfinity(nudgeNorth))
            { plugin.Warn(plugin.T("Некорректное точное смещение X/Z.", "Invalid precise X/Z offset.")); return false; }
            return true;
        }

        /// <summary>
        /// Returns the ground point under the crosshair and a yaw-only heading. With alignGround
        /// the heading comes from the camera and the point from the terrain test; otherwise both
        /// come from AimHelpers.TryAim. The rotation is set even when the aim fails.
        /// </summary>
        bool Aim(out Vector3 pos, out Quaternion rotation)
        {
            Vector3 forward;
            bool ok;
            if (alignGround)
            {
                Camera cam = Camera.main;
                forward = cam == null ? Vector3.forward : cam.transform.forward;
                ok = TerrainGround.TryCrosshairGround(out pos);
            }
            else
            {
                ok = AimHelpers.TryAim(out pos, out forward);
            }
            // Flattening removes camera pitch. When looking almost straight down the flattened
            // vector is near zero, so world forward is used instead of normalising a tiny vector.
            forward.y = 0f; if (forward.sqrMagnitude < .01f) forward = Vector3.forward; else forward.Normalize();
            rotation = Quaternion.LookRotation(forward, Vector3.up);
            return ok;
        }
        static string Id(GameObject go) { return GameBridge.Label(go).Trim(); }
        /// <summary>
        /// Rebuilds the prefab lists from the scene's named-prefab dictionary, read through
        /// GameBridge by trying "instance" and then "m_instance". Only entries carrying a Piece
        /// component are kept. When the type or dictionary is missing the lists stay empty, and
        /// callers check prefabs.Count.
        /// </summary>
        void GetPrefabs()
        {
            prefabs.Clear();
            prefabById.Clear();
            object z = GameBridge.Get(GameBridge.Type("ZNetScene"), "instance") ?? GameBridge.Get(GameBridge.Type("ZNetScene"), "m_instance");
            IDictionary named = GameBridge.Get(z, "m_namedPrefabs") as IDictionary;
            Type piece = GameBridge.Type("Piece");
            if (piece == null || named == null) return;
            foreach (DictionaryEntry e in named)
            {
                GameObject go = e.Value as GameObject;
                if (go != null && go.GetComponent(piece) != null)
                {
                    prefabs.Add(go);
                    string id = Id(go);
                    // A later prefab with the same label stays in prefabs but is not reachable
                    // through FindPrefab.
                    if (!string.IsNullOrEmpty(id) && !prefabById.ContainsKey(id)) prefabById.Add(id, go);
                }
            }
        }
        /// <summary>
        /// Returns null for an empty or unknown id. It gives results only after GetPrefabs has
        /// filled prefabById.
        /// </summary>
        GameObject FindPrefab(string id)
        {
            GameObject go;
            return !string.IsNullOrEmpty(id) && prefabById.TryGetValue(id, out go) ? go : null;
        }
        /// <summary>
        /// Treats an object as placed only when it has a ZNetView component whose GetZDO call
        /// returns a non-null value. Any exception from that call counts as not placed.
        /// </summary>
        static bool IsPlacedPiece(GameObject obj)
        {
            Type t = GameBridge.Type("ZNetView");
            if (obj == null || t == null) return false;
            Component view = obj.GetComponent(t);
            if (view == null) return false;
            try { return GameBridge.Call(view, "GetZDO") != null; }
            catch { return false; }
        }
        /// <summary>
        /// Creates the folder if needed, then lists blueprint files without their extension, sorted
        /// ignoring case. Archived files from DeleteSelected have a different ending and so drop
        /// out of the list.
        /// </summary>
        void RefreshList() { library.Clear(); Directory.CreateDirectory(Dir); foreach (var f in Directory.GetFiles(Dir, "*.ampbp")) library.Add(Path.GetFileNameWithoutExtension(f)); library.Sort(StringComparer.OrdinalIgnoreCase); }

        internal bool CopyModeEnabled { get { return copyModeEnabled; } }

        /// <summary>
        /// Ignores repeated requests for the current state and refuses to turn on during a paste.
        /// Turning on leaves blueprint mode first, so only one visual tool is active.
        /// </summary>
        internal void SetCopyMode(Plugin plugin, bool on)
        {
            if (on == copyModeEnabled)
                return;
            if (on && (running || waitingFoundation))
            {
                plugin.Warn(plugin.T("Дождись окончания строительства.", "Finish current placement first."));
                return;
            }
            if (on && modeEnabled)
                CancelMode(plugin);
            if (on)
                plugin.ActivateVisualTool("copy");
            copyModeEnabled = on;
            // Every change of copy mode restarts the selection at A and forgets the locked floor
            // plane, so old corners never mix with a new selection.
            captureFloorLocked = false;
            captureFloorNormal = Vector3.up;
            hasCornerA = hasCornerB = hasCornerC = false;
            captureStep = 0;
            liveThirdFrame = -1;
            if (!on)
            {
                captureZoneFill.Hide();
                // copyModeEnabled is already false here, so SyncCaptureRunes hides every marker.
                SyncCaptureRunes();
                if (!plugin.IsSwitchingVisualTool)
                    plugin.ShowInfo(plugin.T("Режим копирования выключен.", "Copy mode disabled."));
            }
            else
            {
                plugin.ShowInfo(plugin.T("Режим копирования включён. Shift+ЛКМ: точка A (1/4).", "Copy mode enabled. Shift+LMB: corner A (1/4)."));
            }
        }
        /// <summary>
        /// Resets corners and progress but keeps captureHeight and the locked floor, which are
        /// recomputed when A is set again.
        /// </summary>
        internal void ClearCapturePoints(Plugin plugin)
        {
            hasCornerA = hasCornerB = hasCornerC = false;
            captureStep = 0;
            liveThirdFrame = -1;
            captureZoneFill.Hide();
            SyncCaptureRunes();
            plugin.ShowInfo(plugin.T("Выделение сброшено. Укажи первую точку.", "Selection cleared. Mark the first corner."));
        }
        /// <summary>
        /// One key walks the whole capture. Steps 0 and 4 set A, step 1 sets B, step 2 sets C, and
        /// step 3 takes the height from the crosshair and marks the selection ready.
        /// </summary>
        internal void AdvanceCaptureStep(Plugin plugin)
        {
            if (!copyModeEnabled)
                return;
            if (captureStep == 0 || captureStep == 4)
            {
                SetCaptureCorner(plugin, true);
                return;
            }
            if (captureStep == 1)
            {
                SetCaptureCorner(plugin, false);
                return;
            }
            if (captureStep == 2)
            {
                SetCaptureThirdCorner(plugin);
                return;
            }

            float aimedHeight;
            if (!TryAimedCaptureHeight(out aimedHeight))
            {
                plugin.Warn(plugin.T("Наведи прицел на верх постройки. Высоту также можно задать ползунком или числом.", "Aim at the top of the building, or set height with the slider or numeric field."));
                return;
            }
            SetCaptureHeight(aimedHeight);
            captureStep = 4;
            plugin.ShowInfo(plugin.T("Высота установлена, можно копировать. (4/4)", "Height set. Ready to copy. (4/4)"));
        }

        /// <summary>
        /// Rounds to the nearest half metre with a 0.5 m minimum; NaN and infinity are ignored. For
        /// example, 3.74 gives Round(7.48) = 7 and so 3.5, and 0.2 gives 0.5.
        /// </summary>
        void SetCaptureHeight(float newValue)
        {
            if (float.IsNaN(newValue) || float.IsInfinity(newValue))
                return;
            captureHeight = Mathf.Max(0.5f, Mathf.Round(newValue * 2f) / 2f);
            captureHeightText = captureHeight.ToString("0.#", Inv);
        }

        /// <summary>
        /// Caches the crosshair terrain hit once per frame. SyncCaptureRunes and DrawCaptureVolume
        /// both ask for it in the same frame and then get the same point.
        /// </summary>
        bool TryLiveThirdCorner(out Vector3 point)
        {
            if (liveThirdFrame != Time.frameCount)
            {
                liveThirdFrame = Time.frameCount;
                Vector3 n;
                liveThirdValid = TerrainGround.Aim(out liveThirdPosition, out n);
            }
            point = liveThirdPosition;
            return liveThirdValid;
        }

        /// <summary>
        /// Finds the placed, upward-facing floor piece that best matches a reference point. It
        /// scans active Piece objects (at most 20000), keeps floor pieces within 28 m horizontally,
        /// and scores them by horizontal squared distance plus three times the height difference.
        /// Example: a tile 4 m away and 1 m higher scores 16+3=19; a tile directly below by 5 m
        /// scores 15 and wins. On a tie the first tile found is kept.
        /// </summary>
        bool TryCaptureFloor(Vector3 reference, out Vector3 point, out Vector3 normal)
        {
            point = Vector3.zero;
            normal = Vector3.up;
            Type pieceType = GameBridge.Type("Piece");
            if (pieceType == null)
                return false;

            float best = float.MaxValue;
            int scanned = 0;
            foreach (UnityEngine.Object obj in UnityEngine.Object.FindObjectsOfType(pieceType))
            {
                // The cap counts every object visited, including ones skipped below, so the scan
                // cost stays bounded in dense bases.
                if (++scanned > 20000)
                    break;
                Component component = obj as Component;
                if (component == null || !component.gameObject.activeInHierarchy || !IsPlacedPiece(component.gameObject) || !IsFloorPiece(Id(component.gameObject)))
                    continue;

                Vector3 candidate = component.transform.position;
                Vector3 horizontal = candidate - reference;
                horizontal.y = 0f;
                // 784 is 28 squared, so comparing squared lengths avoids a square root.
                if (horizontal.sqrMagnitude > 784f)
                    continue; // 28 m

                Vector3 candidateNormal = component.transform.up;
                // Flipping makes an upside-down tile count by its face pointing upward.
                if (candidateNormal.y < 0f)
                    candidateNormal = -candidateNormal;
                // A y component below 0.55 means a tilt steeper than about 56 degrees; such pieces
                // are not used as a floor plane.
                if (candidateNormal.y < 0.55f)
                    continue;

                float score = horizontal.sqrMagnitude + Mathf.Abs(candidate.y - reference.y) * 3f;
                if (score < best)
                {
                    best = score;
                    point = candidate;
                    normal = candidateNormal.normalized;
                }
            }
            return best < float.MaxValue;
        }

        /// <summary>
        /// On success the footprint follows this floor's tilted plane. Otherwise the selection
        /// falls back to a level plane through the lowest marked corner.
        /// </summary>
        void LockCaptureFloor(Vector3 reference)
        {
            Vector3 point, normal;
            if (TryCaptureFloor(reference, out point, out normal))
            {
                captureFloorPoint = point;
                captureFloorNormal = normal;
                captureFloorLocked = true;
            }
            else
            {
                captureFloorLocked = false;
                captureFloorNormal = Vector3.up;
            }
        }

        /// <summary>
        /// Solves the plane equation n·(q − planePoint) = 0 for y at p's x and z, then drops 0.75 m
        /// so the volume reaches slightly below the floor. The normal's y is clamped at 0.55 to
        /// bound the slope. On a flat plane at y = 10 the result is always 9.25.
        /// </summary>
        static Vector3 OnCapturePlane(Vector3 p, Vector3 planePoint, Vector3 normal)
        {
            return new Vector3(p.x, planePoint.y - (normal.x * (p.x - planePoint.x) + normal.z * (p.z - planePoint.z)) / Mathf.Max(0.55f, normal.y) - 0.75f, p.z);
        }

        /// <summary>
        /// Builds the selection rectangle. AB fixes the direction, and the third point sets the
        /// extent across AB on either side; it can also stretch the rectangle past A or B. Example:
        /// A=(0,0,0), B=(10,0,0), third=(12,0,4) gives along 0..12 and across 0..4, with corners
        /// (0,0), (12,0), (12,4) and (0,4) in x/z. Corner heights come from the plane, not from the
        /// clicked y values.
        /// </summary>
        bool TryCaptureFootprint(Vector3 third, out CaptureFootprint footprint)
        {
            footprint = new CaptureFootprint();
            if (!hasCornerA || !hasCornerB)
                return false;

            Vector3 edge = new Vector3(cornerB.x - cornerA.x, 0f, cornerB.z - cornerA.z);
            float edgeLength = edge.magnitude;
            if (!AimHelpers.Valid(edge) || edgeLength < 0.5f || float.IsInfinity(edgeLength))
                return false;

            Vector3 axis = edge / edgeLength;
            // Horizontal unit vector 90 degrees from AB in the XZ plane; for an axis of +X it is
            // +Z.
            Vector3 perpendicular = new Vector3(-axis.z, 0f, axis.x);
            Vector3 delta = new Vector3(third.x - cornerA.x, 0f, third.z - cornerA.z);
            float across = Vector3.Dot(delta, perpendicular);
            float alongThird = Vector3.Dot(delta, axis);
            float minAlong = Mathf.Min(0f, alongThird);
            float maxAlong = Mathf.Max(edgeLength, alongThird);
            float minAcross = Mathf.Min(0f, across);
            float maxAcross = Mathf.Max(0f, across);
            // Rejects rectangles thinner than 0.5 m in either direction, as well as non-finite
            // input.
            if (maxAlong - minAlong < 0.5f || maxAcross - minAcross < 0.5f || !AimHelpers.Valid(delta) || float.IsInfinity(maxAlong) || float.IsInfinity(maxAcross) || float.IsNaN(maxAlong) || float.IsNaN(maxAcross))
                return false;

            // Without a locked floor, a level plane at the lowest of the three clicked heights is
            // used.
            Vector3 planePoint = captureFloorLocked ? captureFloorPoint : new Vector3(cornerA.x, Mathf.Min(Mathf.Min(cornerA.y, cornerB.y), third.y), cornerA.z);
            Vector3 planeNormal = captureFloorLocked ? captureFloorNormal : Vector3.up;
            footprint.Axis = axis;
            footprint.Perpendicular = perpendicular;
            footprint.MinAlong = minAlong;
            footprint.MaxAlong = maxAlong;
            footprint.MinAcross = minAcross;
            footprint.MaxAcross = maxAcross;
            footprint.PlanePoint = planePoint;
            footprint.PlaneNormal = planeNormal;
            Vector3 flatA = new Vector3(cornerA.x, 0f, cornerA.z);
            footprint.A = OnCapturePlane(flatA + axis * minAlong + perpendicular * minAcross, planePoint, planeNormal);
            footprint.B = OnCapturePlane(flatA + axis * maxAlong + perpendicular * minAcross, planePoint, planeNormal);
            footprint.C = OnCapturePlane(flatA + axis * maxAlong + perpendicular * maxAcross, planePoint, planeNormal);
            footprint.D = OnCapturePlane(flatA + axis * minAlong + perpendicular * maxAcross, planePoint, planeNormal);
            // The plane is linear, so the midpoint of corners A and C also lies on it; BaseY is
            // therefore the plane height at the centre.
            footprint.BaseY = footprint.Center.y;
            return true;
        }

        /// <summary>
        /// Measures the height the crosshair points at above the footprint. The camera ray is cut
        /// with a vertical plane through the footprint centre that faces the camera's horizontal
        /// direction. The result is the hit height minus the plane height beneath the hit, which
        /// includes the 0.75 m drop. Heights under 0.5 m, looking straight down, and rays that miss
        /// all fail and leave captureHeight as the result.
        /// </summary>
        bool TryAimedCaptureHeight(out float result)
        {
            result = captureHeight;
            Camera cam = Camera.main;
            CaptureFootprint footprint;
            if (cam == null || !hasCornerC || !TryCaptureFootprint(cornerC, out footprint))
                return false;

            Vector3 center = footprint.Center;
            Ray ray = cam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
            Vector3 facing = cam.transform.forward;
            facing.y = 0f;
            if (facing.sqrMagnitude < .001f)
                return false;
            facing.Normalize();

            Plane plane = new Plane(facing, center);
            float distance;
            if (!plane.Raycast(ray, out distance) || distance <= 0f || float.IsNaN(distance) || float.IsInfinity(distance))
                return false;

            Vector3 hit = ray.GetPoint(distance);
            float computed = hit.y - footprint.HeightAt(hit.x, hit.z);
            if (float.IsNaN(computed) || float.IsInfinity(computed) || computed < 0.5f)
                return false;

            result = Mathf.Max(0.5f, computed);
            return true;
        }

        /// <summary>
        /// Prefers the RunicWorldMarker component when present and otherwise moves and toggles the
        /// object directly. The position is applied only when the marker is shown.
        /// </summary>
        internal static void SetRune(GameObject marker, Vector3 position, bool visible)
        {
            if (marker == null)
                return;
            RunicWorldMarker runic = marker.GetComponent<RunicWorldMarker>();
            if (runic != null)
            {
                if (visible)
                    runic.SetTarget(position);
                runic.SetVisible(visible);
                return;
            }
            if (visible)
                marker.transform.position = position;
            marker.SetActive(visible);
        }

        /// <summary>
        /// Keeps the A, B, C and H markers in step with the capture state. Markers are created
        /// lazily as steps are reached and only hidden here; CleanupVisuals destroys them. During
        /// step 2, C follows the live crosshair and shows only if that point would give a valid
        /// rectangle. H sits above the footprint centre at the aimed height during step 3 and at
        /// captureHeight after that.
        /// </summary>
        void SyncCaptureRunes()
        {
            bool visible = copyModeEnabled && GameBridge.Player() != null;
            if (visible && hasCornerA && captureRuneA == null)
                captureRuneA = RunicWorldMarker.Create("Hackheim_Copy_A", "blueprint_capture_runes", "A", 0.35f);
            if (visible && hasCornerB && captureRuneB == null)
                captureRuneB = RunicWorldMarker.Create("Hackheim_Copy_B", "blueprint_capture_runes", "B", 1.25f);
            if (visible && hasCornerB && captureStep >= 2 && captureRuneC == null)
                captureRuneC = RunicWorldMarker.Create("Hackheim_Copy_C", "blueprint_capture_runes", "C", 1.9f);
            if (visible && hasCornerC && captureStep >= 3 && captureRuneTop == null)
                captureRuneTop = RunicWorldMarker.Create("Hackheim_Copy_H", "blueprint_capture_runes", "H", 2.5f);

            // With a locked floor, A and B are drawn at the same plane height the footprint uses,
            // rather than at the clicked terrain height.
            Vector3 posA = captureFloorLocked ? OnCapturePlane(cornerA, captureFloorPoint, captureFloorNormal) : cornerA;
            Vector3 posB = captureFloorLocked ? OnCapturePlane(cornerB, captureFloorPoint, captureFloorNormal) : cornerB;
            SetRune(captureRuneA, posA, visible && hasCornerA);
            SetRune(captureRuneB, posB, visible && hasCornerB);
            Vector3 liveThird = cornerC;
            bool thirdVisible = hasCornerC;
            CaptureFootprint footprint;
            if (visible && !hasCornerC && captureStep == 2)
                thirdVisible = TryLiveThirdCorner(out liveThird) && TryCaptureFootprint(liveThird, out footprint);
            Vector3 posC = captureFloorLocked ? OnCapturePlane(liveThird, captureFloorPoint, captureFloorNormal) : liveThird;
            SetRune(captureRuneC, posC, visible && thirdVisible);
            CaptureFootprint topFootprint;
            if (visible && hasCornerC && TryCaptureFootprint(cornerC, out topFootprint))
            {
                float drawHeight = captureHeight;
                float aimedHeight;
                if (captureStep == 3 && TryAimedCaptureHeight(out aimedHeight))
                    drawHeight = aimedHeight;
                SetRune(captureRuneTop, topFootprint.Center + Vector3.up * drawHeight, visible && captureStep >= 3);
            }
            else
            {
                SetRune(captureRuneTop, Vector3.zero, false);
            }
        }

        /// <summary>
        /// Hides the placement preview and drops any pending paste confirmation. If a paste or
        /// foundation is running, it only warns, because created pieces stay and Tick keeps
        /// running. The mode-off notification is sent only when idle.
        /// </summary>
        internal void CancelMode(Plugin plugin)
        {
            modeEnabled = false;
            draggingOrientation = false;
            showPreview = false;
            placementPivotValid = false;
            zoneFill.Hide();
            blueprintGhost.Hide();
            confirmId = "";
            confirmUntil = 0f;
            if (running || waitingFoundation)
            {
                plugin.Warn(plugin.T(
                    "Уже размещаемые детали не отменены; скрыт только предпросмотр.",
                    "Placement already underway cannot be rolled back; preview hidden."));
                return;
            }

            plugin.NotifyVisualMode(
                "чертежей",
                "blueprints",
                false);
        }

        /// <summary>
        /// Sets A (when first) or B from the terrain under the crosshair. Setting A discards B and
        /// C; setting B discards C and requires at least 0.5 m of horizontal distance from A.
        /// </summary>
        internal void SetCaptureCorner(Plugin plugin, bool first)
        {
            if (!copyModeEnabled)
                return;
            if (running || waitingFoundation)
            {
                plugin.Warn(plugin.T("Сначала заверши постройку.", "Finish placement first."));
                return;
            }
            if (!first && !hasCornerA)
            {
                plugin.Warn(plugin.T("Сначала установи точку A.", "Mark A first."));
                return;
            }

            Vector3 pos, normal;
            if (!TerrainGround.Aim(out pos, out normal))
            {
                plugin.Warn(plugin.T("Наведи прицел на землю.", "Aim at terrain."));
                return;
            }
            if (first)
            {
                cornerA = pos;
                hasCornerA = true;
                hasCornerB = false;
                hasCornerC = false;
                // The floor plane is re-searched at each stage around a better centre: A itself,
                // then the AB midpoint, then the centroid of A, B and C.
                LockCaptureFloor(pos);
                captureStep = 1;
                captureZoneFill.Hide();
                liveThirdFrame = -1;
                plugin.ShowInfo(plugin.T("Точка A установлена. Задай направление AB. (1/4)", "Corner A set. Define edge AB. (1/4)"));
            }
            else
            {
                Vector3 edge = new Vector3(pos.x - cornerA.x, 0f, pos.z - cornerA.z);
                if (!AimHelpers.Valid(edge) || edge.magnitude < 0.5f || float.IsInfinity(edge.magnitude))
                {
                    plugin.Warn(plugin.T("Длина AB должна быть от 0,5 м.", "AB must be at least 0.5 m."));
                    return;
                }
                cornerB = pos;
                hasCornerB = true;
                hasCornerC = false;
                LockCaptureFloor((cornerA + cornerB) * 0.5f);
                captureStep = 2;
                liveThirdFrame = -1;
                plugin.ShowInfo(plugin.T("Точка B установлена. Теперь отметь противоположную сторону точкой C. (2/4)", "Corner B set. Mark the opposite side with C. (2/4)"));
            }

            SyncCaptureRunes();
        }

        /// <summary>
        /// Accepts C only if it yields a valid footprint, so the rectangle shown during step 2 is
        /// the one that gets stored.
        /// </summary>
        void SetCaptureThirdCorner(Plugin plugin)
        {
            if (!hasCornerA || !hasCornerB)
                return;

            Vector3 pos, normal;
            if (!TerrainGround.Aim(out pos, out normal))
            {
                plugin.Warn(plugin.T("Наведи прицел на землю для точки C.", "Aim at terrain to mark C."));
                return;
            }

            CaptureFootprint footprint;
            if (!TryCaptureFootprint(pos, out footprint))
            {
                plugin.Warn(plugin.T("Ширина и длина прямоугольника должны быть от 0,5 м. Переставь точку C.", "Rectangle width and length must be at least 0.5 m. Reposition C."));
                return;
            }
            cornerC = pos;
            hasCornerC = true;
            captureStep = 3;
            LockCaptureFloor((cornerA + cornerB + cornerC) / 3f);
            SyncCaptureRunes();
            plugin.ShowInfo(plugin.T("Плоский прямоугольник готов. Укажи высоту здания. (3/4)", "2D rectangle complete. Now set building height. (3/4)"));
        }

        /// <summary>
        /// Final check before copying: all three corners form a valid rectangle and the height is
        /// finite and at least 0.5 m.
        /// </summary>
        bool CaptureBounds(Plugin plugin, out CaptureFootprint footprint)
        {
            footprint = new CaptureFootprint();
            if (!hasCornerA || !hasCornerB || !hasCornerC || !TryCaptureFootprint(cornerC, out footprint))
            {
                plugin.Warn(plugin.T("Сначала задай три точки корректного прямоугольника.", "Define three points of a valid rectangle first."));
                return false;
            }
            if (float.IsNaN(captureHeight) || float.IsInfinity(captureHeight) || captureHeight < 0.5f)
            {
                plugin.Warn(plugin.T("Укажи конечную положительную высоту.", "Enter a finite positive height."));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Copies placed pieces inside the marked volume into the blueprint. It runs only at step 4
        /// and refreshes the prefab map first. Every Piece object in the scene is tested with no
        /// count cap; the floor search, by contrast, is capped. A failed capture leaves the
        /// existing blueprint untouched.
        /// </summary>
        void Capture(Plugin plugin)
        {
            if (running || waitingFoundation)
            {
                plugin.Report(plugin.T("Дождись окончания размещения.", "Finish placing first."));
                return;
            }
            if (GameBridge.Player() == null)
                return;

            CaptureFootprint footprint;
            if (!CaptureBounds(plugin, out footprint))
                return;
            if (!copyModeEnabled || captureStep != 4)
            {
                plugin.Warn(plugin.T("Заверши этапы A, B, C и высоты.", "Finish A, B, C and height selection."));
                return;
            }

            Type pieceType = GameBridge.Type("Piece");
            if (pieceType == null)
            {
                plugin.Report("Piece API unavailable");
                return;
            }
            GetPrefabs();
            if (prefabs.Count == 0)
            {
                plugin.Report("ZNetScene prefabs unavailable");
                return;
            }

            Vector3 center = footprint.Center;
            // Along and across are measured from A, matching TryCaptureFootprint, which also uses
            // A as its origin. The y value of basePoint does not matter because both axes are
            // horizontal.
            Vector3 basePoint = new Vector3(cornerA.x, footprint.BaseY, cornerA.z);
            float volumeHeight = captureHeight;
            List<Part> captured = new List<Part>();
            Array found = UnityEngine.Object.FindObjectsOfType(pieceType);
            foreach (UnityEngine.Object raw in found)
            {
                Component component = raw as Component;
                if (component == null)
                    continue;
                GameObject obj = component.gameObject;
                if (!IsPlacedPiece(obj))
                    continue;

                Vector3 pos = obj.transform.position;
                Vector3 radius = pos - basePoint;
                float along = Vector3.Dot(radius, footprint.Axis);
                float across = Vector3.Dot(radius, footprint.Perpendicular);
                // A 1 cm tolerance keeps pieces whose pivots sit exactly on the boundary.
                if (along < footprint.MinAlong - .01f || along > footprint.MaxAlong + .01f)
                    continue;
                if (across < footprint.MinAcross - .01f || across > footprint.MaxAcross + .01f)
                    continue;
                // The vertical test is relative to the sloped plane under the piece, so the box
                // follows a tilted floor: from the plane up to the plane plus the volume height.
                if (pos.y - footprint.HeightAt(pos.x, pos.z) < -.01f)
                    continue;
                if (pos.y - footprint.HeightAt(pos.x, pos.z) > volumeHeight + .01f)
                    continue;

                string prefab = Id(obj);
                if (FindPrefab(prefab) == null)
                    continue;

                // Offsets are taken relative to the footprint centre, so the later pivot and
                // anchor math works around the middle of the build.
                captured.Add(new Part { Prefab = prefab, Offset = pos - center, Rotation = obj.transform.rotation });
            }

            if (captured.Count == 0)
            {
                plugin.Report(plugin.T("В выбранном объёме нет доступных строительных деталей.", "No supported placed pieces inside the selected volume."));
                return;
            }

            blueprint.Clear();
            blueprint.AddRange(captured);
            InvalidateGhost();
            bottomCacheValid = false;
            placementPivotValid = false;
            // Offsets and rotations are in world axes, so the capture basis is identity. When
            // preserveCapturedRotation is on, the preview keeps the captured world orientation
            // instead of turning with the camera.
            captureBasis = Quaternion.identity;
            hasCaptureRotation = true;
            info = plugin.T("Скопировано деталей: ", "Captured pieces: ") + blueprint.Count;
            plugin.Report(info);
            showPreview = modeEnabled;
            if (blueprint.Count > HeavyBlueprintWarningThreshold)
                plugin.Warn(plugin.T("Внимание: больше 700 деталей. Возможны сильное падение FPS, длительное сохранение и вставка.", "Warning: over 700 pieces. Severe FPS drops and slow saving/placement are possible."));
        }

        /// <summary>
        /// Writes a version-2 file: a header line, a BASIS line with a 0/1 flag and a quaternion,
        /// then one line per part with eight tab-separated fields. Those fields are the Base64
        /// UTF-8 prefab id, three offset floats and four rotation floats. Base64 keeps tabs or line
        /// breaks in an id from splitting fields.
        /// </summary>
        void Save(Plugin plugin)
        {
            if (blueprint.Count == 0) { plugin.Report(plugin.T("Сначала захвати постройку.", "Capture a build first.")); return; }
            try
            {
                Directory.CreateDirectory(Dir);
                string clean = Clean(name);
                string path = PathFor(clean);
                // Writing to a temporary file first means a failed write leaves the existing
                // blueprint file intact. File.Replace also keeps the previous version as a .bak
                // file.
                string temp = path + ".tmp";
                try
                {
                    using (StreamWriter w = new StreamWriter(temp, false, new UTF8Encoding(false)))
                    {
                        w.WriteLine("EVRONEX-BLUEPRINT\t2");
                        Quaternion heading = hasCaptureRotation ? captureBasis : Quaternion.identity;
                        w.Write("BASIS\t");
                        w.Write(hasCaptureRotation ? "1" : "0");
                        w.Write('\t');
                        w.Write(N(heading.x));
                        w.Write('\t');
                        w.Write(N(heading.y));
                        w.Write('\t');
                        w.Write(N(heading.z));
                        w.Write('\t');
                        w.WriteLine(N(heading.w));
                        foreach (Part p in blueprint)
                        {
                            w.Write(Convert.ToBase64String(Encoding.UTF8.GetBytes(p.Prefab))); w.Write('\t');
                            w.Write(N(p.Offset.x)); w.Write('\t'); w.Write(N(p.Offset.y)); w.Write('\t'); w.Write(N(p.Offset.z)); w.Write('\t');
                            w.Write(N(p.Rotation.x)); w.Write('\t'); w.Write(N(p.Rotation.y)); w.Write('\t'); w.Write(N(p.Rotation.z)); w.Write('\t'); w.WriteLine(N(p.Rotation.w));
                        }
                    }
                    if (File.Exists(path)) File.Replace(temp, path, path + ".bak");
                    else File.Move(temp, path);
                }
                finally
                {
                    // Removes the temporary file if the move or replace did not consume it.
                    if (File.Exists(temp)) File.Delete(temp);
                }
                // chosen takes the cleaned name so a later Load or Delete finds the file just
                // written.
                chosen = clean;
                RefreshList();
                plugin.Report(plugin.T("Чертёж сохранён: ", "Blueprint saved: ") + clean);
            }
            catch (Exception ex) { plugin.Report("Blueprint save: " + ex.Message); }
        }

        /// <summary>
        /// Reads a blueprint into a local list and swaps it in only after every line has parsed.
        /// Any malformed line throws, is reported, and leaves the current blueprint unchanged.
        /// Version-1 files have no BASIS line, so they load with identity basis and
        /// hasCaptureRotation false.
        /// </summary>
        void Load(Plugin plugin)
        {
            try
            {
                string path = PathFor(chosen);
                if (!File.Exists(path)) throw new FileNotFoundException(path);
                Quaternion loadedCaptureBasis = Quaternion.identity;
                bool loadedHasCaptureRotation = false;
                List<Part> loaded = new List<Part>();
                using (StreamReader r = new StreamReader(path, Encoding.UTF8, true))
                {
                    string header = r.ReadLine();
                    bool legacyHeader = header == "EVRONEX-BLUEPRINT\t1";
                    bool currentHeader = header == "EVRONEX-BLUEPRINT\t2";
                    if (!legacyHeader && !currentHeader) throw new InvalidDataException("Invalid blueprint header");
                    int lineNo = 1;
                    if (currentHeader)
                    {
                        string basisLine = r.ReadLine();
                        lineNo++;
                        if (basisLine == null)
                            throw new InvalidDataException("Missing capture heading");
                        string[] basisParts = basisLine.Split('\t');
                        if (basisParts.Length != 6 || basisParts[0] != "BASIS" || (basisParts[1] != "0" && basisParts[1] != "1"))
                            throw new InvalidDataException("Invalid blueprint capture heading");
                        loadedHasCaptureRotation = basisParts[1] == "1";
                        loadedCaptureBasis = new Quaternion(P(basisParts[2]), P(basisParts[3]), P(basisParts[4]), P(basisParts[5]));
                        if (!ValidRotation(loadedCaptureBasis))
                            throw new InvalidDataException("Invalid capture quaternion");
                        loadedCaptureBasis = Quaternion.Normalize(loadedCaptureBasis);
                    }
                    string line;
                    while ((line = r.ReadLine()) != null)
                    {
                        lineNo++;
                        string[] p = line.Split('\t');
                        // Exactly eight fields are required: the encoded id, three offset values
                        // and four rotation values.
                        if (p.Length != 8) throw new InvalidDataException("Bad line " + lineNo);
                        string prefab = Encoding.UTF8.GetString(Convert.FromBase64String(p[0]));
                        // Ids outside 1 to 128 characters are rejected as corrupt.
                        if (prefab.Length < 1 || prefab.Length > 128) throw new InvalidDataException("Bad prefab name");
                        Vector3 offset = new Vector3(P(p[1]), P(p[2]), P(p[3]));
                        Quaternion rot = new Quaternion(P(p[4]), P(p[5]), P(p[6]), P(p[7]));
                        if (!AimHelpers.Valid(offset) || !ValidRotation(rot)) throw new InvalidDataException("Bad geometry at line " + lineNo);
                        // Rotations are normalised so small rounding drift in the file does not
                        // scale pieces or skew Mapped.
                        loaded.Add(new Part { Prefab = prefab, Offset = offset, Rotation = Quaternion.Normalize(rot) });
                    }
                }
                blueprint.Clear(); blueprint.AddRange(loaded);
                InvalidateGhost();
                bottomCacheValid = false;
                placementPivotValid = false;
                captureBasis = loadedCaptureBasis;
                hasCaptureRotation = loadedHasCaptureRotation;
                name = chosen; confirmUntil = 0f;
                showPreview = modeEnabled;
                plugin.Report(plugin.T("Загружено деталей: ", "Loaded pieces: ") + blueprint.Count);
                if (blueprint.Count > HeavyBlueprintWarningThreshold)
                    plugin.Warn(plugin.T("Большой чертёж: возможны сильное падение FPS и длительная вставка.", "Large blueprint: severe FPS drops and long placement are possible."));
            }
            catch (Exception ex) { plugin.Report("Blueprint load: " + ex.Message); }
        }

        /// <summary>
        /// Rejects non-finite components and quaternions whose squared length is 0.01 or less
        /// (length 0.1 or less). For example, (0,0,0,0.05) has a squared length of 0.0025 and
        /// fails.
        /// </summary>
        static bool ValidRotation(Quaternion q) { return !(float.IsNaN(q.x) || float.IsNaN(q.y) || float.IsNaN(q.z) || float.IsNaN(q.w) || float.IsInfinity(q.x) || float.IsInfinity(q.y) || float.IsInfinity(q.z) || float.IsInfinity(q.w) || q.x*q.x+q.y*q.y+q.z*q.z+q.w*q.w <= .01f); }

        /// <summary>
        /// Applies the user's mirror, tilt and yaw to one part in blueprint-local space; callers
        /// then apply previewBasis. A mirror is not a rotation, so instead of negating the
        /// quaternion the rotated forward and up axes are reflected and rebuilt with LookRotation.
        /// A piece facing +X mirrored in X ends up facing -X with the same up.
        /// </summary>
        Part Mapped(Part source)
        {
            Vector3 offset = source.Offset;
            Quaternion rot = source.Rotation;
            if (mirror || mirrorZ)
            {
                if (mirror) offset.x = -offset.x;
                if (mirrorZ) offset.z = -offset.z;
                Vector3 fwd = rot * Vector3.forward;
                Vector3 up = rot * Vector3.up;
                if (mirror) { fwd.x = -fwd.x; up.x = -up.x; }
                if (mirrorZ) { fwd.z = -fwd.z; up.z = -up.z; }
                if (fwd.sqrMagnitude > 0.01f && up.sqrMagnitude > 0.01f) rot = Quaternion.LookRotation(fwd, up);
            }
            // Unity applies Euler angles in the order Z, then X, then Y. The tilt is therefore
            // applied before the yaw, and the yaw turns the tilted result.
            Quaternion tiltYaw = Quaternion.Euler(tiltX, rotationDegrees, tiltZ);
            return new Part { Prefab = source.Prefab, Offset = tiltYaw * offset, Rotation = tiltYaw * rot };
        }

        /// <summary>
        /// A piece counts as floor when its id contains "floor" in any letter case. Anchor mode 0,
        /// the foundation rectangle and the paste order all depend on this test.
        /// </summary>
        static bool IsFloorPiece(string prefabId)
        {
            if (string.IsNullOrEmpty(prefabId)) return false;
            return prefabId.IndexOf("floor", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        int FloorCount()
        {
            int n = 0;
            foreach (Part p in blueprint) if (IsFloorPiece(p.Prefab)) n++;
            return n;
        }

        // Fallback: lowest Y offset among all parts.
        float LowestOffset()
        {
            float best = float.MaxValue;
            foreach (Part p in blueprint) best = Mathf.Min(best, Mapped(p).Offset.y);
            return best == float.MaxValue ? 0f : best;
        }

        // Lowest visible vertex (mesh bounds, not pivot). In floor mode the
        // ground-facing floor surface is used as the alignment plane.
        float LowestVisibleOffset(Quaternion overallBasis, bool floorOnly, Vector3 localPivot)
        {
            if (bottomCacheValid && cachedFloorOnly == floorOnly && cachedPartCount == blueprint.Count
                && Mathf.Abs(Mathf.DeltaAngle(cachedRotationDegrees, rotationDegrees)) < 0.1f
                && cachedMirror == mirror && cachedMirrorZ == mirrorZ
                && Mathf.Abs(cachedTiltX - tiltX) < 0.1f && Mathf.Abs(cachedTiltZ - tiltZ) < 0.1f
                && Quaternion.Angle(cachedBasis, overallBasis) < 0.5f)
            {
                if ((localPivot - cachedPivotLocal).sqrMagnitude < 0.0001f)
                {
                    placementSupportNormal = cachedSupportNormal;
                    return cachedBottom;
                }
            }
            // Prefab bounds are needed below, so the map is filled on first use.
            if (prefabs.Count == 0) GetPrefabs();
            float best = float.MaxValue;
            Vector3 bestNormal = Vector3.up;
            // Pivot in basis space; sloped floor planes are measured at this x/z.
            Vector3 surfacePoint = overallBasis * localPivot;
            foreach (Part p in blueprint)
            {
                if (floorOnly && !IsFloorPiece(p.Prefab)) continue;
                Part m = Mapped(p);
                Vector3 position = overallBasis * m.Offset;
                Quaternion rotation = overallBasis * m.Rotation;
                Vector3 normal = rotation * Vector3.up;
                if (normal.y < 0f) normal = -normal;
                GameObject prefab = FindPrefab(m.Prefab);
                bool boundsFound = false;
                float localMinimum = float.MaxValue;
                float vertexMinimum = float.MaxValue;
                if (prefab != null)
                {
                    MeshFilter[] meshes = prefab.GetComponentsInChildren<MeshFilter>(true);
                    foreach (MeshFilter mesh in meshes)
                    {
                        if (mesh == null || mesh.sharedMesh == null) continue;
                        boundsFound = true;
                        Bounds bounds = mesh.sharedMesh.bounds;
                        // Maps mesh-local points into the prefab root's local space, so the part's
                        // own rotation can place them.
                        Matrix4x4 localToTarget = prefab.transform.worldToLocalMatrix * mesh.transform.localToWorldMatrix;
                        for (int corner = 0; corner < 8; corner++)
                        {
                            // Corner bits pick min or max on each axis, as in GhostPoints, giving
                            // all 8 corners of the mesh bounds.
                            Vector3 local = localToTarget.MultiplyPoint3x4(new Vector3(
                                (corner & 1) == 0 ? bounds.min.x : bounds.max.x,
                                (corner & 2) == 0 ? bounds.min.y : bounds.max.y,
                                (corner & 4) == 0 ? bounds.min.z : bounds.max.z));
                            localMinimum = Mathf.Min(localMinimum, local.y);
                            float candidate = position.y + (rotation * local).y;
                            if (!float.IsNaN(candidate) && !float.IsInfinity(candidate)) vertexMinimum = Mathf.Min(vertexMinimum, candidate);
                        }
                    }
                }
                if (floorOnly)
                {
                    if (normal.y >= 0.5f)
                    {
                        // Without mesh data the piece pivot itself is taken as the underside.
                        if (!boundsFound) localMinimum = 0f;
                        Vector3 underside = position + rotation * new Vector3(0f, localMinimum, 0f);
                        // Height of this floor's plane at the pivot x/z. Example: underside
                        // (2,-0.5,0), normal (0.1,0.99,0) and pivot at x=0 give -0.5 + 0.2/0.99 ≈
                        // -0.30.
                        float planeHeight = underside.y - (normal.x * (surfacePoint.x - underside.x) + normal.z * (surfacePoint.z - underside.z)) / normal.y;
                        if (!float.IsNaN(planeHeight) && !float.IsInfinity(planeHeight) && planeHeight < best)
                        {
                            best = planeHeight;
                            bestNormal = normal;
                        }
                    }
                }
                else
                {
                    if (!boundsFound) vertexMinimum = position.y;
                    if (vertexMinimum < best) best = vertexMinimum;
                }
            }
            // Only legacy mode falls back to the lowest part pivot. Floor mode keeps MaxValue, so
            // UpdatePlacement reports that no usable floor was found.
            if (best == float.MaxValue && !floorOnly) best = LowestOffset();
            placementSupportNormal = bestNormal;
            cachedBottom = best;
            cachedSupportNormal = bestNormal;
            cachedPivotLocal = localPivot; cachedBasis = overallBasis; cachedRotationDegrees = rotationDegrees; cachedMirror = mirror; cachedMirrorZ = mirrorZ; cachedTiltX = tiltX; cachedTiltZ = tiltZ; cachedPartCount = blueprint.Count; cachedFloorOnly = floorOnly;
            bottomCacheValid = true;
            return best;
        }


        /// <summary>
        /// Returns the centre of the XZ extents of the mapped floor offsets (all offsets in legacy
        /// mode), with y set to zero. Floor x from -4 to 6 and z from -2 to 2 give (1,0,0). Because
        /// Mapped includes tilt and yaw, the centre follows the rotated layout.
        /// </summary>
        bool TryGetPlacementPivotLocal(out Vector3 localPivot)
        {
            localPivot = Vector3.zero;
            bool floorOnly = anchorMode == 0;
            float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
            bool found = false;
            foreach (Part p in blueprint)
            {
                if (floorOnly && !IsFloorPiece(p.Prefab)) continue;
                Vector3 offset = Mapped(p).Offset;
                minX = Mathf.Min(minX, offset.x); maxX = Mathf.Max(maxX, offset.x);
                minZ = Mathf.Min(minZ, offset.z); maxZ = Mathf.Max(maxZ, offset.z);
                found = true;
            }
            if (!found) return false;
            localPivot = new Vector3((minX + maxX) * 0.5f, 0f, (minZ + maxZ) * 0.5f);
            return true;
        }

        /// <summary>
        /// Recomputes the preview placement so the pivot sits at the aimed point plus lift and
        /// nudges. Example: aim (100,20,50), lift 1, east nudge 2, identity basis, pivot (1,0,0)
        /// and bottom -0.5 give a desired point of (102,21,50). The anchor is then (101,21.5,50),
        /// which puts the floor underside exactly at y=21. Any failure leaves placementPivotValid
        /// false with a reason in placementFailure.
        /// </summary>
        bool UpdatePlacement()
        {
            placementFailure = "";
            placementPivotValid = false;
            // Auto/preview refreshes consume the same validated edit strings as Paste.
            float parsedEast, parsedNorth;
            // Unparsable text keeps the previous nudge and lift values instead of failing, so
            // typing in the fields does not stop the live preview.
            if (float.TryParse(nudgeEastText.Trim().Replace(',', '.'), NumberStyles.Float, Inv, out parsedEast) &&
                float.TryParse(nudgeNorthText.Trim().Replace(',', '.'), NumberStyles.Float, Inv, out parsedNorth) &&
                !float.IsNaN(parsedEast) && !float.IsInfinity(parsedEast) && !float.IsNaN(parsedNorth) && !float.IsInfinity(parsedNorth))
            {
                nudgeEast = parsedEast;
                nudgeNorth = parsedNorth;
            }
            float parsedLift;
            if (float.TryParse(heightOffset.Trim().Replace(',', '.'), NumberStyles.Float, Inv, out parsedLift) && !float.IsNaN(parsedLift) && !float.IsInfinity(parsedLift))
                lift = parsedLift;
            if (blueprint.Count == 0) { placementFailure = "No blueprint selected"; return false; }
            if (anchorMode == 0 && FloorCount() == 0)
            {
                placementFailure = Plugin.Instance != null ? Plugin.Instance.T("В чертеже не найдено деталей пола. Скопируй пол вместе с домом или выбери режим «Нижняя деталь».", "No floor parts in blueprint. Re-capture with floor tiles or choose Lowest piece mode.") : "Blueprint contains no floor pieces";
                return false;
            }
            Vector3 pos; Quaternion heading; if (!Aim(out pos, out heading)) { placementFailure = Plugin.Instance != null ? Plugin.Instance.T("Направь прицел на землю. Без пересечения с грунтом чертёж не перемещается.", "Aim at visible terrain. The blueprint will not move without a ground hit.") : "Aim at terrain"; return false; }
            // With preserveCapturedRotation on and a stored basis, the build keeps its captured
            // orientation. Otherwise it turns with the camera's horizontal heading.
            previewBasis = (preserveCapturedRotation && hasCaptureRotation) ? captureBasis : heading;
            if (!TryGetPlacementPivotLocal(out placementPivotLocal))
            {
                placementFailure = "Cannot resolve foundation centre";
                return false;
            }
            placementBottom = LowestVisibleOffset(previewBasis, anchorMode == 0, placementPivotLocal); if (float.IsNaN(placementBottom) || float.IsInfinity(placementBottom) || placementBottom == float.MaxValue) { placementFailure = Plugin.Instance != null ? Plugin.Instance.T("Невозможно определить нижнюю плоскость пола. Уменьши наклон X/Z (менее 60°).", "Cannot find a ground-facing floor. Reduce X/Z tilt below 60 degrees.") : "Cannot resolve floor reference plane"; return false; }
            Vector3 desiredPivot = pos + Vector3.up * lift + Vector3.right * nudgeEast + Vector3.forward * nudgeNorth;
            previewAnchor = desiredPivot - previewBasis * placementPivotLocal - Vector3.up * placementBottom;
            placementPivotValid = true;
            return true;
        }

        /// <summary>
        /// Needs two presses on the same name within 10 seconds. The file is renamed with a UTC
        /// timestamp suffix rather than deleted, and the new ending removes it from the *.ampbp
        /// list.
        /// </summary>
        void DeleteSelected(Plugin plugin)
        {
            if (running || waitingFoundation) return;
            try
            {
                string path = PathFor(chosen);
                if (!File.Exists(path)) throw new FileNotFoundException("Blueprint not found", path);
                if (deletePending != chosen || Time.unscaledTime > deleteUntil)
                {
                    deletePending = chosen; deleteUntil = Time.unscaledTime + 10f;
                    plugin.Report(plugin.T("Повтори Удалить в течение 10 секунд: ", "Click Delete again within 10s: ") + chosen);
                    return;
                }
                deleteUntil = 0f; deletePending = "";
                string archivePath = path + ".deleted-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", Inv);
                File.Move(path, archivePath);
                // A name that matched the archived file is cleared, so Save will not silently
                // write it back under the same name.
                if (string.Equals(chosen, name, StringComparison.OrdinalIgnoreCase)) name = "";
                chosen = "";
                RefreshList();
                plugin.Report(plugin.T("Чертёж перенесён в архив: ", "Blueprint moved to archive: ") + Path.GetFileName(archivePath));
            }
            catch (Exception ex) { plugin.Report("Blueprint delete: " + ex.Message); }
        }
        /// <summary>
        /// Shared by the Preview and Paste paths. The checks run in order: idle, blueprint present,
        /// planning lock, sizes, feather width, placement, and permission (paste only). A preview
        /// request stops after turning the preview on. A paste needs a second press whose state key
        /// matches, then queues world-space parts and optionally starts a terrain foundation before
        /// pieces are created.
        /// </summary>
        void Prepare(Plugin plugin, bool paste)
        {
            if (running || waitingFoundation) { plugin.Report(plugin.T("Сначала дождись завершения предыдущей постройки.", "Wait for current placement to finish.")); return; }
            if (blueprint.Count == 0) { plugin.Warn(plugin.T("Сначала захвати или открой чертёж.", "Capture or load a blueprint first.")); return; }
            if (paste && planningOnly) { plugin.Warn(plugin.T("Режим планирования запрещает вставку. Выключи его для строительства.", "Planning-only mode blocks placement. Disable it to build.")); return; }
            if (!Dimensions(plugin)) return;
            // The feather width is validated only when the foundation is both automatic and
            // feathered, and must lie between 1 and 20 m.
            if (autoFoundation && featherFoundation && (!float.TryParse(foundationFadeText.Trim().Replace(',', '.'), NumberStyles.Float, Inv, out foundationFade) || float.IsNaN(foundationFade) || float.IsInfinity(foundationFade) || foundationFade < 1f || foundationFade > 20f))
            {
                plugin.Report(plugin.T("Ширина сглаживания фундамента: от 1 до 20 м.", "Foundation smoothing width: 1 to 20m.")); return;
            }
            if (!UpdatePlacement()) { plugin.Report(string.IsNullOrEmpty(placementFailure) ? plugin.T("Наведи прицел на точку размещения.", "Aim at a placement point.") : placementFailure); return; }
            // Preview stays available to everyone; the permission gate belongs
            // at the final ZDO-creating paste only.
            if (paste && (!plugin.CanPlaceBlueprint || GameBridge.Player() == null))
            {
                if (GameBridge.Player() != null && !GameBridge.IsWorldOwner()) plugin.TerrainAccess.Request("blueprints");
                plugin.Warn(plugin.T("Вставка: требуется разрешение хоста на чертежи.", "Blueprint placement requires host permission."));
                return;
            }
            // Terrain editing preview is switched off so the two tools' overlays do not compete.
            if (plugin.TerrainPreview.Value || plugin.TerrainController.Visible) { plugin.TerrainController.DisableMode(plugin); plugin.TerrainPreview.Value = false; plugin.TerrainArmed.Value = false; }
            showPreview = true;
            if (!paste) { info = plugin.T("Предпросмотр активен.", "Preview enabled."); return; }
            // The key includes the rotation, mirrors, tilts, nudges and anchor coordinates, so
            // moving the crosshair or changing any setting between the two presses asks for
            // confirmation again.
            string currentId = blueprint.Count + "|" + anchorMode + "|" + N(rotationDegrees) + "|" + mirror + "|" + mirrorZ + "|" + N(tiltX) + "|" + N(tiltZ) + "|" + N(nudgeEast) + "|" + N(nudgeNorth) + "|" + N(previewAnchor.x) + "|" + N(previewAnchor.y) + "|" + N(previewAnchor.z);
            if (confirmId != currentId || Time.unscaledTime > confirmUntil)
            {
                confirmId = currentId; confirmUntil = Time.unscaledTime + 10f;
                if (blueprint.Count > HeavyBlueprintWarningThreshold)
                    plugin.ShowConfirmation(plugin.T("Большой чертёж (>700 деталей): возможно сильное снижение FPS. Повтори вставку в течение 10 секунд.", "Large blueprint (>700 pieces): severe FPS drops possible. Repeat paste within 10 seconds."));
                else
                    plugin.Report(plugin.T("Подтверди размещение: повтори кнопку или хоткей ", "Confirm placement: click again or press hotkey ") + plugin.BuildKey.Value + plugin.T(" в течение 10 секунд.", " within 10 seconds."));
                return;
            }
            confirmUntil = 0f; plugin.ClearConfirmationToast();
            GetPrefabs(); if (prefabs.Count == 0) { plugin.Report("ZNetScene prefabs unavailable"); return; }
            queue.Clear(); skipped = 0;
            var ordered = new List<Part>(blueprint);
            // Sorts by 2 m height layer of the unmapped offset, floors first within a layer, then
            // by height. Offsets y 0.1 (floor), 1.9 (wall) and 2.0 (floor) fall into layers 0, 0
            // and 1, giving floor, wall, floor. Floor layers are created before what stands on
            // them.
            ordered.Sort(delegate(Part a, Part b)
            {
                int layerA = Mathf.FloorToInt(a.Offset.y / 2f), layerB = Mathf.FloorToInt(b.Offset.y / 2f);
                if (layerA != layerB) return layerA.CompareTo(layerB);
                int floorA = IsFloorPiece(a.Prefab) ? 0 : 1, floorB = IsFloorPiece(b.Prefab) ? 0 : 1;
                if (floorA != floorB) return floorA.CompareTo(floorB);
                return a.Offset.y.CompareTo(b.Offset.y);
            });
            foreach (Part source in ordered) {
                // Parts whose prefab is unknown or has no ZNetView component are counted as
                // skipped instead of queued.
                Part p = Mapped(source); GameObject go = FindPrefab(p.Prefab); if (go == null || GameBridge.Type("ZNetView") == null || go.GetComponent(GameBridge.Type("ZNetView")) == null) { skipped++; continue; }
                // Queued parts are converted to world space once here, so later crosshair movement
                // does not shift a paste in progress.
                queue.Add(new Part { Prefab = p.Prefab, Offset = previewAnchor + previewBasis * p.Offset, Rotation = previewBasis * p.Rotation });
            }
            if (queue.Count == 0) { plugin.Report(plugin.T("Нет доступных игровых префабов для размещения.", "No supported game prefabs for placement.")); return; }
            cursor = 0; placed = 0; anchor = previewAnchor; basis = previewBasis; waitingFoundation = false;
            if (autoFoundation)
            {
                // Builds a level frame from the tilted, yawed forward direction and its left
                // perpendicular. The floor offsets are projected on it to get the rectangle the
                // foundation must cover.
                Vector3 fwd = previewBasis * Quaternion.Euler(tiltX, rotationDegrees, tiltZ) * Vector3.forward; fwd.y = 0f; if (fwd.sqrMagnitude < .001f) fwd = Vector3.forward; fwd.Normalize();
                Vector3 left = Vector3.Cross(Vector3.up, fwd).normalized;
                Vector3 pivot = PlacementPivotWorld();
                float minAlong = float.MaxValue, maxAlong = float.MinValue, minAcross = float.MaxValue, maxAcross = float.MinValue;
                foreach (Part source in blueprint) { if (anchorMode != 0 || IsFloorPiece(source.Prefab)) { Part p = Mapped(source); Vector3 v = previewAnchor + previewBasis * p.Offset - pivot; float a = Vector3.Dot(v, left), c = Vector3.Dot(v, fwd); minAlong = Mathf.Min(minAlong, a); maxAlong = Mathf.Max(maxAlong, a); minAcross = Mathf.Min(minAcross, c); maxAcross = Mathf.Max(maxAcross, c); } }
                // Adds a 1 m margin on every side. A 20 by 10 m floor therefore asks for a 22 by
                // 12 m foundation.
                float width = maxAlong - minAlong + 2f, length = maxAcross - minAcross + 2f;
                if (width > 50f || length > 50f) { queue.Clear(); plugin.Warn(plugin.T("Автофундамент больше 50 м: вставка отменена, чтобы дом не остался без опоры. Подготовь грунт вручную или отключи автофундамент.", "Auto foundation exceeds 50m. Paste cancelled to prevent an unsupported building. Prepare terrain manually or disable auto foundation.")); return; }
                Vector3 center = pivot + left * ((minAlong + maxAlong) * .5f) + fwd * ((minAcross + maxAcross) * .5f);
                // Base height is the support plane at the rectangle centre, found with the same
                // plane equation as FootprintGroundPoint, and lowered by 8 cm.
                float frameBaseY = pivot.y - (placementSupportNormal.x * (center - pivot).x + placementSupportNormal.z * (center - pivot).z) / Mathf.Max(0.5f, placementSupportNormal.y) - 0.08f;
                // Estimates the height change across the rectangle from the support normal. With a
                // 20 degree tilt (x≈0.34, y≈0.94) and a 22 m side the change is about 8 m and is
                // accepted; over 16 m cancels the paste.
                if ((Mathf.Abs(placementSupportNormal.x) * width + Mathf.Abs(placementSupportNormal.z) * length) / Mathf.Max(0.5f, placementSupportNormal.y) > 16f) { queue.Clear(); plugin.Warn(plugin.T("Наклон чертежа слишком велик для безопасного фундамента (перепад более 16 м). Вставка отменена. Уменьши X/Z.", "Foundation slope is too steep (over 16m height difference). Paste cancelled; reduce X/Z tilt.")); return; }
                string foundationResult;
                if (!plugin.TerrainController.BeginFoundation(center, fwd, width, length, frameBaseY, placementSupportNormal, featherFoundation, featherFoundation ? foundationFade : 0f, out foundationResult))
                { queue.Clear(); plugin.Report(plugin.T("Фундамент не создан; вставка отменена: ", "Foundation failed; blueprint placement cancelled: ") + foundationResult); return; }
                // Pieces wait only if terrain work is still running after BeginFoundation returns;
                // otherwise Tick starts creating them immediately.
                waitingFoundation = plugin.TerrainController.IsBusy;
            }
            // Starting a paste discards the previous undo/redo slot, only once no foundation check
            // can cancel it; history is then re-seeded for this paste. pasteWorld is set after the
            // clear because the clear resets it.
            ClearPasteHistory();
            pasteWorld = GameBridge.Get(GameBridge.Type("ZNet"), "m_instance");
            running = !waitingFoundation;
            foundationWorkUnits = waitingFoundation ? plugin.TerrainController.ProgressTotal : 0;
            info = waitingFoundation ? plugin.T("Выравнивание фундамента...", "Preparing foundation...") : plugin.T("Строительство началось.", "Placing blueprint.");
            plugin.Report(info);
            plugin.BeginWork(plugin.T("Вставка чертежа", "Blueprint placement"), waitingFoundation ? plugin.T("Подготовка фундамента", "Preparing foundation") : plugin.T("Установка деталей", "Placing pieces"), queue.Count + foundationWorkUnits);
        }

        /// <summary>
        /// Forgets every undo and redo record. Objects already created stay in the world.
        /// </summary>
        void ClearPasteHistory()
        {
            lastPasteObjects.Clear(); lastPasteParts.Clear(); pasteUndoQueue.Clear(); pasteRedoParts.Clear(); pasteWorld = null; pasteRedoWorld = null; pasteCompletedAt = 0f; pasteUndoRunning = pasteRedoReady = false; pasteUndoConfirm = pasteRedoConfirm = ""; pasteUndoRetries = null; pasteUndoDeadline = 0f;
        }

        /// <summary>
        /// Pieces with any of these component types are excluded from undo. A null item also counts
        /// as stateful, so it is rejected rather than destroyed.
        /// </summary>
        static bool IsStatefulPiece(GameObject item)
        {
            if (item == null) return true;
            string[] stateful = { "Container", "TeleportWorld", "PrivateArea", "Bed", "Ship", "Smelter", "Fermenter", "CookingStation", "Beehive", "ItemStand" };
            foreach (string typeName in stateful)
            {
                Type type = GameBridge.Type(typeName);
                if (type != null && item.GetComponent(type) != null) return true;
            }
            return false;
        }

        /// <summary>
        /// Stops creating further pieces without removing created ones. Setting pasteCompletedAt
        /// starts the 5-minute undo window for the partial paste. Non-owners need blueprint access;
        /// otherwise a request is sent.
        /// </summary>
        internal void CancelCurrentPaste(Plugin plugin)
        {
            if (plugin == null)
                return;
            if (waitingFoundation)
            {
                plugin.Warn(plugin.T(
                    "Фундамент ещё обрабатывается. Дождись окончания подготовки грунта перед отменой деталей.",
                    "Foundation is being prepared. Wait for terrain work before cancelling pieces."));
                return;
            }
            if (!running)
            {
                plugin.ShowInfo(plugin.T(
                    "Нет активной вставки чертежа.",
                    "No active blueprint placement."));
                return;
            }
            if (!GameBridge.IsWorldOwner() && !plugin.TerrainAccess.Allowed("blueprints"))
            {
                plugin.TerrainAccess.Request("blueprints");
                return;
            }

            running = false;
            queue.Clear();
            pasteCompletedAt = Time.unscaledTime;
            plugin.EndWork(
                false,
                plugin.T(
                    "Вставка остановлена. Уже созданные детали можно отменить отдельной кнопкой.",
                    "Placement stopped. Use Undo to remove already placed pieces."));
        }

        /// <summary>
        /// Starts removing the last paste after a second press within 10 seconds. It requires the
        /// same world, blueprint access and a paste completed at most 300 seconds ago. The
        /// confirmation key combines the number of surviving objects with the world's hash code, so
        /// a change in either asks again. Work is spread over TickUndoPaste calls.
        /// </summary>
        internal void UndoLastPaste(Plugin plugin)
        {
            if (plugin == null)
                return;
            if (running || waitingFoundation || pasteUndoRunning || plugin.IsWorkActive)
            {
                plugin.Warn(plugin.T("Сначала заверши текущую операцию.", "Finish the current operation first."));
                return;
            }
            if (GameBridge.Get(GameBridge.Type("ZNet"), "m_instance") is null || GameBridge.Get(GameBridge.Type("ZNet"), "m_instance") != pasteWorld)
            { plugin.Warn(plugin.T("Отмена чертежа доступна только в исходном мире.", "Blueprint undo requires the original world.")); return; }
            if (!GameBridge.IsWorldOwner() && !plugin.TerrainAccess.Allowed("blueprints"))
            { plugin.TerrainAccess.Request("blueprints"); plugin.Warn(plugin.T("Для отмены собственных деталей нужно разрешение хоста «Чертежи».", "Host blueprint permission required to undo your own pieces.")); return; }
            if (pasteCompletedAt <= 0f || Time.unscaledTime - pasteCompletedAt > 300f)
            {
                plugin.Warn(plugin.T("Отмена доступна в течение 5 минут после вставки.", "Undo is available for 5 minutes after placement."));
                return;
            }

            int count = 0;
            // Objects destroyed since the paste compare equal to null in Unity and are not
            // counted.
            foreach (GameObject item in lastPasteObjects)
                if (item != null) count++;
            if (count <= 0)
            { plugin.Warn(plugin.T("Нет деталей последней вставки для отмены.", "No pieces from the last paste remain to undo.")); return; }
            string id = count + "|" + pasteWorld.GetHashCode();
            if (pasteUndoConfirm != id || Time.unscaledTime > pasteUndoConfirmUntil)
            {
                pasteUndoConfirm = id; pasteUndoConfirmUntil = Time.unscaledTime + 10f;
                plugin.ShowConfirmation(plugin.T("Отменить последнюю вставку (", "Undo last blueprint paste (") + count + plugin.T(" деталей)? Повтори в течение 10 секунд.", " pieces)? Confirm within 10 seconds."));
                return;
            }
            plugin.ClearConfirmationToast(); pasteUndoConfirm = "";
            pasteUndoQueue.Clear();
            // Removes pieces in reverse creation order, so upper layers go before the floors they
            // stand on.
            for (int i = lastPasteObjects.Count - 1; i >= 0; i--) pasteUndoQueue.Add(lastPasteObjects[i]);
            pasteUndoIndex = 0; pasteRemoved = 0; pasteRejected = 0; pasteUndoRetries = new int[pasteUndoQueue.Count]; pasteUndoDeadline = Time.unscaledTime + 10f; nextPasteUndoTick = 0f;
            pasteUndoRunning = true; pasteRedoReady = false;
            plugin.BeginWork(plugin.T("Отмена вставки чертежа", "Undo blueprint paste"), plugin.T("Проверка созданных деталей и владения", "Checking placed pieces and ownership"), pasteUndoQueue.Count);
        }

        /// <summary>
        /// Processes at most two pieces every 0.12 seconds, about 16 per second, so 100 pieces take
        /// roughly six seconds. A piece this client does not own is claimed. If ownership has not
        /// arrived, the same index is retried on later ticks up to 23 times while the 10-second
        /// deadline lasts. A world or permission change stops the undo and disables redo.
        /// </summary>
        void TickUndoPaste(Plugin plugin)
        {
            if (plugin == null) return;
            if (Time.unscaledTime < nextPasteUndoTick) return;
            nextPasteUndoTick = Time.unscaledTime + 0.12f;
            if ((!GameBridge.IsWorldOwner() && !plugin.TerrainAccess.Allowed("blueprints")) || pasteWorld != GameBridge.Get(GameBridge.Type("ZNet"), "m_instance"))
            { pasteUndoRunning = false; pasteUndoQueue.Clear(); pasteRedoReady = false; plugin.EndWork(false, plugin.T("Мир или полномочия изменились; отмена остановлена.", "World or permissions changed; undo stopped.")); return; }
            Type viewType = GameBridge.Type("ZNetView");
            for (int step = 0; step < 2 && pasteUndoIndex < pasteUndoQueue.Count; step++)
            {
                int index = pasteUndoIndex++;
                GameObject item = pasteUndoQueue[index];
                if (item == null || viewType == null || IsStatefulPiece(item)) { pasteRejected++; continue; }
                try
                {
                    Component netView = item.GetComponent(viewType);
                    if (netView == null || !Convert.ToBoolean(GameBridge.Call(netView, "IsValid"))) { pasteRejected++; continue; }
                    if (!Convert.ToBoolean(GameBridge.Call(netView, "IsOwner")))
                    {
                        GameBridge.Call(netView, "ClaimOwnership");
                        // Ownership may arrive later; retry a bounded number of times, otherwise skip.
                        if (!Convert.ToBoolean(GameBridge.Call(netView, "IsOwner")))
                        {
                            int tries = ++pasteUndoRetries[index];
                            // Rewinding the index and breaking ends this tick and retries the same
                            // piece next time.
                            if (tries < 24 && Time.unscaledTime < pasteUndoDeadline) { pasteUndoIndex = index; break; }
                            pasteRejected++; continue;
                        }
                    }
                    GameBridge.Call(netView, "Destroy");
                    pasteRemoved++;
                }
                catch (Exception ex)
                {
                    int tries = ++pasteUndoRetries[index];
                    if (tries < 24 && Time.unscaledTime < pasteUndoDeadline) { pasteUndoIndex = index; break; }
                    pasteRejected++; plugin.LogInternalWarning("Blueprint undo: " + ex.Message);
                }
            }
            plugin.UpdateWork(plugin.T("Отмена деталей: ", "Undoing pieces: ") + pasteUndoIndex, pasteUndoIndex, pasteUndoQueue.Count);
            if (pasteUndoIndex >= pasteUndoQueue.Count)
            {
                // Redo is allowed only when every recorded part was removed and nothing was
                // rejected. If 50 pieces were placed and 2 were chests, the 2 rejections disable
                // redo so a re-paste cannot duplicate the chests.
                pasteRedoReady = pasteRejected == 0 && pasteRemoved == lastPasteParts.Count && pasteRemoved > 0;
                pasteRedoParts.Clear();
                if (pasteRedoReady) { foreach (Part saved in lastPasteParts) pasteRedoParts.Add(new Part { Prefab = saved.Prefab, Offset = saved.Offset, Rotation = saved.Rotation }); pasteRedoWorld = pasteWorld; }
                lastPasteObjects.Clear(); lastPasteParts.Clear(); pasteUndoRunning = false; pasteUndoQueue.Clear(); pasteCompletedAt = 0f;
                plugin.EndWork(pasteRejected == 0, plugin.T("Запрошено удалений: ", "Destroy requests: ") + pasteRemoved + plugin.T("; пропущено: ", "; skipped: ") + pasteRejected + (pasteRejected > 0 ? plugin.T(". Повтор заблокирован для исключения дублей.", ". Redo disabled to prevent duplicates.") : ""));
            }
        }

        /// <summary>
        /// Re-creates the parts removed by a complete undo, using their recorded world transforms
        /// directly. No foundation, preview or mirror settings are applied. It checks that every
        /// prefab exists before touching the queue, so a missing prefab changes nothing.
        /// </summary>
        internal void RedoLastPaste(Plugin plugin)
        {
            if (plugin == null) return;
            if (!pasteRedoReady || pasteRedoParts.Count == 0)
            { plugin.Warn(plugin.T("Повтор доступен только после полной отмены вставки.", "Redo is available only after a complete blueprint undo.")); return; }
            object currentWorld = GameBridge.Get(GameBridge.Type("ZNet"), "m_instance");
            if ((!GameBridge.IsWorldOwner() && !plugin.TerrainAccess.Allowed("blueprints")) || currentWorld == null || currentWorld != pasteRedoWorld || running || waitingFoundation || pasteUndoRunning || plugin.IsWorkActive)
            { plugin.Warn(plugin.T("Повтор недоступен: сменился мир/хост или идёт операция.", "Redo unavailable: world/host changed or work is active.")); return; }
            string id = pasteRedoParts.Count + "|" + currentWorld.GetHashCode();
            if (pasteRedoConfirm != id || Time.unscaledTime > pasteRedoConfirmUntil)
            { pasteRedoConfirm = id; pasteRedoConfirmUntil = Time.unscaledTime + 10f; plugin.ShowConfirmation(plugin.T("Повторить последнюю вставку? Подтверди за 10 секунд.", "Redo last paste? Confirm within 10 seconds.")); return; }
            GetPrefabs();
            foreach (Part p in pasteRedoParts) if (FindPrefab(p.Prefab) == null) { plugin.Warn(plugin.T("Префаб недоступен. Повтор отменён без изменений.", "A prefab is missing. Redo cancelled without changes.")); return; }
            queue.Clear();
            foreach (Part p in pasteRedoParts) queue.Add(new Part { Prefab = p.Prefab, Offset = p.Offset, Rotation = p.Rotation });
            // The queue is filled before this call because ClearPasteHistory also empties
            // pasteRedoParts.
            ClearPasteHistory();
            pasteWorld = currentWorld; cursor = 0; placed = 0; skipped = 0; running = true; waitingFoundation = false; foundationWorkUnits = 0;
            plugin.ClearConfirmationToast();
            plugin.BeginWork(plugin.T("Повтор вставки чертежа", "Redo blueprint paste"), plugin.T("Повторное размещение созданных деталей", "Recreating removed pieces"), queue.Count);
        }

        /// <summary>
        /// Totals the player's carried items by the label of each item's drop prefab, using m_stack
        /// as the amount. Rows with an unexpected layout are skipped individually.
        /// </summary>
        void ScanCarriedMaterials()
        {
            inventoryResourceCounts.Clear();
            IEnumerable items = GameBridge.Items();
            if (items == null) return;
            foreach (object item in items)
            {
                if (item == null) continue;
                try
                {
                    GameObject reference = GameBridge.Get(item, "m_dropPrefab") as GameObject;
                    if (reference == null) continue;
                    string label = GameBridge.Label(reference);
                    if (string.IsNullOrEmpty(label)) continue;
                    object stack = GameBridge.Get(item, "m_stack");
                    long amount = stack == null ? 0L : Convert.ToInt64(stack, Inv);
                    if (amount <= 0L) continue;
                    long existing;
                    inventoryResourceCounts.TryGetValue(label, out existing);
                    inventoryResourceCounts[label] = existing + amount;
                }
                catch (Exception) { /* Unknown item member layout: ignore this row, not the whole plan. */ }
            }
        }

        /// <summary>
        /// Sums each part's recipe (m_resources entries with m_resItem and m_amount) by resource
        /// label, then compares the totals with carried items. Missing is max(0, required minus
        /// carried): 20 wood needed with 8 carried shows 12 missing, and with 30 carried shows 0.
        /// Parts without a readable recipe, and rows without a label or positive amount, are
        /// counted separately.
        /// </summary>
        void RecalculateMaterialPlan(Plugin plugin)
        {
            calculatedResources.Clear();
            missingRecipePieces = 0;
            missingResourceRows = 0;
            if (blueprint.Count == 0) { materialSummary = plugin.T("Чертёж не загружен.", "No blueprint loaded."); return; }
            GetPrefabs();
            Type pieceType = GameBridge.Type("Piece");
            foreach (Part blueprintPart in blueprint)
            {
                try
                {
                GameObject prefab = FindPrefab(blueprintPart.Prefab);
                Component piece = prefab == null || pieceType == null ? null : prefab.GetComponent(pieceType);
                IEnumerable resources = piece == null ? null : GameBridge.Get(piece, "m_resources") as IEnumerable;
                if (resources == null) { missingRecipePieces++; continue; }
                bool foundResource = false;
                foreach (object recipe in resources)
                {
                    if (recipe == null) continue;
                    foundResource = true;
                    object referenceObject = GameBridge.Get(recipe, "m_resItem");
                    GameObject reference = referenceObject as GameObject;
                    Component componentReference = referenceObject as Component;
                    // m_resItem may hold a component rather than a GameObject, so its gameObject
                    // supplies the label.
                    if (reference == null && componentReference != null) reference = componentReference.gameObject;
                    string label = reference == null ? "" : GameBridge.Label(reference);
                    object amountObject = GameBridge.Get(recipe, "m_amount");
                    int amount = amountObject == null ? 0 : Convert.ToInt32(amountObject, Inv);
                    if (string.IsNullOrEmpty(label) || amount <= 0) { missingResourceRows++; continue; }
                    long current;
                    calculatedResources.TryGetValue(label, out current);
                    calculatedResources[label] = current + amount;
                }
                if (!foundResource) missingRecipePieces++;
                }
                catch (Exception ex)
                {
                    missingRecipePieces++;
                    plugin.LogInternalWarning("Blueprint materials: " + ex.Message);
                }
            }
            ScanCarriedMaterials();
            List<string> lines = new List<string>();
            foreach (KeyValuePair<string, long> pair in calculatedResources)
            {
                long carried;
                inventoryResourceCounts.TryGetValue(pair.Key, out carried);
                long missing = Math.Max(0L, pair.Value - carried);
                if (showOnlyMissingResources && missing <= 0L) continue;
                lines.Add(pair.Key + " × " + pair.Value + plugin.T("  |  с собой: ", "  |  carried: ") + carried + plugin.T("  |  нужно: ", "  |  missing: ") + missing);
            }
            materialSummary = string.Join("\n", lines.ToArray());
            if (lines.Count == 0) materialSummary = plugin.T("Нет доступных данных о ресурсах.", "No available resource recipes.");
            materialSummary += "\n" + plugin.T("Неизвестные/пустые рецепты: ", "Unknown/empty recipes: ") + missingRecipePieces;
            materialSummary += "; " + plugin.T("неполные строки: ", "incomplete rows: ") + missingResourceRows;
            plugin.ShowInfo(plugin.T("Расчёт материалов завершён.", "Material estimate updated."));
        }

        /// <summary>
        /// Recalculates first so the exported file matches the current blueprint and inventory. It
        /// overwrites the same TSV each time and appends two '#' rows with the unknown-recipe and
        /// incomplete-row counts.
        /// </summary>
        void ExportMaterialPlan(Plugin plugin)
        {
            RecalculateMaterialPlan(plugin);
            if (blueprint.Count == 0) return;
            try
            {
                Directory.CreateDirectory(Dir);
                List<string> lines = new List<string>();
                lines.Add("ResourcePrefab\tRequired\tCarried\tMissing\tNote");
                foreach (KeyValuePair<string, long> pair in calculatedResources)
                {
                    long carried;
                    inventoryResourceCounts.TryGetValue(pair.Key, out carried);
                    long missing = Math.Max(0L, pair.Value - carried);
                    if (showOnlyMissingResources && missing == 0L) continue;
                    lines.Add(pair.Key + "\t" + pair.Value + "\t" + carried + "\t" + missing + "\tBase recipe (level 1); carried inventory only");
                }
                lines.Add("# Unknown or empty piece recipes\t" + missingRecipePieces + "\t\t\tManual verification needed");
                lines.Add("# Incomplete requirement rows\t" + missingResourceRows + "\t\t\tManual verification needed");
                string path = Path.Combine(Dir, "Hackheim_Planning_Materials.tsv");
                File.WriteAllLines(path, lines.ToArray(), new UTF8Encoding(false));
                plugin.ShowInfo(plugin.T("Ресурсы экспортированы: ", "Materials exported: ") + path);
            }
            catch (Exception ex) { plugin.Warn(plugin.T("Ошибка экспорта ресурсов: ", "Material export failed: ") + ex.Message); }
        }

        /// <summary>
        /// Writes one row per prefab id with its count, merging ids that differ only in case. Parts
        /// with an empty id are ignored.
        /// </summary>
        void ExportPlanningList(Plugin plugin)
        {
            if (blueprint.Count == 0)
            {
                plugin.Warn(plugin.T("Нет загруженного чертежа.", "No blueprint loaded."));
                return;
            }

            try
            {
                var counts = new SortedDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (Part part in blueprint)
                {
                    if (string.IsNullOrEmpty(part.Prefab))
                        continue;
                    int value;
                    counts.TryGetValue(part.Prefab, out value);
                    counts[part.Prefab] = value + 1;
                }

                Directory.CreateDirectory(Dir);
                string path = Path.Combine(Dir, "Hackheim_Planning_List.tsv");
                var lines = new List<string>();
                lines.Add("Prefab\tCount");
                foreach (var pair in counts)
                    lines.Add(pair.Key + "\t" + pair.Value);
                File.WriteAllLines(path, lines.ToArray(), new UTF8Encoding(false));
                plugin.Report(plugin.T("План деталей экспортирован: ", "Piece plan exported: ") + path);
            }
            catch (Exception ex)
            {
                plugin.Warn(plugin.T("Не удалось экспортировать план: ", "Could not export plan: ") + ex.Message);
            }
        }


        /// <summary>
        /// Re-aims the preview each call only in blueprint mode with the preview shown and nothing
        /// being placed, so a running paste's anchor is never moved.
        /// </summary>
        internal void TickPreview() { if (modeEnabled && showPreview && followAim && !running && !waitingFoundation && blueprint.Count > 0) UpdatePlacement();  }

        /// <summary>
        /// Undo runs alone while active. Foundation waiting then shows terrain progress and, when
        /// the terrain work ends, either cancels or starts piece creation. Placement creates at
        /// most 3 queued pieces per call, so 700 pieces take 234 calls. Permission and player
        /// presence are rechecked on every call.
        /// </summary>
        internal void Tick()
        {
            if (pasteUndoRunning) { TickUndoPaste(Plugin.Instance); return; }
            if (waitingFoundation)
            {
                if (Plugin.Instance == null) return;
                if (Plugin.Instance.TerrainController.IsBusy) { Plugin.Instance.UpdateWork(Plugin.Instance.T("Фундамент: вершины ", "Foundation vertices ") + Plugin.Instance.TerrainController.ProgressDone + " / " + Plugin.Instance.TerrainController.ProgressTotal, Plugin.Instance.TerrainController.ProgressDone, Math.Max(1, foundationWorkUnits + queue.Count)); return; }
                waitingFoundation = false;
                // A failed foundation clears the queue, so no piece is placed on unprepared
                // ground.
                if (!Plugin.Instance.TerrainController.LastSuccess) { queue.Clear(); info = "Foundation did not finish; placement cancelled"; Plugin.Instance.Report(info); Plugin.Instance.EndWork(false, Plugin.Instance.T("Фундамент не создан", "Foundation failed")); return; }
                running = true;
            }
            if (!running) return;
            if (Plugin.Instance == null || !Plugin.Instance.CanPlaceBlueprint || GameBridge.Player() == null) { running = false; info = "Stopped: blueprint host permission expired"; if (Plugin.Instance != null) Plugin.Instance.EndWork(false, Plugin.Instance.T("Нет разрешения на вставку чертежа", "Blueprint placement permission lost")); return; }
            int budget = 3;
            while (budget-- > 0 && cursor < queue.Count)
            {
                Part p = queue[cursor++]; GameObject go = FindPrefab(p.Prefab);
                if (go == null) { skipped++; continue; }
                try
                {
                    GameObject obj = UnityEngine.Object.Instantiate(go, p.Offset, p.Rotation);
                    // Each created object is recorded with its world transform for undo and redo.
                    if (obj != null) { placed++; lastPasteObjects.Add(obj); lastPasteParts.Add(new Part { Prefab = p.Prefab, Offset = p.Offset, Rotation = p.Rotation }); } else skipped++;
                }
                catch (Exception ex) { skipped++; info = "Piece error: " + ex.Message; }
            }
            Plugin.Instance.UpdateWork(Plugin.Instance.T("Установка деталей (готово: ", "Placing pieces (placed: ") + placed + Plugin.Instance.T(", пропущено: ", ", skipped: ") + skipped + ")", foundationWorkUnits + cursor, Math.Max(1, foundationWorkUnits + queue.Count));
            // Finishing starts the 5-minute undo window. The work result counts as success only if
            // at least one piece was placed.
            if (cursor >= queue.Count) { running = false; pasteCompletedAt = Time.unscaledTime; info = "Placed " + placed + ", skipped " + skipped + ". Verify world persistence."; Plugin.Instance.Report(info); Plugin.Instance.EndWork(placed > 0, Plugin.Instance.T(placed > 0 ? "Готово. Деталей: " : "Ни одной детали не установлено. Установлено: ", placed > 0 ? "Complete. Pieces: " : "No pieces placed. Placed: ") + placed + Plugin.Instance.T(", пропущено: ", ", skipped: ") + skipped); }
        }

        /// <summary>
        /// While the button is held, horizontal mouse movement turns the preview 3.5 degrees per
        /// unit. The first held frame only records the cursor. When the Mouse X axis reports
        /// nothing, the pixel change times 0.1 is used instead, so 20 pixels turn 7 degrees.
        /// </summary>
        internal void TickDragRotation(Plugin plugin, bool held)
        {
            if (!held || !modeEnabled || copyModeEnabled || running || waitingFoundation)
            {
                draggingOrientation = false;
                return;
            }

            float x = Input.mousePosition.x;
            if (!draggingOrientation)
            {
                draggingOrientation = true;
                previousDragX = x;
                return;
            }
            float delta = 0f;
            try { delta = Input.GetAxisRaw("Mouse X"); }
            catch { /* Legacy configured input lacks Mouse X; use exact movement below. */ }
            if (Mathf.Abs(delta) < .0001f) delta = (x - previousDragX) * .1f;
            previousDragX = x;
            if (Mathf.Abs(delta) < .0001f)
                return;

            rotationDegrees = Mathf.Repeat(rotationDegrees + delta * 3.5f, 360f);
            // A rotation change invalidates any pending paste confirmation.
            confirmUntil = 0f;
            if (blueprint.Count > 0)
            {
                showPreview = true;
                UpdatePlacement();
            }
        }

        /// <summary>
        /// Turns by the selected step and wraps into 0 to 360 degrees. A 30 degree step from 350
        /// gives 20, and -1 from 10 with the same step gives 340.
        /// </summary>
        internal void RotatePreview(Plugin plugin, int direction)
        {
            if (running || waitingFoundation)
                return;
            float step = rotationSteps[Mathf.Clamp(rotationStepIndex, 0, rotationSteps.Length - 1)];
            rotationDegrees = Mathf.Repeat(rotationDegrees + direction * step, 360f);
            if (blueprint.Count > 0 && modeEnabled)
            {
                showPreview = true;
                UpdatePlacement();
            }
            confirmUntil = 0f;
            info = plugin.T("Поворот предпросмотра: ", "Preview rotation: ") + rotationDegrees.ToString("0.#", Inv) + "°";
        }

        internal bool PreviewVisible { get { return showPreview; } }
        internal bool ModeEnabled { get { return modeEnabled; } }

        /// <summary>
        /// Turning off goes through CancelMode. Turning on needs a blueprint, switches off terrain
        /// and copy modes, makes the preview follow the crosshair, and places it at once.
        /// </summary>
        internal void SetMode(Plugin plugin, bool enabled)
        {
            if (!enabled)
            {
                CancelMode(plugin);
                return;
            }
            if (blueprint.Count == 0)
            {
                plugin.Warn(plugin.T("Сначала захвати или открой чертёж.", "Capture or load a blueprint first."));
                return;
            }
            if (plugin.TerrainArmed.Value || plugin.TerrainPreview.Value || plugin.TerrainController.Visible) plugin.TerrainController.SetMode(plugin, false);
            if (copyModeEnabled) SetCopyMode(plugin, false);
            plugin.ActivateVisualTool("blueprint");
            modeEnabled = true;
            followAim = true;
            showPreview = true;
            if (blueprint.Count > 0) UpdatePlacement();
            plugin.NotifyVisualMode("чертежей", "blueprints", true);
        }
        internal void TogglePreview(Plugin plugin) { SetMode(plugin, !modeEnabled); }
        internal void PasteFromHotkey(Plugin plugin)
        {
            if (blueprint.Count == 0)
            {
                plugin.Warn(plugin.T("Сначала захвати или открой чертёж.", "Capture or load a blueprint first."));
                return;
            }
            if (!modeEnabled)
            {
                plugin.Warn(plugin.T("Сначала включи режим чертежей (Ctrl+F11).", "Enable blueprint mode first (Ctrl+F11)."));
                return;
            }
            Prepare(plugin, true);
        }

        /// <summary>
        /// Draws a world-space line as a rotated, stretched white texture in IMGUI, so it only
        /// works during OnGUI. The line is skipped when either end is behind the camera or the
        /// segment is under 1 pixel. Y is flipped because screen space starts at the bottom and GUI
        /// space at the top. The previous matrix and colour are restored afterwards.
        /// </summary>
        internal static void DrawLine3D(Camera cam, Vector3 from, Vector3 to, Color tint, float thickness)
        {
            Vector3 a = cam.WorldToScreenPoint(from), b = cam.WorldToScreenPoint(to);
            if (a.z <= 0f || b.z <= 0f) return;
            a.y = Screen.height - a.y; b.y = Screen.height - b.y;
            Vector2 delta = new Vector2(b.x - a.x, b.y - a.y);
            if (delta.sqrMagnitude < 1f) return;
            Matrix4x4 old = GUI.matrix; Color oldC = GUI.color;
            GUI.color = tint;
            GUIUtility.RotateAroundPivot(Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg, new Vector2(a.x, a.y));
            GUI.DrawTexture(new Rect(a.x, a.y, delta.magnitude, thickness), Texture2D.whiteTexture);
            GUI.matrix = old; GUI.color = oldC;
        }

        /// <summary>
        /// Draws the capture selection for the current stage. With only A set, the fill stays
        /// hidden. With A and B set, it draws the live rectangle toward the crosshair, or the AB
        /// edge when no rectangle is possible yet. With C set, it draws the extruded box, whose
        /// height follows the crosshair during step 3.
        /// </summary>
        void DrawCaptureVolume(Camera cam)
        {
            if (!copyModeEnabled || !hasCornerA)
            {
                captureZoneFill.Hide();
                SyncCaptureRunes();
                return;
            }

            SyncCaptureRunes();
            Color tint = Plugin.Instance != null && Plugin.Instance.VisualMarkers != null ? Plugin.Instance.VisualMarkers.Get("blueprint_capture") : new Color(.1f, 1f, .3f, .9f);
            tint.a = .92f;
            if (!hasCornerB)
            {
                captureZoneFill.Hide();
                return;
            }

            CaptureFootprint footprint;
            if (!hasCornerC)
            {
                Vector3 preview;
                if (TryLiveThirdCorner(out preview) && TryCaptureFootprint(preview, out footprint))
                {
                    captureZoneFill.SetQuad(footprint.A, footprint.B, footprint.C, footprint.D);
                    Vector3[] points = { footprint.A, footprint.B, footprint.C, footprint.D };
                    for (int i = 0; i < 4; i++)
                        DrawLine3D(cam, points[i], points[(i + 1) % 4], tint, 2.3f);
                }
                else
                {
                    captureZoneFill.Hide();
                    DrawLine3D(cam, cornerA + Vector3.up * .18f, cornerB + Vector3.up * .18f, tint, 2.5f);
                }
                return;
            }

            if (!TryCaptureFootprint(cornerC, out footprint))
            {
                captureZoneFill.Hide();
                return;
            }

            float volumeHeight = captureHeight;
            float aimedHeight;
            if (captureStep == 3 && TryAimedCaptureHeight(out aimedHeight))
                volumeHeight = aimedHeight;
            captureZoneFill.SetExtrudedQuad(footprint.A, footprint.B, footprint.C, footprint.D, volumeHeight);
            Vector3[] baseCorners = { footprint.A, footprint.B, footprint.C, footprint.D };
            for (int i = 0; i < 4; i++)
            {
                int next = (i + 1) % 4;
                DrawLine3D(cam, baseCorners[i], baseCorners[next], tint, 2.3f);
                DrawLine3D(cam, baseCorners[i] + Vector3.up * volumeHeight, baseCorners[next] + Vector3.up * volumeHeight, tint, 2.3f);
                DrawLine3D(cam, baseCorners[i], baseCorners[i] + Vector3.up * volumeHeight, tint, 2.3f);
            }
        }

        /// <summary>
        /// Builds the blueprint panel. IMGUI calls it several times per frame, once per GUI event,
        /// so the actions here run only on the event in which a control reports a change.
        /// </summary>
        internal void Draw(Plugin plugin)
        {
            bool newMode = plugin.ModeToggle(modeEnabled, plugin.T("Включить: предпросмотр и применение по прицелу", "Enable: preview and crosshair placement") + " [" + plugin.BlueprintCancelKey.Value + "]");
            if (newMode != modeEnabled)
                SetMode(plugin, newMode);
            GUILayout.Label(plugin.T("ЧЕРТЕЖИ · КОПИРОВАНИЕ: ТРИ ТОЧКИ + ВЫСОТА", "BLUEPRINTS · THREE CORNERS + HEIGHT"));
            bool newCopyMode = plugin.ModeToggle(copyModeEnabled, plugin.T("Включить режим копирования", "Enable copying mode") + " [" + plugin.BlueprintCopyModeKey.Value + "]");
            if (newCopyMode != copyModeEnabled)
                SetCopyMode(plugin, newCopyMode);
            GUILayout.Label(plugin.T("1. Shift+ЛКМ: A. 2. Shift+ЛКМ: B — первая сторона. 3. Shift+ЛКМ: C — ширина прямоугольника. 4. Shift+ЛКМ: высота. Между точками рисуется заливка.", "1. Shift+LMB: A. 2. Shift+LMB: B — first edge. 3. Shift+LMB: C — rectangle width. 4. Shift+LMB: height. Preview fill follows the crosshair."));
            string captureState = captureStep == 0 ? plugin.T("Точка A (1/4)", "Corner A (1/4)") : captureStep == 1 ? plugin.T("Точка B (2/4)", "Corner B (2/4)") : captureStep == 2 ? plugin.T("Точка C: ширина (3/4)", "Corner C: width (3/4)") : captureStep == 3 ? plugin.T("Высота (4/4)", "Height (4/4)") : plugin.T("Готово: можно копировать постройку", "Ready: you can copy the build");
            GUILayout.Label(plugin.T("Этап: ", "Step: ") + captureState);
            GUILayout.BeginHorizontal();
            GUI.enabled = copyModeEnabled;
            if (GUILayout.Button(plugin.T("Очистить выделение", "Clear selection")))
                ClearCapturePoints(plugin);
            GUI.enabled = true;
            GUILayout.Label(plugin.T("Клавиша: ", "Key: ") + plugin.BlueprintCaptureStepKey.Value);
            GUILayout.EndHorizontal();
            GUILayout.Label("A: " + (hasCornerA ? cornerA.ToString("F1") : "—") + "     B: " + (hasCornerB ? cornerB.ToString("F1") : "—") + "     C: " + (hasCornerC ? cornerC.ToString("F1") : "—"));
            GUILayout.BeginHorizontal();
            GUILayout.Label(plugin.T("Высота копирования", "Capture height"), GUILayout.Width(155f));
            // The slider range stays at least 10% above the current height, so a larger typed
            // value is not clamped by the slider.
            float newSlider = GUILayout.HorizontalSlider(captureHeight, 0.5f, Mathf.Max(40f, captureHeight * 1.1f), GUILayout.MinWidth(100f));
            float roundedSlider = Mathf.Round(newSlider * 2f) / 2f;
            // The slider counts only after moving more than 0.24 m, so tiny drags do not overwrite
            // a typed height; the value snaps to half metres.
            if (Mathf.Abs(newSlider - captureHeight) > 0.24f)
            {
                SetCaptureHeight(roundedSlider);
                if (copyModeEnabled && hasCornerA && hasCornerB && hasCornerC && captureStep >= 3)
                    captureStep = 4;
            }
            string newText = GUILayout.TextField(captureHeightText, GUILayout.Width(68f));
            if (newText != captureHeightText)
            {
                captureHeightText = newText;
                float parsed;
                // A typed height is used without rounding, but only if it is finite and at least
                // 0.5 m.
                if (float.TryParse(newText.Trim().Replace(',', '.'), NumberStyles.Float, Inv, out parsed) && !float.IsNaN(parsed) && !float.IsInfinity(parsed) && parsed >= 0.5f)
                {
                    captureHeight = parsed;
                    if (copyModeEnabled && hasCornerA && hasCornerB && hasCornerC && captureStep >= 3)
                        captureStep = 4;
                }
            }
            GUILayout.Label("m", GUILayout.Width(18f));
            GUILayout.EndHorizontal();
            GUILayout.Label(plugin.T(captureFloorLocked ? "Зона копирования привязана к плоскости пола здания." : "Пол рядом не найден: горизонтальная зона. Укажи точки ближе к полу.", captureFloorLocked ? "Selection follows the building floor plane." : "Nearby floor not found: level fallback. Place selection points near a floor."));
            GUILayout.Label(plugin.T("Зелёная 3D-зона и её заливка включаются и исчезают вместе с режимом копирования.", "Green 3D selection and fill are shown only while copy mode is enabled."));
            GUILayout.Label(plugin.T("⚠ Без лимита деталей и размеров зоны. Если скопировано более 700 деталей, возможно сильное снижение FPS, долгое сохранение и длительная вставка.", "⚠ No fixed piece-count or capture-area limit. More than 700 pieces can cause severe FPS drops, slow saving and slow placement."));
            GUILayout.BeginHorizontal();
            GUI.enabled = copyModeEnabled && captureStep == 4 && hasCornerA && hasCornerB && hasCornerC;
            if (GUILayout.Button(plugin.T("Копировать постройку", "Copy building"))) Capture(plugin);
            GUI.enabled = true;
            GUILayout.Label(plugin.T("Деталей: ", "Pieces: ") + blueprint.Count, GUILayout.Width(125f));
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal(); GUILayout.Label(plugin.T("Имя", "Name"), GUILayout.Width(48f)); name = GUILayout.TextField(name, GUILayout.Width(235f));
            if (GUILayout.Button(plugin.T("Сохранить", "Save"), GUILayout.Width(110))) Save(plugin); if (GUILayout.Button(plugin.T("Обновить список", "Refresh list"), GUILayout.Width(135))) RefreshList(); GUILayout.EndHorizontal();
            // Refreshing only during Layout events keeps the button list the same between Layout
            // and Repaint. While the folder is empty this runs on every Layout event.
            if (library.Count == 0 && Event.current.type == EventType.Layout) RefreshList();
            listScroll = GUILayout.BeginScrollView(listScroll, GUILayout.Height(100));
            foreach (string item in library) { Color oldBg = GUI.backgroundColor; if (item == chosen) GUI.backgroundColor = new Color(.83f,.23f,.29f); if (GUILayout.Button(item, GUILayout.Height(24))) { chosen = item; name = item; } GUI.backgroundColor = oldBg; }
            GUILayout.EndScrollView();
            GUILayout.BeginHorizontal(); if (GUILayout.Button(plugin.T("Загрузить выбранный", "Load selected"))) Load(plugin); if (GUILayout.Button(plugin.T("Удалить выбранный (2 нажатия)", "Delete selected (click twice)"))) DeleteSelected(plugin); if (GUILayout.Button(plugin.T("Папка чертежей", "Blueprint directory"))) plugin.Report(Dir); GUILayout.EndHorizontal();
            GUILayout.Label(plugin.T("При включённом режиме предпросмотр всегда следует за прицелом.", "When enabled the preview always follows the crosshair."));
            alignGround = GUILayout.Toggle(alignGround, plugin.T("Привязать пол постройки к поверхности земли", "Snap building floor to terrain"));
            GUILayout.Label(plugin.T("ОПОРА ПО ВЫСОТЕ", "VERTICAL ANCHOR"));
            var nextAnchor = GUILayout.SelectionGrid(anchorMode, new[] { plugin.T("По нижней поверхности пола (рекомендуется)", "Lowest ground-floor underside (recommended)"), plugin.T("По нижней детали (старый режим)", "Lowest part (legacy mode)") }, 1);
            // A new anchor mode invalidates the bottom cache and any pending paste confirmation.
            if (nextAnchor != anchorMode) { anchorMode = nextAnchor; bottomCacheValid = false; confirmUntil = 0f; showPreview = modeEnabled; }
            if (blueprint.Count > 0)
            {
                int floors = FloorCount();
                GUILayout.Label(plugin.T("Деталей пола в чертеже: ", "Floor parts in blueprint: ") + floors);
                if (anchorMode == 0 && floors == 0)
                {
                    GUILayout.Label(plugin.T("Пол не обнаружен! Захвати пол вместе с домом или включи старый режим.", "No floor found! Capture floor tiles too or choose legacy mode."));
                }
            }
            autoFoundation = GUILayout.Toggle(autoFoundation, plugin.T("Перед вставкой выровнять грунт под основанием", "Level foundation under blueprint before pasting (default on)"));
            if (autoFoundation)
            {
                featherFoundation = GUILayout.Toggle(featherFoundation, plugin.T("Плавно сгладить края фундамента снаружи", "Smooth foundation edges outward"));
                if (featherFoundation)
                {
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(plugin.T("Ширина плавного уклона, м (1–20)", "Outer slope width, m (1–20)"), GUILayout.Width(220f));
                    foundationFadeText = GUILayout.TextField(foundationFadeText, GUILayout.Width(75f));
                    GUILayout.EndHorizontal();
                }
            }
            GUILayout.Label(plugin.T("В режиме «По полу» прижимается нижняя поверхность самого низкого пола, а не сваи, ступени или крыша. Голубой крест в предпросмотре показывает уровень опоры. Перед автофундаментом сохрани мир.", "Floor mode aligns the lowest floor underside, not pillars, stairs or roofing. Cyan cross indicates reference plane. Back up world before foundation edits."));
            GUILayout.Label(plugin.T("ПЛАНИРОВАНИЕ СТРОИТЕЛЬСТВА", "CONSTRUCTION PLANNING"));
            bool newMissingFilter = GUILayout.Toggle(showOnlyMissingResources, plugin.T("Показывать только недостающие материалы (инвентарь персонажа)", "Show only missing resources (player inventory only)"));
            // The material list is recomputed only if it was calculated before, so toggling the
            // filter does not run an estimate on its own.
            if (newMissingFilter != showOnlyMissingResources)
            {
                showOnlyMissingResources = newMissingFilter;
                if (!string.IsNullOrEmpty(materialSummary) && blueprint.Count > 0)
                    RecalculateMaterialPlan(plugin);
            }
            planningOnly = GUILayout.Toggle(planningOnly, plugin.T("Только призрачный план (запретить размещение)", "Ghost plan only (disable placement)"));
            if (GUILayout.Button(plugin.T("Экспортировать список деталей TSV (без расходов)", "Export piece count TSV (no materials deducted)")))
                ExportPlanningList(plugin);
            GUILayout.BeginHorizontal(); if (GUILayout.Button(plugin.T("Рассчитать материалы", "Estimate materials"))) RecalculateMaterialPlan(plugin); if (GUILayout.Button(plugin.T("Экспорт материалов TSV", "Export materials TSV"))) ExportMaterialPlan(plugin); GUILayout.EndHorizontal();
            if (!string.IsNullOrEmpty(materialSummary)) { GUILayout.Label(plugin.T("МАТЕРИАЛЫ (БАЗОВЫЙ РЕЦЕПТ, БЕЗ РАСХОДОВ)", "MATERIALS (BASE RECIPE, NO COST DEDUCTION)")); GUILayout.TextArea(materialSummary, GUILayout.Height(115)); }
            GUILayout.Label(plugin.T("Рецепты читаются из игры. Остатки учитывают только инвентарь персонажа, НЕ сундуки. Стоимость фундамента и неизвестных префабов не учитывается; это оценка без списания предметов.", "Recipes are read from the game. Only carried inventory is counted, NOT chests. Foundation costs and unknown prefabs are excluded; this is a read-only estimate."));
            GUILayout.Label(plugin.T("ПОВОРОТ / ЗЕРКАЛО", "ROTATE / MIRROR"));
            GUILayout.BeginHorizontal();
            GUILayout.Label(plugin.T("Шаг поворота", "Rotation step"), GUILayout.Width(128f));
            rotationStepIndex = GUILayout.SelectionGrid(rotationStepIndex, new[] { "1°", "5°", "15°", "30°", "45°", "90°" }, 6);
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(plugin.T("↶ Влево (Alt+←)", "↶ Left (Alt+←)")))
                RotatePreview(plugin, -1);
            GUILayout.Label(rotationDegrees.ToString("0.#", Inv) + "°", GUILayout.Width(72f));
            if (GUILayout.Button(plugin.T("Вправо (Alt+→) ↷", "Right (Alt+→) ↷")))
                RotatePreview(plugin, 1);
            if (GUILayout.Button("0°", GUILayout.Width(52f))) { rotationDegrees = 0f; confirmUntil = 0f; }
            GUILayout.EndHorizontal();
            preserveCapturedRotation = GUILayout.Toggle(preserveCapturedRotation, plugin.T("Сохранять исходную ориентацию деталей (двери, ворота)", "Keep original piece facing (doors and gates)"));
            if (preserveCapturedRotation && blueprint.Count > 0 && !hasCaptureRotation)
                GUILayout.Label(plugin.T("Старый чертёж v1: исходное направление не записано. Для точного поворота захвати постройку заново.", "Legacy v1 blueprint has no capture heading. Re-capture it to preserve door orientation."));
            mirror = GUILayout.Toggle(mirror, plugin.T("Отразить размещение по X", "Mirror layout along X"));
            mirrorZ = GUILayout.Toggle(mirrorZ, plugin.T("Отразить размещение по Z", "Mirror layout along Z"));
            GUILayout.Label(plugin.T("3D-поворот деталей вокруг X/Z (тест)", "3D piece rotation about X/Z (test)"));
            GUILayout.BeginHorizontal();
            GUILayout.Label("X: " + tiltX.ToString("0") + "°", GUILayout.Width(90));
            float newX = GUILayout.HorizontalSlider(tiltX, -90f, 90f);
            GUILayout.Label("Z: " + tiltZ.ToString("0") + "°", GUILayout.Width(90));
            float newZ = GUILayout.HorizontalSlider(tiltZ, -90f, 90f);
            if (GUILayout.Button("0°", GUILayout.Width(48))) { newX = 0f; newZ = 0f; }
            GUILayout.EndHorizontal();
            // Tilts are rounded to whole degrees, and the ghost is rebuilt because its pieces are
            // baked with the tilt.
            if (Mathf.Abs(newX-tiltX)>.001f || Mathf.Abs(newZ-tiltZ)>.001f) { tiltX=Mathf.Round(newX); tiltZ=Mathf.Round(newZ); confirmUntil=0f; InvalidateGhost(); }
            if (Mathf.Abs(tiltX) > 0.1f || Mathf.Abs(tiltZ) > 0.1f)
            {
                GUILayout.Label(plugin.T("При наклоне X/Z автофундамент повторяет наклон пола (до безопасного перепада). Без автофундамента заранее подготовь опоры; двери/ворота проверь вручную.", "With X/Z tilt the auto foundation follows the floor plane within safe height limits. Without auto foundation, prepare supports first; check doors/gates."));
            }
            if (mirror || mirrorZ)
            {
                GUILayout.Label(plugin.T("Важно: зеркальное отражение ворот может изменить сторону петель. Проверь голубые маркеры направления перед вставкой.", "Mirroring cannot reflect hinged geometry; check cyan facing markers before placement."));
            }
            GUILayout.BeginHorizontal();
            GUILayout.Label(plugin.T("Смещение по высоте (м)", "Height offset (m)"), GUILayout.Width(185)); heightOffset = GUILayout.TextField(heightOffset, GUILayout.Width(80)); GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal(); GUILayout.Label(plugin.T("Точное смещение X (м)", "Precise offset X (m)"));
            nudgeEastText = GUILayout.TextField(nudgeEastText, GUILayout.Width(90));
            GUILayout.Label(plugin.T("Z (м)", "Z (m)"));
            nudgeNorthText = GUILayout.TextField(nudgeNorthText, GUILayout.Width(90));
            if (GUILayout.Button(plugin.T("Сброс", "Reset"), GUILayout.Width(80))) { nudgeEastText = "0"; nudgeNorthText = "0"; nudgeEast = nudgeNorth = 0f; confirmUntil = 0f; }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal(); if (GUILayout.Button(plugin.T("Предпросмотр", "Preview"))) SetMode(plugin, true); if (GUILayout.Button(plugin.T("Вставить (2 нажатия)", "Paste (click twice)"))) PasteFromHotkey(plugin);
            if (GUILayout.Button(plugin.T("Остановить", "Stop")))
            {
                // Stop clears the running flags without stopping a terrain job already started. If
                // pieces were created, their undo window starts now.
                bool wasBusy = running || waitingFoundation; bool wasWaitingFoundation = waitingFoundation; running = false; waitingFoundation = false; confirmUntil = 0f; if (lastPasteObjects.Count > 0) pasteCompletedAt = Time.unscaledTime; info = wasWaitingFoundation ? "Foundation terrain job continues; paste cancelled" : "Placement stopped";
                if (wasBusy) plugin.EndWork(false, plugin.T(wasWaitingFoundation ? "Вставка отменена, работа с грунтом может продолжиться." : "Вставка остановлена: можно отменить уже созданные детали.", wasWaitingFoundation ? "Paste cancelled; terrain job may continue." : "Paste stopped; placed pieces can be undone."));
            }
            if (GUILayout.Button(plugin.T("Выключить режим", "Disable mode"))) SetMode(plugin, false);
            GUILayout.EndHorizontal();
            GUILayout.Label(plugin.T("ИСТОРИЯ ВСТАВКИ · ТОЛЬКО ТЕКУЩАЯ СЕССИЯ", "PASTE HISTORY · CURRENT SESSION ONLY"));
            GUILayout.BeginHorizontal();
            if (running && GUILayout.Button(plugin.T("Остановить текущую вставку", "Stop current paste")))
                CancelCurrentPaste(plugin);
            GUI.enabled = !running && !waitingFoundation && !pasteUndoRunning;
            if (GUILayout.Button(plugin.T("Отменить вставку (2 нажатия)", "Undo paste (2 presses)"))) UndoLastPaste(plugin);
            if (GUILayout.Button(plugin.T("Повторить вставку (2 нажатия)", "Redo paste (2 presses)"))) RedoLastPaste(plugin);
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            GUILayout.Label(plugin.T("Отмена только деталей последней вставки, за 5 минут; сундуки, порталы и механизмы не удаляются. Грунт фундамента не восстанавливается. Для повторного размещения нужна полная отмена. Перед тестом сохрани мир.", "Undo is limited to exact pieces from the last paste for 5 minutes; containers, portals and machines are excluded. Foundation terrain is NOT undone. Redo requires a complete undo. Back up the world first."));
            GUILayout.Label((running ? "Placing " + cursor + "/" + queue.Count + "   " : "") + info);
            GUILayout.Label(plugin.T("Сохраняются только ID деталей и геометрия. Содержимое сундуков, связи порталов и данные прав доступа НЕ копируются. Проверяй в тестовом мире.", "Only piece IDs and transforms are copied. Chest contents, portal links and ward ownership are NOT copied. Test in a backup world."));
        }
        /// <summary>
        /// Draws a coloured wireframe box for one piece, with size and colour guessed from words in
        /// its id. Doors and gates are cyan and thin, walls are thin panels, roofs are flat,
        /// floor-like ids are thin slabs, and anything else is a small cube. The corners go into
        /// the shared GhostPoints array and are joined with the GhostEdges pairs.
        /// </summary>
        static void DrawGhostPiece(Camera cam, Vector3 origin, Quaternion rotation, string prefab, int index)
        {
            string s = (prefab ?? "").ToLowerInvariant();
            Vector3 half = s.Contains("gate") || s.Contains("door") ? new Vector3(.85f,1.2f,.12f) :
                s.Contains("wall") || s.Contains("fence") ? new Vector3(1f,1f,.09f) :
                s.Contains("roof") ? new Vector3(1f,.22f,1f) :
                s.Contains("floor") || s.Contains("tile") || s.Contains("foundation") ? new Vector3(1f,.09f,1f) :
                new Vector3(.35f,.35f,.35f);
            Color tint = s.Contains("door") || s.Contains("gate") || s.Contains("portcullis") ? new Color(.12f,.88f,1f,.9f) :
                s.Contains("roof") ? new Color(1f,.55f,.18f,.72f) :
                new Color(1f,.23f,.30f,.73f);
            Vector3[] p = GhostPoints;
            for (int i=0;i<8;i++) p[i] = origin + rotation * new Vector3((i&1)==0?-half.x:half.x,(i&2)==0?-half.y:half.y,(i&4)==0?-half.z:half.z);
            for (int i=0;i<12;i++) DrawLine3D(cam,p[GhostEdges[i,0]],p[GhostEdges[i,1]],tint,1.55f);
        }

        static ZoneFillPreview CreateZoneFill()
        {
            ZoneFillPreview fill = new ZoneFillPreview();
            fill.SetColourKey("blueprint_fill");
            return fill;
        }

        static ZoneFillPreview CreateCaptureZoneFill()
        {
            ZoneFillPreview fill = new ZoneFillPreview();
            fill.SetColourKey("blueprint_capture");
            return fill;
        }

        /// <summary>
        /// Destroys the ghost, fills and capture markers, and also clears the paste history, so no
        /// undo or redo is possible afterwards.
        /// </summary>
        internal void CleanupVisuals()
        {
            ClearPasteHistory(); blueprintGhost.Cleanup(); zoneFill.Cleanup(); captureZoneFill.Cleanup();
            if (captureRuneA != null) UnityEngine.Object.Destroy(captureRuneA);
            if (captureRuneB != null) UnityEngine.Object.Destroy(captureRuneB);
            if (captureRuneC != null) UnityEngine.Object.Destroy(captureRuneC);
            if (captureRuneTop != null) UnityEngine.Object.Destroy(captureRuneTop);
            captureRuneA = captureRuneB = captureRuneC = captureRuneTop = null;
        }

        /// <summary>
        /// Puts a point's x/z on the support plane through the contact point. It uses the same
        /// plane equation as LowestVisibleOffset, with the normal's y clamped at 0.5.
        /// </summary>
        Vector3 FootprintGroundPoint(Vector3 raw, Vector3 contact)
        {
            float normalY = Mathf.Max(.5f, placementSupportNormal.y);
            return new Vector3(raw.x, contact.y - (placementSupportNormal.x * (raw.x - contact.x) + placementSupportNormal.z * (raw.z - contact.z)) / normalY, raw.z);
        }

        /// <summary>
        /// Draws the ground rectangle under the preview. The cached bounds are the mirrored part
        /// offsets widened by 0.5 m on each side. The corners are then turned by the basis, tilt
        /// and yaw and dropped onto the support plane through the pivot. Nothing is drawn for fewer
        /// than two parts.
        /// </summary>
        void DrawGhostFootprint(Camera cam)
        {
            if (blueprint.Count < 2) return;
            if (boundsRevision != ghostBlueprintRevision || boundsMirror != mirror || boundsMirrorZ != mirrorZ)
            {
                boundsMinX = boundsMinZ = float.MaxValue;
                boundsMaxX = boundsMaxZ = float.MinValue;
                foreach (Part source in blueprint)
                {
                    Vector3 o = source.Offset;
                    if (mirror) o.x = -o.x;
                    if (mirrorZ) o.z = -o.z;
                    boundsMinX = Mathf.Min(boundsMinX, o.x); boundsMaxX = Mathf.Max(boundsMaxX, o.x);
                    boundsMinZ = Mathf.Min(boundsMinZ, o.z); boundsMaxZ = Mathf.Max(boundsMaxZ, o.z);
                }
                boundsRevision = ghostBlueprintRevision;
                boundsMirror = mirror; boundsMirrorZ = mirrorZ;
            }
            float minX = boundsMinX, maxX = boundsMaxX, minZ = boundsMinZ, maxZ = boundsMaxZ;
            Quaternion overall = previewBasis * Quaternion.Euler(tiltX, rotationDegrees, tiltZ);
            Vector3 pivot = PlacementPivotWorld();
            Vector3 a = FootprintGroundPoint(previewAnchor + overall * new Vector3(minX - .5f, 0, minZ - .5f), pivot);
            Vector3 b = FootprintGroundPoint(previewAnchor + overall * new Vector3(maxX + .5f, 0, minZ - .5f), pivot);
            Vector3 c = FootprintGroundPoint(previewAnchor + overall * new Vector3(maxX + .5f, 0, maxZ + .5f), pivot);
            Vector3 d = FootprintGroundPoint(previewAnchor + overall * new Vector3(minX - .5f, 0, maxZ + .5f), pivot);
            zoneFill.SetQuad(a, b, c, d);
            Color tint = Plugin.Instance != null && Plugin.Instance.VisualMarkers != null ? Plugin.Instance.VisualMarkers.Get("blueprint") : new Color(.15f,.86f,1f,.88f);
            DrawLine3D(cam,a,b,tint,2.2f); DrawLine3D(cam,b,c,tint,2.2f); DrawLine3D(cam,c,d,tint,2.2f); DrawLine3D(cam,d,a,tint,2.2f);
        }

        /// <summary>
        /// The capture volume is drawn first, independent of blueprint mode. The ghost is rebuilt
        /// only when the revision, rotation, mirrors or tilts change. Crosshair movement only
        /// re-poses it through SetPose. A cyan cross marks the pivot that UpdatePlacement keeps
        /// under the aim.
        /// </summary>
        internal void DrawPreview()
        {
            if (Camera.main == null || GameBridge.Player() == null)
            {
                zoneFill.Hide();
                blueprintGhost.Hide();
                return;
            }
            Camera cam = Camera.main;
            DrawCaptureVolume(cam);
            if (!modeEnabled || !showPreview || blueprint.Count == 0 || !placementPivotValid) { zoneFill.Hide(); blueprintGhost.Hide(); return; }
            zoneFill.UpdateColour();
            DrawGhostFootprint(cam);
            if (ghostRenderedBlueprintRevision != ghostBlueprintRevision
                || !Mathf.Approximately(ghostRenderedRotation, rotationDegrees)
                || ghostRenderedMirror != mirror || ghostRenderedMirrorZ != mirrorZ
                || Mathf.Abs(ghostRenderedTiltX - tiltX) > .01f || Mathf.Abs(ghostRenderedTiltZ - tiltZ) > .01f
                || !blueprintGhost.Ready)
            {
                if (prefabs.Count == 0) GetPrefabs();
                // Samples evenly when the blueprint is large. With 3000 parts the stride is
                // (3000+1399)/1400 = 3, so about 1000 ghosts are shown; 1400 parts give a stride
                // of 1, and 1401 give 2.
                int ghostStride = Math.Max(1, (blueprint.Count + MaxGhostPreviewPieces - 1)
                    / MaxGhostPreviewPieces);
                List<BlueprintGhostPreview.PieceGhost> preview = new List<BlueprintGhostPreview.PieceGhost>(Math.Min(blueprint.Count, MaxGhostPreviewPieces));
                for (int i = 0; i < blueprint.Count; i += ghostStride)
                {
                    Part mapped = Mapped(blueprint[i]);
                    preview.Add(new BlueprintGhostPreview.PieceGhost {
                        Prefab = FindPrefab(mapped.Prefab), Name = mapped.Prefab,
                        Position = mapped.Offset, Rotation = mapped.Rotation });
                }
                // Every rebuild raises the revision and stores it, so the footprint bounds cache
                // also refreshes after a rebuild.
                blueprintGhost.Build(preview, ++ghostBlueprintRevision);
                ghostRenderedBlueprintRevision = ghostBlueprintRevision;
                ghostRenderedRotation = rotationDegrees;
                ghostRenderedMirror = mirror;
                ghostRenderedMirrorZ = mirrorZ;
                ghostRenderedTiltX = tiltX;
                ghostRenderedTiltZ = tiltZ;
            }
            blueprintGhost.SetPose(previewAnchor, previewBasis);
            blueprintGhost.Tint(Plugin.Instance == null ? null : Plugin.Instance.VisualMarkers);
            Vector3 origin = PlacementPivotWorld();
            Color centreColour = Plugin.Instance != null && Plugin.Instance.VisualMarkers != null ? Plugin.Instance.VisualMarkers.Get("blueprint") : new Color(.1f, .95f, 1f, 1f);
            DrawLine3D(cam, origin + Vector3.left * .65f, origin + Vector3.right * .65f, centreColour, 3.2f);
            DrawLine3D(cam, origin + Vector3.back * .65f, origin + Vector3.forward * .65f, centreColour, 3.2f);
            DrawLine3D(cam, origin + Vector3.down * .25f, origin + Vector3.up * 1f, centreColour, 2.2f);
        }

        /// <summary>
        /// A single placed item. In the blueprint, Offset is relative to the capture centre. In
        /// queue, lastPasteParts and pasteRedoParts it holds a world position with a world
        /// rotation.
        /// </summary>
        sealed class Part
        {
            internal string Prefab;
            internal Vector3 Offset;
            internal Quaternion Rotation;
        }

        /// <summary>
        /// A capture rectangle. A to D are the corners on the capture plane in order around the
        /// edge. Axis and Perpendicular are horizontal unit vectors, and the Min/Max extents are
        /// measured from corner A along them.
        /// </summary>
        struct CaptureFootprint
        {
            internal Vector3 A;
            internal Vector3 B;
            internal Vector3 C;
            internal Vector3 D;
            internal Vector3 Axis;
            internal Vector3 Perpendicular;
            internal float MinAlong;
            internal float MaxAlong;
            internal float MinAcross;
            internal float MaxAcross;
            internal float BaseY;
            internal Vector3 PlanePoint;
            internal Vector3 PlaneNormal;

            /// <summary>
            /// Same plane formula as OnCapturePlane: the floor plane height at x/z, 0.75 m lower,
            /// with the normal's y clamped at 0.55. Capture uses it for the vertical inside test,
            /// and TryAimedCaptureHeight uses it to measure height.
            /// </summary>
            internal float HeightAt(float x, float z)
            {
                return PlanePoint.y - (PlaneNormal.x * (x - PlanePoint.x) + PlaneNormal.z * (z - PlanePoint.z)) / Mathf.Max(0.55f, PlaneNormal.y) - 0.75f;
            }

            /// <summary>
            /// Midpoint of the diagonal from A to C, which is the centre of the rectangle.
            /// </summary>
            internal Vector3 Center { get { return (A + C) * 0.5f; } }
            internal float Length { get { return MaxAlong - MinAlong; } }
            internal float Width { get { return MaxAcross - MinAcross; } }
        }
    }
}
