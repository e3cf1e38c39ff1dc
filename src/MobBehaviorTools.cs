/*
 * Lets the user switch creatures between the player faction and a hostile faction, and turn their
 * AI on or off, either for the creature under the crosshair or for every creature around the
 * player. Game types are looked up by name through GameBridge, which is also used to reach their
 * fields and methods. On the world owner, changes go through Apply, which first needs CanControl
 * to confirm or claim network ownership. Other peers need the host's "creatures" permission and
 * send a request through HostActions instead. ServerTargets and ServerApply do the same selection
 * and update around any point on the owner. Draw renders the controls and triggers the actions;
 * the radius action needs a second press within ten seconds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace WeltaVik
{
    internal sealed class MobBehaviorTools
    {
        private bool friendly; private bool aiEnabled = true;
        /// <summary>
        /// confirmUntil and confirmStamp hold the pending radius confirmation: the time it expires
        /// and the settings it was armed for.
        /// </summary>
        private float radius = 12f; private float confirmUntil;
        private string confirmStamp = "";
        private int lastAffected;
        /// <summary>
        /// Caps how many creatures one radius operation touches, both locally and in ServerTargets.
        /// </summary>
        private const int MaxAffected = 60;
        /// <summary>
        /// Returns true only on the world owner, for an object with a Character but no Player
        /// component, whose network view is valid and owned here, either already or after claiming
        /// ownership. Any exception from the reflected calls yields false.
        /// </summary>
        internal static bool CanControl(GameObject go)
        {
            // Server/host runtime only.
            if (go == null || !GameBridge.IsWorldOwner()) return false;
            Type t = GameBridge.Type("Character"); Type p = GameBridge.Type("Player");
            if (t == null || go.GetComponent(t) == null || (p != null && go.GetComponent(p) != null)) return false;
            Type viewType = GameBridge.Type("ZNetView"); if (viewType == null) return false;
            Component view = go.GetComponent(viewType); if (view == null) return false;
            try
            {
                if (!(GameBridge.Call(view, "IsValid") is bool valid && valid)) return false;
                object owner = GameBridge.Call(view, "IsOwner"); if (owner is bool o && o) return true;
                // After ClaimOwnership the ownership is checked again, so the result reflects
                // whether the claim actually took effect.
                GameBridge.Call(view, "ClaimOwnership"); owner = GameBridge.Call(view, "IsOwner"); return owner is bool n && n;
            }
            catch { return false; }
        }
        private static Component CharacterOf(GameObject go) { Type t = GameBridge.Type("Character"); return go == null || t == null ? null : go.GetComponent(t); }
        /// <summary>
        /// Sets the creature's faction and the enabled state of its BaseAI. A creature without a
        /// BaseAI still counts as success once the faction is set.
        /// </summary>
        internal static bool Apply(GameObject go, bool friend, bool enableAI, string enemyFaction = "ForestMonsters")
        {
            if (!CanControl(go)) return false; Component ch = CharacterOf(go); if (ch == null) return false;
            object current = GameBridge.Get(ch, "m_faction");
            // The faction is parsed into the field's own enum type, so a missing or non-enum field
            // stops here.
            if (current == null || !current.GetType().IsEnum) return false;
            try
            {
                // Parsing ignores case; a name the enum does not contain makes Enum.Parse throw,
                // which the catch turns into false.
                object faction = Enum.Parse(current.GetType(), friend ? "Players" : enemyFaction, true);
                if (!GameBridge.Set(ch, "m_faction", faction)) return false;
                Type aiType = GameBridge.Type("BaseAI"); Behaviour ai = aiType == null ? null : go.GetComponent(aiType) as Behaviour;
                if (ai != null) ai.enabled = enableAI; return true;
            }
            catch { return false; }
        }
        /// <summary>
        /// Puts the two arena sides in different hostile factions, unless friend overrides both to
        /// the player faction.
        /// </summary>
        internal static bool ApplyArena(GameObject go, bool sideA, bool friend, bool enableAI) => Apply(go, friend, enableAI, sideA ? "ForestMonsters" : "Undead");
        /// <summary>
        /// Applies the current toggles to the creature under the crosshair. Guests without the
        /// "creatures" permission ask for it and stop; guests with it send the creature's position
        /// as a single-target request.
        /// </summary>
        internal void ApplyTarget(Plugin p)
        {
            if (!GameBridge.IsWorldOwner() && !p.TerrainAccess.Allowed("creatures")) { p.TerrainAccess.Request("creatures"); return; }
            GameObject go = Aim();
            if (go == null) { p.Warn(p.T("Существо под прицелом не найдено.", "No creature under crosshair.")); return; }
            if (!GameBridge.IsWorldOwner()) { p.HostActions.RequestNpcBehavior(go.transform.position, 0f, friendly, aiEnabled, true); return; }
            if (Apply(go, friendly, aiEnabled)) p.Report(p.T("Поведение существа обновлено.", "Creature behaviour updated."));
            else p.Warn(p.T("Существо недоступно или им владеет другой клиент.", "Creature unavailable or owned by another peer."));
        }

        /// <summary>
        /// On the world owner, collects active Character objects within the cutoff of center,
        /// excluding players, sorted nearest first. Other peers get an empty list.
        /// </summary>
        internal static List<GameObject> ServerTargets(Vector3 center, float radius, bool single)
        {
            List<GameObject> targets = new List<GameObject>();
            if (!GameBridge.IsWorldOwner()) return targets;
            Type ct = GameBridge.Type("Character"), pt = GameBridge.Type("Player");
            if (ct == null) return targets;
            // Single mode uses a fixed 2.5 m; otherwise the radius is clamped, so 80 becomes 50
            // and 1 becomes 3.
            float cutoff = single ? 2.5f : Mathf.Clamp(radius, 3f, 50f);
            HashSet<int> ids = new HashSet<int>();
            foreach (UnityEngine.Object raw in UnityEngine.Object.FindObjectsOfType(ct))
            {
                Component c = raw as Component; if (c == null || !c.gameObject.activeInHierarchy) continue;
                if ((c.transform.position - center).sqrMagnitude > cutoff * cutoff) continue;
                if (pt != null && c.GetComponent(pt) != null) continue;
                if (ids.Add(c.gameObject.GetInstanceID())) targets.Add(c.gameObject);
            }
            targets.Sort((a, b) => (a.transform.position - center).sqrMagnitude.CompareTo((b.transform.position - center).sqrMagnitude));
            // Truncation happens after sorting, so only the nearest are kept: 75 matches in radius
            // mode leave the closest 60.
            if (targets.Count > (single ? 1 : MaxAffected)) targets.RemoveRange(single ? 1 : MaxAffected, targets.Count - (single ? 1 : MaxAffected));
            return targets;
        }
        /// <summary>
        /// Returns how many of the selected targets Apply accepted; targets it rejects, for example
        /// ones it cannot take ownership of, are not counted.
        /// </summary>
        internal static int ServerApply(Vector3 center, float radius, bool friend, bool enabled, bool single)
        {
            int applied = 0;
            foreach (GameObject go in ServerTargets(center, radius, single))
                if (Apply(go, friend, enabled)) applied++;
            return applied;
        }
        /// <summary>
        /// RaycastAll returns hits in no set order, so they are sorted and the nearest hit with a
        /// Character in its parents wins. That may be a player, which CanControl then rejects.
        /// </summary>
        private static GameObject Aim() { Camera c = Camera.main; if (c == null) return null; RaycastHit[] h = Physics.RaycastAll(c.transform.position, c.transform.forward, 85f); Array.Sort(h, (a, b) => a.distance.CompareTo(b.distance)); Type t = GameBridge.Type("Character"); foreach (var item in h) { if (item.collider == null || t == null) continue; Component ch = item.collider.GetComponentInParent(t); if (ch != null) return ch.gameObject; } return null; }
        /// <summary>
        /// Gathers distinct non-player creatures whose colliders overlap a sphere around the local
        /// player. The list is not sorted, so at the 60 cap the ones kept depend on overlap order.
        /// </summary>
        private static List<GameObject> Nearby(float distance)
        {
            List<GameObject> r = new List<GameObject>(); Component player = GameBridge.Player() as Component; if (player == null) return r;
            HashSet<int> ids = new HashSet<int>(); Type t = GameBridge.Type("Character"); if (t == null) return r;
            foreach (Collider hit in Physics.OverlapSphere(player.transform.position, distance))
            {
                if (hit == null) continue; Component ch = hit.GetComponentInParent(t); if (ch == null || !ids.Add(ch.gameObject.GetInstanceID())) continue;
                Type pt = GameBridge.Type("Player"); if (pt == null || ch.GetComponent(pt) == null) r.Add(ch.gameObject); if (r.Count >= MaxAffected) break;
            }
            return r;
        }
        private static void Problem(Plugin p) => p.Warn(p.T("Для изменения ИИ нужны права владельца и локальный хост. На удалённом сервере требуется серверная поддержка.", "Changing AI requires local ownership/host. Dedicated server changes require a server module."));
        /// <summary>
        /// Two-press radius change. The first press, a press after the window has expired, or a
        /// press with changed settings arms a 10-second confirmation; a matching second press
        /// within it runs the change and clears the pending state.
        /// </summary>
        internal void ApplyRadius(Plugin p)
        {
            if (!GameBridge.IsWorldOwner() && !p.TerrainAccess.Allowed("creatures")) { p.TerrainAccess.Request("creatures"); return; }
            // The radius is truncated, so 12.2 and 12.9 give the same stamp and moving the slider
            // within one metre does not re-arm the confirmation.
            string stamp = ((int)radius).ToString() + "|" + friendly + "|" + aiEnabled;
            if (Time.unscaledTime > confirmUntil || confirmStamp != stamp)
            { confirmUntil = Time.unscaledTime + 10f; confirmStamp = stamp; p.ShowConfirmation(p.T("Подтверди изменение поведения всех существ в радиусе за 10 секунд.", "Confirm radius-wide creature behaviour change within 10 seconds.")); return; }
            confirmUntil = 0; confirmStamp = "";
            // Guests send the player's position and radius as a non-single request and count
            // nothing locally.
            if (!GameBridge.IsWorldOwner()) { Component pl = GameBridge.Player() as Component; if (pl != null) p.HostActions.RequestNpcBehavior(pl.transform.position, radius, friendly, aiEnabled, false); return; }
            lastAffected = 0;
            // The host uses the local overlap scan rather than ServerTargets, so the count
            // includes only creatures that CanControl accepts.
            foreach (GameObject go in Nearby(radius)) if (Apply(go, friendly, aiEnabled)) lastAffected++;
            if (lastAffected == 0) p.Warn(p.T("Доступные существа в зоне не найдены.", "No locally owned creatures found in radius.")); else p.Report(p.T("Изменено существ: ", "Creatures changed: ") + lastAffected);
        }
        /// <summary>
        /// Renders the behaviour controls with immediate-mode GUI; the slider keeps the radius
        /// between 3 and 50 m, and the two buttons call ApplyTarget and ApplyRadius.
        /// </summary>
        internal void Draw(Plugin p)
        {
            GUILayout.Space(12); GUILayout.Label(p.T("УПРАВЛЕНИЕ ПОВЕДЕНИЕМ СУЩЕСТВ (ТЕСТ)", "CREATURE BEHAVIOUR (TEST)"), GUI.skin.box);
            GUILayout.Label(p.T("Для гостей требуется разрешение хоста «Создание существ». Игроки не затрагиваются.", "Guests need host creature permission. Players are never modified."));
            friendly = GUILayout.Toggle(friendly, p.T("Дружественный к игрокам (иначе враждебный)", "Friendly to players (otherwise hostile)"));
            aiEnabled = GUILayout.Toggle(aiEnabled, p.T("Искусственный интеллект включён", "AI enabled"));
            GUILayout.Label(p.T("Радиус, м: ", "Radius, m: ") + radius.ToString("0")); radius = GUILayout.HorizontalSlider(radius, 3, 50);
            if (GUILayout.Button(p.T("ПРИМЕНИТЬ К СУЩЕСТВУ ПОД ПРИЦЕЛОМ", "APPLY TO AIMED CREATURE"), GUILayout.Height(28))) ApplyTarget(p);
            if (GUILayout.Button(p.T("ПРИМЕНИТЬ К СУЩЕСТВАМ В РАДИУСЕ (2 НАЖАТИЯ)", "APPLY TO CREATURES IN RADIUS (CONFIRM TWICE)"), GUILayout.Height(30))) ApplyRadius(p);
            GUILayout.Label(p.T("Предупреждение: изменение фракции и ИИ может сбрасываться после перезагрузки существ. Лимит: 60 за операцию.", "Warning: faction/AI overrides may reset on creature reload. Limit: 60 per operation."));
        }
    }
}
