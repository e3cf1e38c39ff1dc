using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeltaVik
{
    /// <summary>
    /// Picks ripe crops around the player through the game's own Pickable.Interact, a few per tick,
    /// so drops and ownership follow the normal rules. A guest asks the host, which picks with the
    /// guest's own character.
    /// </summary>
    internal sealed class FarmHarvestTools
    {
        // Name parts of sown crops and of wild forage, as prefab ids carry them. Seed variants of
        // a crop contain its name.
        static readonly string[] Crops = { "carrot", "turnip", "onion", "barley", "flax", "magecap", "jotunpuff", "vineberry" };
        static readonly string[] Forage = { "berr", "mushroom", "thistle", "dandelion", "fiddlehead" };
        const int MaxTargets = 64;
        float radius = 10f, confirmUntil;
        bool includeWild, running;
        readonly List<Component> queue = new List<Component>();
        int cursor, picked, skipped;

        internal static string NameOf(Component pickable) => pickable == null ? "" : GameBridge.Label(pickable.gameObject);

        /// <summary>
        /// A sown crop always matches; wild forage, and the wild variants of crops (such as wild
        /// barley), only when includeWild. Stones, branches and other pickables never do.
        /// </summary>
        internal static bool ServerMatches(string name, bool includeWild)
        {
            string n = (name ?? "").ToLowerInvariant();
            bool crop = Array.Exists(Crops, n.Contains), forage = Array.Exists(Forage, n.Contains);
            if (n.Contains("wild")) return includeWild && (crop || forage);
            return crop || includeWild && forage;
        }

        static bool Ripe(Component c)
        {
            if (c == null || !c.gameObject.activeInHierarchy) return false;
            if (GameBridge.Get(c, "m_picked") is bool done && done) return false;
            try { return !(GameBridge.Call(c, "CanBePicked") is bool can) || can; }
            catch { return false; }
        }

        void Begin(Plugin plugin)
        {
            Component player = GameBridge.Player() as Component;
            if (player == null) { plugin.Warn(plugin.T("Сначала войди в мир.", "Enter a world first.")); return; }
            if (running || plugin.IsWorkActive) { plugin.Warn(plugin.T("Другая пакетная операция ещё активна.", "Another batch is running.")); return; }
            if (!GameBridge.IsWorldOwner() && !plugin.TerrainAccess.Allowed("harvest")) { plugin.TerrainAccess.Request("harvest"); return; }
            List<Component> found = new List<Component>();
            Type pickable = GameBridge.Type("Pickable");
            if (pickable != null)
                foreach (UnityEngine.Object raw in UnityEngine.Object.FindObjectsOfType(pickable))
                {
                    Component c = raw as Component;
                    if (found.Count >= MaxTargets) break;
                    if (c != null && (c.transform.position - player.transform.position).sqrMagnitude <= radius * radius && ServerMatches(NameOf(c), includeWild) && Ripe(c)) found.Add(c);
                }
            if (found.Count == 0) { plugin.Warn(plugin.T("Рядом нет созревших растений.", "No ripe crops in range.")); confirmUntil = 0f; return; }
            // The first click shows the count; only a second click within 10 s harvests.
            if (Time.unscaledTime > confirmUntil)
            {
                confirmUntil = Time.unscaledTime + 10f;
                plugin.ShowConfirmation(plugin.T("Собрать урожай: ", "Harvest crops: ") + found.Count + plugin.T(". Нажми ещё раз в течение 10 секунд.", ". Click again within 10 seconds."));
                return;
            }
            confirmUntil = 0f;
            plugin.ClearConfirmationToast();
            if (!GameBridge.IsWorldOwner()) { plugin.HostActions.RequestHarvest(radius, includeWild); return; }
            queue.Clear(); queue.AddRange(found);
            cursor = picked = skipped = 0; running = true;
            plugin.BeginWork(plugin.T("Сбор урожая", "Harvest"), plugin.T("Сбор созревших растений", "Picking ripe crops"), queue.Count);
        }

        /// <summary>
        /// Every 0.25 s: up to four crops, each checked again for ripeness and reach (radius + 2 m,
        /// as the host allows) at its turn, since it may have been picked or left behind meanwhile.
        /// </summary>
        internal void Tick(Plugin plugin)
        {
            if (!running) return;
            Component player = GameBridge.Player() as Component;
            if (player == null || !GameBridge.IsWorldOwner()) { Reset(); plugin.EndWork(false, plugin.T("Сбор прерван: нет персонажа или прав хоста.", "Harvest stopped: no character or host authority.")); return; }
            for (int budget = 4; budget > 0 && cursor < queue.Count; budget--)
            {
                Component c = queue[cursor++];
                try
                {
                    if (!Ripe(c) || Vector3.Distance(c.transform.position, player.transform.position) > radius + 2f) { skipped++; continue; }
                    if (GameBridge.Call(c, "Interact", player, false, false) is bool ok && ok) picked++; else skipped++;
                }
                catch (Exception e) { skipped++; plugin.LogInternalWarning("Harvest: " + e.Message); }
            }
            plugin.UpdateWork(plugin.T("Собрано: ", "Picked: ") + picked + "/" + queue.Count, cursor, queue.Count);
            if (cursor < queue.Count) return;
            running = false; queue.Clear();
            plugin.EndWork(picked > 0, plugin.T("Собрано растений: ", "Crops picked: ") + picked + plugin.T("; пропущено: ", "; skipped: ") + skipped);
        }

        internal void Reset() { running = false; queue.Clear(); confirmUntil = 0f; }

        internal void Draw(Plugin plugin)
        {
            bool wasEnabled = GUI.enabled;
            GUILayout.Label(plugin.T("СБОР УРОЖАЯ", "HARVEST"), GUI.skin.box);
            GUILayout.Label(plugin.T("Собирает созревшие растения штатным взаимодействием игры, не более 64 за раз. Гость отправляет запрос хосту.", "Picks ripe crops through the game's own interaction, at most 64 at a time. A guest asks the host."));
            GUI.enabled = !running;
            GUILayout.Label(plugin.T("Радиус: ", "Radius: ") + radius.ToString("0") + plugin.T(" м", " m"));
            float next = Mathf.Round(GUILayout.HorizontalSlider(radius, 3f, 25f));
            bool wild = GUILayout.Toggle(includeWild, plugin.T("Включая дикие растения (ягоды, грибы, чертополох)", "Include wild forage (berries, mushrooms, thistle)"));
            // Changed settings void a pending confirmation, which counted with the old ones.
            if (next != radius || wild != includeWild) { radius = next; includeWild = wild; confirmUntil = 0f; }
            if (GUILayout.Button(plugin.T("СОБРАТЬ УРОЖАЙ (ПОДТВЕРДИ ДВАЖДЫ)", "HARVEST (CLICK TWICE)"), GUILayout.Height(34f))) Begin(plugin);
            GUI.enabled = wasEnabled;
        }
    }
}
