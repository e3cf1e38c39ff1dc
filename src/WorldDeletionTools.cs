/*
 * Holds the state and checks behind three removal actions and their preview in the world.
 * DeleteAtCrosshair, DeleteGroundDrops and DeleteSelectedArea each need two presses. After that
 * they remove objects through ArenaDestroy.TryDestroy when this side owns the world, or otherwise
 * pass the request to plugin.HostActions. The static ServerDelete methods are the host's side of
 * those requests and reuse Check, Inside, Removable and Remove, so both sides apply the same
 * rules. AdvanceAreaSelection moves step from 0 to 4; each frame, Tick and SyncArea turn the
 * current step into markers and fills, and DrawPreview outlines what SyncArea recorded.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeltaVik
{
    /// <summary>
    /// Object removal: the aimed object, ground drops around the player, or everything inside an
    /// A/B/C/height box marked like the blueprint capture. The world owner removes the objects
    /// itself; a guest asks the host, which checks the same limits again.
    /// </summary>
    internal sealed class WorldDeletionTools
    {
        // The host's own limits; the editor refuses anything past them before asking.
        const float MaxRange = 100f;
        /// <summary>
        /// Caps on how many objects one press tries to remove. Remove stops at these counts, and
        /// any objects beyond them stay in the world.
        /// </summary>
        const int MaxDrops = 250, MaxAreaObjects = 500;
        /// <summary>
        /// Indexed by Check's result. Slot 0 is never shown, because 0 means the region has no
        /// problem.
        /// </summary>
        static readonly string[] ProblemRu = { "", "Неверная область удаления.", "Область удаления выходит за 100 м от игрока." };
        static readonly string[] ProblemEn = { "", "invalid deletion region", "region reaches past 100 m" };

        /// <summary>
        /// Gates every action and the preview. Only SetTargetMode changes it.
        /// </summary>
        bool targetMode;
        internal bool TargetMode => targetMode;
        /// <summary>
        /// The two confirm deadlines are in unscaled time; 0 means no second press is pending. The
        /// drop radius is whole metres from 1 to 100, set by the slider in Draw.
        /// </summary>
        float dropRadius = 10f, dropsConfirmUntil, areaConfirmUntil;
        /// <summary>
        /// pendingTarget is the object marked by the first press, and pendingUntil is its 30 s
        /// deadline. shownTarget is the object Tick last outlined, which DrawPreview reads.
        /// </summary>
        GameObject pendingTarget, shownTarget; float pendingUntil;
        /// <summary>
        /// Renderer bounds of shownTarget, computed in Tick.
        /// </summary>
        Bounds shownBounds;
        // 0 waits for A, 1 for B, 2 for C, 3 for the height, 4 is ready.
        int step;
        /// <summary>
        /// A corner is meaningful only once step has moved past it.
        /// </summary>
        Vector3 cornerA, cornerB, cornerC;
        /// <summary>
        /// Height in metres, kept between 1 and 60 by the slider and by TryAimedHeight. ResetArea
        /// does not change it.
        /// </summary>
        float height = 6f;
        /// <summary>
        /// SyncArea creates these when first needed, and only Cleanup destroys them. ResetArea only
        /// hides them, through SyncArea(false).
        /// </summary>
        GameObject runeA, runeB, runeC, runeTop;
        // What Tick last put in the world, so DrawPreview outlines exactly that: 0 nothing, 1 the AB
        // edge, 2 the flat rectangle, 3 the volume.
        int drawn; Box drawnBox; float drawnHeight;
        /// <summary>
        /// Two separate fills with their own colour keys, so the area and the aimed object can be
        /// shown at the same time.
        /// </summary>
        readonly ZoneFillPreview areaFill = Fill("delete_area"), targetFill = Fill("delete_target");

        /// <summary>
        /// A rectangle on a flat floor. Origin is corner A lowered to the floor, Axis and Across
        /// are unit horizontal directions, and the Min/Max values are offsets along them. A to D
        /// are the floor corners in order around the rectangle.
        /// </summary>
        struct Box
        {
            internal Vector3 Origin, Axis, Across, A, B, C, D;
            internal float MinAlong, MaxAlong, MinAcross, MaxAcross;
            internal Vector3 Center => (A + C) * .5f;
            /// <summary>
            /// Projects the point onto Axis and Across and compares its height with the floor. Each
            /// bound has 1 cm of slack. For example, with an along range of 0 to 4 m, a point at
            /// 4.005 m is inside and one at 4.02 m is not.
            /// </summary>
            internal bool Contains(Vector3 p, float h)
            {
                Vector3 r = p - Origin;
                float along = Vector3.Dot(r, Axis), across = Vector3.Dot(r, Across);
                return along >= MinAlong - .01f && along <= MaxAlong + .01f && across >= MinAcross - .01f && across <= MaxAcross + .01f && r.y >= -.01f && r.y <= h + .01f;
            }
        }

        /// <summary>
        /// Gives each preview fill its colour key before first use.
        /// </summary>
        static ZoneFillPreview Fill(string key) { ZoneFillPreview fill = new ZoneFillPreview(); fill.SetColourKey(key); return fill; }

        /// <summary>
        /// The blueprint capture's rectangle: AB sets the axis, C the width and may stretch it past
        /// A or B. The floor is flat at the lowest marked point and 0.75 m under it, so objects
        /// standing on a slope are inside.
        /// </summary>
        static bool Footprint(Vector3 a, Vector3 b, Vector3 c, out Box box)
        {
            box = new Box();
            // Only the horizontal part of AB is used, so differences in height never tilt the box.
            Vector3 edge = new Vector3(b.x - a.x, 0f, b.z - a.z);
            // Invalid points, or an AB shorter than 0.5 m on the flat, fail here before the
            // division by its length.
            if (!AimHelpers.Valid(a) || !AimHelpers.Valid(b) || !AimHelpers.Valid(c) || edge.magnitude < .5f) return false;
            box.Axis = edge / edge.magnitude;
            // Axis turned 90° in the horizontal plane: (x, 0, z) becomes (-z, 0, x).
            box.Across = new Vector3(-box.Axis.z, 0f, box.Axis.x);
            Vector3 d = new Vector3(c.x - a.x, 0f, c.z - a.z);
            // For example, A at the origin, B at (4, 0, 0) and C at (5, 0, 3) give along 5 and
            // across 3. The ranges become 0–5 and 0–3, so a C beyond B lengthens the box from 4 m
            // to 5 m.
            float along = Vector3.Dot(d, box.Axis), across = Vector3.Dot(d, box.Across);
            box.MinAlong = Mathf.Min(0f, along); box.MaxAlong = Mathf.Max(edge.magnitude, along);
            box.MinAcross = Mathf.Min(0f, across); box.MaxAcross = Mathf.Max(0f, across);
            // A C on the line through A and B gives zero width and fails here.
            if (box.MaxAlong - box.MinAlong < .5f || box.MaxAcross - box.MinAcross < .5f) return false;
            // For example, A, B and C at heights 10, 12 and 11 put the floor at 9.25.
            box.Origin = new Vector3(a.x, Mathf.Min(a.y, Mathf.Min(b.y, c.y)) - .75f, a.z);
            // The corners run A, B, C, D around the rectangle. Outline and the fills follow this
            // order for their edges.
            box.A = box.Origin + box.Axis * box.MinAlong + box.Across * box.MinAcross;
            box.B = box.Origin + box.Axis * box.MaxAlong + box.Across * box.MinAcross;
            box.C = box.Origin + box.Axis * box.MaxAlong + box.Across * box.MaxAcross;
            box.D = box.Origin + box.Axis * box.MinAlong + box.Across * box.MaxAcross;
            return true;
        }

        /// <summary>
        /// The region rules both sides apply: 0 when fine, 1 for a bad box or a height outside
        /// 1–60 m, 2 when a corner lies more than 100 m (flat distance) from origin.
        /// </summary>
        static int Check(Vector3 origin, Vector3 a, Vector3 b, Vector3 c, float h, out Box box)
        {
            // The negated range test also rejects a NaN height, because every comparison with NaN
            // is false.
            if (!Footprint(a, b, c, out box) || !(h >= 1f && h <= 60f)) return 1;
            // All four box corners are measured, not only the marked points, because C can stretch
            // the box past A or B.
            foreach (Vector3 p in new[] { box.A, box.B, box.C, box.D })
                if (new Vector2(p.x - origin.x, p.z - origin.z).magnitude > MaxRange) return 2;
            return 0;
        }

        /// <summary>
        /// Players are never removed, and neither is a zone's terrain store: removing it would undo
        /// every terrain edit of that zone.
        /// </summary>
        static bool Removable(GameObject go)
        {
            // When a type cannot be found, its test is skipped instead of blocking removal.
            Type player = GameBridge.Type("Player"), terrain = GameBridge.Type("TerrainComp");
            return go != null && (player == null || go.GetComponent(player) == null) && (terrain == null || go.GetComponent(terrain) == null);
        }

        /// <summary>
        /// Scans every active object of the ZNetView type and keeps those inside the box that
        /// Removable accepts. Returns an empty list when the type is missing.
        /// </summary>
        static List<GameObject> Inside(Box box, float h)
        {
            List<GameObject> found = new List<GameObject>();
            Type view = GameBridge.Type("ZNetView");
            if (view == null) return found;
            foreach (UnityEngine.Object raw in UnityEngine.Object.FindObjectsOfType(view))
            {
                Component c = raw as Component;
                if (c != null && c.gameObject.activeInHierarchy && box.Contains(c.transform.position, h) && Removable(c.gameObject)) found.Add(c.gameObject);
            }
            return found;
        }

        /// <summary>
        /// Tries at most max entries, in list order. Entries past max are counted neither as
        /// removed nor as failed.
        /// </summary>
        static void Remove(List<GameObject> found, int max, out int removed, out int failed)
        {
            removed = failed = 0;
            for (int i = 0; i < found.Count && i < max; i++)
                if (ArenaDestroy.TryDestroy(found[i])) removed++; else failed++;
        }

        /// <summary>
        /// Compares squared distances, so no square root is needed per item. A radius of 10
        /// compares each sqrMagnitude with 100.
        /// </summary>
        static List<GameObject> Drops(Vector3 centre, float radius)
        {
            List<GameObject> found = new List<GameObject>();
            Type drop = GameBridge.Type("ItemDrop");
            if (drop == null) return found;
            foreach (UnityEngine.Object raw in UnityEngine.Object.FindObjectsOfType(drop))
            {
                Component c = raw as Component;
                if (c != null && c.gameObject.activeInHierarchy && (c.transform.position - centre).sqrMagnitude <= radius * radius) found.Add(c.gameObject);
            }
            return found;
        }

        /// <summary>
        /// Host side of a guest's single-object request. The guest's position must be within 100 m
        /// of the target. The object must be active, carry the given label and pass Removable.
        /// </summary>
        internal static string ServerDeleteTarget(Vector3 sender, Vector3 target, string prefabId)
        {
            if (!AimHelpers.Valid(target) || Vector3.Distance(sender, target) > MaxRange) return "DENIED: deletion target out of range";
            if (string.IsNullOrEmpty(prefabId)) return "DENIED: invalid object id";
            // The guest sends the object's own position; 2 m allows for a creature that moved since.
            GameObject best = null; float bestDistance = 2f;
            Type view = GameBridge.Type("ZNetView");
            if (view != null)
                foreach (UnityEngine.Object raw in UnityEngine.Object.FindObjectsOfType(view))
                {
                    Component c = raw as Component;
                    if (c == null || !c.gameObject.activeInHierarchy || GameBridge.Label(c.gameObject) != prefabId || !Removable(c.gameObject)) continue;
                    float distance = Vector3.Distance(c.transform.position, target);
                    // Using <= against the running best narrows the search radius with each match.
                    // Among objects at equal distance, the later one wins.
                    if (distance <= bestDistance) { best = c.gameObject; bestDistance = distance; }
                }
            if (best == null) return "DENIED: object not found: " + prefabId;
            return ArenaDestroy.TryDestroy(best) ? "OK: object removed: " + prefabId : "DENIED: could not remove " + prefabId;
        }

        /// <summary>
        /// Host side of a guest's area request. It runs the same Check against the sender position
        /// it is given, so the 100 m, height and size rules apply here too.
        /// </summary>
        internal static string ServerDeleteArea(Vector3 sender, Vector3 a, Vector3 b, Vector3 c, float h)
        {
            int problem = Check(sender, a, b, c, h, out Box box);
            if (problem != 0) return "DENIED: " + ProblemEn[problem];
            List<GameObject> found = Inside(box, h);
            if (found.Count == 0) return "DENIED: nothing to remove in region";
            Remove(found, MaxAreaObjects, out int removed, out int failed);
            // For example, 620 objects found, 500 tried and 498 removed give "OK: region objects
            // removed 498; failed=2; remaining=120". With none removed the prefix is DENIED.
            return (removed > 0 ? "OK: " : "DENIED: ") + "region objects removed " + removed + "; failed=" + failed + "; remaining=" + Math.Max(0, found.Count - MaxAreaObjects);
        }

        /// <summary>
        /// A switch in either direction drops the pending target and resets the area selection.
        /// Switching off also hides the target fill.
        /// </summary>
        internal void SetTargetMode(Plugin plugin, bool on)
        {
            if (on == targetMode) return;
            if (on) plugin.ActivateVisualTool("delete");
            targetMode = on;
            pendingTarget = null;
            ResetArea();
            if (!on) { targetFill.Hide(); shownTarget = null; }
            plugin.NotifyVisualMode("удаления объектов", "object removal", on);
        }

        /// <summary>
        /// Returns to waiting for A. The old corners stay in their fields, but step makes them
        /// unused, and SyncArea(false) hides the runes.
        /// </summary>
        void ResetArea()
        {
            step = 0; drawn = 0; areaConfirmUntil = 0f;
            areaFill.Hide();
            SyncArea(false);
        }

        /// <summary>
        /// The first object the view ray meets, skipping the local player's own colliders. Aiming
        /// through a wall never picks what stands behind it.
        /// </summary>
        static GameObject Aimed()
        {
            Camera cam = Camera.main;
            Type view = GameBridge.Type("ZNetView");
            Component local = GameBridge.Player() as Component;
            if (cam == null || view == null) return null;
            // Only hits within MaxRange count. They are sorted nearest first, because RaycastAll
            // returns them in no fixed order.
            RaycastHit[] hits = Physics.RaycastAll(new Ray(cam.transform.position, cam.transform.forward), MaxRange);
            Array.Sort(hits, (x, y) => x.distance.CompareTo(y.distance));
            foreach (RaycastHit hit in hits)
            {
                // Colliders under the local player's own component are skipped, so the ray can
                // start inside the player.
                if (hit.collider == null || local != null && hit.collider.GetComponentInParent(local.GetType()) == local) continue;
                Component net = hit.collider.GetComponentInParent(view);
                // Returns on the first hit that is not the player. If that hit has no ZNetView or
                // is not removable, the result is null rather than anything farther along the ray.
                return net != null && Removable(net.gameObject) ? net.gameObject : null;
            }
            return null;
        }

        internal void DeleteAtCrosshair(Plugin plugin)
        {
            if (!targetMode) return;
            if (GameBridge.Player() == null) { plugin.Warn(plugin.T("Сначала войди в мир.", "Enter a world first.")); return; }
            GameObject go = Aimed();
            if (go == null) { plugin.Warn(plugin.T("Наведи прицел на объект.", "Aim at an object.")); return; }
            string id = GameBridge.Label(go);
            // The first press only marks the object; a second press on it within 30 s removes it.
            if (go != pendingTarget || Time.unscaledTime > pendingUntil)
            {
                pendingTarget = go; pendingUntil = Time.unscaledTime + 30f;
                plugin.ShowConfirmation(plugin.T("Удалить «", "Delete \"") + id + plugin.T("»? Нажми ещё раз в течение 30 секунд.", "\"? Press again within 30 seconds."));
                return;
            }
            // Cleared before acting, so after a failed removal the next attempt needs two new
            // presses.
            pendingTarget = null;
            plugin.ClearConfirmationToast();
            // A guest sends the label and the object's current position. ServerDeleteTarget
            // matches on both, within 2 m.
            if (!GameBridge.IsWorldOwner()) { plugin.HostActions.RequestDeleteTarget(id, go.transform.position); return; }
            if (ArenaDestroy.TryDestroy(go)) plugin.ShowInfo(plugin.T("Объект удалён: ", "Object removed: ") + id);
            else plugin.Warn(plugin.T("Не удалось удалить: ", "Could not remove: ") + id);
        }

        /// <summary>
        /// This confirmation is not tied to particular items. A second press within 10 s removes
        /// whatever lies in the radius at that moment.
        /// </summary>
        internal void DeleteGroundDrops(Plugin plugin)
        {
            Component player = GameBridge.Player() as Component;
            if (player == null) { plugin.Warn(plugin.T("Сначала войди в мир.", "Enter a world first.")); return; }
            List<GameObject> found = Drops(player.transform.position, dropRadius);
            // Finding nothing also cancels a pending confirmation.
            if (found.Count == 0) { plugin.Warn(plugin.T("Рядом нет предметов на земле.", "No ground items within the radius.")); dropsConfirmUntil = 0f; return; }
            if (Time.unscaledTime > dropsConfirmUntil)
            {
                dropsConfirmUntil = Time.unscaledTime + 10f;
                plugin.ShowConfirmation(plugin.T("Удалить предметы на земле в радиусе ", "Delete ground items within ") + dropRadius.ToString("0") + plugin.T(" м (", " m (") + found.Count + plugin.T(")? Нажми ещё раз в течение 10 секунд.", ")? Press again within 10 seconds."));
                return;
            }
            dropsConfirmUntil = 0f;
            plugin.ClearConfirmationToast();
            // A guest sends only the radius to plugin.HostActions.
            if (!GameBridge.IsWorldOwner()) { plugin.HostActions.RequestDeleteDrops(dropRadius); return; }
            Remove(found, MaxDrops, out int removed, out int failed);
            // Skipped counts failures and items past the 250 cap together. For example, 300 found,
            // 250 tried and 248 removed shows 52 skipped.
            string text = plugin.T("Удалено предметов: ", "Ground items removed: ") + removed + plugin.T("; пропущено: ", "; skipped: ") + (found.Count - removed);
            if (removed > 0) plugin.ShowInfo(text); else plugin.Warn(text);
        }

        /// <summary>
        /// One key walks the selection like the blueprint capture; a press after "ready" starts
        /// over at A. Every point must lie within 100 m of the player, as the host requires.
        /// </summary>
        internal void AdvanceAreaSelection(Plugin plugin)
        {
            if (!targetMode) return;
            Component player = GameBridge.Player() as Component;
            if (player == null) return;
            // Every press clears the area confirmation, so a changed box always needs two new
            // Delete presses.
            areaConfirmUntil = 0f;
            // At step 3 the press sets the height from the crosshair instead of placing a point,
            // so no terrain aim is needed.
            if (step == 3)
            {
                if (!TryAimedHeight(out float aimedHeight)) { plugin.Warn(plugin.T("Наведи прицел на верх области. Высоту также можно задать ползунком.", "Aim at the top of the area, or set the height with the slider.")); return; }
                height = aimedHeight; step = 4;
                plugin.ShowInfo(plugin.T("Высота установлена, область готова к удалению. (4/4)", "Height set. Area ready for removal. (4/4)"));
                return;
            }
            if (!TerrainGround.Aim(out Vector3 pos, out _)) { plugin.Warn(plugin.T("Наведи прицел на землю.", "Aim at terrain.")); return; }
            // This test uses 3D distance, while Check measures the box corners on the flat. Both
            // limits are 100 m.
            if (Vector3.Distance(player.transform.position, pos) > MaxRange) { plugin.Warn(plugin.T("Точка дальше 100 м.", "That point is more than 100 m away.")); return; }
            if (step == 0 || step == 4)
            {
                cornerA = pos; step = 1;
                plugin.ShowInfo(plugin.T("Точка A установлена. Задай направление AB. (1/4)", "Corner A set. Define edge AB. (1/4)"));
            }
            else if (step == 1)
            {
                // Checks the same 0.5 m minimum that Footprint enforces, but earlier and with its
                // own message.
                if (new Vector2(pos.x - cornerA.x, pos.z - cornerA.z).magnitude < .5f) { plugin.Warn(plugin.T("Длина AB должна быть от 0,5 м.", "AB must be at least 0.5 m.")); return; }
                cornerB = pos; step = 2;
                plugin.ShowInfo(plugin.T("Точка B установлена. Теперь отметь противоположную сторону точкой C. (2/4)", "Corner B set. Mark the opposite side with C. (2/4)"));
            }
            else
            {
                // Footprint fails when C lies on the AB line or when the box would be narrower
                // than 0.5 m.
                if (!Footprint(cornerA, cornerB, pos, out _)) { plugin.Warn(plugin.T("Ширина и длина прямоугольника должны быть от 0,5 м. Переставь точку C.", "Rectangle width and length must be at least 0.5 m. Reposition C.")); return; }
                cornerC = pos; step = 3;
                plugin.ShowInfo(plugin.T("Прямоугольник готов. Укажи высоту области. (3/4)", "Rectangle complete. Now set the area height. (3/4)"));
            }
        }

        /// <summary>
        /// Where the crosshair meets the vertical plane through the box centre, measured from the
        /// box floor, in half metres within 1–60 m. False keeps the current height.
        /// </summary>
        bool TryAimedHeight(out float result)
        {
            result = height;
            Camera cam = Camera.main;
            if (cam == null || !Footprint(cornerA, cornerB, cornerC, out Box box)) return false;
            // The plane faces the camera's horizontal direction. Looking almost straight up or
            // down leaves no usable direction.
            Vector3 facing = cam.transform.forward; facing.y = 0f;
            if (facing.sqrMagnitude < .001f) return false;
            Ray ray = cam.ViewportPointToRay(new Vector3(.5f, .5f, 0f));
            // Rejects rays parallel to the plane and planes behind the camera.
            if (!new Plane(facing.normalized, box.Center).Raycast(ray, out float distance) || distance <= 0f || float.IsInfinity(distance)) return false;
            float computed = ray.GetPoint(distance).y - box.Origin.y;
            if (float.IsNaN(computed) || computed < .5f) return false;
            // For example, an aim point 7.3 m above the floor doubles to 14.6, rounds to 15 and
            // halves to 7.5 m. Results under 0.5 m are rejected, and 0.5 to 1 m clamps to 1.
            result = Mathf.Clamp(Mathf.Round(computed * 2f) / 2f, 1f, 60f);
            return true;
        }

        internal void ResetAreaByHotkey(Plugin plugin)
        {
            ResetArea();
            plugin.ShowInfo(plugin.T("Область удаления сброшена. Отметь точку A.", "Deletion area cleared. Mark corner A."));
        }

        /// <summary>
        /// Check runs again against the player's current position, so walking away after marking
        /// can make the box fail the 100 m rule.
        /// </summary>
        internal void DeleteSelectedArea(Plugin plugin)
        {
            if (!targetMode) return;
            Component player = GameBridge.Player() as Component;
            if (player == null) return;
            if (step != 4) { plugin.Warn(plugin.T("Заверши этапы A, B, C и высоты.", "Finish A, B, C and height first.")); return; }
            int problem = Check(player.transform.position, cornerA, cornerB, cornerC, height, out Box box);
            if (problem != 0) { plugin.Warn(plugin.T(ProblemRu[problem], ProblemEn[problem])); return; }
            // The count in the confirmation comes from this scan. The second press scans again and
            // removes whatever is inside at that time.
            List<GameObject> found = Inside(box, height);
            if (found.Count == 0) { plugin.Warn(plugin.T("В области нет объектов для удаления.", "Nothing to remove in the area.")); return; }
            if (Time.unscaledTime > areaConfirmUntil)
            {
                areaConfirmUntil = Time.unscaledTime + 10f;
                plugin.ShowConfirmation(plugin.T("Удалить объекты в области: ", "Delete objects in the area: ") + found.Count + plugin.T(". Нажми ещё раз в течение 10 секунд.", ". Press again within 10 seconds."));
                return;
            }
            areaConfirmUntil = 0f;
            plugin.ClearConfirmationToast();
            // A guest sends the raw corners and height, and ServerDeleteArea rebuilds and checks
            // the box on the host.
            if (!GameBridge.IsWorldOwner()) { plugin.HostActions.RequestDeleteArea(cornerA, cornerB, cornerC, height); return; }
            Remove(found, MaxAreaObjects, out int removed, out int failed);
            string text = plugin.T("Удалено объектов: ", "Objects removed: ") + removed
                + (failed > 0 ? plugin.T("; не удалось: ", "; failed: ") + failed : "")
                + (found.Count > MaxAreaObjects ? plugin.T("; осталось: ", "; remaining: ") + (found.Count - MaxAreaObjects) : "");
            if (removed > 0) plugin.Report(text); else plugin.Warn(text);
        }

        /// <summary>
        /// Every frame: lets an unconfirmed target lapse after 30 s, follows the aimed (or marked)
        /// object with the target volume, and keeps the area runes and fill on the current step.
        /// </summary>
        internal void Tick(Plugin plugin)
        {
            if (Time.unscaledTime > pendingUntil || pendingTarget == null) pendingTarget = null;
            bool visible = targetMode && GameBridge.Player() != null;
            // A marked object takes priority over the aimed one, so the outline stays on it while
            // the second press is awaited.
            shownTarget = !visible ? null : pendingTarget != null ? pendingTarget : Aimed();
            if (shownTarget == null) targetFill.Hide();
            else
            {
                // Fallback 1 m cube centred half a metre above the pivot, used when the object has
                // no renderers.
                shownBounds = new Bounds(shownTarget.transform.position + Vector3.up * .5f, Vector3.one);
                bool any = false;
                foreach (Renderer r in shownTarget.GetComponentsInChildren<Renderer>())
                {
                    // The first renderer's bounds replace the fallback instead of growing it, so
                    // the cube never enlarges the result.
                    if (!any) { shownBounds = r.bounds; any = true; } else shownBounds.Encapsulate(r.bounds);
                }
                Vector3 lo = shownBounds.min, hi = shownBounds.max;
                // Bounds are axis-aligned, so the volume is an unrotated box from min to max.
                targetFill.SetExtrudedQuad(lo, new Vector3(hi.x, lo.y, lo.z), new Vector3(hi.x, lo.y, hi.z), new Vector3(lo.x, lo.y, hi.z), hi.y - lo.y);
            }
            SyncArea(visible);
        }

        /// <summary>
        /// Creates each marker the first time a step needs it, and records drawn, drawnBox and
        /// drawnHeight for DrawPreview.
        /// </summary>
        void SyncArea(bool visible)
        {
            bool show = visible && step > 0;
            if (show && runeA == null) runeA = RunicWorldMarker.Create("Hackheim_Delete_A", "delete_runes", "A", .35f);
            if (show && step >= 2 && runeB == null) runeB = RunicWorldMarker.Create("Hackheim_Delete_B", "delete_runes", "B", 1.25f);
            if (show && step >= 2 && runeC == null) runeC = RunicWorldMarker.Create("Hackheim_Delete_C", "delete_runes", "C", 1.9f);
            if (show && step >= 3 && runeTop == null) runeTop = RunicWorldMarker.Create("Hackheim_Delete_H", "delete_runes", "H", 2.5f);
            Vector3 third = cornerC;
            // From step 3 on, the box is built from the fixed A, B and C.
            bool boxed = show && step >= 3 && Footprint(cornerA, cornerB, cornerC, out drawnBox);
            // Before C is fixed the rectangle follows the crosshair, shown only while it is valid.
            if (show && step == 2 && TerrainGround.Aim(out Vector3 live, out _) && Footprint(cornerA, cornerB, live, out drawnBox)) { third = live; boxed = true; }
            drawnHeight = height;
            // At step 3 the preview height follows the crosshair until the height is set.
            if (show && step == 3 && TryAimedHeight(out float aimed)) drawnHeight = aimed;
            BlueprintEditor.SetRune(runeA, cornerA, show);
            BlueprintEditor.SetRune(runeB, cornerB, show && step >= 2);
            // Rune C appears only with a valid rectangle. At step 2 it follows the crosshair.
            BlueprintEditor.SetRune(runeC, third, boxed);
            BlueprintEditor.SetRune(runeTop, drawnBox.Center + Vector3.up * drawnHeight, boxed && step >= 3);
            // For example, at step 2 an aim that gives no valid box yields 1, meaning the AB edge
            // only. A valid aim yields 2, and steps 3 and 4 yield 3.
            drawn = !show ? 0 : !boxed ? (step >= 2 ? 1 : 0) : step >= 3 ? 3 : 2;
            if (drawn == 3) areaFill.SetExtrudedQuad(drawnBox.A, drawnBox.B, drawnBox.C, drawnBox.D, drawnHeight);
            else if (drawn == 2) areaFill.SetQuad(drawnBox.A, drawnBox.B, drawnBox.C, drawnBox.D);
            else areaFill.Hide();
        }

        /// <summary>
        /// Outlines over the fills Tick placed: the AB edge, the rectangle or the volume, and the
        /// box around the targeted object. Screen-space lines, so this runs inside OnGUI.
        /// </summary>
        internal void DrawPreview()
        {
            Camera cam = Camera.main;
            // Only on Repaint events, the pass in which IMGUI draws to the screen.
            if (cam == null || !targetMode || Event.current.type != EventType.Repaint) return;
            MarkerVisualSettings palette = Plugin.Instance == null ? null : Plugin.Instance.VisualMarkers;
            Color outline = palette != null ? palette.Get("delete_outline") : new Color(1f, .47f, .48f, 1f);
            // Alpha is raised to at least 0.6, so a faint palette colour still gives a visible
            // line.
            outline.a = Mathf.Max(outline.a, .6f);
            if (drawn == 1) BlueprintEditor.DrawLine3D(cam, cornerA + Vector3.up * .18f, cornerB + Vector3.up * .18f, outline, 2.5f);
            if (drawn >= 2) Outline(cam, new[] { drawnBox.A, drawnBox.B, drawnBox.C, drawnBox.D }, drawn == 3 ? drawnHeight : 0f, outline);
            if (shownTarget != null)
            {
                Color target = palette != null ? palette.Get("delete_target") : new Color(.83f, .24f, .33f, 1f);
                target.a = .95f;
                Vector3 lo = shownBounds.min, hi = shownBounds.max;
                Outline(cam, new[] { lo, new Vector3(hi.x, lo.y, lo.z), new Vector3(hi.x, lo.y, hi.z), new Vector3(lo.x, lo.y, hi.z) }, hi.y - lo.y, target);
            }
        }

        /// <summary>
        /// Draws the four floor edges. When h is above 0, it also draws four top edges and four
        /// verticals, 12 lines in all; an h of 0 draws the rectangle only.
        /// </summary>
        static void Outline(Camera cam, Vector3[] floor, float h, Color tint)
        {
            for (int i = 0; i < 4; i++)
            {
                Vector3 a = floor[i], b = floor[(i + 1) % 4];
                BlueprintEditor.DrawLine3D(cam, a, b, tint, 2.3f);
                if (h <= 0f) continue;
                BlueprintEditor.DrawLine3D(cam, a + Vector3.up * h, b + Vector3.up * h, tint, 2.3f);
                BlueprintEditor.DrawLine3D(cam, a, a + Vector3.up * h, tint, 2.3f);
            }
        }

        internal void Draw(Plugin plugin)
        {
            bool wasEnabled = GUI.enabled;
            GUILayout.Label(plugin.T("УДАЛЕНИЕ ОБЪЕКТОВ", "OBJECT REMOVAL"), GUI.skin.box);
            bool on = plugin.ModeToggle(targetMode, plugin.T("Включить удаление объектов", "Enable object removal") + " [" + plugin.TargetDeleteModeKey.Value + "]");
            if (on != targetMode) SetTargetMode(plugin, on);
            GUILayout.Label(plugin.T("Наведи прицел на объект и дважды нажми ", "Aim at an object and press ") + plugin.TargetDeleteKey.Value + plugin.T(" (подтверждение действует 30 секунд). Хост удаляет сетевой объект у всех игроков.", " twice (the confirmation lasts 30 seconds). The host removes the networked object for every player."));
            GUILayout.Label(plugin.T("Радиус очистки предметов на земле: ", "Ground item radius: ") + dropRadius.ToString("0") + plugin.T(" м", " m"));
            // Rounded to whole metres, from 1 to 100.
            dropRadius = Mathf.Round(GUILayout.HorizontalSlider(dropRadius, 1f, 100f));
            if (GUILayout.Button(plugin.T("Удалить предметы на земле (дважды)", "Delete ground items (press twice)") + " [" + plugin.GroundItemsDeleteKey.Value + "]", GUILayout.Height(32f))) DeleteGroundDrops(plugin);
            GUILayout.Label(plugin.T("ОБЛАСТЬ: ТРИ ТОЧКИ + ВЫСОТА", "AREA: THREE CORNERS + HEIGHT"));
            GUILayout.Label(plugin.T("Клавиша ", "Press ") + plugin.AreaDeleteStepKey.Value + plugin.T(": A, затем B — первая сторона, C — ширина, затем высота. Не дальше 100 м от игрока.", " for A, then B (first edge), C (width), then the height. Within 100 m of the player."));
            string state = step == 0 ? plugin.T("Точка A (1/4)", "Corner A (1/4)") : step == 1 ? plugin.T("Точка B (2/4)", "Corner B (2/4)") : step == 2 ? plugin.T("Точка C: ширина (3/4)", "Corner C: width (3/4)") : step == 3 ? plugin.T("Высота (4/4)", "Height (4/4)") : plugin.T("Готово: область можно удалить", "Ready: the area can be removed");
            GUILayout.Label(plugin.T("Этап: ", "Step: ") + state);
            GUILayout.Label("A: " + (step >= 1 ? cornerA.ToString("F1") : "—") + "     B: " + (step >= 2 ? cornerB.ToString("F1") : "—") + "     C: " + (step >= 3 ? cornerC.ToString("F1") : "—"));
            GUILayout.Label(plugin.T("Высота: ", "Height: ") + height.ToString("0.#") + plugin.T(" м", " m"));
            // Rounded to half metres. The 0.24 threshold ignores the slider returning the current
            // value, so only a real move of a step changes the height.
            float slider = Mathf.Round(GUILayout.HorizontalSlider(height, 1f, 60f) * 2f) / 2f;
            // A dragged height completes the last step just as an aimed one does.
            if (Mathf.Abs(slider - height) > .24f) { height = slider; areaConfirmUntil = 0f; if (step == 3) step = 4; }
            // Reset and Delete area are disabled while removal mode is off. The mode toggle and
            // the drops button above stay active.
            GUI.enabled = targetMode;
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(plugin.T("Сбросить область", "Reset area") + " [" + plugin.AreaDeleteResetKey.Value + "]")) ResetAreaByHotkey(plugin);
            if (GUILayout.Button(plugin.T("Удалить область (дважды)", "Delete area (press twice)") + " [" + plugin.AreaDeleteExecuteKey.Value + "]")) DeleteSelectedArea(plugin);
            GUILayout.EndHorizontal();
            GUI.enabled = wasEnabled;
            GUILayout.Label(plugin.T("Игроки не удаляются. За один раз не более 500 объектов области и 250 предметов. Сохрани копию мира.", "Players are never removed. At most 500 area objects and 250 ground items per press. Back up the world."));
        }

        /// <summary>
        /// Markers are destroyed and nulled here, so SyncArea creates them anew if the tool is used
        /// again.
        /// </summary>
        internal void Cleanup()
        {
            areaFill.Cleanup(); targetFill.Cleanup();
            foreach (GameObject marker in new[] { runeA, runeB, runeC, runeTop }) if (marker != null) UnityEngine.Object.Destroy(marker);
            runeA = runeB = runeC = runeTop = null;
            pendingTarget = shownTarget = null;
        }
    }
}
