/*
 * Tames a creature either directly or through a request. TameNear runs only on the world owner and
 * takes a target point plus a sender position. It accepts the first Tameable that also has
 * MonsterAI and ZNetView, lies within 2.5 units of the target and within 32 of the sender, claims
 * its network ownership, then calls Tame and checks IsTamed. TameAtCrosshair raycasts from the
 * screen center: a non-owner, once TerrainAccess allows "tame", sends the nearest Tameable's
 * position through HostActions.RequestTame, while the owner tames directly using the same
 * ownership steps.
 */
using System;
using UnityEngine;
namespace WeltaVik
{
    internal static class AnimalTaming
    {
        internal static bool TameNear(Vector3 target, Vector3 senderPosition, out string reason)
        {
            reason = "Animal unavailable";
            // For example, a sender 40 units from the target is refused before any scene search.
            if (!GameBridge.IsWorldOwner() || Vector3.Distance(senderPosition, target) > 32f) return false;
            Type tameableType = GameBridge.Type("Tameable"); Type aiType = GameBridge.Type("MonsterAI"); Type nvType = GameBridge.Type("ZNetView");
            if (tameableType == null || aiType == null || nvType == null) return false;
            // Every loaded Tameable is scanned, and the first that passes the filters decides the
            // result, whether it succeeds or fails.
            foreach (UnityEngine.Object obj in UnityEngine.Object.FindObjectsOfType(tameableType))
            {
                Component c = obj as Component; if (c == null || Vector3.Distance(c.transform.position, target) > 2.5f || Vector3.Distance(c.transform.position, senderPosition) > 32f || c.GetComponent(aiType) == null) continue;
                Component nv = c.GetComponent(nvType); if (nv == null) continue;
                try
                {
                    // Ownership is claimed only when missing, then checked again; Tame is
                    // attempted only once this peer reports ownership.
                    if (!Convert.ToBoolean(GameBridge.Call(nv, "IsOwner"))) GameBridge.Call(nv, "ClaimOwnership");
                    if (!Convert.ToBoolean(GameBridge.Call(nv, "IsOwner"))) { reason = "Network ownership unavailable"; return false; }
                    GameBridge.Call(c, "Tame");
                    // The outcome is read from IsTamed afterwards instead of assuming that Tame
                    // worked.
                    bool ok = Convert.ToBoolean(GameBridge.Call(c, "IsTamed")); reason = ok ? "Animal tamed" : "Taming rejected by game"; return ok;
                }
                catch (Exception e) { reason = "Taming error: " + e.GetType().Name; return false; }
            }
            // No qualifying animal leaves reason at its initial "Animal unavailable".
            return false;
        }

        internal static void TameAtCrosshair(Plugin plugin)
        {
            if (!GameBridge.IsWorldOwner())
            {
                // Without permission, a request is issued and this call ends; nothing is retried
                // here.
                if (!plugin.TerrainAccess.Allowed("tame")) { plugin.TerrainAccess.Request("tame"); return; }
                Camera cam = Camera.main;
                if (cam == null) { plugin.Warn(plugin.T("Наведи прицел на животное.", "Aim at an animal.")); return; }
                Type rt = GameBridge.Type("Tameable");
                RaycastHit[] rh = Physics.RaycastAll(cam.ViewportPointToRay(new Vector3(.5f, .5f, 0)), 30f, -5, QueryTriggerInteraction.Ignore);
                // RaycastAll returns hits in no set order, so they are sorted nearest first to
                // target the closest creature.
                Array.Sort(rh, (a, b) => a.distance.CompareTo(b.distance));
                foreach (RaycastHit h in rh)
                {
                    if (h.collider == null || rt == null) continue;
                    Component candidate = h.collider.GetComponentInParent(rt);
                    // Only the position is sent, and the MonsterAI check is left to the receiving
                    // side's own filtering.
                    if (candidate != null) { plugin.HostActions.RequestTame(candidate.transform.position); return; }
                }
                plugin.Warn(plugin.T("Наведи прицел на животное до 30 м.", "Aim at an animal within 30m."));
                return;
            }
            // Owner path: taming happens locally with no network request.
            if (GameBridge.Player() == null || Camera.main == null) { plugin.Report(plugin.T("Загрузи мир и наведи прицел на животное.", "Load world and aim at an animal.")); return; }
            Type tameableType = GameBridge.Type("Tameable");
            Type monsterAIType = GameBridge.Type("MonsterAI");
            Type znvType = GameBridge.Type("ZNetView");
            if (tameableType == null || monsterAIType == null || znvType == null) { plugin.Report("Tameable/MonsterAI/ZNetView unavailable"); return; }
            Ray ray = Camera.main.ViewportPointToRay(new Vector3(.5f, .5f, 0f));
            RaycastHit[] hits = Physics.RaycastAll(ray, 30f, -5, QueryTriggerInteraction.Ignore);
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit hit in hits)
            {
                if (hit.collider == null) continue;
                Component target = hit.collider.GetComponentInParent(tameableType);
                // Hits on a Tameable without MonsterAI, or on non-tameable colliders, are skipped
                // so farther hits along the ray can still match.
                if (target == null || target.GetComponent(monsterAIType) == null) continue;
                Component nv = target.GetComponent(znvType);
                if (nv == null) continue;
                try
                {
                    if (!Convert.ToBoolean(GameBridge.Call(nv, "IsOwner"))) GameBridge.Call(nv, "ClaimOwnership");
                    if (!Convert.ToBoolean(GameBridge.Call(nv, "IsOwner"))) { plugin.Report(plugin.T("Не получено сетевое владение животным.", "Could not claim network ownership of animal.")); return; }
                    GameBridge.Call(target, "Tame");
                    bool ok = Convert.ToBoolean(GameBridge.Call(target, "IsTamed"));
                    plugin.Report(ok ? plugin.T("Животное приручено.", "Animal tamed.") : plugin.T("Не удалось приручить: проверь статус существа.", "Taming did not complete: check creature state."));
                }
                catch (Exception e) { plugin.Report(plugin.T("Ошибка приручения: ", "Tame failed: ") + e.Message); }
                // Only the first qualifying creature is tried, and the method stops whether or not
                // taming succeeded.
                return;
            }
            plugin.Report(plugin.T("Наведи прицел на животное на расстоянии до 30 м.", "Aim at an animal within 30 m."));
        }
    }
}
