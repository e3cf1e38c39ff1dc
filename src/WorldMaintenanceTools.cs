/*
 * Scans a sphere around the local player for damaged structures and aged item drops, then repairs
 * or deletes them in small timed batches. Draw renders the controls and calls Scan and Begin; Scan
 * fills the candidate lists, Begin checks authority, scan freshness, position and a two-click
 * confirmation, then either forwards the job to the host or queues up to 64 targets for Tick. Tick
 * processes two targets every 0.12 s until the queue is exhausted or Stop aborts it. Scan state
 * (scanWorld, scanCenter, scannedAt) is shared, and any change to the settings, language or world
 * invalidates it so execution never uses stale parameters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace WeltaVik
{
    internal sealed class WorldMaintenanceTools
    {
        /// <summary>
        /// selected follows the toolbar, while running is fixed when Begin queues work, so
        /// switching the toolbar mid-run does not change what Tick does.
        /// </summary>
        private enum Operation { Repair, Loot }
        private readonly List<Component> repairs = new List<Component>();
        private readonly List<Component> drops = new List<Component>();
        /// <summary>
        /// Snapshot of at most 64 candidates taken by Begin; cursor indexes into it and only moves
        /// forward.
        /// </summary>
        private readonly List<Component> queue = new List<Component>();
        /// <summary>
        /// Counts scanned drops by label, case-insensitively, for the summary list; repair
        /// candidates are not counted here.
        /// </summary>
        private readonly Dictionary<string, int> kinds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private Operation selected; private Operation running;
        private string filter = "";
        private string report = "";
        private string pending = "";
        private Vector2 listingScroll;
        private Vector3 scanCenter;
        private object scanWorld;
        /// <summary>
        /// A time far in the past, so Begin's 20-second freshness check fails; assigning it is how
        /// the scan gets invalidated.
        /// </summary>
        private float scannedAt = -10000f;
        private float radius = 16f;
        private float damagedBelow = .95f;
        private float minDropMinutes = 10f;
        private float nextBatch;
        private float confirmDeadline;
        private bool executing;
        private bool lastLanguageRussian;
        private int cursor, changed, skipped, faults;
        /// <summary>
        /// Any null or unconvertible value returns the fallback (-1 by default), which callers
        /// treat as "unknown".
        /// </summary>
        private static float Number(object value, float fallback = -1f)
        {
            if (value == null) return fallback;
            try { return Convert.ToSingle(value, CultureInfo.InvariantCulture); } catch { return fallback; }
        }
        private static bool Valid(Component c) => c != null && c.gameObject != null && c.gameObject.activeInHierarchy;
        private static string Name(Component c) => c == null ? "?" : GameBridge.Label(c.gameObject);
        private static object World() => GameBridge.Get(GameBridge.Type("ZNet"), "m_instance");
        /// <summary>
        /// True only when the object has a network view whose IsValid and IsOwner calls both return
        /// true; a missing type, a non-bool result or an exception all give false.
        /// </summary>
        private static bool Owner(Component c)
        {
            if (!Valid(c)) return false;
            Type networkType = GameBridge.Type("ZNetView"); if (networkType == null) return false;
            Component network = c.GetComponent(networkType); if (network == null) return false;
            try { return GameBridge.Call(network, "IsValid", Array.Empty<object>()) is bool valid && valid && GameBridge.Call(network, "IsOwner", Array.Empty<object>()) is bool owner && owner; }
            catch { return false; }
        }
        /// <summary>
        /// Compares squared distances to avoid a square root: radius 16 accepts sqrMagnitude up to
        /// 256.
        /// </summary>
        private bool Within(Component c) => Valid(c) && (c.transform.position - scanCenter).sqrMagnitude <= radius * radius;
        /// <summary>
        /// Empty or whitespace filter matches everything; otherwise the trimmed filter must appear
        /// anywhere in the label, ignoring case.
        /// </summary>
        private bool FilterMatches(Component c) => string.IsNullOrWhiteSpace(filter) || Name(c).IndexOf(filter.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
        /// <summary>
        /// A conversion failure gives -1 from Number, which Clamp01 turns into 0; callers require
        /// health &gt; 0, so unknown health is never repaired.
        /// </summary>
        private float Health(Component c)
        {
            try { return Mathf.Clamp01(Number(GameBridge.Call(c, "GetHealthPercentage", Array.Empty<object>()))); }
            catch { return -1f; }
        }
        /// <summary>
        /// Ships and carts are detected by component and excluded from repair in both Scan and
        /// Tick.
        /// </summary>
        private static bool Vehicle(Component c)
        {
            Type ship = GameBridge.Type("Ship"), cart = GameBridge.Type("Vagon");
            return (ship != null && c.GetComponent(ship) != null) || (cart != null && c.GetComponent(cart) != null);
        }
        /// <summary>
        /// Age in minutes, e.g. spawned at 100 s with Time.time 1300 s gives 20. A missing or
        /// future spawn time yields -1, below the 5-minute slider minimum, so such drops are
        /// skipped.
        /// </summary>
        private float DropAge(Component c)
        {
            float created = Number(GameBridge.Get(c, "m_spawnTime")); if (created < 0f || created > Time.time) return -1f;
            return (Time.time - created) / 60f;
        }
        /// <summary>
        /// Lists and pending confirmation are cleared first, so an aborted scan leaves no
        /// candidates and no half-confirmed operation.
        /// </summary>
        private void Scan(Plugin plugin)
        {
            repairs.Clear(); drops.Clear(); kinds.Clear(); pending = "";
            Component local = GameBridge.Player() as Component; if (local == null) { plugin.Warn(plugin.T("Сначала войди в игровой мир.", "Enter a world first.")); return; }
            scanWorld = World(); scanCenter = local.transform.position;
            if (scanWorld == null) { plugin.Warn(plugin.T("Сетевая сцена ещё не готова.", "Network scene is not ready.")); return; }
            Type wearType = GameBridge.Type("WearNTear");
            if (wearType != null)
            {
                int scanned = 0;
                foreach (UnityEngine.Object raw in UnityEngine.Object.FindObjectsOfType(wearType))
                {
                    // Pre-increment lets exactly 12000 objects be examined; the loop also stops at
                    // 256 repair candidates.
                    if (++scanned > 12000 || repairs.Count >= 256) break;
                    Component component = raw as Component; if (!Within(component) || Vehicle(component) || !FilterMatches(component)) continue;
                    float health = Health(component); if (health > 0f && health < damagedBelow) repairs.Add(component);
                }
            }
            Type dropType = GameBridge.Type("ItemDrop");
            if (dropType != null)
            {
                int scanned = 0;
                foreach (UnityEngine.Object raw in UnityEngine.Object.FindObjectsOfType(dropType))
                {
                    if (++scanned > 12000 || drops.Count >= 128) break;
                    Component component = raw as Component; if (!Within(component) || !FilterMatches(component) || DropAge(component) < minDropMinutes) continue;
                    // TryGetValue leaves previous at 0 for a new label, so the first drop of a
                    // kind stores 1.
                    drops.Add(component); string kind = Name(component); kinds.TryGetValue(kind, out int previous); kinds[kind] = previous + 1;
                }
            }
            // Unscaled time keeps the 20-second expiry independent of game time scaling or pause.
            scannedAt = Time.unscaledTime;
            report = plugin.T("Сканирование завершено. Повреждено: ", "Scan complete. Damaged: ") + repairs.Count + plugin.T("; старых предметов: ", "; older drops: ") + drops.Count;
            plugin.Report(report);
        }
        private void Begin(Plugin plugin)
        {
            if (executing || plugin.IsWorkActive) { plugin.Warn(plugin.T("Другая пакетная операция ещё активна.", "Another batch is running.")); return; }
            // A client without the "maintenance" grant only sends a request; the user must click
            // again after it is granted.
            if (!GameBridge.IsWorldOwner() && !plugin.TerrainAccess.Allowed("maintenance")) { plugin.TerrainAccess.Request("maintenance"); return; }
            // The scan must come from the same world instance and be no older than 20 s.
            if (World() == null || World() != scanWorld || Time.unscaledTime - scannedAt > 20f) { plugin.Warn(plugin.T("Сканирование устарело. Нажми «Обновить список».", "Scan expired. Refresh the list.")); return; }
            Component player = GameBridge.Player() as Component; if (player == null || Vector3.Distance(player.transform.position, scanCenter) > 5f) { plugin.Warn(plugin.T("Ты слишком далеко от точки сканирования. Обнови список.", "You moved away from the scan point. Refresh.")); return; }
            List<Component> candidates = selected == Operation.Repair ? repairs : drops;
            if (candidates.Count == 0) { plugin.Warn(plugin.T("Подходящих объектов не найдено.", "No matching objects.")); return; }
            // Key combines operation, exact scan time (round-trip "R" format) and candidate count,
            // e.g. "Repair|123.45|7". The first click stores it with a 10 s deadline; only a
            // second click with the same key before the deadline proceeds, so rescanning or
            // switching operation restarts confirmation.
            string confirmation = selected + "|" + scannedAt.ToString("R", CultureInfo.InvariantCulture) + "|" + candidates.Count;
            if (pending != confirmation || Time.unscaledTime > confirmDeadline) { pending = confirmation; confirmDeadline = Time.unscaledTime + 10f; plugin.Report(plugin.T("Подтверди операцию с ", "Confirm operation on ") + candidates.Count + plugin.T(" объектами повторным нажатием в течение 10 секунд.", " objects: click again within 10 seconds.")); return; }
            plugin.ClearConfirmationToast();
            // Clients send the scan parameters, not their local list, so the host builds its own
            // targets.
            if (!GameBridge.IsWorldOwner()) { pending = ""; plugin.HostActions.RequestMaintenance(selected == Operation.Repair ? "REPAIR" : "LOOT", radius, damagedBelow, minDropMinutes, filter); return; }
            running = selected; pending = ""; queue.Clear();
            // Repair candidates can reach 256, but a run handles only the first 64.
            for (int i = 0; i < candidates.Count && i < 64; i++) queue.Add(candidates[i]);
            // nextBatch 0 lets the first Tick run immediately.
            cursor = changed = skipped = faults = 0; executing = true; nextBatch = 0f;
            plugin.BeginWork(plugin.T("Обслуживание участка", "Area maintenance"), plugin.T("Проверка сетевых объектов", "Checking network objects"), queue.Count);
        }
        /// <summary>
        /// Runs at most once per 0.12 s and handles two targets per pass; 64 targets take at least
        /// 32 passes, about 3.8 s.
        /// </summary>
        internal void Tick(Plugin plugin)
        {
            if (!executing || Time.unscaledTime < nextBatch) return;
            nextBatch = Time.unscaledTime + .12f;
            Component player = GameBridge.Player() as Component;
            // Aborts if the player is gone, host authority is lost, the world instance changed or
            // the player moved more than 5 m from the scan point.
            if (player == null || !GameBridge.IsWorldOwner() || World() != scanWorld || Vector3.Distance(player.transform.position, scanCenter) > 5f)
            { Stop(plugin, plugin.T("Смена мира, потеря прав или выход из участка.", "World/authority changed or scan point left.")); return; }
            int budget = 2;
            while (budget-- > 0 && cursor < queue.Count)
            {
                Component target = queue[cursor++];
                // Each target is rechecked because it may have changed since the scan; cursor has
                // already advanced, so a skip still uses budget.
                if (!Within(target) || !Owner(target) || !FilterMatches(target)) { skipped++; continue; }
                try
                {
                    if (running == Operation.Repair)
                    {
                        float before = Health(target); if (before <= 0f || before >= damagedBelow || Vehicle(target)) { skipped++; continue; }
                        object ok = GameBridge.Call(target, "Repair", Array.Empty<object>());
                        float after = Health(target);
                        // An explicit false from Repair counts as skipped; otherwise it counts as
                        // changed only if health rose by more than 0.001.
                        if (ok is bool && !(bool)ok) skipped++;
                        else if (after > before + .001f) changed++; else skipped++;
                    }
                    else
                    {
                        if (DropAge(target) < minDropMinutes) { skipped++; continue; }
                        Component net = target.GetComponent(GameBridge.Type("ZNetView")); if (net == null) { skipped++; continue; }
                        // Deletion goes through the object's network view rather than destroying
                        // the GameObject directly.
                        GameBridge.Call(net, "Destroy", Array.Empty<object>()); changed++;
                    }
                }
                catch (Exception ex) { faults++; plugin.LogInternalWarning("Maintenance: " + ex.Message); }
            }
            plugin.UpdateWork(plugin.T("Обработано: ", "Processed: ") + cursor + "/" + queue.Count, cursor, queue.Count);
            if (cursor >= queue.Count)
            {
                executing = false; report = plugin.T("Изменено/запрошено: ", "Changed/requested: ") + changed + plugin.T("; пропущено: ", "; skipped: ") + skipped + plugin.T("; ошибок: ", "; errors: ") + faults;
                // Clearing scannedAt forces a fresh scan before another run.
                plugin.EndWork(faults == 0, report); scannedAt = -10000f; queue.Clear();
            }
        }
        /// <summary>
        /// Does nothing when idle; targets already processed stay changed.
        /// </summary>
        private void Stop(Plugin plugin, string reason)
        {
            if (!executing) return;
            executing = false; queue.Clear(); scannedAt = -10000f; pending = "";
            plugin.EndWork(false, reason);
        }
        internal void Draw(Plugin plugin)
        {
            // Report text and scan state are localized, so a language switch discards them.
            if (lastLanguageRussian != plugin.RU) { lastLanguageRussian = plugin.RU; report = ""; scannedAt = -10000f; pending = ""; }
            GUILayout.Label(plugin.T("ОБСЛУЖИВАНИЕ УЧАСТКА", "AREA MAINTENANCE"), GUI.skin.box);
            GUILayout.Label(plugin.T("Операции исполняет хост с индивидуальным разрешением. Сначала локальное сканирование и двойное подтверждение; сервер повторно проверяет объекты. Инвентари не затрагиваются.", "Host executes with explicit peer grants. Scan locally, confirm twice; server rechecks all targets. No inventories are touched."));
            GUI.enabled = !executing;
            GUILayout.Label(plugin.T("Радиус: ", "Radius: ") + radius.ToString("0") + " m");
            float nextRadius = GUILayout.HorizontalSlider(radius, 3f, 35f);
            GUILayout.Label(plugin.T("Ремонт при прочности ниже: ", "Repair if health below: ") + (damagedBelow * 100f).ToString("0") + "%");
            float nextHealth = GUILayout.HorizontalSlider(damagedBelow, .25f, 1f);
            GUILayout.Label(plugin.T("Предметы старше: ", "Drops older than: ") + minDropMinutes.ToString("0") + " min");
            float nextAge = GUILayout.HorizontalSlider(minDropMinutes, 5f, 60f);
            GUILayout.Label(plugin.T("Фильтр по названию (пусто = все):", "Name filter (empty = all):"));
            string nextFilter = GUILayout.TextField(filter ?? "");
            // The 0.001 tolerance ignores slider jitter; any real change invalidates the scan and
            // pending confirmation so execution matches the scanned settings.
            if (Mathf.Abs(nextRadius - radius) > .001f || Mathf.Abs(nextHealth - damagedBelow) > .001f || Mathf.Abs(nextAge - minDropMinutes) > .001f || nextFilter != filter)
            { radius = nextRadius; damagedBelow = nextHealth; minDropMinutes = nextAge; filter = nextFilter; scannedAt = -10000f; pending = ""; }
            GUI.enabled = !executing;
            if (GUILayout.Button(plugin.T("ОБНОВИТЬ СПИСОК (БЕЗ ИЗМЕНЕНИЙ)", "SCAN AREA (READ-ONLY)"), GUILayout.Height(32f))) Scan(plugin);
            GUILayout.Label(report);
            GUILayout.Label(plugin.T("Кандидатов на ремонт: ", "Repair candidates: ") + repairs.Count + plugin.T(" · предметов для очистки: ", " · cleanup candidates: ") + drops.Count);
            listingScroll = GUILayout.BeginScrollView(listingScroll, GUILayout.Height(95f));
            int shown = 0;
            // Only the first 30 kinds are listed, in dictionary enumeration order.
            foreach (KeyValuePair<string,int> kind in kinds) { if (++shown > 30) break; GUILayout.Label("• " + kind.Key + " × " + kind.Value); }
            GUILayout.EndScrollView();
            // Toolbar index maps directly onto the enum: 0 is Repair, 1 is Loot.
            selected = (Operation)GUILayout.Toolbar((int)selected, new[] { plugin.T("Ремонт построек", "Repair structures"), plugin.T("Очистка старого дропа", "Old loot cleanup") });
            if (GUILayout.Button(plugin.T("ВЫПОЛНИТЬ (ПОВТОРНОЕ ПОДТВЕРЖДЕНИЕ)", "EXECUTE (CLICK TWICE TO CONFIRM)"), GUILayout.Height(34f))) Begin(plugin);
            // The host can cancel only while running; clients can always ask the host to stop its
            // job.
            GUI.enabled = executing || !GameBridge.IsWorldOwner();
            if (GUILayout.Button(plugin.T("Отменить оставшиеся действия", "Cancel pending actions")))
            {
                if (GameBridge.IsWorldOwner()) Stop(plugin, plugin.T("Операция остановлена пользователем; сделанные изменения сохраняются.", "Cancelled; completed changes remain."));
                else plugin.HostActions.RequestJobStop();
            }
            GUI.enabled = true;
            GUILayout.Label(plugin.T("За один запуск не более 64 объектов, по 2 за шаг. Суда/телеги не ремонтируются; удаление дропа только у владельца сетевого объекта. Сохрани копию мира.", "Max 64 objects per run, 2 per tick. No ships/carts; drops are deleted only with object network authority. Back up the world."));
        }
        /// <summary>
        /// Clears scan results and execution state directly, without reporting through EndWork.
        /// </summary>
        internal void Reset() { executing = false; queue.Clear(); repairs.Clear(); drops.Clear(); kinds.Clear(); scannedAt = -10000f; scanWorld = null; pending = ""; }
    }
}
