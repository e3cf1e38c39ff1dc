/*
 * Finds the local player's summoned skeletons and spirit-caller creatures within a chosen radius
 * and, after a confirming second click, asks each one to unsummon over the network. Scan filters
 * every Character by a fixed prefab list, distance, a valid network view and an ownership check,
 * then fills candidates and writes a per-stage tally into lastScan. Draw holds the radius controls
 * and the two-click flow. The first click scans and stores the radius and a ten-second deadline,
 * and any change to the radius cancels it. The second click rescans and sends RPC_UnSummon to each
 * candidate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace WeltaVik
{
    internal sealed class SummonCleanup
    {
        /// <summary>
        /// Dismiss radius in metres, kept as a whole number between 5 and 200 by Draw.
        /// </summary>
        private float radius = 30f;
        /// <summary>
        /// Unscaled-time deadline for the confirming click; zero cancels a pending request.
        /// </summary>
        private float confirmUntil;
        /// <summary>
        /// Radius at the first click; the second click goes ahead only if the radius still matches
        /// it.
        /// </summary>
        private float pendingRadius;
        /// <summary>
        /// Readable tally or failure reason from the last scan, added to reports when nothing was
        /// found.
        /// </summary>
        private string lastScan = "";
        /// <summary>
        /// Creatures that passed every filter in the latest Scan, rebuilt on each scan.
        /// </summary>
        private readonly List<Component> candidates = new List<Component>();

        /// <summary>
        /// Exact case-insensitive match against five prefab names; anything else, including null or
        /// empty, is not treated as a summon.
        /// </summary>
        private static bool IsSummonPrefab(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return false;
            return string.Equals(prefab, "Skeleton_Friendly", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefab, "Wolf_spiritcaller", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefab, "Boar_spiritcaller", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefab, "Moose_spiritcaller", StringComparison.OrdinalIgnoreCase)
                || string.Equals(prefab, "Bjorn_spiritcaller", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Prefers the game's Utils.GetPrefabName and falls back to GameBridge.Label when that is
        /// unavailable or empty. It then strips a trailing "(Clone)" (7 characters) and trims, so
        /// "Skeleton_Friendly(Clone)" becomes "Skeleton_Friendly".
        /// </summary>
        private static string PrefabId(GameObject go)
        {
            string id = "";
            try
            {
                Type utils = GameBridge.Type("Utils");
                if (utils != null) id = Convert.ToString(GameBridge.Call(utils, "GetPrefabName", go)) ?? "";
            }
            catch {}
            if (string.IsNullOrEmpty(id)) id = GameBridge.Label(go);
            if (id.EndsWith("(Clone)", StringComparison.OrdinalIgnoreCase)) id = id.Substring(0, id.Length - 7);
            return id.Trim();
        }

        /// <summary>
        /// Accepts the creature when any of three tests passes, in order: the follow string in its
        /// ZDO equals the player's name, the ZDO's SkeletonTracker_owner value equals the player
        /// ID, or its MonsterAI follow target is the player's GameObject. Failures in the first two
        /// tests are swallowed so the next test still runs.
        /// </summary>
        private static bool OwnedByLocalPlayer(object zdo, Component creature, Component player, string name, long playerId)
        {
            if (zdo != null)
            {
                try
                {
                    object followVar = GameBridge.Get(GameBridge.Type("ZDOVars"), "s_follow");
                    if (followVar != null &&
                        string.Equals(Convert.ToString(GameBridge.Call(zdo, "GetString", followVar, "")), name, StringComparison.Ordinal))
                        return true;
                }
                catch {}

                // Skipped for non-positive IDs, so the 0L default returned for creatures without
                // the key can never count as a match.
                if (playerId > 0L)
                {
                    try
                    {
                        if (Convert.ToInt64(GameBridge.Call(zdo, "GetLong", "SkeletonTracker_owner", 0L)) == playerId) return true;
                    }
                    catch {}
                }
            }

            // Fallback for monster followers such as Spirit Caller summons.
            try
            {
                Type monsterAI = GameBridge.Type("MonsterAI");
                object followTarget = GameBridge.Call(monsterAI == null ? null : creature.GetComponent(monsterAI), "GetFollowTarget");
                GameObject go = followTarget as GameObject;
                Component component = followTarget as Component;
                // The follow target may come back as a GameObject or as a component; both forms
                // are compared with the player's GameObject.
                return (go != null && go == player.gameObject) ||
                       (component != null && component.gameObject == player.gameObject);
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns the number of candidates and leaves a summary in lastScan; every early exit
        /// returns 0 with candidates empty.
        /// </summary>
        private int Scan(Plugin plugin)
        {
            candidates.Clear(); lastScan = "";
            object playerObject = GameBridge.Player();
            Component player = playerObject as Component;
            if (player == null)
            {
                lastScan = plugin.T("Нет локального персонажа", "No local character");
                return 0;
            }
            string name = "";
            long playerId = 0L;
            try
            {
                name = Convert.ToString(GameBridge.Call(playerObject, "GetPlayerName")) ?? "";
                playerId = Convert.ToInt64(GameBridge.Call(playerObject, "GetPlayerID"));
            }
            catch
            {
                lastScan = plugin.T("Не удалось определить персонажа", "Could not identify character");
                return 0;
            }
            // The follow-string test compares against a "" default, so an empty name would match
            // every creature with no follow value; the scan stops instead.
            if (string.IsNullOrEmpty(name))
            {
                lastScan = plugin.T("Не определено имя персонажа", "Character name unavailable");
                return 0;
            }
            Type characterType = GameBridge.Type("Character");
            Type viewType = GameBridge.Type("ZNetView");
            if (characterType == null || viewType == null)
            {
                lastScan = plugin.T("Нет игрового API Character/ZNetView", "Character/ZNetView game API unavailable");
                return 0;
            }
            IEnumerable allCharacters;
            try { allCharacters = GameBridge.Call(characterType, "GetAllCharacters") as IEnumerable; }
            catch
            {
                lastScan = plugin.T("Ошибка получения списка существ", "Unable to retrieve creatures");
                return 0;
            }
            if (allCharacters == null)
            {
                lastScan = plugin.T("Список существ недоступен", "Creature list unavailable");
                return 0;
            }

            // Each counter records the creatures that survive one more stage. For example, 12
            // inspected, 3 summons, 2 in range, 2 networked and 1 unverified leaves 1 candidate.
            int inspected = 0, matchedPrefab = 0, inRange = 0, networked = 0, quarantined = 0;
            Vector3 here = player.transform.position;
            foreach (object value in allCharacters)
            {
                Component creature = value as Component;
                if (creature == null || creature.gameObject == null) continue;
                inspected++;
                try
                {
                    string prefab = PrefabId(creature.gameObject);
                    if (!IsSummonPrefab(prefab)) continue;
                    matchedPrefab++;

                    // Squared distances avoid a square root: radius 30 is compared against 900, so
                    // a creature 31 m away (961) is skipped.
                    if ((creature.transform.position - here).sqrMagnitude > radius * radius) continue;
                    inRange++;

                    Component nview = creature.GetComponent(viewType);
                    // Creatures without a valid network view are dropped before the ownership
                    // test, which needs their ZDO.
                    if (nview == null || !Convert.ToBoolean(GameBridge.Call(nview, "IsValid"))) continue;
                    networked++;

                    if (!OwnedByLocalPlayer(GameBridge.Call(nview, "GetZDO"), creature, player, name, playerId))
                    {
                        // Summons of a matching type that cannot be tied to this player are
                        // counted here and never dismissed.
                        quarantined++;
                        continue;
                    }
                    candidates.Add(creature);
                }
                catch {}
            }
            lastScan = plugin.T("Персонажи: ", "Creatures: ") + inspected +
                plugin.T(", призывы: ", ", summons: ") + matchedPrefab +
                plugin.T(", в радиусе: ", ", within radius: ") + inRange +
                plugin.T(", сетевые: ", ", networked: ") + networked +
                plugin.T(", не подтверждена принадлежность: ", ", unverified ownership: ") + quarantined;
            return candidates.Count;
        }

        internal void Draw(Plugin plugin)
        {
            GUILayout.Space(12);
            GUILayout.Label(plugin.T("ПРИЗЫВЫ — ВОСКРЕШАТЕЛЬ И ПРИЗЫВ ДУХОВ", "SUMMONS — DEAD RAISER AND SPIRIT CALLER"));
            GUILayout.Label(plugin.T("Убирает только твоих скелетов и духов в выбранном радиусе. Обычные питомцы не затрагиваются.", "Dismisses only your skeletons and spirits in range. Ordinary pets are never targeted."));
            GUILayout.Label(plugin.T("Радиус удаления: ", "Dismiss radius: ") + radius.ToString("0") + " m");
            float selected = GUILayout.HorizontalSlider(radius, 5f, 200f);
            // Changes smaller than 0.05 are ignored; real changes are rounded to whole metres and
            // cancel any pending confirmation.
            if (Mathf.Abs(selected - radius) > 0.05f) { radius = Mathf.Round(selected); confirmUntil = 0f; }

            GUILayout.BeginHorizontal();
            foreach (int preset in new[] { 10, 30, 50, 100, 200 })
                if (GUILayout.Button(preset + " m", GUILayout.Height(24)))
                {
                    // Presets also cancel a pending confirmation, so a second click cannot apply
                    // to a radius that was not previewed.
                    radius = preset;
                    confirmUntil = 0f;
                }
            GUILayout.EndHorizontal();

            if (GUILayout.Button(plugin.T("Проверить количество моих суммонов в радиусе", "Count my summons in range"), GUILayout.Height(27)))
            {
                int count = Scan(plugin);
                plugin.Report(plugin.T("Найдено призванных существ: ", "Eligible summons: ") + count + ". " + lastScan);
            }

            if (GUILayout.Button(plugin.T("УБИТЬ СУММОНОВ В РАДИУСЕ (2 НАЖАТИЯ)", "DISMISS SUMMONS IN RADIUS (2 CLICKS)"), GUILayout.Height(34)))
            {
                if (GameBridge.Player() == null)
                {
                    plugin.Report(plugin.T("Сначала зайди в мир.", "Load a world first."));
                    return;
                }
                else if (Time.unscaledTime < confirmUntil && Mathf.Abs(pendingRadius - radius) < 0.1f)
                {
                    // This is a second click within 10 seconds at an unchanged radius; it rescans
                    // so that only creatures eligible right now are dismissed.
                    confirmUntil = 0f;
                    plugin.ClearConfirmationToast();
                    int found = Scan(plugin);
                    int requested = 0, errors = 0;
                    Type viewType = GameBridge.Type("ZNetView");
                    // Target for the RPC: ZNetView.Everybody when it can be read, otherwise -1L.
                    object everybody = GameBridge.Get(viewType, "Everybody") ?? -1L;
                    foreach (Component creature in candidates)
                    {
                        try
                        {
                            if (creature == null) continue;
                            Component nview = creature.GetComponent(viewType);
                            if (nview == null || !Convert.ToBoolean(GameBridge.Call(nview, "IsValid"))) { errors++; continue; }
                            object zdo = GameBridge.Call(nview, "GetZDO");
                            try
                            {
                                // Ownership is claimed only when nobody owns the ZDO, so a
                                // creature owned by another peer keeps its owner; errors here do
                                // not stop the RPC.
                                bool owner = Convert.ToBoolean(GameBridge.Call(nview, "IsOwner"));
                                bool hasOwner = Convert.ToBoolean(GameBridge.Call(zdo, "HasOwner"));
                                if (!owner && !hasOwner) GameBridge.Call(nview, "ClaimOwnership");
                            }
                            catch {}
                            // A creature counts as requested once the call returns, not once it
                            // has actually gone.
                            GameBridge.Call(nview, "InvokeRPC", everybody, "RPC_UnSummon", new object[0]);
                            requested++;
                        }
                        catch { errors++; }
                    }
                    // Reports requested against found, adds errors only when there were any, and
                    // adds the scan tally only when nothing was found.
                    plugin.Report(plugin.T("Призывы: запросов на удаление ", "Summon dismiss requests sent: ") + requested + "/" + found + (errors > 0 ? plugin.T("; ошибки: ", "; errors: ") + errors : "") + (found == 0 ? ". " + lastScan : ""));
                }
                else
                {
                    // A first click, or a click after the window expired or the radius changed,
                    // scans to preview the count, records the radius and opens a 10-second window.
                    int found = Scan(plugin);
                    pendingRadius = radius;
                    confirmUntil = Time.unscaledTime + 10f;
                    plugin.Report(plugin.T("Подтверди вторым нажатием за 10 секунд: ", "Confirm again within 10 seconds: ") + found + plugin.T(" призывов, радиус ", " summons, radius ") + radius.ToString("0") + " m" + (found == 0 ? ". " + lastScan : ""));
                }
            }
            GUILayout.Label(plugin.T("Только загруженные призывы с подтверждённой принадлежностью твоему персонажу.", "Only loaded summons with verified ownership can be dismissed."));
        }
    }
}
