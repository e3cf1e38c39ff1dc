/*
 * Finds loaded containers within a player-chosen radius that pass the game's own CheckAccess test,
 * lists their items filtered by a search string, and can move the player's stackable items into
 * chests that already hold the same item and quality. Scan builds a chest list sorted by distance
 * and then calls RefreshResults, which rebuilds the text lines and match count that Draw shows.
 * Editing the search only reruns RefreshResults on the cached chests. Quick stack goes through
 * ConfirmQuickStack, which needs two presses within ten seconds and rescans before moving
 * anything. Game types and members are reached by reflection through GameBridge.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace WeltaVik
{
    /// <summary>
    /// Read-only nearby storage search plus a deliberately conservative quick-stack transfer.
    /// This class never bypasses the game's own access checks and refuses to move items when
    /// the installed Inventory API does not expose an equivalent safe move operation.
    /// </summary>
    internal sealed class StorageAssistant
    {
        /// <summary>
        /// Chests that passed the range, access and inventory checks, kept sorted nearest first by
        /// Scan.
        /// </summary>
        private readonly List<Chest> chests = new List<Chest>();
        /// <summary>
        /// Display lines for the current search, capped at 125 even when more items match.
        /// </summary>
        private readonly List<string> results = new List<string>();
        private string search = "";
        private Vector2 resultsScroll;
        private float range = 20f;
        /// <summary>
        /// Set by the first Scan so that later search edits know there is a chest list to refilter.
        /// </summary>
        private bool scanned;
        /// <summary>
        /// Unscaled-time deadline for the second quick-stack press; zero or a past time means no
        /// confirmation is pending.
        /// </summary>
        private float confirmUntil;
        /// <summary>
        /// Count of all matching items, including those beyond the 125 displayed lines.
        /// </summary>
        private int lastMatched;

        /// <summary>
        /// Snapshot of one accessible container: its component, the inventory object returned by
        /// GetInventory, a display name and the distance at scan time, which is not updated until
        /// the next scan.
        /// </summary>
        private sealed class Chest
        {
            internal Component Component;
            internal object Inventory;
            internal string Name;
            internal float Distance;
        }

        /// <summary>
        /// Converts a reflected value to int, returning the fallback for null or anything
        /// Convert.ToInt32 rejects, so a missing field such as m_stack shows as 0 instead of
        /// throwing.
        /// </summary>
        private static int Int(object obj, int fallback = 0)
        {
            try { return obj == null ? fallback : Convert.ToInt32(obj); } catch { return fallback; }
        }

        /// <summary>
        /// Grants access only when the chest type has a CheckAccess method taking one long and
        /// returning bool, and it returns true for the player's ID; a missing method, a failing ID
        /// lookup or a thrown exception all give false.
        /// </summary>
        private static bool HasAccess(Component chest, object player)
        {
            if (chest == null || player == null) return false;
            object playerId;
            try { playerId = GameBridge.Call(player, "GetPlayerID"); }
            catch { return false; }

            foreach (MethodInfo method in chest.GetType().GetMethods(GameBridge.Flags))
            {
                if (method.Name != "CheckAccess" || method.ReturnType != typeof(bool)) continue;
                ParameterInfo[] prms = method.GetParameters();
                if (prms.Length != 1 || prms[0].ParameterType != typeof(long)) continue;
                // The first overload with a matching signature decides, and its result is returned
                // without checking any others.
                try { return (bool)method.Invoke(chest, new object[] { Convert.ToInt64(playerId) }); }
                catch { return false; }
            }
            return false;
        }

        private void Scan(Plugin plugin)
        {
            chests.Clear();
            results.Clear(); lastMatched = 0;
            // Set before the early return, so even a failed scan lets later search edits refresh
            // against the now empty list.
            scanned = true;

            object player = GameBridge.Player();
            Component playerComponent = player as Component;
            Type containerType = GameBridge.Type("Container");
            // Without a local player or the Container type, the scan ends with no chests and no
            // results.
            if (playerComponent == null || containerType == null) return;

            foreach (UnityEngine.Object obj in UnityEngine.Object.FindObjectsOfType(containerType))
            {
                Component component = obj as Component;
                if (component == null) continue;
                // Chests exactly at the range distance are kept; with range 20, a chest at 20.4 m
                // is skipped.
                if (Vector3.Distance(component.transform.position, playerComponent.transform.position) > range) continue;
                if (!HasAccess(component, player)) continue;

                object inventory;
                try { inventory = GameBridge.Call(component, "GetInventory"); }
                catch { continue; }
                if (inventory == null) continue;

                string name = Convert.ToString(GameBridge.Get(component, "m_name"));
                // Falls back to the GameObject name with Unity's "(Clone)" suffix removed, so
                // "X(Clone)" becomes "X".
                if (string.IsNullOrEmpty(name)) name = component.gameObject.name.Replace("(Clone)", "");
                chests.Add(new Chest
                {
                    Component = component,
                    Inventory = inventory,
                    Name = name,
                    Distance = Vector3.Distance(component.transform.position, playerComponent.transform.position)
                });
            }
            // Nearest first, so both result lines and quick-stack targets follow distance order.
            chests.Sort((a, b) => a.Distance.CompareTo(b.Distance));
            RefreshResults(plugin);
        }

        /// <summary>
        /// Identity used to compare items: the drop prefab's name when one is set, otherwise the
        /// shared m_name.
        /// </summary>
        private static string ItemKey(object item)
        {
            GameObject drop = GameBridge.Get(item, "m_dropPrefab") as GameObject;
            if (drop != null) return drop.name;
            object shared = GameBridge.Get(item, "m_shared");
            return Convert.ToString(GameBridge.Get(shared, "m_name")) ?? "";
        }

        /// <summary>
        /// Rebuilds results from the cached chests without rescanning; it runs after each Scan and
        /// after each search edit.
        /// </summary>
        private void RefreshResults(Plugin plugin)
        {
            results.Clear(); lastMatched = 0;
            foreach (Chest chest in chests)
            {
                IEnumerable items;
                // A chest whose inventory cannot be enumerated is skipped instead of ending the
                // whole refresh.
                try { items = GameBridge.Call(chest.Inventory, "GetAllItems") as IEnumerable; }
                catch { continue; }
                if (items == null) continue;

                foreach (object item in items)
                {
                    string key = ItemKey(item);
                    object shared = GameBridge.Get(item, "m_shared");
                    string rawName = Convert.ToString(GameBridge.Get(shared, "m_name")) ?? key;
                    string localizedName = rawName;
                    try
                    {
                        // Localization is looked up for every item; any failure leaves the raw
                        // name in place.
                        object localization = GameBridge.Get(GameBridge.Type("Localization"), "m_instance");
                        if (localization != null) localizedName = Convert.ToString(GameBridge.Call(localization, "Localize", rawName)) ?? rawName;
                    }
                    catch {}
                    // An empty search matches every item. Otherwise a case-insensitive substring
                    // in the key, raw name, localized name or chest name is enough, so searching
                    // for a chest's name lists all of its contents.
                    if (!string.IsNullOrEmpty(search) &&
                        key.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0 &&
                        rawName.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0 &&
                        localizedName.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0 &&
                        chest.Name.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0) continue;

                    // Counted before the cap is applied so that Draw can tell when lines were left
                    // out.
                    lastMatched++;
                    if (results.Count < 125)
                        results.Add($"{chest.Name} ({chest.Distance:0}m): {localizedName} [{key}] ×{Int(GameBridge.Get(item, "m_stack"))}");
                }
            }
        }

        /// <summary>
        /// True only when the chest's network view reports local ownership; a missing view or a
        /// failed call gives false.
        /// </summary>
        private static bool LocallyOwned(Chest chest)
        {
            object nview = GameBridge.Get(chest.Component, "m_nview");
            if (nview == null) return false;
            try { return Convert.ToBoolean(GameBridge.Call(nview, "IsOwner")); } catch { return false; }
        }

        /// <summary>
        /// Looks on the destination inventory for an instance MoveItemToThis whose two parameter
        /// types accept the given source and item and whose return type is bool or void. The first
        /// such overload wins, and null means none was found.
        /// </summary>
        private static MethodInfo FindMoveMethod(object destination, object source, object item)
        {
            if (destination == null || source == null || item == null) return null;
            foreach (MethodInfo method in destination.GetType().GetMethods(GameBridge.Flags))
            {
                if (method.Name != "MoveItemToThis" || method.IsStatic) continue;
                ParameterInfo[] prms = method.GetParameters();
                if (prms.Length != 2) continue;
                if (!prms[0].ParameterType.IsInstanceOfType(source)) continue;
                if (!prms[1].ParameterType.IsInstanceOfType(item)) continue;
                if (method.ReturnType == typeof(bool) || method.ReturnType == typeof(void)) return method;
            }
            return null;
        }

        /// <summary>
        /// Returns the number of items moved, or -1 when the player is not the world owner or has
        /// no inventory or item list; ConfirmQuickStack shows a count only for non-negative
        /// results.
        /// </summary>
        private int QuickStack(Plugin plugin)
        {
            if (!GameBridge.IsWorldOwner())
            {
                plugin.Warn(plugin.T("Быстрый перенос доступен только хосту или в одиночной игре.", "Quick stack is host/solo only."));
                return -1;
            }

            // A fresh scan makes chests, distances and access match the player's current position;
            // it also rebuilds the search results.
            Scan(plugin);
            object playerInventory = GameBridge.Inventory();
            IEnumerable items = GameBridge.Items();
            if (playerInventory == null || items == null) return -1;

            var playerItems = new List<object>();
            // Copied into a local list first, so the loop walks a fixed snapshot while moves
            // change the inventory.
            foreach (object item in items) if (item != null) playerItems.Add(item);
            int moved = 0;

            foreach (object item in playerItems)
            {
                // Equipped items, and items whose max stack is 1 or missing (fallback 1), are
                // never moved.
                if (GameBridge.Get(item, "m_equipped") is bool e && e) continue;
                int maxStack = Int(GameBridge.Get(GameBridge.Get(item, "m_shared"), "m_maxStackSize"), 1);
                if (maxStack <= 1) continue;
                string key = ItemKey(item);
                if (string.IsNullOrEmpty(key)) continue;

                foreach (Chest chest in chests)
                {
                    // Each chest must be locally owned and must still pass CheckAccess at the
                    // moment of the move.
                    if (!LocallyOwned(chest)) continue;
                    if (!HasAccess(chest.Component, GameBridge.Player())) continue;
                    IEnumerable chestItems;
                    try { chestItems = GameBridge.Call(chest.Inventory, "GetAllItems") as IEnumerable; }
                    catch { continue; }
                    if (chestItems == null) continue;

                    bool same = false;
                    // A chest qualifies only if it already holds an item with the same key and the
                    // same quality; a missing quality counts as 1 on both sides.
                    foreach (object candidate in chestItems)
                    {
                        if (!string.Equals(key, ItemKey(candidate), StringComparison.Ordinal)) continue;
                        if (Int(GameBridge.Get(item, "m_quality"), 1) != Int(GameBridge.Get(candidate, "m_quality"), 1)) continue;
                        same = true; break;
                    }
                    if (!same) continue;

                    MethodInfo move = FindMoveMethod(chest.Inventory, playerInventory, item);
                    // When no compatible move API is found, the whole run stops and returns what
                    // was moved so far.
                    if (move == null)
                    {
                        plugin.Warn(plugin.T("Версия Valheim не поддерживает безопасный MoveItemToThis.", "This Valheim build has no compatible MoveItemToThis API."));
                        return moved;
                    }
                    try
                    {
                        object result = move.Invoke(chest.Inventory, new object[] { playerInventory, item });
                        // A false result moves on to the next chest; a void method returns null,
                        // which counts as a successful move.
                        if (result is bool success && !success) continue;
                        moved++;
                        // Each player item goes to at most one chest, the nearest one that
                        // accepted it.
                        break;
                    }
                    catch (Exception ex) { plugin.LogInternalWarning("Quick stack: " + ex.GetType().Name); }
                }
            }
            return moved;
        }

        internal void ScanNearby(Plugin plugin)
        {
            Scan(plugin);
            plugin.ShowInfo(plugin.T("Найдено доступных сундуков: ", "Accessible chests found: ") + chests.Count);
        }

        internal void QuickStackByHotkey(Plugin plugin)
        {
            ConfirmQuickStack(plugin);
        }

        /// <summary>
        /// The first call opens a 10-second window in unscaled time, and a second call inside it
        /// clears the window and runs QuickStack. For example, a press at 100.0 sets the deadline
        /// to 110.0; a press at 104.2 then transfers, while a press at 111 opens a new window.
        /// </summary>
        private void ConfirmQuickStack(Plugin plugin)
        {
            if (Time.unscaledTime < confirmUntil)
            {
                confirmUntil = 0f;
                int moved = QuickStack(plugin);
                if (moved >= 0)
                    plugin.ShowInfo(plugin.T("Перенесено предметов/стаков: ", "Items/stacks transferred: ") + moved);
            }
            else
            {
                confirmUntil = Time.unscaledTime + 10f;
                plugin.ShowConfirmation(plugin.T("Подтверди перенос вторым нажатием в течение 10 секунд.", "Press a second time within 10 seconds to transfer items."));
            }
        }

        internal void Draw(Plugin plugin)
        {
            GUILayout.Label(plugin.T("ПОИСК В СУНДУКАХ", "NEARBY STORAGE"));
            GUILayout.Label(plugin.T("Только загруженные сундуки с разрешённым игрой доступом. Чужие и закрытые контейнеры не читаются.", "Only loaded containers allowed by the game's access checks. Locked storage is excluded."));
            GUILayout.BeginHorizontal();
            GUILayout.Label(plugin.T("Поиск", "Search"), GUILayout.Width(75));
            string newSearch = GUILayout.TextField(search, GUILayout.Width(195));
            // Text changes refilter at once, but only after a scan exists.
            if (newSearch != search) { search = newSearch; if (scanned) RefreshResults(plugin); }
            if (GUILayout.Button(plugin.T("Сканировать", "Scan"), GUILayout.Width(125))) ScanNearby(plugin);
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            // Slider values are rounded to whole metres between 5 and 45, for example 19.6 becomes
            // 20; a new range takes effect at the next scan.
            range = Mathf.Round(GUILayout.HorizontalSlider(range, 5f, 45f, GUILayout.Width(190)));
            GUILayout.Label(plugin.T("Радиус: ", "Radius: ") + range.ToString("0") + " m");
            GUILayout.EndHorizontal();

            GUILayout.Label(plugin.T("Доступно сундуков: ", "Accessible chests: ") + chests.Count + plugin.T(" | совпадений: ", " | matching items: ") + lastMatched);
            resultsScroll = GUILayout.BeginScrollView(resultsScroll, GUILayout.Height(190));
            foreach (string line in results) GUILayout.Label(line);
            // The notice appears only when there are more matches than the 125 displayed lines.
            if (lastMatched > results.Count)
                GUILayout.Label(plugin.T("Показаны первые 125 записей.", "Showing first 125 entries."));
            GUILayout.EndScrollView();

            GUILayout.Space(12);
            GUILayout.Label(plugin.T("БЫСТРЫЙ ПЕРЕНОС ПОВТОРОВ", "QUICK STACK"));
            GUILayout.Label(plugin.T("Только хост/одиночный мир: перенос неэкипированных стакаемых предметов в ближайшие доступные сундуки, где уже лежит такой же предмет и качество. Проверяются права и владение объектом.", "Host/solo only: move unequipped stackable items into accessible, locally owned chests that already contain the same prefab and quality."));
            if (GUILayout.Button(plugin.T("Переложить совпадения (2 нажатия)", "Quick stack matches (confirm twice)"), GUILayout.Height(34)))
            {
                ConfirmQuickStack(plugin);
            }
        }
    }
}
