/*
 * Runs a creature-wave arena. The player marks spawn points A and B, an optional center and an
 * optional ArenaBoundary shape. Creature prefabs are found by label and spawned in fans around
 * those points. Draw builds the IMGUI panel and its buttons start manual waves, staged series and
 * preset actions. Tick drives a running series on the world owner: timing, the alive cap, level
 * steps and completion. When a series ends, FinishWaveSeries decides whether ArenaRewardChest
 * places a chest. A client that does not own the world sends its requests through
 * plugin.HostActions instead of spawning. Settings live in BepInEx ConfigEntry fields that
 * EnsureRewardSettings binds once, and the reward and preset code reads them only after that call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace WeltaVik
{
    internal sealed class ArenaManager
    {
        /// <summary>
        /// Every creature this manager instantiated on the world-owner path, from manual waves and
        /// from series alike. Entries turn Unity-null once an object is destroyed; Cleanup prunes
        /// them and other loops skip them.
        /// </summary>
        private readonly List<GameObject> managed = new List<GameObject>();
        /// <summary>
        /// Maps a spawned creature's instance ID to its side: true for A, false for B. It is
        /// cleared only when Tick detects a world change.
        /// </summary>
        private readonly Dictionary<int, bool> spawnedOnA = new Dictionary<int, bool>();
        private bool sideAFriendly;
        private bool sideBFriendly;
        private bool sideAAI = true;
        private bool sideBAI = true;
        /// <summary>
        /// Instance IDs of creatures spawned while autoWaveActive was true. UpdateProgressCounts
        /// counts only these, so creatures spawned when no series is running do not change series
        /// progress.
        /// </summary>
        private readonly HashSet<int> seriesSpawned = new HashSet<int>();
        /// <summary>
        /// Holds the optional four-corner or circular limit. Once it is Complete, it replaces the
        /// distance test for spawn positions and for the participant.
        /// </summary>
        private readonly ArenaBoundary boundary = new ArenaBoundary();
        private bool autoWaveActive;
        /// <summary>
        /// Which sides were valid when the series started. These values are fixed for the whole
        /// series, even if the spawn points or creature IDs are edited later.
        /// </summary>
        private bool activeSideA;
        private bool activeSideB;
        private bool circleDragging;
        /// <summary>
        /// Set on a client that does not own the world after a series request was handed to
        /// HostActions. It locks the start button and unlocks the stop button until
        /// ServerSeriesMessage or a stop clears it.
        /// </summary>
        private bool remoteWaveRequested;
        /// <summary>
        /// Series settings. Their slider ranges, which LoadPreset checks again, are: wave count
        /// 2..30, base size 1..12, increment 0..3, delay 8..90 s and alive cap 10..100.
        /// </summary>
        private int autoWaveCount = 5;
        private int autoWaveIndex;
        private int autoWaveIncrement = 1;
        private int autoWaveBaseSize = 3;
        private float autoWaveDelay = 20f;
        private int autoAliveCap = 65;
        /// <summary>
        /// A time in Time.unscaledTime seconds. Pausing, resuming, cap waits and failed spawns all
        /// move it forward.
        /// </summary>
        private float nextAutoWave;
        /// <summary>
        /// Number of waves per +1 creature level, from 1 to 5. It is persisted through
        /// cfgLevelStep.
        /// </summary>
        private int levelEveryWaves = 3;
        private bool nextOnlyAfterClear;
        private bool seriesPaused;
        /// <summary>
        /// Unscaled time when the pause began. On resume, nextAutoWave is pushed back by the length
        /// of the pause.
        /// </summary>
        private float pauseStarted;
        /// <summary>
        /// HUD placement: 0 is the upper right, 1 the upper left and 2 hides the HUD.
        /// </summary>
        private int hudLocation;
        private ConfigEntry<bool> cfgClear;
        private ConfigEntry<int> cfgLevelStep;
        private ConfigEntry<int> cfgHudLocation;
        /// <summary>
        /// Three preset slots, bound as Slot1..Slot3. They are null until EnsureRewardSettings
        /// runs.
        /// </summary>
        private readonly ConfigEntry<string>[] savedPresets = new ConfigEntry<string>[3];
        private int presetSlot;
        private string presetInput = "";
        private string autoStatus = "";
        private string customRewardPrefab = "Coins";
        private int customRewardCount = 50;
        private int victories;
        private ConfigEntry<int> cfgVictories;
        private string rewardStatus = "";
        /// <summary>
        /// Prefab labels for side A and side B. SetSideSpawn fills them and Lookup resolves them.
        /// </summary>
        private string creatureId = "";
        private string opponentId = "";
        private string info = "";
        /// <summary>
        /// Shared by manual waves and series: a running series overwrites waveSize and level before
        /// each wave, so the sliders then show the series values.
        /// </summary>
        private int waveSize = 5;
        private int level = 2;
        private float radius = 12f;
        /// <summary>
        /// Becomes true once the final series wave has spawned. From then on, Tick only checks for
        /// completion.
        /// </summary>
        private bool lastWaveSpawned;
        /// <summary>
        /// Sticky within one series: once the player dies or leaves a complete boundary, no reward
        /// is given for that series.
        /// </summary>
        private bool participantLost;
        private bool participantPresent;
        /// <summary>
        /// Guards against a second completion. Set when a series finishes and also on a world
        /// change, so an abandoned series cannot pay out.
        /// </summary>
        private bool rewardIssued;
        /// <summary>
        /// Keeps the HUD on screen for a few seconds after the series ends, so the result text
        /// stays readable.
        /// </summary>
        private float arenaResultVisibleUntil;
        /// <summary>
        /// Throttles UpdateProgressCounts to one pass every 0.15 s during a series.
        /// </summary>
        private float nextProgressSample;
        private Vector3 participantArenaCenter;
        /// <summary>
        /// Fallback test area, used when no complete boundary exists. It is computed in
        /// StartAutomaticWaves from the spawn positions.
        /// </summary>
        private float participantArenaRange;
        private int aliveA;
        private int aliveB;
        private int spawnedA;
        private int spawnedB;
        private int currentWaveNumber;
        private bool customReward;
        private ConfigEntry<bool> rewardConfigured;
        private ConfigEntry<string> rewardPrefabConfig;
        private ConfigEntry<int> rewardAmountConfig;
        private bool rewardSettingsLoaded;

        /// <summary>
        /// Binds every reward, advanced and preset config entry on the first call and copies their
        /// values into fields, clamped to the slider ranges. For example, a stored Count of 900
        /// becomes 500, and a HudLocation of 7 becomes 2. Draw and StartAutomaticWaves call it, and
        /// the config writes elsewhere check for null because these entries do not exist before
        /// this call.
        /// </summary>
        private void EnsureRewardSettings(Plugin p)
        {
            // Binding runs only once. Later calls keep the live field values instead of reloading
            // them from config.
            if (rewardSettingsLoaded) return;
            rewardConfigured = p.Config.Bind("ArenaRewards", "CustomReward", false,
                "Use selected reward item instead of difficulty scaling");
            rewardPrefabConfig = p.Config.Bind("ArenaRewards", "PrefabId", "Coins",
                "Valheim ItemDrop prefab identifier for reward chest");
            rewardAmountConfig = p.Config.Bind("ArenaRewards", "Count", 50,
                "Stack amount for custom arena reward");
            customReward = rewardConfigured.Value;
            customRewardPrefab = rewardPrefabConfig.Value;
            customRewardCount = Mathf.Clamp(rewardAmountConfig.Value, 1, 500);
            cfgClear = p.Config.Bind("ArenaAdvanced", "AdvanceAfterClear", false,
                "If true, next wave waits for all hostile current-wave NPCs to die");
            cfgLevelStep = p.Config.Bind("ArenaAdvanced", "LevelStepWaves", 3,
                "Increase creature level every N waves (1..5)");
            cfgHudLocation = p.Config.Bind("ArenaAdvanced", "HudLocation", 0,
                "Arena HUD: 0 upper-right, 1 upper-left, 2 hidden");
            cfgVictories = p.Config.Bind("ArenaAdvanced", "CompletedVictories", 0,
                "Completed local-host arena encounters");
            for (int i = 0; i < 3; i++)
                savedPresets[i] = p.Config.Bind("ArenaPresets", "Slot" + (i + 1),
                    "", "Arena settings preset. Spawn world coordinates are never stored.");
            nextOnlyAfterClear = cfgClear.Value;
            levelEveryWaves = Mathf.Clamp(cfgLevelStep.Value, 1, 5);
            hudLocation = Mathf.Clamp(cfgHudLocation.Value, 0, 2);
            victories = Mathf.Max(0, cfgVictories.Value);
            rewardSettingsLoaded = true;
        }

        /// <summary>
        /// Estimates the danger of a prefab from its m_health as sqrt(health/100), clamped to 1..9.
        /// For example, 400 health gives 2, 50 gives 1 and 10000 gives 9. An unknown prefab, a
        /// missing Character type or a failed read gives 1.
        /// </summary>
        private static float CreatureThreat(string creature)
        {
            GameObject prefab = Lookup(creature);
            Type characterT = GameBridge.Type("Character");
            if (prefab == null || characterT == null) return 1f;
            Component character = prefab.GetComponent(characterT);
            if (character == null) return 1f;
            try
            {
                // The field is read by reflection through GameBridge. Any conversion failure falls
                // through to the neutral value of 1.
                object raw = GameBridge.Get(character, "m_health");
                if (raw != null)
                {
                    float health = Convert.ToSingle(raw);
                    if (health > 0f)
                        return Mathf.Clamp(Mathf.Sqrt(health / 100f), 1f, 9f);
                }
            }
            catch { }
            return 1f;
        }

        /// <summary>
        /// The player counts as alive only if IsDead is not true and GetHealth returns a number
        /// above zero. A null health value or any exception counts as dead.
        /// </summary>
        private static bool IsPlayerAlive()
        {
            object player = GameBridge.Player();
            if (player == null) return false;
            try
            {
                object dead = GameBridge.Call(player, "IsDead");
                if (dead is bool && (bool)dead) return false;
                object health = GameBridge.Call(player, "GetHealth");
                return health != null && Convert.ToSingle(health) > 0f;
            }
            catch { return false; }
        }

        /// <summary>
        /// Uses full 3D distance, so height differences count toward maxDistance.
        /// </summary>
        private static bool InArenaRange(Vector3 center, float maxDistance)
        {
            Component player = GameBridge.Player() as Component;
            return player != null && Vector3.Distance(player.transform.position, center) <= maxDistance;
        }

        /// <summary>
        /// Recounts the living creatures of each side from scratch. It only looks at creatures that
        /// are both series-spawned and have a side entry. Destroyed objects are skipped, so a
        /// despawned creature stops counting as alive. A creature whose Character or IsDead check
        /// fails still counts as alive.
        /// </summary>
        private void UpdateProgressCounts()
        {
            aliveA = 0;
            aliveB = 0;
            foreach (GameObject obj in managed)
            {
                bool sideA;
                if (obj == null || !seriesSpawned.Contains(obj.GetInstanceID()) || !spawnedOnA.TryGetValue(obj.GetInstanceID(), out sideA))
                    continue;
                bool dead = false;
                try
                {
                    Component ch = obj.GetComponent(GameBridge.Type("Character"));
                    if (ch != null)
                    {
                        object d = GameBridge.Call(ch, "IsDead");
                        dead = d is bool && (bool)d;
                    }
                }
                catch { }
                if (!dead)
                {
                    if (sideA) aliveA++;
                    else aliveB++;
                }
            }
        }

        /// <summary>
        /// Closes a series once the last wave has spawned and no hostile creatures of the active
        /// sides remain. It then decides between a warning and a reward chest. Friendly sides never
        /// block completion. Each early return still leaves rewardIssued true, so completion runs
        /// only once per series.
        /// </summary>
        private void FinishWaveSeries(Plugin plugin)
        {
            if (rewardIssued || !lastWaveSpawned || autoWaveIndex < autoWaveCount) return;
            int remaining = (activeSideA && !sideAFriendly ? aliveA : 0) +
                            (activeSideB && !sideBFriendly ? aliveB : 0);
            if (remaining > 0) return;
            autoWaveActive = false;
            rewardIssued = true;
            // Keeps the result text on the HUD for 5 seconds after autoWaveActive turns off.
            arenaResultVisibleUntil = Time.unscaledTime + 5f;
            // The reward needs four things: the participant was set at start, never counted as
            // lost, is alive now, and is inside the arena now. InSelectedArena uses the boundary
            // if there is one, otherwise the stored center and range.
            if (!participantPresent || participantLost || !IsPlayerAlive() ||
                !InSelectedArena((GameBridge.Player() as Component).transform.position))
            {
                rewardStatus = plugin.T("Серия завершена без награды: участник не выжил или покинул арену.",
                    "Series completed without reward: participant died or left the arena.");
                plugin.Warn(rewardStatus);
                return;
            }
            // The reward also needs at least one hostile creature. If both active sides are
            // friendly, the count is 0 and no chest is placed.
            int spawned = (activeSideA && !sideAFriendly ? spawnedA : 0) +
                          (activeSideB && !sideBFriendly ? spawnedB : 0);
            if (spawned < 1)
            {
                rewardStatus = plugin.T("Награда недоступна: не было враждебных существ.",
                    "No reward: no hostile arena creatures were spawned.");
                plugin.Warn(rewardStatus);
                return;
            }
            // The victory count is written back and saved right away, so it survives a restart
            // even if the chest then fails.
            victories++;
            if (cfgVictories != null)
            {
                cfgVictories.Value = victories;
                plugin.Config.Save();
            }
            // Worked example for the bonus: 5 waves, with only side A hostile, 30 spawned and a
            // threat of 2, at level 3. The threat is 60, so the bonus is 4.25 + 10.8 + 4 = 19.05.
            // The level used is the one set for the final wave.
            float threat = (activeSideA && !sideAFriendly ? spawnedA * CreatureThreat(creatureId) : 0f) +
                           (activeSideB && !sideBFriendly ? spawnedB * CreatureThreat(opponentId) : 0f);
            float bonus = Mathf.Max(1.0f, autoWaveCount * 0.85f +
                          threat * 0.18f + Mathf.Max(0, level - 1) * 2f);
            string error;
            // The chest is placed at participantArenaCenter, which is the boundary center or the
            // spawn-based center chosen at start.
            if (ArenaRewardChest.TrySpawn(participantArenaCenter, customReward,
                customRewardPrefab, customRewardCount, bonus, out error))
            {
                rewardStatus = plugin.T("Победа! Сундук с наградой появился на арене.",
                    "Victory! A reward chest appeared in the arena.");
                plugin.ShowInfo(rewardStatus);
            }
            else
            {
                rewardStatus = plugin.T("Арена пройдена, но наградной сундук создать не удалось: ",
                    "Arena cleared, but reward chest could not be created: ") + (error ?? "");
                plugin.Warn(rewardStatus);
            }
        }

        /// <summary>
        /// HUD styles are built lazily inside the GUI pass, because GUI.skin can only be read
        /// during OnGUI.
        /// </summary>
        private GUIStyle hudTitle;
        private GUIStyle hudLabel;
        private GUIStyle hudSmall;

        /// <summary>
        /// Draws the progress overlay with absolute rects while a series runs, and for the result
        /// window afterwards. It is skipped when there is no player or the HUD is hidden.
        /// </summary>
        internal void DrawProgressHud(Plugin p)
        {
            if (!autoWaveActive && Time.unscaledTime >= arenaResultVisibleUntil) return;
            if (GameBridge.Player() == null) return;
            if (hudLocation == 2) return;
            // Only the Repaint event draws, because the HUD holds no controls and needs no layout
            // or input passes.
            if (Event.current.type != EventType.Repaint) return;
            if (hudTitle == null)
            {
                hudTitle = new GUIStyle(GUI.skin.label);
                hudTitle.fontSize = 14; hudTitle.fontStyle = FontStyle.Bold;
                hudTitle.normal.textColor = new Color(1f, .30f, .39f);
                hudLabel = new GUIStyle(GUI.skin.label); hudLabel.fontSize = 12;
                hudLabel.normal.textColor = Color.white;
                hudSmall = new GUIStyle(GUI.skin.label); hudSmall.fontSize = 11;
                hudSmall.normal.textColor = new Color(.78f,.82f,.86f);
            }
            // Width is the smaller of 390 px and 42% of the screen. On a 1920-wide screen the
            // right-hand placement gives x = 1920 - 390 - 210 = 1320.
            float width = Mathf.Min(390f, Screen.width * 0.42f);
            float x = hudLocation == 1 ? 8f : Mathf.Max(8f, Screen.width - width - 210f);
            // Screens shorter than 720 px push the panel down to y 174.
            float y = Screen.height < 720f ? 174f : 60f;
            if (x + width > Screen.width - 5f) x = Screen.width - width - 8f;
            Rect r = new Rect(x, y, width, 152f);
            Color oldColor = GUI.color;
            int oldDepth = GUI.depth;
            // Drawn at depth -125 so it sits above other GUI. The old color and depth are restored
            // in finally, even if drawing throws.
            GUI.depth = -125;
            try
            {
                GUI.color = new Color(.035f, .035f, .055f, .93f);
                GUI.DrawTexture(r, Texture2D.whiteTexture);
                GUI.color = new Color(.91f, .12f, .24f, .96f);
                GUI.DrawTexture(new Rect(x, y, width, 2f), Texture2D.whiteTexture); // top
                GUI.DrawTexture(new Rect(x, y + r.height - 2f, width, 2f), Texture2D.whiteTexture); // bottom
                GUI.DrawTexture(new Rect(x, y, 2f, r.height), Texture2D.whiteTexture); // left
                GUI.DrawTexture(new Rect(x + width - 2f, y, 2f, r.height), Texture2D.whiteTexture); // right
                GUI.color = Color.white;
                GUI.Label(new Rect(x + 15, y + 10, width - 30, 24),
                    p.T("ᛟ АРЕНА · ПРОГРЕСС", "ᛟ ARENA · PROGRESS"), hudTitle);
                GUI.Label(new Rect(x + width - 30, y + 10, 23, 23), "ᚱ", hudTitle);
                // The waves left value is autoWaveCount minus autoWaveIndex, floored at 0. It
                // reaches 0 once the final wave has spawned.
                GUI.Label(new Rect(x + 15, y + 36, width - 30, 18), p.T("Волна ", "Wave ") + currentWaveNumber.ToString() + "/" + autoWaveCount.ToString() + p.T(" · осталось волн: ", " · waves left: ") + Mathf.Max(0, autoWaveCount - autoWaveIndex).ToString(), hudLabel);
                // The countdown reads 0 after the last wave, because nextAutoWave no longer
                // matters then.
                float untilNextWave = lastWaveSpawned ? 0f : Mathf.Max(0f, nextAutoWave - Time.unscaledTime);
                GUI.Label(new Rect(x + 15, y + 56, width - 30, 18), !autoWaveActive ? p.T("Серия закончена", "Encounter finished") : (seriesPaused ? p.T("Серия на паузе", "Encounter paused") : (lastWaveSpawned ? p.T("Ожидание зачистки врагов", "Eliminate remaining enemies") : p.T("Следующая волна через: ", "Next wave in: ") + Mathf.CeilToInt(untilNextWave).ToString() + p.T(" с", " s"))), hudSmall);
                // Overall progress is the number of waves spawned divided by the count. Max(1,
                // ...) keeps the division safe.
                DrawHudMeter(x + 15, y + 79, width - 30, (float)autoWaveIndex / Mathf.Max(1, autoWaveCount), new Color(.97f,.19f,.31f));
                GUI.Label(new Rect(x + 15, y + 95, width - 30, 16), "A: " + aliveA + " / " + spawnedA + "   ·   B: " + aliveB + " / " + spawnedB, hudLabel);
                // Per-side bars show the living share of spawned creatures. A side with nothing
                // spawned shows an empty bar instead of dividing by zero.
                float da = spawnedA == 0 ? 0f : (float)aliveA / spawnedA;
                float db = spawnedB == 0 ? 0f : (float)aliveB / spawnedB;
                DrawHudMeter(x + 15, y + 118, (width - 35) * .5f, da, new Color(.97f,.35f,.39f));
                DrawHudMeter(x + 20 + (width - 35) * .5f, y + 118, (width - 35) * .5f, db, new Color(.28f,.65f,1f));
                // The reward result appears only after the series has stopped.
                if (!string.IsNullOrEmpty(rewardStatus) && !autoWaveActive)
                    GUI.Label(new Rect(x + 15, y + 133, width - 25, 18), rewardStatus, hudSmall);
            }
            finally { GUI.color = oldColor; GUI.depth = oldDepth; }
        }

        /// <summary>
        /// Draws a 5 px grey track and then a colored fill over the same rect, with the fraction
        /// clamped to 0..1. It ends by resetting GUI.color to white, so later labels are
        /// unaffected.
        /// </summary>
        private static void DrawHudMeter(float x, float y, float width, float fraction, Color fill)
        {
            GUI.color = new Color(.25f, .25f, .30f, .95f);
            GUI.DrawTexture(new Rect(x, y, width, 5f), Texture2D.whiteTexture);
            GUI.color = fill;
            GUI.DrawTexture(new Rect(x, y, width * Mathf.Clamp01(fraction), 5f), Texture2D.whiteTexture);
            GUI.color = Color.white;
        }

        /// <summary>
        /// Reports whether an Alt+Shift circle drag is in progress.
        /// </summary>
        internal bool BoundaryCapturesDrag { get { return circleDragging; } }
        internal bool ModeEnabled { get { return modeEnabled; } }

        /// <summary>
        /// Turning the mode on calls ActivateVisualTool only on the off-to-on transition. Turning
        /// it off hides the boundary, ends any local series and asks the host to stop a remote
        /// series. RefreshMarkers runs in both cases, and with the mode off UpdateMarker hides
        /// every marker.
        /// </summary>
        internal void SetMode(Plugin plugin, bool on)
        {
            if (on && !modeEnabled) plugin.ActivateVisualTool("arena");
            modeEnabled = on;
            if (!on)
            {
                boundary.Tick(false);
                circleDragging = false;
                autoWaveActive = false;
                lastWaveSpawned = false;
                // Only a client that does not own the world has a host to notify. The world
                // owner's own series is stopped by the autoWaveActive reset above.
                if (remoteWaveRequested && !GameBridge.IsWorldOwner())
                    plugin.HostActions.RequestArenaStop();
                remoteWaveRequested = false;
                plugin.ClearConfirmationToast();
                plugin.NotifyVisualMode("боевых арен", "combat arenas", false);
            }
            else plugin.NotifyVisualMode("боевых арен", "combat arenas", true);
            RefreshMarkers();
        }

        /// <summary>
        /// The value of which picks the target: 0 is spawn A, 1 is spawn B and 2 is the center
        /// taken from the crosshair. Any other value does nothing.
        /// </summary>
        internal void SetPoint(Plugin plugin, string selectedNpc, int which)
        {
            if (!modeEnabled)
            {
                plugin.Warn(plugin.T("Включи режим боевых арен.", "Enable arena mode first."));
                return;
            }
            if (which == 0)
                SetSideSpawn(plugin, selectedNpc, true);
            else if (which == 1)
                SetSideSpawn(plugin, selectedNpc, false);
            else if (which == 2)
            {
                Vector3 point, normal;
                if (TerrainGround.Aim(out point, out normal))
                {
                    arenaCenter = point;
                    arenaCenterSet = true;
                    RefreshMarkers();
                    plugin.Report(plugin.T("Центр арены установлен.", "Arena center marked."));
                }
                else plugin.Warn(plugin.T("Наведи прицел на землю.", "Aim at ground."));
            }
        }

        /// <summary>
        /// Disposes the boundary visuals and destroys the marker objects. The slots are then
        /// nulled, so UpdateMarker creates fresh markers later.
        /// </summary>
        internal void ClearMarkers()
        {
            boundary.Dispose();
            circleDragging = false;
            foreach (GameObject marker in markers)
            {
                if (marker != null) UnityEngine.Object.Destroy(marker);
            }
            for (int i = 0; i < markers.Length; i++) markers[i] = null;
        }
        /// <summary>
        /// Index 0 is side A, 1 is side B and 2 is the center. The index matches markerNames and
        /// markerKeys.
        /// </summary>
        private readonly GameObject[] markers = new GameObject[3];
        private static readonly string[] markerNames = new string[] { "A", "B", "CENTER" };
        private static readonly string[] markerKeys = new string[] { "arena_a", "arena_b", "arena_center" };
        private bool markersVisible = true;

        /// <summary>
        /// Hides a marker when its point is unset, markers are hidden or the mode is off, but keeps
        /// the object for reuse. Otherwise it creates the marker lazily and moves it to pos. A
        /// marker without a RunicWorldMarker component is handled through its transform and active
        /// flag.
        /// </summary>
        private void UpdateMarker(int which, bool exists, Vector3 pos)
        {
            if (!exists || !markersVisible || !modeEnabled)
            {
                if (markers[which] != null)
                {
                    RunicWorldMarker oldMarker = markers[which].GetComponent<RunicWorldMarker>();
                    if (oldMarker != null) oldMarker.SetVisible(false);
                    else markers[which].SetActive(false);
                }
                return;
            }
            if (markers[which] == null)
                markers[which] = RunicWorldMarker.Create("Hackheim_Arena_Rune_" + markerNames[which],
                    markerKeys[which], markerNames[which], which * 1.25f);
            RunicWorldMarker marker = markers[which].GetComponent<RunicWorldMarker>();
            if (marker != null) { marker.SetTarget(pos); marker.SetVisible(true); }
            else
            {
                markers[which].transform.position = pos;
                if (!markers[which].activeSelf) markers[which].SetActive(true);
            }
        }

        /// <summary>
        /// Syncs all three markers with the current points and flags. It is called after every
        /// point change and each Tick while the mode is on.
        /// </summary>
        private void RefreshMarkers()
        {
            UpdateMarker(0, sideASet, sideASpawn);
            UpdateMarker(1, sideBSet, sideBSpawn);
            UpdateMarker(2, arenaCenterSet, arenaCenter);
        }

        /// <summary>
        /// Adds one aimed ground point to the four-corner boundary. ArenaBoundary.AddCorner rejects
        /// a point that would make the shape non-convex, and the progress is shown as n/4.
        /// </summary>
        internal void AddBoundaryCorner(Plugin plugin)
        {
            if (!modeEnabled) return;
            Vector3 point; Vector3 normal;
            if (!TerrainGround.Aim(out point, out normal))
            {
                plugin.Warn(plugin.T("Наведи прицел на землю.", "Aim at the ground."));
                return;
            }
            if (!boundary.AddCorner(point))
            {
                plugin.Warn(plugin.T("Неверная форма границы: точки должны образовывать выпуклый контур.",
                    "Invalid boundary: select four corners in a convex, non-crossing order."));
                return;
            }
            plugin.ShowInfo(plugin.T("Граница арены: точка ", "Arena boundary: corner ") +
                            boundary.CornerCount + "/4");
            boundary.Tick(true);
        }

        /// <summary>
        /// Meant to be called with the current button state. The first pressed call starts a circle
        /// at the arena center, or sets the center at the aim point if none exists. Each later call
        /// sets the radius from the aim point, and release ends the drag. If aiming misses while
        /// held, the radius simply stays as it is.
        /// </summary>
        internal void DragCircularBoundary(Plugin plugin, bool pressed)
        {
            if (!modeEnabled) { circleDragging = false; return; }
            if (!pressed)
            {
                if (circleDragging)
                {
                    circleDragging = false;
                    plugin.ShowInfo(plugin.T("Круглая арена: радиус ",
                        "Circular arena: radius ") + boundary.CircleRadius.ToString("0.0") + " м");
                }
                return;
            }
            Vector3 point; Vector3 normal;
            if (!TerrainGround.Aim(out point, out normal)) return;
            if (!circleDragging)
            {
                if (!arenaCenterSet) { arenaCenter = point; arenaCenterSet = true; RefreshMarkers(); }
                boundary.BeginCircle(arenaCenter);
                circleDragging = true;
            }
            boundary.ChangeCircleSize(point);
            boundary.Tick(true);
        }

        internal void ResetBoundary(Plugin plugin)
        {
            boundary.Clear();
            circleDragging = false;
            plugin.ShowInfo(plugin.T("Границы арены сброшены.", "Arena boundary cleared."));
        }

        /// <summary>
        /// With a complete boundary, the point test uses it. Otherwise the test is whether the
        /// player is within participantArenaRange of participantArenaCenter. That fallback measures
        /// the player, not the position passed in.
        /// </summary>
        private bool InSelectedArena(Vector3 position)
        {
            if (!boundary.Complete) return InArenaRange(participantArenaCenter, participantArenaRange);
            return boundary.Contains(position);
        }

        /// <summary>
        /// Builds the arena panel with IMGUI layout on every GUI pass. GUI.enabled is saved and
        /// restored around locked groups so that controls grey out without affecting later
        /// sections.
        /// </summary>
        internal void Draw(Plugin plugin, string selectedNpc)
        {
            GUILayout.Label(plugin.T("АРЕНА — ВОЛНЫ СУЩЕСТВ", "ARENA — CREATURE WAVES"));
            bool arenaOn = plugin.ModeToggle(modeEnabled, plugin.T("ВКЛЮЧИТЬ арену и видимые маркеры",
                "ENABLE arena and visible markers"));
            if (arenaOn != modeEnabled) SetMode(plugin, arenaOn);
            GUILayout.Label(plugin.T("Сначала включи арену. Выбери существ во вкладке «Существа», затем выставь точки A, B и центр кнопками либо хоткеями.", "Enable arena first, select creatures, then mark A/B/center using buttons or rebindable hotkeys."));
            GUILayout.Label(plugin.T("Гости могут создавать обычные волны после выдачи права «Боевые арены» хостом. Серии волн пока только у хоста.", "Guests may spawn individual waves if the host grants Arena access. Staged waves remain host only."));
            // With the mode off, every point and spawn control below is disabled.
            GUI.enabled = modeEnabled;
            GUILayout.Label(plugin.T("Выбран в спавнере: ", "Selected in spawner: ") + (selectedNpc.Length == 0 ? "—" : selectedNpc));
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(plugin.T("Установить спавн A", "Set spawn A"))) SetPoint(plugin, selectedNpc, 0);
            if (GUILayout.Button(plugin.T("Установить спавн B", "Set spawn B"))) SetPoint(plugin, selectedNpc, 1);
            GUILayout.EndHorizontal();
            GUILayout.Label(plugin.T("Сторона A: ", "Side A: ") + (creatureId.Length==0?"—":creatureId) + (sideASet ? plugin.T(" [спавн задан]", " [spawn marked]") : "") + plugin.T("   Сторона B: ", "   Side B: ") + (opponentId.Length==0?"—":opponentId) + (sideBSet ? plugin.T(" [спавн задан]", " [spawn marked]") : ""));
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(plugin.T("Поставить центр по прицелу", "Set center at crosshair"))) SetPoint(plugin, selectedNpc, 2);
            if (GUILayout.Button(plugin.T("Сбросить центр", "Clear center"))) { arenaCenterSet = false; RefreshMarkers(); }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(plugin.T(markersVisible ? "Скрыть маркеры" : "Показать маркеры", markersVisible ? "Hide markers" : "Show markers"))) { markersVisible = !markersVisible; RefreshMarkers(); }
            // Clears both spawn points, both creature selections and the center, but leaves the
            // boundary and spawned creatures in place.
            if (GUILayout.Button(plugin.T("Убрать все маркеры и точки", "Clear all markers and points"))) { sideASet = false; sideBSet = false; arenaCenterSet = false; creatureId = ""; opponentId = ""; RefreshMarkers(); }
            GUILayout.EndHorizontal();
            GUILayout.Space(8f);
            GUILayout.Label(plugin.T("ГРАНИЦЫ АРЕНЫ · КОНТУР И ЗАЛИВКА", "ARENA BOUNDARY · OUTLINE AND FILL"));
            GUILayout.Label(plugin.T("Alt+ЛКМ: 4 угловые руны. Alt+Shift+ЛКМ: тяни круг от центра. Последняя операция заменяет старую границу.",
                "Alt+LMB: four rune corners. Alt+Shift+LMB: drag a circle from the center. The latest tool replaces the previous boundary."));
            GUILayout.Label(plugin.T("Режим границы: ", "Boundary mode: ") +
                (boundary.Shape == ArenaBoundary.BoundaryShape.Circle ? plugin.T("Круг", "Circle") :
                boundary.Shape == ArenaBoundary.BoundaryShape.FourCorners ? plugin.T("Четыре угла", "Four corners") : plugin.T("Не задан", "Unset")));
            if (boundary.Shape == ArenaBoundary.BoundaryShape.FourCorners)
                GUILayout.Label(plugin.T("Углов: ", "Corners: ") + boundary.CornerCount + "/4");
            if (boundary.Shape == ArenaBoundary.BoundaryShape.Circle)
            {
                GUILayout.Label(plugin.T("Радиус арены: ", "Arena radius: ") + boundary.CircleRadius.ToString("0.0") + " м");
                // The circle radius can also be set directly here, from 3 to 200 m.
                boundary.SetRadius(GUILayout.HorizontalSlider(boundary.CircleRadius, 3f, 200f));
            }
            if (GUILayout.Button(plugin.T("Сбросить границы арены", "Reset arena boundary"))) ResetBoundary(plugin);
            GUILayout.Label(plugin.T("Цвета контура, заливки и рун: Настройки → Метки и зоны.",
                "Boundary outline, fill and rune colours: Settings → Markers and zones."));
            GUILayout.Label(plugin.T("Парящие рунические маркеры A/B/центр можно перекрасить в настройках. Они локальные и без коллизий.", "Floating runic A/B/center markers can be recoloured in settings. Local visuals; no collisions."));
            // Arena center is optional: it is only the fallback origin when explicit
            // side spawn points are not used, so its status must not block when both
            // spawns are set.
            GUILayout.Label(arenaCenterSet ? plugin.T("Центр арены задан.", "Arena center set.") : plugin.T("Центр необязателен, если выставлены спавны A/B.", "Center is optional when A/B spawns are marked."));
            GUILayout.Space(8f);
            GUILayout.Label(plugin.T("ПОВЕДЕНИЕ СТОРОН АРЕНЫ (ЛОКАЛЬНЫЙ ХОСТ)", "ARENA SIDE BEHAVIOUR (LOCAL HOST)"));
            bool wasEnabled = GUI.enabled;
            // Side behaviour is frozen while a series runs, because FinishWaveSeries reads the
            // friendly flags to decide what counts as hostile.
            GUI.enabled = wasEnabled && !autoWaveActive;
            GUILayout.BeginHorizontal();
            sideAFriendly = GUILayout.Toggle(sideAFriendly, plugin.T("A: дружественная", "A: friendly"));
            sideBFriendly = GUILayout.Toggle(sideBFriendly, plugin.T("B: дружественная", "B: friendly"));
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            sideAAI = GUILayout.Toggle(sideAAI, plugin.T("A: ИИ включён", "A: AI enabled"));
            sideBAI = GUILayout.Toggle(sideBAI, plugin.T("B: ИИ включён", "B: AI enabled"));
            GUILayout.EndHorizontal();
            // Reapplies the friendly and AI settings to every tracked creature that has a side
            // entry, including manual waves. Only successful ApplyArena calls are counted.
            if (GUILayout.Button(plugin.T("Применить поведение к существам этой арены", "Apply behaviour to this arena's creatures")))
            {
                int updated = 0;
                foreach (GameObject npc in managed)
                {
                    bool onA;
                    if (npc == null || !spawnedOnA.TryGetValue(npc.GetInstanceID(), out onA)) continue;
                    if (MobBehaviorTools.ApplyArena(npc, onA, onA ? sideAFriendly : sideBFriendly,
                        onA ? sideAAI : sideBAI)) updated++;
                }
                if (updated == 0) plugin.Warn(plugin.T("Нет подконтрольных существ арены.", "No locally controlled arena creatures."));
                else plugin.Report(plugin.T("Поведение обновлено для существ: ", "Behaviour updated for creatures: ") + updated);
            }
            GUI.enabled = wasEnabled;
            GUILayout.Label(plugin.T("Враждебная сторона A: Лесные чудовища, B: Нежить. Реальные отношения фракций определяет Valheim; PvP между двумя видами не гарантирован.", "Hostile A uses ForestMonsters, B uses Undead; vanilla faction relations decide whether they fight."));
            GUILayout.Label(plugin.T("Существ в волне: ", "Wave size: ") + waveSize);
            waveSize = Mathf.RoundToInt(GUILayout.HorizontalSlider(waveSize, 1f, 20f));
            GUILayout.Label(plugin.T("Уровень: ", "Level: ") + level);
            level = Mathf.RoundToInt(GUILayout.HorizontalSlider(level, 1f, 5f));
            GUILayout.Label(plugin.T("Радиус появления, м: ", "Spawn radius, m: ") + radius.ToString("0"));
            radius = GUILayout.HorizontalSlider(radius, 4f, 40f);
            // A side value of -1 selects A and +1 selects B. Spawn uses the sign for the side and
            // also for the direction of the center fallback.
            if (GUILayout.Button(plugin.T("СОЗДАТЬ ВОЛНУ СТОРОНЫ A", "SPAWN SIDE A WAVE"), GUILayout.Height(32f))) Spawn(plugin, creatureId, -1f);
            if (GUILayout.Button(plugin.T("СОЗДАТЬ ВОЛНУ СТОРОНЫ B", "SPAWN SIDE B WAVE"), GUILayout.Height(29f))) Spawn(plugin, opponentId, 1f);
            if (GUILayout.Button(plugin.T("СОЗДАТЬ ОБЕ СТОРОНЫ", "SPAWN BOTH SIDES"), GUILayout.Height(32f))) SpawnBoth(plugin);
            int creatureCount=0; foreach (GameObject g in managed) if(g!=null)creatureCount++;
            GUILayout.Label(plugin.T("Существ под управлением: ", "Tracked creatures: ") + creatureCount);
            GUILayout.Space(10f);
            GUILayout.Label(plugin.T("СЕРИИ ВОЛН · РЕЖИМ АРЕНЫ (ТЕСТ)", "STAGED ENCOUNTERS · TEST"));
            GUILayout.Label(plugin.T("Количество волн: ", "Number of waves: ") + autoWaveCount);
            // Locked during a series: raising it after the last wave would leave no end and no reward.
            bool waveCountEnabled = GUI.enabled; GUI.enabled = waveCountEnabled && !autoWaveActive;
            autoWaveCount = Mathf.RoundToInt(GUILayout.HorizontalSlider(autoWaveCount, 2f, 30f));
            GUI.enabled = waveCountEnabled;
            GUILayout.Label(plugin.T("Начальный размер стороны: ", "Starting side size: ") + autoWaveBaseSize);
            autoWaveBaseSize = Mathf.RoundToInt(GUILayout.HorizontalSlider(autoWaveBaseSize, 1f, 12f));
            GUILayout.Label(plugin.T("Рост каждой стороны за волну: ", "Extra per side each wave: ") + autoWaveIncrement);
            autoWaveIncrement = Mathf.RoundToInt(GUILayout.HorizontalSlider(autoWaveIncrement, 0f, 3f));
            GUILayout.Label(plugin.T("Интервал между волнами: ", "Time between waves: ") + autoWaveDelay.ToString("0") + " s");
            autoWaveDelay = GUILayout.HorizontalSlider(autoWaveDelay, 8f, 90f);
            GUILayout.Label(plugin.T("Лимит живых существ арены: ", "Arena alive cap: ") + autoAliveCap);
            autoAliveCap = Mathf.RoundToInt(GUILayout.HorizontalSlider(autoAliveCap, 10f, 100f));
            GUILayout.Space(6f);
            GUILayout.Label(plugin.T("УСЛОВИЯ И СЛОЖНОСТЬ ВОЛН (ЭКСПЕРИМЕНТ)", "ENCOUNTER CONDITIONS AND DIFFICULTY (EXPERIMENT)"));
            nextOnlyAfterClear = GUILayout.Toggle(nextOnlyAfterClear, plugin.T("Следующая волна только после зачистки враждебных NPC", "Spawn next wave only after hostile NPCs are cleared"));
            GUILayout.Label(plugin.T("+1 уровень существ каждые N волн: ", "+1 creature level every N waves: ") + levelEveryWaves);
            levelEveryWaves = Mathf.RoundToInt(GUILayout.HorizontalSlider(levelEveryWaves, 1f, 5f));
            int plannedPerSide = 0;
            // Worked example: with base 3, increment 1 and 5 waves, one side gets 3+4+5+6+7 = 25.
            // With two sides the plan is 50. Each wave is capped at 20, as in Tick.
            for (int w = 0; w < autoWaveCount; w++) plannedPerSide += Mathf.Min(20, autoWaveBaseSize + w * autoWaveIncrement);
            // Sides are counted by whether a creature ID is set. Spawn points and prefab validity
            // are not checked here.
            int plannedSides = (!string.IsNullOrEmpty(creatureId)?1:0) + (!string.IsNullOrEmpty(opponentId)?1:0);
            GUILayout.Label(plugin.T("План нагрузки (созданий NPC): ", "Planned NPC spawns: ") + plannedPerSide * plannedSides + " · " + plugin.T("Сторон: ", "Sides: ") + plannedSides);
            GUILayout.Label(plugin.T("Панель арены:", "Arena HUD:"));
            int locationBefore = hudLocation;
            hudLocation = GUILayout.SelectionGrid(hudLocation,
                plugin.RU ? new string[] { "Справа", "Слева", "Скрыть" }
                         : new string[] { "Right", "Left", "Hidden" }, 3);
            // The HUD location is written only when it changes. The next two entries are written
            // back on every pass, and before EnsureRewardSettings has bound them, the null checks
            // skip the writes.
            if (locationBefore != hudLocation && cfgHudLocation != null)
                cfgHudLocation.Value = hudLocation;
            if (cfgClear != null) cfgClear.Value = nextOnlyAfterClear;
            if (cfgLevelStep != null) cfgLevelStep.Value = levelEveryWaves;
            // Starting is blocked while a local series runs or a remote request is pending.
            GUI.enabled = modeEnabled && !autoWaveActive && !remoteWaveRequested;
            if (GUILayout.Button(plugin.T("ЗАПУСТИТЬ СЕРИЮ ВОЛН", "START STAGED WAVES"), GUILayout.Height(30f))) StartAutomaticWaves(plugin);
            GUI.enabled = modeEnabled && (autoWaveActive || remoteWaveRequested);
            // The click only acts on a local series. A client with only remoteWaveRequested set
            // sees the button enabled, but the click changes nothing.
            if (GUILayout.Button(plugin.T(seriesPaused ? "Продолжить серию" : "Приостановить серию", seriesPaused ? "Resume encounter" : "Pause encounter"), GUILayout.Height(25f)) && autoWaveActive)
            {
                // Resuming shifts the schedule by the paused time. For example, paused at 100 s
                // with the next wave due at 110, then resumed at 130, the wave moves to 140.
                if (seriesPaused) { nextAutoWave += Time.unscaledTime - pauseStarted; seriesPaused = false; }
                else { pauseStarted = Time.unscaledTime; seriesPaused = true; }
                plugin.ShowInfo(plugin.T(seriesPaused ? "Серия волн приостановлена" : "Серия волн продолжена", seriesPaused ? "Encounter paused" : "Encounter resumed"));
            }
            // Stopping keeps the spawned creatures and shows the HUD for 3 more seconds. On a
            // client that does not own the world, it also asks the host to stop.
            if (GUILayout.Button(plugin.T("Остановить серию волн", "Stop staged waves"), GUILayout.Height(25f)))
            {
                if (remoteWaveRequested && !GameBridge.IsWorldOwner()) plugin.HostActions.RequestArenaStop();
                remoteWaveRequested = false;
                autoWaveActive = false;
                lastWaveSpawned = false;
                seriesPaused = false;
                arenaResultVisibleUntil = Time.unscaledTime + 3f;
                autoStatus = plugin.T("Серия волн остановлена.", "Staged waves stopped.");
            }
            GUI.enabled = true;
            if (!string.IsNullOrEmpty(autoStatus)) GUILayout.Label(autoStatus);
            GUILayout.Space(7f);
            // The reward and preset controls below write the config entries directly, so the
            // entries must be bound first.
            EnsureRewardSettings(plugin);
            GUILayout.Label(plugin.T("НАГРАДА ЗА ПОБЕДУ (СУНДУК)",
                "VICTORY REWARD (CHEST)"));
            GUILayout.Label(plugin.T("Побед на локальном хосте: ", "Local host victories: ") + victories);
            bool wasRewardUi = GUI.enabled;
            GUI.enabled = wasRewardUi && !autoWaveActive;
            customReward = GUILayout.Toggle(customReward,
                plugin.T("Настраиваемая награда вместо автоматической",
                "Custom reward instead of scaled loot"));
            if (customReward)
            {
                GUILayout.Label(plugin.T("ID предмета награды (префаб Valheim):",
                    "Reward item prefab ID:"));
                // Limited to 64 characters. Surrounding spaces are trimmed only when the value is
                // saved to config.
                customRewardPrefab = GUILayout.TextField(customRewardPrefab, 64);
                GUILayout.Label(plugin.T("Количество: ", "Quantity: ") + customRewardCount);
                customRewardCount = Mathf.RoundToInt(GUILayout.HorizontalSlider(
                    customRewardCount, 1f, 500f));
            }
            else GUILayout.Label(plugin.T("По умолчанию: монеты и ценности по сложности волн и врагов.",
                "Default: coins and valuables scaled to waves and enemy difficulty."));
            if (GUILayout.Button(plugin.T("Сохранить награду", "Save reward settings")))
            {
                rewardConfigured.Value = customReward;
                rewardPrefabConfig.Value = customRewardPrefab.Trim();
                rewardAmountConfig.Value = customRewardCount;
                plugin.Config.Save();
                plugin.ShowInfo(plugin.T("Настройки сохранены", "Settings saved"));
            }
            GUI.enabled = wasRewardUi;
            GUILayout.Label(plugin.T("Победа засчитывается живому участнику рядом с ареной после смерти всех враждебных NPC серии. Награда выдаётся один раз; только локальный хост.", "A living participant near the arena wins after all hostile staged NPCs are dead. One chest per series; local host only."));
            DrawPresetControls(plugin);
            GUILayout.Label(plugin.T("Новые волны не создаются, если лимит живых существ достигнут. Очистка не удаляет диких NPC.", "New waves pause at the alive cap. Cleanup never removes wild creatures."));
            GUI.enabled = modeEnabled;
            // Two clicks within 10 seconds are needed. The first click only arms confirmUntil.
            if (GUILayout.Button(plugin.T("Убрать только созданных этой ареной (двойное подтверждение)", "Remove arena-spawned creatures only (two-click confirmation)")))
            {
                if (Time.unscaledTime < confirmUntil) { confirmUntil=0f; plugin.ClearConfirmationToast(); Cleanup(plugin); }
                else { confirmUntil=Time.unscaledTime+10f; plugin.Report(plugin.T("Нажми ещё раз за 10 секунд, чтобы удалить существ арены.", "Click again within 10s to remove arena creatures.")); }
            }
            GUI.enabled = true;
            GUILayout.Label(plugin.T("AI и фракции остаются игровыми: битва разных видов не гарантирована. Очистка не удаляет диких NPC.", "Vanilla AI/factions are unchanged. Different species might not fight. Cleanup never targets wild NPCs."));
            GUILayout.Label(info);
        }

        private float confirmUntil;
        private bool arenaCenterSet;
        private bool sideASet;
        private bool sideBSet;
        private Vector3 arenaCenter;
        private Vector3 sideASpawn;
        private Vector3 sideBSpawn;
        private object markerWorld;
        private bool modeEnabled;
        /// <summary>
        /// Serializes the series, difficulty and AI settings as 12 pipe-separated fields tagged
        /// HAR1. The defaults give HAR1|5|3|1|20|65|3|0|0|0|1|1. The delay uses the round-trip
        /// format with invariant culture, so LoadPreset parses the same float.
        /// </summary>
        private string BuildPreset()
        {
            return string.Join("|", new string[] { "HAR1", autoWaveCount.ToString(),
                autoWaveBaseSize.ToString(), autoWaveIncrement.ToString(),
                autoWaveDelay.ToString("R", CultureInfo.InvariantCulture),
                autoAliveCap.ToString(), levelEveryWaves.ToString(),
                nextOnlyAfterClear ? "1" : "0", sideAFriendly ? "1" : "0",
                sideBFriendly ? "1" : "0", sideAAI ? "1" : "0", sideBAI ? "1" : "0" });
        }

        /// <summary>
        /// Accepts only a HAR1 code of exactly 12 fields, no longer than 180 characters, with every
        /// number inside its slider range and each flag exactly "0" or "1". Nothing is assigned
        /// until all fields pass, so a bad code leaves the settings unchanged.
        /// </summary>
        private bool LoadPreset(string code)
        {
            if (string.IsNullOrWhiteSpace(code) || code.Length > 180) return false;
            string[] p = code.Trim().Split('|');
            if (p.Length != 12 || p[0] != "HAR1") return false;
            int waves, size, delta, aliveCap, every;
            float delay;
            if (!int.TryParse(p[1], out waves) || waves < 2 || waves > 30 ||
                !int.TryParse(p[2], out size) || size < 1 || size > 12 ||
                !int.TryParse(p[3], out delta) || delta < 0 || delta > 3 ||
                !float.TryParse(p[4], NumberStyles.Float, CultureInfo.InvariantCulture, out delay) ||
                delay < 8f || delay > 90f || !int.TryParse(p[5], out aliveCap) ||
                aliveCap < 10 || aliveCap > 100 || !int.TryParse(p[6], out every) ||
                every < 1 || every > 5)
                return false;
            for (int i = 7; i < 12; i++) if (p[i] != "0" && p[i] != "1") return false;
            autoWaveCount = waves; autoWaveBaseSize = size; autoWaveIncrement = delta;
            autoWaveDelay = delay; autoAliveCap = aliveCap; levelEveryWaves = every;
            nextOnlyAfterClear = p[7] == "1"; sideAFriendly = p[8] == "1"; sideBFriendly = p[9] == "1";
            sideAAI = p[10] == "1"; sideBAI = p[11] == "1";
            return true;
        }

        /// <summary>
        /// Handles the three config slots and the copy and import of preset codes. All of it is
        /// disabled during a series. It relies on Draw having called EnsureRewardSettings first,
        /// because savedPresets is empty until then.
        /// </summary>
        private void DrawPresetControls(Plugin plugin)
        {
            GUILayout.Space(7f);
            GUILayout.Label(plugin.T("ПРЕСЕТЫ АРЕНЫ · 3 СЛОТА", "ARENA PRESETS · 3 SLOTS"));
            GUILayout.Label(plugin.T("Сохраняются условия, сложность и ИИ. Точки спавна и границы намеренно не сохраняются между мирами.", "Saves difficulty, conditions and AI. Spawn points and boundaries are not saved across worlds."));
            presetSlot = GUILayout.SelectionGrid(presetSlot, new string[] { "1", "2", "3" }, 3);
            bool wasEnabled = GUI.enabled;
            GUI.enabled = wasEnabled && !autoWaveActive;
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(plugin.T("Сохранить слот", "Save slot")))
            {
                savedPresets[presetSlot].Value = BuildPreset(); plugin.Config.Save();
                plugin.ShowInfo(plugin.T("Настройки сохранены", "Settings saved"));
            }
            if (GUILayout.Button(plugin.T("Загрузить слот", "Load slot")))
            {
                if (LoadPreset(savedPresets[presetSlot].Value)) plugin.ShowInfo(plugin.T("Пресет арены загружен", "Arena preset loaded"));
                else plugin.Warn(plugin.T("Слот пуст или повреждён", "Empty or invalid preset"));
            }
            if (GUILayout.Button(plugin.T("Копировать код", "Copy code")))
            {
                GUIUtility.systemCopyBuffer = BuildPreset();
                plugin.ShowInfo(plugin.T("Код скопирован", "Preset code copied"));
            }
            GUILayout.EndHorizontal();
            // The 180-character limit matches the length check in LoadPreset.
            presetInput = GUILayout.TextField(presetInput, 180);
            if (GUILayout.Button(plugin.T("Импортировать код", "Import code")))
            {
                if (LoadPreset(presetInput)) plugin.ShowInfo(plugin.T("Пресет импортирован", "Preset imported"));
                else plugin.Warn(plugin.T("Неверный код пресета", "Invalid preset code"));
            }
            GUI.enabled = wasEnabled;
        }

        /// <summary>
        /// Arms a staged series after checking the mode, the player, arena access and at least one
        /// side with both a spawn point and a resolvable prefab. A client that does not own the
        /// world sends the request to the host and returns. The world owner also checks the wave
        /// size against the alive cap, the player's position and the reward item, then resets all
        /// series state.
        /// </summary>
        private void StartAutomaticWaves(Plugin plugin)
        {
            if (!modeEnabled) { plugin.Warn(plugin.T("Включи режим арены.", "Enable arena mode.")); return; }
            if (GameBridge.Player() == null) return;
            if (!GameBridge.IsWorldOwner() && !plugin.TerrainAccess.Allowed("arena"))
            {
                plugin.TerrainAccess.Request("arena");
                return;
            }
            bool firstSide = sideASet && !string.IsNullOrEmpty(creatureId) &&
                             Lookup(creatureId) != null;
            bool secondSide = sideBSet && !string.IsNullOrEmpty(opponentId) &&
                              Lookup(opponentId) != null;
            if (!firstSide && !secondSide)
            {
                plugin.Warn(plugin.T("Укажи хотя бы одну сторону и точку появления.",
                    "Set at least one valid creature side and spawn point."));
                return;
            }
            if (!GameBridge.IsWorldOwner())
            {
                // Without a side spawn point, the side is placed 0.65 × radius from the center
                // along world X: negative for A, positive for B.
                Vector3 remoteA = sideASet ? sideASpawn : arenaCenter + new Vector3(-radius * .65f, 0f, 0f);
                Vector3 remoteB = sideBSet ? sideBSpawn : arenaCenter + new Vector3(radius * .65f, 0f, 0f);
                remoteWaveRequested = plugin.HostActions.RequestArenaSeries(
                    firstSide ? creatureId : "", secondSide ? opponentId : "",
                    autoWaveCount, autoWaveBaseSize, autoWaveIncrement, autoWaveDelay,
                    autoAliveCap, radius * 0.4f, remoteA, remoteB);
                autoStatus = remoteWaveRequested ? plugin.T("Сервер принял запрос на обработку; жди подтверждения запуска.", "Request sent to server; awaiting start acknowledgement.") : "";
                return;
            }
            // A wave bigger than the alive cap could never spawn, so the series would wait forever.
            if (Mathf.Min(20, autoWaveBaseSize + (autoWaveCount - 1) * autoWaveIncrement) * ((firstSide ? 1 : 0) + (secondSide ? 1 : 0)) > autoAliveCap)
            {
                plugin.Warn(plugin.T("Волна больше лимита живых существ арены: подними лимит или уменьши волны.", "A wave is larger than the arena alive cap: raise the cap or make the waves smaller."));
                return;
            }
            EnsureRewardSettings(plugin);
            Vector3 posA = sideASet ? sideASpawn : arenaCenter + new Vector3(-radius*.65f, 0f, 0f);
            Vector3 posB = sideBSet ? sideBSpawn : arenaCenter + new Vector3(radius*.65f, 0f, 0f);
            activeSideA = firstSide;
            activeSideB = secondSide;
            // The participant area is the boundary when it is complete. Otherwise it centers on
            // the midpoint of both sides, or on the single active side. Its range is at least 35
            // m. For example, spawns 40 m apart give 20 + 25 = 45.
            participantArenaCenter = boundary.Complete ? boundary.Center :
                (firstSide && secondSide ? (posA + posB) * .5f : (firstSide ? posA : posB));
            participantArenaRange = boundary.Complete ? boundary.MaxRadius :
                Mathf.Max(35f, Vector3.Distance(posA,posB) * .5f + 25f);
            // The player must already be alive and inside the arena, or the series does not start.
            if (!IsPlayerAlive() || !InSelectedArena((GameBridge.Player() as Component).transform.position))
            {
                plugin.Warn(plugin.T("Для запуска арены живой игрок должен находиться рядом с ареной.",
                    "To start, the living player must be near the arena."));
                return;
            }
            // A bad custom reward item is caught here rather than when the chest is created.
            if (customReward && !ArenaRewardChest.ValidReward(customRewardPrefab))
            {
                plugin.Warn(plugin.T("Неизвестный предмет награды: ", "Unknown reward item: ") + customRewardPrefab);
                return;
            }
            participantPresent = true;
            participantLost = false;
            rewardIssued = false;
            rewardStatus = "";
            arenaResultVisibleUntil = 0f;
            // Clearing this set restarts progress counting, so creatures left over from earlier
            // series are ignored.
            seriesSpawned.Clear();
            spawnedA = spawnedB = aliveA = aliveB = 0;
            currentWaveNumber = 0;
            lastWaveSpawned = false;
            seriesPaused = false;
            autoWaveIndex = 0;
            autoWaveActive = true;
            // The first wave comes 3 seconds after arming. Later waves follow autoWaveDelay.
            nextAutoWave = Time.unscaledTime + 3f;
            autoStatus = plugin.T("Серия волн запущена. Первая через 3 секунды.", "Staged encounter armed; first wave in 3 seconds.");
            plugin.Report(autoStatus);
        }

        /// <summary>
        /// Handles host replies about a remote series. Messages without ARENA_SERIES are ignored.
        /// The text is shown as status, and a reply starting with DENIED: or containing "completed"
        /// (any case) clears the pending flag, which re-enables the start button.
        /// </summary>
        internal void ServerSeriesMessage(string response)
        {
            if (string.IsNullOrEmpty(response) || response.IndexOf("ARENA_SERIES", StringComparison.Ordinal) < 0)
                return;
            autoStatus = response;
            if (response.StartsWith("DENIED:", StringComparison.Ordinal) ||
                response.IndexOf("completed", StringComparison.OrdinalIgnoreCase) >= 0)
                remoteWaveRequested = false;
        }

        /// <summary>
        /// Runs every frame. It hides markers when there is no player and detects a world change.
        /// It updates markers and the boundary, and on the world owner it advances a running series
        /// one step.
        /// </summary>
        internal void Tick(Plugin plugin)
        {
            object instance = GameBridge.Get(GameBridge.Type("ZNet"), "m_instance");
            if (GameBridge.Player() == null)
            {
                autoWaveActive = false;
                lastWaveSpawned = false;
                // Without a player, the series ends and markers are only deactivated, so they can
                // reappear once a player exists.
                foreach (GameObject marker in markers) if (marker != null && marker.activeSelf) marker.SetActive(false);
                return;
            }
            // A different ZNet instance from the last frame means another world was loaded.
            // Points, tracking, markers and the boundary all belong to the old world and are
            // wiped. rewardIssued is set so the abandoned series cannot pay out. On the first
            // frame markerWorld is still null, so nothing is reset.
            if (markerWorld != null && instance != null && markerWorld != instance)
            {
                autoWaveActive = false;
                lastWaveSpawned = false;
                rewardIssued = true;
                arenaResultVisibleUntil = 0f;
                managed.Clear();
                spawnedOnA.Clear();
                seriesSpawned.Clear();
                sideASet = sideBSet = arenaCenterSet = false;
                creatureId = "";
                opponentId = "";
                ClearMarkers();
                boundary.Clear();
            }
            markerWorld = instance;
            if (modeEnabled) RefreshMarkers();
            boundary.Tick(modeEnabled);
            if (!autoWaveActive || !modeEnabled) return;
            // A pause freezes everything below, including the participant checks and progress
            // sampling.
            if (seriesPaused) return;
            // Only the world owner runs series logic. Otherwise the series is ended with a fixed
            // status text.
            if (!GameBridge.IsWorldOwner() || GameBridge.Player() == null)
            {
                autoWaveActive = false;
                autoStatus = "Host/world unavailable";
                return;
            }
            // Death is checked on every tick. Leaving the area is checked here only when a
            // boundary is complete; without one, the position is checked only in FinishWaveSeries.
            if (!IsPlayerAlive()) participantLost = true;
            else if (boundary.Complete)
            {
                Component playerC = GameBridge.Player() as Component;
                if (playerC != null && !boundary.Contains(playerC.transform.position)) participantLost = true;
            }
            if (Time.unscaledTime >= nextProgressSample)
            {
                UpdateProgressCounts();
                nextProgressSample = Time.unscaledTime + 0.15f;
            }
            if (lastWaveSpawned)
            {
                FinishWaveSeries(plugin);
                return;
            }
            if (Time.unscaledTime < nextAutoWave) return;
            // The clear-first rule applies from the second wave onward and counts only hostile
            // active sides.
            if (nextOnlyAfterClear && autoWaveIndex > 0)
            {
                int hostileAlive=0;
                if(activeSideA&&!sideAFriendly)hostileAlive+=aliveA;
                if(activeSideB&&!sideBFriendly)hostileAlive+=aliveB;
                if(hostileAlive>0)
                {
                    autoStatus=plugin.T("Ожидание зачистки предыдущей волны.", "Waiting for previous hostile wave to be cleared.");
                    return;
                }
            }
            // Unlike UpdateProgressCounts, this counts every tracked living creature, including
            // manual waves and friendly sides, because the cap limits the total arena load.
            int alive = 0;
            foreach (GameObject creature in managed)
            {
                if (creature == null) continue;
                try { Type charT=GameBridge.Type("Character"); Component ch=charT==null?null:creature.GetComponent(charT); object dead=ch==null?null:GameBridge.Call(ch,"IsDead"); if (dead is bool && (bool)dead) continue; }
                catch { }
                alive++;
            }
            // Wave size is base + index × increment, capped at 20. For example, base 3, increment
            // 1 and index 4 give 7.
            int singleSize = Mathf.Min(20, autoWaveBaseSize + autoWaveIndex * autoWaveIncrement);
            int sides = (activeSideA?1:0) + (activeSideB?1:0);
            // For example, with a cap of 65 and two sides of 7: 50 alive passes (64), but 52 alive
            // waits (66). The check is repeated every 5 seconds.
            if (alive + singleSize * sides > autoAliveCap)
            {
                nextAutoWave = Time.unscaledTime + 5f;
                autoStatus = plugin.T("Ожидание: достигнут лимит живых NPC арены.", "Waiting: arena alive cap reached.");
                return;
            }
            waveSize = singleSize;
            // Integer division raises the level every levelEveryWaves waves. With a step of 3,
            // indices 0–2 give level 1 and 3–5 give level 2, clamped to 5.
            level = Mathf.Clamp(1 + autoWaveIndex / Mathf.Max(1, levelEveryWaves), 1, 5);
            bool spawned = false;
            // Using |= makes both sides attempt to spawn even if the first one fails. The wave
            // counts if either side produced a creature.
            if (activeSideA) spawned |= Spawn(plugin, creatureId, -1f);
            if (activeSideB) spawned |= Spawn(plugin, opponentId, 1f);
            // When nothing spawned, autoWaveIndex is not advanced, so the same wave is retried in
            // 5 seconds.
            if (!spawned)
            {
                nextAutoWave = Time.unscaledTime + 5f;
                plugin.Warn(plugin.T("Не удалось создать ни одного существа; проверь точки спавна.", "No creatures spawned; check spawn ground and prefab IDs."));
                return;
            }
            autoWaveIndex++;
            currentWaveNumber = autoWaveIndex;
            UpdateProgressCounts();
            autoStatus = plugin.T("Волна ", "Wave ") + autoWaveIndex + "/" + autoWaveCount + " · " + singleSize + plugin.T(" существ на активную сторону.", " creatures per active side.");
            // After the final wave, completion is checked at once. For example, if every active
            // side is friendly, the series ends right away without a reward.
            if (autoWaveIndex >= autoWaveCount)
            {
                lastWaveSpawned = true;
                autoStatus = plugin.T("Все волны созданы. Убей оставшихся враждебных существ.", "All waves spawned. Eliminate the remaining hostile creatures.");
                FinishWaveSeries(plugin);
            }
            else nextAutoWave = Time.unscaledTime + autoWaveDelay;
        }

        /// <summary>
        /// Stores the selected prefab label and the aimed ground point for one side. Nothing
        /// changes if no creature is selected or the aim misses the ground.
        /// </summary>
        private void SetSideSpawn(Plugin plugin, string npc, bool isA)
        {
            if (string.IsNullOrEmpty(npc)) { plugin.Report(plugin.T("Сначала выбери существо во вкладке спавна.", "Select a creature in the spawn tab first.")); return; }
            Vector3 point, normal;
            if (!TerrainGround.Aim(out point, out normal)) { plugin.Report(plugin.T("Наведи прицел на землю для точки спавна.", "Aim at ground to mark a spawn point.")); return; }
            if (isA)
            {
                creatureId = npc;
                sideASpawn = point;
                sideASet = true;
            }
            else
            {
                opponentId = npc;
                sideBSpawn = point;
                sideBSet = true;
            }
            RefreshMarkers();
            plugin.Report(plugin.T("Точка спавна установлена: ", "Spawn point saved: ") + (isA ? "A" : "B"));
        }
        /// <summary>
        /// Resolves a creature label by scanning ZNetScene's named prefabs, trying the instance
        /// field and then m_instance. It returns the first prefab whose label matches
        /// case-insensitively, that has a Character component and that is not a Player. It returns
        /// null when the scene or the Character type is unavailable.
        /// </summary>
        private static GameObject Lookup(string name)
        {
            object namedPrefabs = GameBridge.Get(GameBridge.Get(GameBridge.Type("ZNetScene"), "instance") ?? GameBridge.Get(GameBridge.Type("ZNetScene"), "m_instance"), "m_namedPrefabs");
            System.Collections.IDictionary dict = namedPrefabs as System.Collections.IDictionary;
            if (dict == null) return null;
            Type charT=GameBridge.Type("Character"), playerT=GameBridge.Type("Player");if(charT==null)return null;
            foreach (System.Collections.DictionaryEntry entry in dict)
            {
                GameObject g = entry.Value as GameObject;
                if (g != null && string.Equals(GameBridge.Label(g), name, StringComparison.OrdinalIgnoreCase)
                    && g.GetComponent(charT) != null && (playerT==null||g.GetComponent(playerT)==null)) return g;
            }
            return null;
        }

        /// <summary>
        /// Spawns one wave of waveSize creatures for one side: a negative side means A, a positive
        /// side means B. A client that does not own the world only forwards the request and returns
        /// true without knowing the outcome. The world owner returns true if at least one creature
        /// was created.
        /// </summary>
        private bool Spawn(Plugin plugin, string id, float side)
        {
            if (GameBridge.Player() == null) return false;
            if (!GameBridge.IsWorldOwner() && !plugin.TerrainAccess.Allowed("arena"))
            {
                plugin.TerrainAccess.Request("arena");
                return false;
            }
            bool sideIsA = side < 0f;
            bool sideAvailable = sideIsA ? sideASet : sideBSet;
            if (!arenaCenterSet && !sideAvailable)
            {
                plugin.Report(plugin.T("Установи спавн стороны либо центр арены.", "Set a side spawn or arena center."));
                return false;
            }
            GameObject prefab = Lookup(id);
            if (prefab == null) { plugin.Report(plugin.T("Префаб существа недоступен.", "Creature prefab unavailable.")); return false; }
            if (!GameBridge.IsWorldOwner())
            {
                Vector3 rp = sideAvailable ? (sideIsA ? sideASpawn : sideBSpawn) : arenaCenter + new Vector3(side * radius * .65f, 0f, 0f);
                plugin.HostActions.RequestArenaWave(id, waveSize, level, radius * .4f, rp);
                return true;
            }
            int count=0;
            try
            {
                for (int i = 0; i < waveSize; i++)
                {
                    // Spreads the creatures over ±0.325π, about ±58°. A single creature gets angle
                    // 0, which puts it 0.42 × radius along +Z; at radius 12 that is 5.04 m.
                    float angle = ((i + .5f) / waveSize - .5f) * Mathf.PI * .65f;
                    // The arc is built along world X and Z, so the fan always opens toward +Z
                    // whichever side it is for.
                    Vector3 offset = new Vector3(Mathf.Sin(angle) * radius * .15f, 0f, Mathf.Cos(angle) * radius * .42f);
                    Vector3 probe = (sideAvailable ? (sideIsA ? sideASpawn : sideBSpawn) : arenaCenter + new Vector3(side * radius * .65f, 0f, 0f)) + offset;
                    // A point outside a complete boundary is pulled 80% of the way toward the
                    // boundary center. If it is still outside, the center itself is used.
                    if (boundary.Complete && !boundary.Contains(probe))
                    {
                        probe = Vector3.Lerp(probe, boundary.Center, .8f);
                        if (!boundary.Contains(probe)) probe = boundary.Center;
                    }
                    Vector3 point;
                    // Points where ground sampling fails are skipped, so a wave can come out
                    // smaller than waveSize.
                    if (!TerrainGround.Sample(probe, out point)) continue;
                    // Creatures are placed 1.2 m above the sampled ground.
                    point.y += 1.2f;
                    GameObject instance = UnityEngine.Object.Instantiate(prefab, point, Quaternion.identity);
                    if (instance == null) continue;
                    // SetLevel is called only above level 1, and any failure leaves the creature
                    // at its prefab level.
                    if (level > 1) { try { GameBridge.Call(instance.GetComponent(GameBridge.Type("Character")), "SetLevel", level); } catch { } }
                    managed.Add(instance);
                    spawnedOnA[instance.GetInstanceID()] = sideIsA;
                    // Any spawn made while a series is active, including a manual button press,
                    // counts toward that series' totals and completion.
                    if (autoWaveActive)
                    {
                        seriesSpawned.Add(instance.GetInstanceID());
                        if (sideIsA) spawnedA++; else spawnedB++;
                    }
                    // If faction or AI setup fails, the creature is kept and only an internal
                    // warning is logged.
                    if (!MobBehaviorTools.ApplyArena(instance, sideIsA,
                        sideIsA ? sideAFriendly : sideBFriendly, sideIsA ? sideAAI : sideBAI))
                        plugin.LogInternalWarning("Arena faction/AI update was skipped (ownership or game API).");
                    count++;
                }
                info = plugin.T("Создано NPC: ", "Spawned NPC: ") + count;
                plugin.Report(info);
                return count > 0;
            }
            catch (Exception exception)
            {
                // Creatures added before the exception stay tracked, but the call still reports
                // failure.
                plugin.Report("Arena spawn: " + exception.GetType().Name + " " + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Spawns or requests both sides at once. Each side needs a creature and either its own
        /// spawn point or the center fallback, and both prefabs must resolve. A client that does
        /// not own the world needs arena access and sends a single combined request.
        /// </summary>
        private void SpawnBoth(Plugin plugin)
        {
            if (GameBridge.Player() == null) { plugin.Warn(plugin.T("Сначала загрузи мир.", "Load a world first.")); return; }
            if (string.IsNullOrEmpty(creatureId) || string.IsNullOrEmpty(opponentId) ||
                (!sideASet && !arenaCenterSet) || (!sideBSet && !arenaCenterSet))
            { plugin.Warn(plugin.T("Укажи существ и точки обеих сторон (или центр арены).", "Set both creatures and spawn points (or the arena center).")); return; }
            if (Lookup(creatureId) == null || Lookup(opponentId) == null)
            { plugin.Warn(plugin.T("Один из префабов недоступен.", "One of the creature prefabs is unavailable.")); return; }
            if (!GameBridge.IsWorldOwner())
            {
                if (!plugin.TerrainAccess.Allowed("arena"))
                {
                    plugin.TerrainAccess.Request("arena");
                    return;
                }
                Vector3 a = sideASet ? sideASpawn : arenaCenter + new Vector3(-radius * .65f, 0f, 0f);
                Vector3 b = sideBSet ? sideBSpawn : arenaCenter + new Vector3(radius * .65f, 0f, 0f);
                plugin.HostActions.RequestArenaBoth(creatureId, opponentId, waveSize, level, radius * .4f, a, b);
                return;
            }
            // Both calls always run. The warning covers the case where either side produced no
            // creatures.
            bool first = Spawn(plugin, creatureId, -1f), second = Spawn(plugin, opponentId, 1f);
            if (!first || !second) plugin.Warn(plugin.T("Не все существа созданы; проверь землю и лог.", "Not every wave was created; inspect terrain and logs."));
        }

        /// <summary>
        /// Ends any local series and removes only creatures this manager spawned. A client that
        /// does not own the world asks the host to clear instead. Wild creatures are never in
        /// managed, so they are untouched.
        /// </summary>
        private void Cleanup(Plugin plugin)
        {
            autoWaveActive = false;
            lastWaveSpawned = false;
            if (!GameBridge.IsWorldOwner())
            {
                if (plugin.TerrainAccess.Allowed("arena")) plugin.HostActions.RequestArenaClear();
                else plugin.TerrainAccess.Request("arena");
                return;
            }
            int removed = 0, failed = 0;
            // The loop runs backwards so that RemoveAt does not shift unvisited entries. Creatures
            // that fail to be destroyed stay in the list for a later attempt.
            for (int i = managed.Count - 1; i >= 0; i--)
            {
                GameObject instance = managed[i];
                if (instance == null) { managed.RemoveAt(i); continue; }
                if (ArenaDestroy.TryDestroy(instance)) { managed.RemoveAt(i); removed++; }
                else failed++;
            }
            plugin.Report(plugin.T("Удалено существ арены: ", "Arena creatures removed: ") + removed +
                          (failed > 0 ? plugin.T("; не удалось удалить: ", "; failed: ") + failed : ""));
        }
    }
}
