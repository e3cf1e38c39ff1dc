/*
 * Sets up a BepInEx plugin that binds its config, builds every feature module, installs Harmony
 * patches and draws a categorised IMGUI window whose pages hand off to those modules. Awake must
 * run first: it sets Instance, binds gameplay switches (forced off each launch), speeds,
 * interface, server and hotkey entries, then wires the switch change handlers that write player
 * state through GameBridge reflection. Each GUI pass goes through DrawGuiInternal, which draws
 * tool previews, the optional quick panel and reminder, the fading main window and the toasts.
 * Messages reach the player through one shared toast slot or the status line. A companion class
 * drives the game's own free-fly camera, records and replays camera paths, and runs a photo mode
 * that restores the camera's field of view and HUD visibility on exit.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Hackheim.Shared;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace WeltaVik {
    /// <summary>
    /// Picks the menu language once from two inputs and returns only "ru" or "en". The game's
    /// language wins whenever it is non-blank; the UI culture name is used only when it is blank.
    /// Examples: ("", "ru-RU") gives "ru"; ("English", "ru-RU") gives "en" because the game
    /// language wins; ("", "") and ("German", anything) give "en".
    /// </summary>
    internal static class FirstRunLanguage {
        internal static string Select(string valheimLanguage, string windowsUiCulture) {
            // Whitespace-only counts as blank here, so a game language of "  " falls back to the
            // culture name.
            var primary = string.IsNullOrWhiteSpace(valheimLanguage) ? windowsUiCulture : valheimLanguage;
            if (string.IsNullOrWhiteSpace(primary)) return "en";
            primary = primary.Trim();
            // All checks ignore case. The exact "ru" and the "ru-" / "ru_" prefixes cover culture
            // names such as "ru-RU" and underscore forms, while something like "rus" matches none
            // of them and yields English.
            bool russian = primary.Equals("Russian", StringComparison.OrdinalIgnoreCase) ||
                primary.Equals("Русский", StringComparison.OrdinalIgnoreCase) ||
                primary.Equals("ru", StringComparison.OrdinalIgnoreCase) ||
                primary.StartsWith("ru-", StringComparison.OrdinalIgnoreCase) ||
                primary.StartsWith("ru_", StringComparison.OrdinalIgnoreCase);
            return russian ? "ru" : "en";
        }
    }
    /// <summary>
    /// Wraps the game camera's built-in free-fly mode, found by reflection. While free-fly is on it
    /// can sample the camera transform into a key-frame list and later move the transform along
    /// that list. Photo mode changes the local camera's field of view and can hide the HUD root,
    /// remembering the previous values so they can be put back when it exits.
    /// </summary>
    internal sealed class FreeCamera
    {
        /// <summary>
        /// Samples in recording order, so their Time values only increase; Record clears the list,
        /// and playback needs at least two of them.
        /// </summary>
        private readonly List<KeyFrame> frames = new List<KeyFrame>();
        /// <summary>
        /// Unscaled time at which the current recording began; each key frame stores its time
        /// relative to this, so a path always starts near 0 s.
        /// </summary>
        private float recordStarted;
        /// <summary>
        /// Earliest unscaled time the next sample may be taken; each sample pushes it 0.05 s ahead,
        /// so at most 20 samples a second are stored.
        /// </summary>
        private float nextSample;
        /// <summary>
        /// Unscaled time the replay (or its latest loop) began; replay position is measured from
        /// here.
        /// </summary>
        private float playStarted;
        /// <summary>
        /// Free-fly speed in m/s, written into the camera every Tick while free-fly is on; the
        /// slider keeps it between 2 and 80.
        /// </summary>
        private float speed = 22f;
        /// <summary>
        /// Multiplies elapsed replay time: at 2 a 10 s path plays in 5 s, at 0.25 it takes 40 s.
        /// The slider limits it to 0.25–2.
        /// </summary>
        private float playbackSpeed = 1f;
        private bool recording;
        private bool playing;
        private bool loop;
        /// <summary>
        /// Index of the key frame that starts the segment being interpolated. It only moves forward
        /// while playing and is reset to 0 on replay, loop or record.
        /// </summary>
        private int playIndex;
        /// <summary>
        /// 3600 samples at the 0.05 s spacing give 180 s, the three minutes named in the cap
        /// message.
        /// </summary>
        private const int MaxFrames = 3600;
        /// <summary>
        /// True between TogglePhoto turning photo mode on and StopPhoto; every photo field below is
        /// only meaningful while it is set.
        /// </summary>
        private bool photoMode;
        /// <summary>
        /// Set from the photo-mode toggle; ApplyPhoto hides or restores the HUD to match it.
        /// </summary>
        private bool photoHideHud;
        /// <summary>
        /// Target field of view in degrees, kept inside the slider's 30–100 range.
        /// </summary>
        private float photoFov = 60f;
        /// <summary>
        /// The camera currently given photoFov, paired with photoOriginalFov so that exact camera
        /// gets its own value back.
        /// </summary>
        private Camera photoCamera;
        private float photoOriginalFov;
        /// <summary>
        /// HUD root this class hid, or null. photoHudWasActive keeps its prior state so a HUD that
        /// was already off stays off after restore.
        /// </summary>
        private GameObject photoHiddenHud;
        private bool photoHudWasActive;

        /// <summary>
        /// One camera sample: Time is seconds since recordStarted, Position and Rotation are
        /// world-space values of the camera transform.
        /// </summary>
        private struct KeyFrame { internal float Time; internal Vector3 Position; internal Quaternion Rotation; }

        /// <summary>
        /// Looks up the GameCamera singleton through the reflection bridge, trying the "instance"
        /// member first and "m_instance" second; null when neither is set, such as before a world
        /// loads.
        /// </summary>
        private object CameraInstance() {
            return GameBridge.Get(GameBridge.Type("GameCamera"), "instance") ?? GameBridge.Get(GameBridge.Type("GameCamera"), "m_instance");
        }

        /// <summary>
        /// Returns null when the camera instance is missing or is not a Unity Component, so callers
        /// must check before moving it.
        /// </summary>
        private Transform CameraTransform() {
            Component c = CameraInstance() as Component;
            return c == null ? null : c.transform;
        }

        /// <summary>
        /// Finds the Hud singleton with the same two-name fallback and returns its m_rootObject;
        /// null if either step finds nothing or the value is not a GameObject.
        /// </summary>
        private static GameObject HudRoot() {
            object hud = GameBridge.Get(GameBridge.Type("Hud"), "instance") ?? GameBridge.Get(GameBridge.Type("Hud"), "m_instance");
            return GameBridge.Get(hud, "m_rootObject") as GameObject;
        }

        /// <summary>
        /// Tries three sources in order: the camera instance's m_camera field, then a Camera
        /// component on the same object, then Camera.main. It may still return null when none
        /// exists.
        /// </summary>
        private static Camera LocalCamera() {
            object cameraInstance = GameBridge.Get(GameBridge.Type("GameCamera"), "instance");
            Camera camera = GameBridge.Get(cameraInstance, "m_camera") as Camera;
            if (camera != null) return camera;
            Component cameraComponent = cameraInstance as Component;
            if (cameraComponent != null) return cameraComponent.GetComponent<Camera>();
            return Camera.main;
        }

        /// <summary>
        /// A second call turns photo mode off. Turning it on needs a loaded player and a camera.
        /// The camera's current field of view becomes the value to restore, and the starting photo
        /// value is that clamped to 30–100: 65 stays 65, 120 becomes 100.
        /// </summary>
        internal void TogglePhoto(Plugin plugin) {
            if (photoMode) { StopPhoto(); plugin.ShowInfo(plugin.T("Фоторежим выключен.", "Photo mode disabled.")); return; }
            if (GameBridge.Player() == null) { plugin.Warn(plugin.T("Сначала загрузи мир.", "Load a world first.")); return; }
            photoCamera = LocalCamera();
            if (photoCamera == null) { plugin.Warn(plugin.T("Камера недоступна.", "Camera unavailable.")); return; }
            photoOriginalFov = photoCamera.fieldOfView;
            photoFov = Mathf.Clamp(photoOriginalFov, 30f, 100f);
            photoMode = true;
            ApplyPhoto();
            plugin.ShowInfo(plugin.T("Фоторежим включён.", "Photo mode enabled."));
        }

        /// <summary>
        /// Runs on every Tick and on every draw of the photo controls, so it has to reach the same
        /// end state however often it is called. If the game now returns a different camera, the
        /// old one gets its original field of view back before the new one's current value is
        /// stored as the new original. After that the chosen photo value is written.
        /// </summary>
        private void ApplyPhoto() {
            if (!photoMode) return;
            var current = LocalCamera();
            if (current != photoCamera && current != null) {
                if (photoCamera != null) photoCamera.fieldOfView = photoOriginalFov;
                photoCamera = current;
                photoOriginalFov = current.fieldOfView;
            }
            if (photoCamera != null) photoCamera.fieldOfView = photoFov;
            var hud = HudRoot();
            // Give the HUD back first when the game replaced the HUD object or hiding was switched
            // off. Doing this before the hide step means only one HUD object is ever tracked, and
            // a replaced one is never left hidden.
            if (photoHiddenHud != null && (photoHiddenHud != hud || !photoHideHud)) {
                photoHiddenHud.SetActive(photoHudWasActive);
                photoHiddenHud = null;
            }
            // Hide the current HUD only if none is tracked, and record whether it was active so
            // the restore puts back exactly that state.
            if (photoHideHud && hud != null && photoHiddenHud == null) {
                photoHiddenHud = hud;
                photoHudWasActive = hud.activeSelf;
                hud.SetActive(false);
            }
        }

        /// <summary>
        /// Restores the tracked camera's field of view and the HUD's previous visibility, then
        /// forgets both. When nothing is tracked, the null checks leave it just clearing the flag.
        /// </summary>
        internal void StopPhoto() {
            photoMode = false;
            if (photoCamera != null) photoCamera.fieldOfView = photoOriginalFov;
            photoCamera = null;
            if (photoHiddenHud != null) photoHiddenHud.SetActive(photoHudWasActive);
            photoHiddenHud = null;
        }

        /// <summary>
        /// Draws the photo section under the camera page. Only the enable button shows until photo
        /// mode is on. ApplyPhoto runs at the end so slider, preset and HUD-toggle changes take
        /// effect in the same GUI pass.
        /// </summary>
        private void PhotoControls(Plugin plugin) {
            GUILayout.Space(10);
            GUILayout.Label(plugin.T("ФОТОРЕЖИМ · ЛОКАЛЬНАЯ КАМЕРА", "PHOTO MODE · LOCAL CAMERA"), GUI.skin.box);
            if (GUILayout.Button((photoMode ? "[X] " : "[ ] ") + plugin.T("Включить фоторежим", "Enable photo mode"), GUILayout.Height(30))) TogglePhoto(plugin);
            if (!photoMode) return;
            GUILayout.BeginHorizontal();
            GUILayout.Label(plugin.T("Угол обзора", "Field of view") + ": " + photoFov.ToString("0") + "°", GUILayout.Width(210));
            photoFov = GUILayout.HorizontalSlider(photoFov, 30f, 100f, GUILayout.Width(260));
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("35°")) photoFov = 35f;
            if (GUILayout.Button("60°")) photoFov = 60f;
            if (GUILayout.Button("80°")) photoFov = 80f;
            GUILayout.EndHorizontal();
            photoHideHud = GUILayout.Toggle(photoHideHud, plugin.T("Скрыть стандартный HUD Valheim", "Hide vanilla Valheim HUD"));
            GUILayout.Label(plugin.T("После выключения исходный FOV и видимость HUD восстановятся.", "Original FOV and HUD visibility are restored when you exit photo mode."));
            ApplyPhoto();
        }

        /// <summary>
        /// Reads the camera's m_freeFly field each time it is used; a missing camera, a missing
        /// field or a non-bool value all count as off.
        /// </summary>
        internal bool Enabled { get { object v = GameBridge.Get(CameraInstance(), "m_freeFly"); return v is bool && (bool)v; } }

        /// <summary>
        /// Stops any recording or replay first, so neither carries over into the toggled mode. Then
        /// it asks the game camera to flip free-fly itself. Any exception from the reflected call
        /// becomes a warning toast instead of escaping.
        /// </summary>
        internal void Toggle(Plugin plugin) {
            object cam = CameraInstance();
            if (cam == null) { plugin.Warn(plugin.T("Камера не готова.", "Game camera not ready.")); return; }
            try {
                if (playing || recording) { playing = false; recording = false; }
                GameBridge.Call(cam, "ToggleFreeFly");
                plugin.Report(plugin.T("Свободная камера переключена.", "Free camera toggled."));
            } catch (Exception e) { plugin.Warn("Free camera: " + e.Message); }
        }

        /// <summary>
        /// Photo mode ends on its own once there is no player, for example after leaving the world;
        /// otherwise its settings are applied again. The speed is written on every call while
        /// free-fly is on, so slider moves take effect without a separate apply step.
        /// </summary>
        internal void Tick() {
            if (photoMode) {
                if (GameBridge.Player() == null) StopPhoto(); else ApplyPhoto();
            }
            object cam = CameraInstance();
            if (cam != null && Enabled) GameBridge.Set(cam, "m_freeFlySpeed", speed);
        }

        /// <summary>
        /// Advances recording and replay by one step. Both stop, with a single info toast, as soon
        /// as free-fly is off or there is no player. A missing camera transform skips the step but
        /// does not stop either mode.
        /// </summary>
        internal void TickRecording(Plugin p) {
            if (!Enabled || GameBridge.Player() == null) {
                if (playing || recording) {
                    playing = false;
                    recording = false;
                    p.ShowInfo(p.T("Запись камеры остановлена: свободная камера выключена.", "Camera recording stopped: free camera disabled."));
                }
                return;
            }
            Transform t = CameraTransform();
            if (t == null) return;
            float now = Time.unscaledTime;
            // At most one sample per call, and never closer than 0.05 s apart. If calls come
            // slower than that, the samples are spaced by the call interval instead.
            if (recording && now >= nextSample) {
                nextSample = now + 0.05f;
                frames.Add(new KeyFrame { Time = now - recordStarted, Position = t.position, Rotation = t.rotation });
                // Hitting the cap ends recording but keeps the frames, so the path can still be
                // replayed or exported.
                if (frames.Count >= MaxFrames) {
                    recording = false;
                    p.Report(p.T("Запись ограничена тремя минутами.", "Recording capped at three minutes."));
                }
            }
            // One frame gives no segment to interpolate, so replay is idle until at least two
            // exist.
            if (!playing || frames.Count < 2) return;
            // Elapsed replay time in path seconds, e.g. 4 s after start at speed 0.5 gives 2.0.
            float seconds = (now - playStarted) * playbackSpeed;
            float duration = frames[frames.Count - 1].Time;
            // At the end, looping restarts the clock and the index from 0. Without looping, time
            // is pinned to the last frame so this call still places the camera on the final pose
            // before play stops.
            if (seconds >= duration) {
                if (loop) { playStarted = now; playIndex = 0; seconds = 0f; }
                else { seconds = duration; playing = false; }
            }
            while (playIndex < frames.Count - 2 && frames[playIndex + 1].Time < seconds) playIndex++;
            KeyFrame a = frames[playIndex], b = frames[Math.Min(playIndex + 1, frames.Count - 1)];
            // Fraction across the segment: in the example above, (0.07−0.05)/0.05 = 0.4. The
            // 0.00001 floor avoids dividing by zero when two samples share a time, and Clamp01
            // holds the pose at the segment ends.
            float f = Mathf.Clamp01((seconds - a.Time) / Mathf.Max(0.00001f, b.Time - a.Time));
            t.position = Vector3.Lerp(a.Position, b.Position, f);
            t.rotation = Quaternion.Slerp(a.Rotation, b.Rotation, f);
        }

        /// <summary>
        /// Writes the path as tab-separated text to a fixed file in BepInEx's config folder,
        /// overwriting any earlier export. Every number is formatted with the invariant culture, so
        /// the decimal separator is "." whatever the system locale. Columns are time, position XYZ,
        /// then rotation quaternion XYZW. I/O errors become a warning toast.
        /// </summary>
        private void Export(Plugin p) {
            if (frames.Count < 2) { p.Warn(p.T("Нет записи для экспорта.", "No recorded frames to export.")); return; }
            try {
                string path = Path.Combine(Paths.ConfigPath, "Hackheim_Camera_Path.tsv");
                var lines = new List<string> { "Seconds\tX\tY\tZ\tQX\tQY\tQZ\tQW" };
                foreach (KeyFrame k in frames) lines.Add(k.Time.ToString("F3", System.Globalization.CultureInfo.InvariantCulture) + "\t" + k.Position.x.ToString("F4", System.Globalization.CultureInfo.InvariantCulture) + "\t" + k.Position.y.ToString("F4", System.Globalization.CultureInfo.InvariantCulture) + "\t" + k.Position.z.ToString("F4", System.Globalization.CultureInfo.InvariantCulture) + "\t" + k.Rotation.x.ToString("F5", System.Globalization.CultureInfo.InvariantCulture) + "\t" + k.Rotation.y.ToString("F5", System.Globalization.CultureInfo.InvariantCulture) + "\t" + k.Rotation.z.ToString("F5", System.Globalization.CultureInfo.InvariantCulture) + "\t" + k.Rotation.w.ToString("F5", System.Globalization.CultureInfo.InvariantCulture));
                File.WriteAllLines(path, lines.ToArray());
                p.Report(p.T("Траектория экспортирована: ", "Camera path exported: ") + path);
            } catch (Exception e) { p.Warn(p.T("Ошибка экспорта: ", "Export error: ") + e.Message); }
        }

        /// <summary>
        /// Draws the camera page. GUI.enabled gates the three transport buttons: Record only when
        /// free-fly is on and nothing is running, Stop only while something runs, and Replay only
        /// when idle with at least two frames. GUI.enabled is set back to true before the rest of
        /// the page.
        /// </summary>
        internal void Draw(Plugin plugin) {
            GUILayout.Label(plugin.T("СВОБОДНАЯ КАМЕРА", "FREE CAMERA"));
            if (GUILayout.Button((Enabled ? "[X] " : "[ ] ") + plugin.T("Свободный полёт камеры", "Detached free camera"), GUILayout.Height(28))) Toggle(plugin);
            GUILayout.BeginHorizontal();
            GUILayout.Label(plugin.T("Скорость камеры", "Camera speed") + ": " + speed.ToString("0") + " m/s", GUILayout.Width(230));
            speed = GUILayout.HorizontalSlider(speed, 2f, 80f, GUILayout.Width(260));
            GUILayout.EndHorizontal();
            GUILayout.Space(8); GUILayout.Label(plugin.T("ЗАПИСЬ И ВОСПРОИЗВЕДЕНИЕ ТРАЕКТОРИИ КАМЕРЫ (ТЕСТ)", "CAMERA PATH RECORDING / REPLAY (TEST)"), GUI.skin.box);
            GUILayout.Label(plugin.T("Записывается только движение свободной камеры, а не действия персонажа или изменения мира.", "Records detached camera motion only, never player actions or world changes."));
            GUILayout.BeginHorizontal();
            GUI.enabled = Enabled && !recording && !playing;
            // Starting a recording drops the old path. nextSample equals the start time, so the
            // very next TickRecording stores a frame at time 0.
            if (GUILayout.Button(plugin.T("Начать запись", "Record"))) { frames.Clear(); recordStarted = Time.unscaledTime; nextSample = recordStarted; BeginRecording(); }
            GUI.enabled = recording || playing;
            if (GUILayout.Button(plugin.T("Остановить", "Stop"))) { recording = false; playing = false; plugin.Report(plugin.T("Запись или воспроизведение остановлены.", "Camera recording or playback stopped.")); }
            GUI.enabled = Enabled && !recording && !playing && frames.Count >= 2;
            // Replay starts from the first segment with its clock at the current unscaled time.
            if (GUILayout.Button(plugin.T("Воспроизвести", "Replay"))) { playing = true; playIndex = 0; playStarted = Time.unscaledTime; }
            GUI.enabled = true; GUILayout.EndHorizontal();
            GUILayout.Label(plugin.T("Кадров: ", "Frames: ") + frames.Count + (recording ? plugin.T(" · запись", " · recording") : playing ? plugin.T(" · воспроизведение", " · replaying") : ""));
            GUILayout.BeginHorizontal(); GUILayout.Label(plugin.T("Скорость повтора: ", "Replay speed: ") + playbackSpeed.ToString("0.0") + "×"); playbackSpeed = GUILayout.HorizontalSlider(playbackSpeed, 0.25f, 2f); loop = GUILayout.Toggle(loop, plugin.T("Повторять", "Loop")); GUILayout.EndHorizontal();
            if (GUILayout.Button(plugin.T("Экспортировать траекторию TSV", "Export path TSV"))) Export(plugin);
            PhotoControls(plugin);
        }
        /// <summary>
        /// Clears playing so recording and replay are never both active.
        /// </summary>
        private void BeginRecording() { recording = true; playing = false; playIndex = 0; }
    }

    [BepInPlugin("sellalio.hack.client", "Hackheim Menu", ModVersion)]
    public sealed partial class Plugin : BaseUnityPlugin
    {
        // The newest VersionHistory entry; the update check compares the feed against it.
        internal const string ModVersion = "1.4.7";
        // Opened by the main-menu card's "Support the project" button.
        const string SupportUrl = "https://donatepay.ru/";

        /// <summary>
        /// Set in Awake so other code can reach this plugin without holding a reference.
        /// </summary>
        internal static Plugin Instance { get; private set; }

        internal TerrainEditor terrain; internal BlueprintEditor blueprintEditor; internal MassBuildPlanner massBuildPlanner;
        internal TreePlacer treePlacer; internal FarmPlanner farmPlanner; internal FarmHarvestTools farmHarvestTools;
        internal NpcSpawner npcSpawner; internal WorldControls worldControls; internal WorldMaintenanceTools worldMaintenance;
        internal WorkshopAssistant workshopAssistant; internal StorageAssistant storageAssistant; internal EquipmentLoadouts equipmentLoadouts;
        internal TeleportModule teleport; internal TeleportBookmarks teleportBookmarks; internal TerrainPermissions terrainPermissions;
        internal HostWorldActions hostWorldActions; internal DedicatedAdminRpc dedicatedAdminRpc; internal PeerPresence peerPresence;
        internal LivePositions livePositions; internal WorldDeletionTools worldDeletion; internal MapTools mapTools;
        internal QuickPanel quickPanel; internal QualityGlowControl qualityGlowControl; internal FreeCamera freeCamera;
        internal ModelPreview3D modelPreview; internal ModUpdateNotifier updateNotifier; internal BuildingPreviewCatalog buildingCatalog;
        internal RecipeLootBrowser recipeLoot; internal BackupDiagnostics backups; internal PeerWorldBadge peerBadges;
        Harmony harmony;

        internal ConfigEntry<string> Language, ServerAdminIds, DedicatedAdminDirectory, UpdateManifestUrls;
        internal ConfigEntry<bool> God, Stamina, InfiniteEitr, Fly, InfiniteItems, FreeCraft, FreeBuild, ESP, SpeedEnabled, OneHitKill,
            OneHitStructures, OutgoingDamageEnabled, IncomingDamageEnabled, SkillXPEnabled, InfiniteAdrenaline, InfiniteBuffs,
            InfiniteFoodBuffs, InfiniteWeaponBuffs, InfiniteOtherBuffs, AdminMode, TerrainArmed, TerrainPreview, HideQualityGlow,
            AnimateWindow, AllowGuestTerrainEdits, AllowGuestBlueprints, AllowGuestCreatures, AllowGuestRecon, AllowGuestCombat;
        internal ConfigEntry<int> WindowWidthSetting, WindowHeightSetting;
        internal ConfigEntry<float> AnimationSpeed, SpeedFactor, FlightSpeed;
        internal ConfigEntry<KeyboardShortcut> MenuKey, MapKey, QuickPanelKey, TerrainDisableKey, TerrainKey, TerrainUndoKey, TerrainRedoKey,
            BlueprintCancelKey, BlueprintUndoKey, BlueprintRedoKey, BlueprintCopyModeKey, BlueprintCaptureStepKey, BlueprintRotateLeftKey,
            BlueprintRotateRightKey, BlueprintDragRotateKey, BuildKey, MobTargetKey, MobRadiusKey, FarmModeKey, FarmAnchorKey, FarmBatchPlantKey,
            MassModeKey, MassCornerAKey, MassCornerBKey, MassExecuteKey, MassUndoKey, MassRedoKey, MassRotateSelectionKey, MassDragKey,
            TreesModeKey, TreePlantKey, ArenaModeKey, ArenaPointAKey, ArenaPointBKey, ArenaCenterKey, ArenaCornerKey, ArenaCircleDragKey,
            MarkerPointPrimaryKey, MarkerPointSecondaryKey, MarkerPointCenterKey, CameraKey, PhotoModeKey, BookmarkSaveKey, BookmarkTeleportKey,
            LoadoutSaveKey, LoadoutApplyKey, QualityGlowKey, StorageSearchKey, StorageStackKey, GroundItemsDeleteKey, TargetDeleteModeKey,
            AreaDeleteStepKey, AreaDeleteResetKey, AreaDeleteExecuteKey, TargetDeleteKey;

        // Window, navigation and input state shared by Update and the window.
        internal bool showing; Rect window; bool resizingWindow; Vector2 resizeMouseStart, resizeWindowStart;
        /// <summary>
        /// capture is the hotkey entry waiting for a new key. While it is non-null, CaptureKey
        /// consumes input events and BlocksGameInput reports true.
        /// </summary>
        ConfigEntry<KeyboardShortcut> capture; internal int suppressGameEscapeFrame; float menuOpenFraction;
        /// <summary>
        /// One remembered sub-page per top category; eight entries for the eight tabs.
        /// </summary>
        int selectedCategory; readonly int[] selectedSub = new int[8]; int terrainSubtab;
        /// <summary>
        /// Whether the cursor is being held for the menu, plus the cursor visibility and lock state
        /// to give back afterwards.
        /// </summary>
        bool cursorHeld, savedCursorVisible; CursorLockMode savedCursorLock;
        float nextHotkeyError, nextTick, nextVisualPreviewTick, nextGuiError, nextPlayerRefresh, nextUpdateAnnouncementAt, supportWelcomeNextCheck, nextAchievementCheck, nextHostLookup;
        string lastStatus = ""; bool? achievementState; string hostName = "";
        bool profileReminderVisible, profileReminderShownThisLaunch; float profileReminderShownAt; object knownPlayer;
        // Teleport tab and permission panel.
        List<TeleportModule.Target> connectedPlayers = new List<TeleportModule.Target>(); Vector2 playersScroll;
        string teleportSelection = "", pendingForceName = ""; float pendingForceUntil;
        /// <summary>
        /// Peer ids for permission and admin-grant actions that wait for a second confirming click,
        /// with matching expiry times.
        /// </summary>
        long selectedPermissionPeer, pendingAllGrantsPeer, pendingAdminPeer; bool pendingAllGrantsValue, pendingAdminGrantValue;
        float pendingAllGrantsUntil, pendingAdminGrantUntil;
        // Toasts: the confirmation/info/warning toast, the work toast and their shared screen position.
        string confirmationToast = ""; float confirmationToastUntil, confirmationToastStarted; bool confirmationInfo, confirmationWarning;
        bool workActive, workFailed; string workTitle = "", workPhase = ""; int workDone, workTotal; float workFraction, workStarted, workCompletedAt;
        float toastDrawX, toastDrawY, toastLastPositionTime; bool toastDrawPositionValid;
        bool supportWelcomeShownThisLaunch, supportWelcomeVisible, supportWelcomeMenuIsSafe, supportWelcomeClosing;
        float supportWelcomeMenuReadySince = -1f, supportWelcomeOpenedAt, supportWelcomeCloseStarted; string dismissedStartupUpdateKey = "";
        // Built by Styles() and EnsureToastArt(), destroyed in OnDestroy.
        Texture2D bg, red, dark, panel, soft, boxOn, boxOff, boxHot, runeWatermark, whiteDot, toastBackground, toastShadow;
        Texture2D[] tabIcons, cornerArt;
        GUIStyle label, header, tiny, statusStyle, checkboxText, tabTitleStyle, watermarkStyle, creatorStyle, transparentWindowStyle;
        // The player's own movement and flight values, read once per player object so "off" restores them.
        static readonly string[] SpeedFields = { "m_walkSpeed", "m_speed", "m_runSpeed", "m_swimSpeed" }, FlyFields = { "m_flySlowSpeed", "m_flyFastSpeed" };
        /// <summary>
        /// The player objects whose base values are currently stored, and the last factor written.
        /// −1 is never a real factor, so it forces the next write.
        /// </summary>
        object speedPlayer, flyPlayer; float[] baseSpeeds, baseFly; float lastFactor = -1f, lastFlyFactor = -1f;

        /// <summary>
        /// Order matters here: Instance is set first, config entries are bound before the modules
        /// are created (QuickPanel and the marker settings bind their own entries from Config),
        /// change handlers are attached after all entries exist, and Harmony patches are installed
        /// last.
        /// </summary>
        void Awake()
        {
            Instance = this;
            Language = Config.Bind("General", "Language", "", "ru or en. Left blank, it is chosen once from the game language (else the Windows UI language).");
            // Chosen once: a later change of the game's language must not override the player's pick.
            if (Language.Value != "ru" && Language.Value != "en") Language.Value = FirstRunLanguage.Select(GameLanguage(), System.Globalization.CultureInfo.CurrentUICulture.Name);
            // Each call goes through GameplaySwitch, which forces the stored value to false, so
            // every launch starts with these off whatever the config file says.
            God = GameplaySwitch("God"); Stamina = GameplaySwitch("Stamina"); InfiniteEitr = GameplaySwitch("InfiniteEitr"); Fly = GameplaySwitch("Fly");
            InfiniteItems = GameplaySwitch("InfiniteItems"); FreeCraft = GameplaySwitch("FreeCraft"); FreeBuild = GameplaySwitch("FreeBuild"); ESP = GameplaySwitch("ESP");
            SpeedEnabled = GameplaySwitch("SpeedEnabled"); OneHitKill = GameplaySwitch("OneHitKill"); OneHitStructures = GameplaySwitch("OneHitStructures");
            OutgoingDamageEnabled = GameplaySwitch("OutgoingDamageEnabled"); IncomingDamageEnabled = GameplaySwitch("IncomingDamageEnabled");
            SkillXPEnabled = GameplaySwitch("SkillXPEnabled"); InfiniteAdrenaline = GameplaySwitch("InfiniteAdrenaline"); InfiniteBuffs = GameplaySwitch("InfiniteBuffs");
            InfiniteFoodBuffs = GameplaySwitch("InfiniteFoodBuffs"); InfiniteWeaponBuffs = GameplaySwitch("InfiniteWeaponBuffs");
            InfiniteOtherBuffs = GameplaySwitch("InfiniteOtherBuffs"); AdminMode = GameplaySwitch("AdminMode");
            // Unlike the switches, speed factor and flight speed keep their saved values between
            // launches.
            SpeedFactor = Config.Bind("Gameplay", "SpeedFactor", 2f, "Movement speed multiplier while SpeedEnabled is on.");
            FlightSpeed = Config.Bind("Gameplay", "FlightSpeed", 20f, "Flight speed while Fly is on.");
            TerrainArmed = Config.Bind("Terrain", "TerrainArmed", false, ""); TerrainPreview = Config.Bind("Terrain", "TerrainPreview", false, "");
            HideQualityGlow = Config.Bind("Interface", "HideQualityGlow", false, "");
            AnimateWindow = Config.Bind("Interface", "AnimateWindow", true, ""); AnimationSpeed = Config.Bind("Interface", "AnimationSpeed", 1f, "0.5 to 3.");
            // Defaults give a 980×640 window. The minimums named in the descriptions are enforced
            // when the window rect is built below, not on the config values themselves.
            WindowWidthSetting = Config.Bind("Interface", "WindowWidth", 980, "At least 790."); WindowHeightSetting = Config.Bind("Interface", "WindowHeight", 640, "At least 530.");
            AllowGuestTerrainEdits = Config.Bind("Server", "AllowGuestTerrainEdits", false, ""); AllowGuestBlueprints = Config.Bind("Server", "AllowGuestBlueprints", false, "");
            AllowGuestCreatures = Config.Bind("Server", "AllowGuestCreatures", false, ""); AllowGuestRecon = Config.Bind("Server", "AllowGuestRecon", false, "");
            AllowGuestCombat = Config.Bind("Server", "AllowGuestCombat", false, "");
            ServerAdminIds = Config.Bind("Server", "ServerAdminIds", "", "Platform ids with every grant, separated by commas, semicolons or new lines.");
            DedicatedAdminDirectory = Config.Bind("Server", "DedicatedAdminDirectory", "", "Folder of the dedicated server's adminlist.txt. Blank: -savedir, else the game's data folder.");
            UpdateManifestUrls = Config.Bind("Updates", "ManifestUrls", "https://drive.usercontent.google.com/download?id={id}&export=download&confirm=t https://drive.google.com/uc?export=download&id={id}&confirm=t",
                "Addresses tried in turn for each update manifest, separated by spaces; {id} stands for the manifest's file id.");
            // Default combinations use only left-side modifiers; CaptureKey can store right-side
            // ones as well.
            KeyCode shift = KeyCode.LeftShift, alt = KeyCode.LeftAlt, ctrl = KeyCode.LeftControl;
            // BindKey without a key leaves the action unbound by default, so only the shortcuts
            // given a KeyCode do anything until the player assigns one.
            MenuKey = BindKey("MenuKey", KeyCode.F1); MapKey = BindKey("MapKey"); QuickPanelKey = BindKey("QuickPanelKey");
            TerrainDisableKey = BindKey("TerrainDisableKey", KeyCode.F3); TerrainKey = BindKey("TerrainKey", KeyCode.Mouse0, shift);
            TerrainUndoKey = BindKey("TerrainUndoKey"); TerrainRedoKey = BindKey("TerrainRedoKey");
            BlueprintCancelKey = BindKey("BlueprintCancelKey", KeyCode.F11, ctrl);
            BlueprintUndoKey = BindKey("BlueprintUndoKey", KeyCode.Z, ctrl, shift); BlueprintRedoKey = BindKey("BlueprintRedoKey", KeyCode.Y, ctrl, shift);
            BlueprintCopyModeKey = BindKey("BlueprintCopyModeKey", KeyCode.F8); BlueprintCaptureStepKey = BindKey("BlueprintCaptureStepKey", KeyCode.Mouse0, shift);
            BlueprintRotateLeftKey = BindKey("BlueprintRotateLeftKey", KeyCode.LeftArrow, alt); BlueprintRotateRightKey = BindKey("BlueprintRotateRightKey", KeyCode.RightArrow, alt);
            BlueprintDragRotateKey = BindKey("BlueprintDragRotateKey", KeyCode.Mouse1, shift); BuildKey = BindKey("BuildKey", KeyCode.Mouse0, shift);
            MobTargetKey = BindKey("MobTargetKey"); MobRadiusKey = BindKey("MobRadiusKey");
            FarmModeKey = BindKey("FarmModeKey", KeyCode.F4); FarmAnchorKey = BindKey("FarmAnchorKey", KeyCode.Mouse0); FarmBatchPlantKey = BindKey("FarmBatchPlantKey", KeyCode.Mouse0, shift);
            MassModeKey = BindKey("MassModeKey", KeyCode.F9); MassCornerAKey = BindKey("MassCornerAKey"); MassCornerBKey = BindKey("MassCornerBKey");
            MassExecuteKey = BindKey("MassExecuteKey"); MassUndoKey = BindKey("MassUndoKey"); MassRedoKey = BindKey("MassRedoKey");
            MassRotateSelectionKey = BindKey("MassRotateSelectionKey", KeyCode.Mouse1, shift); MassDragKey = BindKey("MassDragKey", alt, ctrl);
            TreesModeKey = BindKey("TreesModeKey", KeyCode.F12); TreePlantKey = BindKey("TreePlantKey", KeyCode.Mouse0, shift);
            ArenaModeKey = BindKey("ArenaModeKey"); ArenaPointAKey = BindKey("ArenaPointAKey"); ArenaPointBKey = BindKey("ArenaPointBKey"); ArenaCenterKey = BindKey("ArenaCenterKey");
            ArenaCornerKey = BindKey("ArenaCornerKey", KeyCode.Mouse0, alt); ArenaCircleDragKey = BindKey("ArenaCircleDragKey", KeyCode.Mouse0, alt, shift);
            MarkerPointPrimaryKey = BindKey("MarkerPointPrimaryKey", KeyCode.Mouse0, shift); MarkerPointSecondaryKey = BindKey("MarkerPointSecondaryKey", KeyCode.Mouse1, shift);
            MarkerPointCenterKey = BindKey("MarkerPointCenterKey", KeyCode.Mouse2, shift);
            CameraKey = BindKey("CameraKey"); PhotoModeKey = BindKey("PhotoModeKey"); BookmarkSaveKey = BindKey("BookmarkSaveKey"); BookmarkTeleportKey = BindKey("BookmarkTeleportKey");
            LoadoutSaveKey = BindKey("LoadoutSaveKey"); LoadoutApplyKey = BindKey("LoadoutApplyKey"); QualityGlowKey = BindKey("QualityGlowKey");
            StorageSearchKey = BindKey("StorageSearchKey"); StorageStackKey = BindKey("StorageStackKey");
            GroundItemsDeleteKey = BindKey("GroundItemsDeleteKey", KeyCode.L); TargetDeleteModeKey = BindKey("TargetDeleteModeKey");
            AreaDeleteStepKey = BindKey("AreaDeleteStepKey", KeyCode.Mouse0, alt, shift); AreaDeleteResetKey = BindKey("AreaDeleteResetKey", KeyCode.Mouse1, shift);
            AreaDeleteExecuteKey = BindKey("AreaDeleteExecuteKey"); TargetDeleteKey = BindKey("TargetDeleteKey", KeyCode.Mouse0, shift);
            // Math.Max applies the size floors: a saved width of 700 still opens 790 wide. The
            // window always starts at (40, 40); only its size comes from config.
            window = new Rect(40f, 40f, Mathf.Max(790, WindowWidthSetting.Value), Mathf.Max(530, WindowHeightSetting.Value));

            terrain = new TerrainEditor(); blueprintEditor = new BlueprintEditor(); massBuildPlanner = new MassBuildPlanner(); treePlacer = new TreePlacer();
            farmPlanner = new FarmPlanner(); farmHarvestTools = new FarmHarvestTools(); npcSpawner = new NpcSpawner(); worldControls = new WorldControls();
            worldMaintenance = new WorldMaintenanceTools(); workshopAssistant = new WorkshopAssistant(); storageAssistant = new StorageAssistant();
            equipmentLoadouts = new EquipmentLoadouts(); teleport = new TeleportModule(); teleportBookmarks = new TeleportBookmarks();
            terrainPermissions = new TerrainPermissions(); hostWorldActions = new HostWorldActions(); dedicatedAdminRpc = new DedicatedAdminRpc();
            peerPresence = new PeerPresence(); livePositions = new LivePositions(); worldDeletion = new WorldDeletionTools(); mapTools = new MapTools();
            quickPanel = new QuickPanel(Config); qualityGlowControl = new QualityGlowControl(); freeCamera = new FreeCamera(); modelPreview = new ModelPreview3D();
            updateNotifier = new ModUpdateNotifier(); buildingCatalog = new BuildingPreviewCatalog(); recipeLoot = new RecipeLootBrowser();
            backups = new BackupDiagnostics(); peerBadges = new PeerWorldBadge();
            // The marker palette binds its own entries from the same Config, so its values are
            // saved with the rest.
            VisualMarkers = new MarkerVisualSettings(Config);

            // Only the three switches with a game-side state are written to the player; the others that act are read where
            // they act. Sixteen (Stamina, InfiniteEitr, InfiniteItems, FreeCraft, ESP, OneHitKill, OneHitStructures, the damage/XP/buff
            // switches, AdminMode) are read nowhere: they are bound so that DisableAllGameplayFeatures turns them off.
            God.SettingChanged += (s, e) => GameBridge.GodMode(God.Value);
            // Switching flight on or off also rescales the fly speeds, so the fast speed follows
            // FlightSpeed only while Fly is on.
            Fly.SettingChanged += (s, e) => { GameBridge.Flight(Fly.Value); ApplyFlightSpeed(); };
            FreeBuild.SettingChanged += (s, e) => GameBridge.NoPlacementCost(FreeBuild.Value);
            FlightSpeed.SettingChanged += (s, e) => ApplyFlightSpeed();
            SpeedEnabled.SettingChanged += (s, e) => ApplySpeed();
            SpeedFactor.SettingChanged += (s, e) => ApplySpeed();

            // The same id string serves both as the plugin GUID and as the Harmony instance id.
            harmony = new Harmony("sellalio.hack.client");
            Patches.Install(harmony);
            TerrainHook.Install(harmony);
        }

        // Gameplay switches reset on every launch (1.1.17); hotkeys, profiles and server grants persist.
        ConfigEntry<bool> GameplaySwitch(string name) { var e = Config.Bind("Gameplay", name, false, ""); e.Value = false; return e; }
        /// <summary>
        /// KeyCode.None gives KeyboardShortcut.Empty, an unbound entry. Otherwise the main key plus
        /// any modifiers become the default, e.g. BindKey("X", KeyCode.Z, ctrl, shift) defaults to
        /// Ctrl+Shift+Z.
        /// </summary>
        ConfigEntry<KeyboardShortcut> BindKey(string name, KeyCode main = KeyCode.None, params KeyCode[] modifiers) =>
            Config.Bind("Hotkeys", name, main == KeyCode.None ? KeyboardShortcut.Empty : new KeyboardShortcut(main, modifiers), "");

        /// <summary>
        /// Asks the game's Localization singleton for the selected language by reflection. A
        /// missing method gives null, which FirstRunLanguage treats as blank; other exceptions are
        /// not caught here.
        /// </summary>
        static string GameLanguage()
        {
            try { return GameBridge.Call(GameBridge.Get(GameBridge.Type("Localization"), "instance"), "GetSelectedLanguage") as string; }
            catch (MissingMethodException) { return null; }
        }

        /// <summary>
        /// Any stored value other than "ru" means English, and T picks between its two strings on
        /// each call, so a language switch shows on the next draw.
        /// </summary>
        internal bool RU => Language.Value == "ru";
        internal string T(string ru, string en) => RU ? ru : en;

        /// <summary>
        /// Report only sets the status line at the bottom of the window and writes to the log; it
        /// shows no toast.
        /// </summary>
        internal void Report(string message) { lastStatus = message; Logger.LogInfo(message); }
        /// <summary>
        /// Warnings get a 5 s warning-styled toast and a log line. ShowInfo gives a 5 s info toast
        /// with no log line, and ShowConfirmation gives a 10 s plain toast.
        /// </summary>
        internal void Warn(string message) { Toast(message, 5f, false, true); Logger.LogWarning(message); }
        internal void ShowInfo(string message) => Toast(message, 5f, true, false);
        internal void ShowConfirmation(string message) => Toast(message, 10f, false, false);
        /// <summary>
        /// Clearing both text and expiry hides the current toast at once.
        /// </summary>
        internal void ClearConfirmationToast() { confirmationToast = ""; confirmationToastUntil = 0f; }
        internal void LogInternalWarning(string message) => Logger.LogWarning(message);
        /// <summary>
        /// There is one toast slot: a new message replaces whatever was showing and restarts its
        /// timer from the current unscaled time.
        /// </summary>
        void Toast(string message, float seconds, bool info, bool warning)
        {
            confirmationToast = message; confirmationInfo = info; confirmationWarning = warning;
            confirmationToastStarted = Time.unscaledTime; confirmationToastUntil = Time.unscaledTime + seconds;
        }

        internal bool IsWorkActive => workActive;
        /// <summary>
        /// Starts a progress job from zero with no completion time; a later BeginWork replaces any
        /// job still shown.
        /// </summary>
        internal void BeginWork(string title, string phase, int total)
        {
            workActive = true; workFailed = false; workTitle = title; workPhase = phase; workDone = 0; workTotal = total;
            workFraction = 0f; workStarted = Time.unscaledTime; workCompletedAt = 0f;
        }
        internal void UpdateWork(string phase, int done, int total, float fraction = -1f)
        {
            workPhase = phase; workDone = done; workTotal = total;
            // An explicit fraction wins; otherwise done/total is used, and 0 when total is 0.
            // Example: done 3 of 12 gives 0.25. The result is clamped, so values outside 0–1 are
            // held at the ends.
            workFraction = Mathf.Clamp01(fraction >= 0f ? fraction : total > 0 ? (float)done / total : 0f);
        }
        internal void EndWork(bool success, string message)
        {
            // Without a running job the toast keeps whatever it last showed; the message still reaches the status line.
            if (workActive)
            {
                // On failure the done count and fraction stay where the job stopped; on success
                // both are set to complete.
                workActive = false; workFailed = !success; workPhase = message; workCompletedAt = Time.unscaledTime;
                if (success) { workDone = workTotal; workFraction = 1f; }
            }
            Report(message);
        }
        internal void CancelWork(string message) => EndWork(false, message);

        internal bool IsSwitchingVisualTool { get; private set; }
        /// <summary>
        /// Turns off every visual tool except the named one ("terrain", "blueprint", "copy",
        /// "mass", "trees", "farm" or "arena"). Any other name turns them all off. The finally
        /// block clears the flag even if a tool throws.
        /// </summary>
        internal void ActivateVisualTool(string tool)
        {
            // The tools switched off here call back into this on their way; the flag keeps that from recursing
            // and lets them skip their own "disabled" toasts.
            if (IsSwitchingVisualTool) return;
            IsSwitchingVisualTool = true;
            try
            {
                // The terrain tool counts as active when it is armed, previewing or visible, so
                // all three states are cleared together.
                if (tool != "terrain" && (TerrainArmed.Value || TerrainPreview.Value || terrain.Visible)) terrain.SetMode(this, false);
                if (tool != "blueprint" && blueprintEditor.ModeEnabled) blueprintEditor.SetMode(this, false);
                if (tool != "copy" && blueprintEditor.CopyModeEnabled) blueprintEditor.SetCopyMode(this, false);
                if (tool != "mass" && massBuildPlanner.ModeEnabled) massBuildPlanner.SetMode(this, false);
                if (tool != "trees" && treePlacer.ModeEnabled) treePlacer.SetMode(this, false);
                if (tool != "farm" && farmPlanner.IsVisible) farmPlanner.SetMode(false);
                if (tool != "arena" && npcSpawner.ArenaModeEnabled) npcSpawner.SetArenaMode(this, false);
            }
            finally { IsSwitchingVisualTool = false; }
        }
        /// <summary>
        /// Shows the enabled/disabled toast for a tool. The English name gets its first letter
        /// capitalised, so "mass building" reads "Mass building mode enabled."; an empty name is
        /// left as it is.
        /// </summary>
        internal void NotifyVisualMode(string ruGenitive, string en, bool enabled)
        {
            // A tool switched off by another one stays quiet, so only the new tool's toast shows.
            if (!enabled && IsSwitchingVisualTool) return;
            string english = en.Length > 0 ? char.ToUpperInvariant(en[0]) + en.Substring(1) : en;
            ShowInfo(enabled ? T("Режим " + ruGenitive + " включён.", english + " mode enabled.") : T("Режим " + ruGenitive + " выключен.", english + " mode disabled."));
        }

        /// <summary>
        /// Opens the 3D viewer for a prefab. A failed open only logs the viewer's diagnostic and
        /// shows nothing to the player.
        /// </summary>
        internal void ShowModelPreview(GameObject prefab, string title, Color? accent = null)
        {
            // Without an accent the viewer's own caption colour comes back, so a creature's group colour doesn't linger.
            modelPreview.SetAccent(accent ?? new Color(1f, 0.78f, 0.8f));
            string diagnostic;
            if (!modelPreview.Open(prefab, title, out diagnostic)) Logger.LogWarning("Hackheim 3D preview: " + diagnostic);
        }
        internal void HideModelPreview() => modelPreview.Close();
        internal MarkerVisualSettings VisualMarkers { get; private set; }
        /// <summary>
        /// Saving the palette writes the whole config file, not just the marker entries.
        /// </summary>
        internal void SaveVisualSettings() { Config.Save(); ShowInfo(T("Палитра сохранена.", "Palette saved.")); }

        internal TerrainPermissions TerrainAccess => terrainPermissions;
        internal HostWorldActions HostActions => hostWorldActions;
        internal TerrainEditor TerrainController => terrain;
        internal BlueprintEditor BlueprintController => blueprintEditor;
        internal WorldControls WorldManager => worldControls;
        internal TeleportModule TeleportAccess => teleport;
        internal LivePositions LivePositions => livePositions;
        // Allowed() already answers true for the world owner.
        internal bool CanEditTerrain => terrainPermissions.CanEdit;
        internal bool CanPlaceBlueprint => terrainPermissions.CanBlueprint;
        internal bool CanSpawnNpc => terrainPermissions.CanCreature;
        /// <summary>
        /// Stays true while the window is fading out, so input is not handed back to the game
        /// mid-animation.
        /// </summary>
        internal bool BlocksGameInput => showing || menuOpenFraction > 0f || capture != null || profileReminderVisible;
        internal void OnServerArenaSeriesResult(string message) => npcSpawner.OnServerSeriesResult(message);
        internal bool HasHackheimBadge(string playerName) => peerPresence.Has(playerName) || terrainPermissions.IsHackheimPlayerName(playerName);
        /// <summary>
        /// An empty name is never the host. The host name is looked up at most once per second and
        /// the cached value is used in between, comparing case-insensitively.
        /// </summary>
        internal bool IsHostPlayer(string playerName)
        {
            if (string.IsNullOrEmpty(playerName)) return false;
            if (Time.unscaledTime >= nextHostLookup) { nextHostLookup = Time.unscaledTime + 1f; hostName = HostName(); }
            return string.Equals(playerName, hostName, StringComparison.OrdinalIgnoreCase);
        }
        string HostName()
        {
            // A dedicated server has no local player and so no host name.
            if (GameBridge.IsWorldOwner()) return teleport.OwnName;
            // A guest knows the host only as the server's peer id: the host is the player whose character it owns.
            try
            {
                // The server's peer id is taken from the current routing; 0 or a missing player
                // list means no host can be named.
                long server = TerrainPermissions.ServerPeer(TerrainPermissions.CurrentRouted());
                object net = GameBridge.Get(GameBridge.Type("ZNet"), "instance") ?? GameBridge.Get(GameBridge.Type("ZNet"), "m_instance");
                if (server == 0L || !(GameBridge.Call(net, "GetPlayerList") is System.Collections.IEnumerable players)) return "";
                foreach (object p in players)
                {
                    // Reads the character id's user id, trying the "UserID" name before
                    // "m_userID".
                    object id = GameBridge.Get(p, "m_characterID"), user = GameBridge.Get(id, "UserID") ?? GameBridge.Get(id, "m_userID");
                    // The player whose character belongs to the server peer is the host; the first
                    // match wins.
                    if (user != null && Convert.ToInt64(user) == server) return Convert.ToString(GameBridge.Get(p, "m_name"));
                }
            }
            catch (MissingMethodException) { }
            // Empty string means unknown, and IsHostPlayer then matches nobody, since empty names
            // are rejected there.
            return "";
        }

        /// <summary>
        /// The online list is replaced as a whole and the next refresh is scheduled one second
        /// later.
        /// </summary>
        void RefreshPlayers() { nextPlayerRefresh = Time.unscaledTime + 1f; connectedPlayers = teleport.GetOnlinePlayers(); }

        /// <summary>
        /// Tracks the current player object. The settings reminder appears once per launch, on the
        /// first frame a player exists, and closes after 10 s or when the player goes away.
        /// </summary>
        void CheckWorldEntryReminder()
        {
            object player = GameBridge.Player();
            // A new player object (world entry, respawn) starts with the game's own values, so the switches are written again.
            if (player != knownPlayer) { knownPlayer = player; if (player != null) ApplyPlayerSwitches(); }
            if (player != null && !profileReminderShownThisLaunch)
            {
                // Both flags are set together: the reminder shows now and will not show again this
                // launch.
                profileReminderShownThisLaunch = profileReminderVisible = true;
                profileReminderShownAt = Time.unscaledTime;
            }
            if (profileReminderVisible && (player == null || Time.unscaledTime - profileReminderShownAt >= 10f)) profileReminderVisible = false;
        }
        /// <summary>
        /// Any answer closes the reminder. Yes also opens the menu if it is hidden and jumps to the
        /// Settings category.
        /// </summary>
        void RespondToProfileReminder(bool yes)
        {
            profileReminderVisible = false;
            if (!yes) return;
            if (!showing) ToggleMenuVisibility();
            selectedCategory = SettingsCategory;
        }
        void TrackAchievementStatus()
        {
            // ReadState reflects over the profile, so it runs every two seconds rather than every frame.
            if (Time.unscaledTime < nextAchievementCheck) return;
            nextAchievementCheck = Time.unscaledTime + 2f;
            achievementState = AchievementOptIn.ReadState();
        }

        /// <summary>
        /// Writes all three game-side switches and both speed scalings, used whenever a new player
        /// object appears.
        /// </summary>
        void ApplyPlayerSwitches()
        {
            GameBridge.GodMode(God.Value); GameBridge.Flight(Fly.Value); GameBridge.NoPlacementCost(FreeBuild.Value);
            ApplyFlightSpeed(); ApplySpeed();
        }
        /// <summary>
        /// Base speeds are read once per player object and every write is base × factor, so the
        /// factor never compounds. Example: a base run speed of 7 with factor 2 writes 14, and
        /// switching off writes 7 back. An unchanged factor skips the writes.
        /// </summary>
        void ApplySpeed()
        {
            object player = GameBridge.Player();
            if (player == null) return;
            if (player != speedPlayer) { speedPlayer = player; baseSpeeds = ReadFloats(player, SpeedFields); lastFactor = -1f; }
            float factor = SpeedEnabled.Value ? SpeedFactor.Value : 1f;
            if (factor == lastFactor) return;
            lastFactor = factor;
            for (int i = 0; i < SpeedFields.Length; i++) GameBridge.Set(player, SpeedFields[i], baseSpeeds[i] * factor);
        }
        /// <summary>
        /// Example: base slow 5 and fast 20 with FlightSpeed 30 give factor 1.5, writing 7.5 and
        /// 30. With Fly off, or a non-positive base fast speed, the factor is 1 and the base values
        /// return.
        /// </summary>
        void ApplyFlightSpeed()
        {
            object player = GameBridge.Player();
            if (player == null) return;
            if (player != flyPlayer) { flyPlayer = player; baseFly = ReadFloats(player, FlyFields); lastFlyFactor = -1f; }
            // Both fly speeds keep the game's ratio; the fast one becomes FlightSpeed.
            float factor = Fly.Value && baseFly[1] > 0f ? FlightSpeed.Value / baseFly[1] : 1f;
            if (factor == lastFlyFactor) return;
            lastFlyFactor = factor;
            for (int i = 0; i < FlyFields.Length; i++) GameBridge.Set(player, FlyFields[i], baseFly[i] * factor);
        }
        /// <summary>
        /// One value per field in the same order as the field list, so the indexes line up with
        /// SpeedFields or FlyFields.
        /// </summary>
        float[] ReadFloats(object player, string[] fields) => fields.Select(f => AsFloat(GameBridge.Get(player, f))).ToArray();

        // Category order is fixed by the hotkey gates in Plugin.Update.cs: 2 = Building, 4 = Creatures.
        // The seven categories come first; Settings is the last tab.
        const int SettingsCategory=7;
        /// <summary>
        /// Scroll position per page key, so each page keeps its own place when revisited.
        /// </summary>
        readonly Dictionary<int,Vector2> pageScroll=new Dictionary<int,Vector2>();
        // The page is latched on the Layout event, so a click in a later pass of the same frame
        // cannot make the Repaint pass draw different controls than Layout measured.
        int shownCategory=-1,shownSub,shownTerrain,lastPageKey=-1,hotkeyGroup=-1;
        /// <summary>
        /// combatRadius is the cleanup radius in whole metres (5–150); windowAlpha is the eased
        /// open fraction used by the window's fade.
        /// </summary>
        float combatRadius=50f,windowAlpha;
        string buffResult="",adminTarget="";long dedicatedSelection;
        GUIStyle tabStyle,tabOnStyle,sideOnStyle,modeStyle,badgeStyle,crownStyle;

        /// <summary>
        /// Styles come first because everything after uses them. A pending key capture is handled
        /// before any widget so it can consume the key or click first. Tool previews, arena HUD and
        /// badges draw on every pass; the main window only while open or still fading.
        /// </summary>
        void DrawGuiInternal(){
            Styles();
            if(capture!=null)CaptureKey();
            terrain.DrawPreview();blueprintEditor.DrawPreview();massBuildPlanner.DrawPreview();treePlacer.DrawPreview();farmPlanner.DrawPreview();worldDeletion.DrawPreview();
            npcSpawner.DrawArenaHud(this);peerBadges.Draw(this);
            if(quickPanel.Enabled!=null&&quickPanel.Enabled.Value)quickPanel.Draw(this);
            if(profileReminderVisible)DrawProfileReminder();
            if(showing||menuOpenFraction>0.001f){
                // SmoothStep eases the linear open fraction, so the fade starts and ends slowly.
                windowAlpha=Mathf.SmoothStep(0f,1f,menuOpenFraction);
                // The window slides up 24 px while it fades in; only the settled, open window
                // takes the dragged position back.
                Rect r=new Rect(window.x,window.y+24f*(1f-windowAlpha),window.width,window.height);
                // A fixed window id lets Unity treat this as the same window from pass to pass.
                Rect moved=GUI.Window(0x48484D,r,DrawWindow,"",transparentWindowStyle);
                // Taking the position back only when fully open and not resizing keeps the
                // slide-in offset from being saved as a drag.
                if(showing&&windowAlpha>=.999f&&!resizingWindow){window.x=moved.x;window.y=moved.y;}
                modelPreview.Draw(this,window);
            }
            DrawStartupUpdateNotice();DrawSupportWelcome();DrawConfirmationToast();
        }

        /// <summary>
        /// The order of this array defines category indexes, so Settings must stay at index 7 to
        /// match SettingsCategory.
        /// </summary>
        string[] CategoryNames()=>new[]{T("Игрок","Player"),T("Предметы","Items"),T("Строительство","Building"),T("Мир","World"),T("Существа","Creatures"),T("Телепорт","Teleport"),T("Прочее","Misc"),T("Настройки","Settings")};
        /// <summary>
        /// Category 5 (Teleport) has no sub-pages and gets an empty array, which makes the window
        /// drop the side column.
        /// </summary>
        string[] SubNames(int cat){
            switch(cat){
                case 0:return new[]{T("Основное","General"),T("Бой","Combat")};
                case 1:return new[]{T("Сундуки","Storage"),T("Мастерская","Workshop"),T("Рецепты и добыча","Recipes & loot")};
                case 2:return new[]{T("Чертежи","Blueprints"),T("Ландшафт","Landscape"),T("Фермерство","Farming"),T("Удаление объектов","Object removal"),T("Массовая стройка","Mass building"),T("3D-каталог деталей","3D piece catalogue")};
                case 3:return new[]{T("Время и погода","Time and weather"),T("Обслуживание","Maintenance"),T("Карта","Map")};
                case 4:return new[]{T("Создание существ","Creature spawner"),T("Боевые арены","Combat arenas")};
                case 6:return new[]{T("Администрирование","Administration"),T("Камера","Camera"),T("Патчноут","Changelog")};
                case 7:return new[]{T("Горячие клавиши","Hotkeys"),T("Метки и зоны","Markers and zones"),T("Резервные копии","Backups"),T("Язык и окно","Language and window")};
                default:return new string[0];
            }
        }

        /// <summary>
        /// Draws the window body: background, title, category tabs, side sub-page buttons, the
        /// latched page in a per-page scroll view, status line and resize grip.
        /// </summary>
        void DrawWindow(int id){
            Color old=GUI.color;GUI.color=new Color(1f,1f,1f,windowAlpha);
            // A closing window is still drawn for its fade but takes no input.
            bool oldEnabled=GUI.enabled;GUI.enabled=showing;
            float w=window.width,h=window.height;
            // The tab and side styles are built on first draw, inside the GUI pass where GUI.skin
            // is usable, and then reused.
            if(tabStyle==null){
                tabStyle=new GUIStyle(tabTitleStyle){padding=new RectOffset(34,6,4,4),border=new RectOffset(6,6,6,6)};
                tabStyle.normal.background=boxOff;tabStyle.hover.background=boxHot;tabStyle.active.background=boxOn;tabStyle.hover.textColor=Color.white;
                tabOnStyle=new GUIStyle(tabStyle);tabOnStyle.normal.background=boxOn;tabOnStyle.hover.background=boxOn;
                sideOnStyle=new GUIStyle(GUI.skin.button){alignment=TextAnchor.MiddleLeft};sideOnStyle.normal.background=boxOn;sideOnStyle.hover.background=boxOn;
            }
            DrawNineSlice(new Rect(0,0,w,h),bg,14f);
            if(runeWatermark!=null)GUI.DrawTexture(new Rect(w-250f,10f,173f,40f),runeWatermark,ScaleMode.ScaleToFit,true);
            GUI.Label(new Rect(18f,12f,w-300f,32f),"HACKHEIM MENU",header);
            GUI.Label(new Rect(20f,40f,200f,18f),"v"+ModVersion,tiny);
            if(GUI.Button(new Rect(w-52f,12f,34f,30f),"×"))ToggleMenuVisibility();
            // Tabs share the width evenly: at 980 px, (980−32)/8 = 118.5 px each, minus a 4 px
            // gap.
            string[] cats=CategoryNames();float tw=(w-32f)/cats.Length;
            for(int i=0;i<cats.Length;i++){
                Rect t=new Rect(16f+i*tw,62f,tw-4f,36f);
                if(GUI.Button(t,cats[i],i==selectedCategory?tabOnStyle:tabStyle))selectedCategory=i;
                if(tabIcons!=null&&i<tabIcons.Length&&tabIcons[i]!=null)GUI.DrawTexture(new Rect(t.x+8f,t.y+7f,22f,22f),tabIcons[i],ScaleMode.ScaleToFit,true);
            }
            string[] subs=SubNames(selectedCategory);
            for(int i=0;i<subs.Length;i++)
                if(GUI.Button(new Rect(16f,110f+i*36f,176f,32f),subs[i],selectedSub[selectedCategory]==i?sideOnStyle:GUI.skin.button))selectedSub[selectedCategory]=i;
            // shownCategory below 0 covers the first pass, so something is latched even if it is
            // not a Layout event.
            if(Event.current.type==EventType.Layout||shownCategory<0){shownCategory=selectedCategory;shownSub=selectedSub[selectedCategory];shownTerrain=terrainSubtab;}
            // Encodes the page as category×100 + sub×10 + terrain tab, the last only on the
            // Landscape page. Example: Building, Landscape, Trees gives 2×100+1×10+1 = 211. This
            // assumes sub and terrain indexes stay below 10.
            int key=shownCategory*100+shownSub*10+(shownCategory==2&&shownSub==1?shownTerrain:0);
            if(key!=lastPageKey){
                // A page switch closes the 3D viewer; the piece catalogue rescans whenever shown.
                if(lastPageKey>=0)HideModelPreview();
                lastPageKey=key;if(shownCategory==2&&shownSub==5)buildingCatalog.Refresh();
            }
            // Pages without sub-pages use the full width from the left margin.
            float left=subs.Length>0?204f:16f;
            GUILayout.BeginArea(new Rect(left,110f,w-left-16f,h-150f));
            // A page seen for the first time gets the zero scroll position.
            Vector2 scroll;pageScroll.TryGetValue(key,out scroll);
            pageScroll[key]=GUILayout.BeginScrollView(scroll);
            DrawPage(shownCategory,shownSub);
            GUILayout.EndScrollView();GUILayout.EndArea();
            GUI.Label(new Rect(18f,h-32f,w-280f,22f),lastStatus,statusStyle);
            GUI.Label(new Rect(w-262f,h-32f,220f,22f),T("Разработчик: EvroNex","Developer: EvroNex"),creatorStyle);
            // The grip only starts the drag; Update resizes while the button is held and saves on release.
            if(GUI.RepeatButton(new Rect(w-30f,h-30f,22f,22f),"◢",tiny)&&!resizingWindow){resizingWindow=true;resizeMouseStart=(Vector2)Input.mousePosition;resizeWindowStart=new Vector2(window.width,window.height);}
            GUI.enabled=oldEnabled;GUI.color=old;
            // Only the top 58 px header drags the window, and only while it is open.
            if(showing)GUI.DragWindow(new Rect(0,0,w,58f));
        }

        /// <summary>
        /// Chooses the page from the latched category and sub index. Teleport ignores the sub
        /// index.
        /// </summary>
        void DrawPage(int cat,int sub){
            switch(cat){
                case 0:if(sub==0)PlayerPage();else CombatPage();break;
                case 1:
                    if(sub==0)storageAssistant.Draw(this);
                    else if(sub==1){
                        workshopAssistant.Draw(this);GUILayout.Space(10);
                        bool glow=ModeToggle(HideQualityGlow.Value,T("Скрыть свечение улучшенного оружия","Hide upgraded-item glow"));
                        // The glow setting applies at once and is saved right away.
                        if(glow!=HideQualityGlow.Value){HideQualityGlow.Value=glow;qualityGlowControl.Tick(glow);Config.Save();}
                    }else recipeLoot.Draw(this);
                    break;
                case 2:
                    if(sub==0)blueprintEditor.Draw(this);
                    else if(sub==1){terrainSubtab=GUILayout.Toolbar(terrainSubtab,new[]{T("Грунт","Terrain"),T("Деревья","Trees")});if(shownTerrain==0)terrain.DrawSettings(this);else treePlacer.Draw(this);}
                    else if(sub==2){farmPlanner.Draw(this);GUILayout.Space(10);farmHarvestTools.Draw(this);}
                    else if(sub==3)worldDeletion.Draw(this);
                    else if(sub==4)massBuildPlanner.Draw(this);
                    else buildingCatalog.Draw(this);
                    break;
                case 3:
                    if(sub==0)worldControls.Draw(this);
                    else if(sub==1)worldMaintenance.Draw(this);
                    else{
                        GUILayout.Label(T("КАРТА","MAP"),header);
                        GUILayout.Label(T("Временное открытие всей карты. Повторное нажатие возвращает прежний исследованный вид.","Temporary reveal of the whole map. Toggling again restores what was explored before."),tiny);
                        // ModeToggle returns the clicked value, so a difference from the current
                        // state means a click.
                        if(ModeToggle(mapTools.TempReveal,T("Временно открыть карту","Reveal map temporarily")+" ["+MapKey.Value+"]")!=mapTools.TempReveal)mapTools.ToggleTemporary();
                    }
                    break;
                // The arena flag is set before drawing so the spawner draws the half that matches
                // the chosen sub-page.
                case 4:npcSpawner.ShowArena(sub==1);npcSpawner.Draw(this);break;
                case 5:PlayersTab();break;
                case 6:if(sub==0)AdministrationPage();else if(sub==1)freeCamera.Draw(this);else ChangelogPage();break;
                case 7:if(sub==0)HotkeysPage();else if(sub==1)VisualMarkers.Draw(this);else if(sub==2)backups.Draw(this);else InterfacePage();break;
            }
        }

        /// <summary>
        /// Writes only on change, so SettingChanged handlers such as GodMode fire on clicks rather
        /// than on every GUI pass.
        /// </summary>
        internal void Switch(ConfigEntry<bool> e,string caption){bool v=ModeToggle(e.Value,caption);if(v!=e.Value)e.Value=v;}
        /// <summary>
        /// Writes only when the slider moved beyond float noise, so speed handlers do not run every
        /// pass.
        /// </summary>
        void Slider(ConfigEntry<float> e,string caption,float min,float max,string format){
            GUILayout.BeginHorizontal();GUILayout.Label(caption+": "+e.Value.ToString(format),label,GUILayout.Width(240));
            float v=GUILayout.HorizontalSlider(e.Value,min,max,GUILayout.Width(260));GUILayout.EndHorizontal();
            if(!Mathf.Approximately(v,e.Value))e.Value=v;
        }

        void PlayerPage(){
            GUILayout.Label(T("ИГРОК","PLAYER"),header);
            GUILayout.Label(T("Переключатели сбрасываются при каждом запуске игры.","Switches reset on every game launch."),tiny);
            Switch(God,T("Бессмертие","God mode"));
            Switch(Fly,T("Полёт","Flight"));Slider(FlightSpeed,T("Скорость полёта","Flight speed"),1f,50f,"0.0");
            Switch(SpeedEnabled,T("Ускорение передвижения","Movement speed"));Slider(SpeedFactor,T("Множитель скорости","Speed multiplier"),1f,10f,"0.0×");
            Switch(FreeBuild,T("Строительство без материалов","Free building"));
            GUILayout.Space(10);GUILayout.Label(T("ДОСТИЖЕНИЯ","ACHIEVEMENTS"),label);
            GUILayout.Label(T("Состояние: ","State: ")+(achievementState==null?T("неизвестно","unknown"):achievementState.Value?T("достижения разрешены","achievements allowed"):T("не разрешены","not allowed")),tiny);
            if(GUILayout.Button(T("Разрешить достижения после команд разработчика","Allow achievements after dev commands"))){
                string error;if(AchievementOptIn.Enable(out error))ShowInfo(T("Достижения снова разрешены.","Achievements allowed again."));else Warn(error);
            }
        }

        /// <summary>
        /// A guest only sends the radius to the host. The owner kills nearby hostiles locally
        /// around its own player.
        /// </summary>
        void CombatPage(){
            GUILayout.Label(T("БОЙ","COMBAT"),header);
            GUILayout.BeginHorizontal();GUILayout.Label(T("Радиус зачистки: ","Cleanup radius: ")+combatRadius.ToString("0")+T(" м"," m"),label,GUILayout.Width(240));
            combatRadius=Mathf.Round(GUILayout.HorizontalSlider(combatRadius,5f,150f,GUILayout.Width(260)));GUILayout.EndHorizontal();
            if(GUILayout.Button(T("Убить враждебных существ в радиусе","Kill hostiles within radius"),GUILayout.Height(30))){
                if(!GameBridge.IsWorldOwner())HostActions.RequestHostileCleanup(combatRadius);
                else{
                    Component player=GameBridge.Player() as Component;string error="";
                    if(player==null)Warn(T("Персонаж не загружен.","Player not loaded."));
                    else{
                        int killed=CombatTools.KillHostilesNear(player.transform.position,combatRadius,out error);
                        // One creature that refused the hit must not hide the count of the others.
                        if(!string.IsNullOrEmpty(error))LogInternalWarning("Hostile cleanup: "+error);
                        Report(T("Убито враждебных существ: ","Hostiles killed: ")+killed);
                    }
                }
            }
            GUILayout.Label(T("Игроки и приручённые существа не затрагиваются. Гость отправляет запрос хосту (право «Боевые команды»).","Players and tamed creatures are spared. A guest asks the host (combat grant)."),tiny);
            GUILayout.Space(10);equipmentLoadouts.Draw(this);
            GUILayout.Space(10);GUILayout.Label(T("ЭФФЕКТЫ","EFFECTS"),label);
            GUILayout.BeginHorizontal();
            // The shield result also shows the last shield diagnostic, when there is one, after
            // the count.
            if(GUILayout.Button(T("Снять щиты","Remove shields"))){int n=BuffKeeper.RemoveShields();buffResult=BuffText(n)+(string.IsNullOrEmpty(BuffKeeper.LastShieldDiagnostic)?"":" · "+BuffKeeper.LastShieldDiagnostic);Report(buffResult);}
            if(GUILayout.Button(T("Снять эффекты еды","Remove food buffs"))){buffResult=BuffText(BuffKeeper.RemoveFoodBuffs());Report(buffResult);}
            if(GUILayout.Button(T("Снять все положительные","Remove all positive"))){buffResult=BuffText(BuffKeeper.RemoveAllPositive());Report(buffResult);}
            GUILayout.EndHorizontal();
            GUILayout.Label(T("Вредные эффекты остаются.","Harmful effects stay."),tiny);
            if(buffResult.Length>0)GUILayout.Label(buffResult,tiny);
        }
        /// <summary>
        /// −1 and −2 are failure codes: no player and no food list. Any other value is shown as a
        /// removed count.
        /// </summary>
        string BuffText(int n)=>n==-1?T("Персонаж не загружен.","Player not loaded."):n==-2?T("Список еды недоступен.","Food list unavailable."):T("Снято эффектов: ","Effects removed: ")+n;

        /// <summary>
        /// The owner gets a clickable list of connected peers; anyone can type a name. The
        /// dedicated-server grant section shows only to a guest connected to the dedicated admin
        /// channel.
        /// </summary>
        void AdministrationPage(){
            HostAccessPanel();
            bool owner=GameBridge.IsWorldOwner();
            GUILayout.Label(T("КИК / БАН / РАЗБАН","KICK / BAN / UNBAN"),label);
            if(owner)foreach(TerrainPermissions.PeerInfo p in terrainPermissions.HostPeers())
                if(SelectPlayerRow(adminTarget==p.Name,p.Name,p.HasHackheim||HasHackheimBadge(p.Name),IsHostPlayer(p.Name)))adminTarget=p.Name;
            GUILayout.BeginHorizontal();GUILayout.Label(T("Имя игрока","Player name"),label,GUILayout.Width(110));adminTarget=GUILayout.TextField(adminTarget,GUILayout.Width(240));GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            foreach(string verb in new[]{"KICK","BAN","UNBAN"}){
                string caption=verb=="KICK"?T("Кикнуть","Kick"):verb=="BAN"?T("Забанить","Ban"):T("Разбанить","Unban");
                if(!GUILayout.Button(caption))continue;
                // A blank or whitespace-only name stops this verb with a warning; nothing is sent.
                if(adminTarget.Trim().Length==0){Warn(T("Укажи имя игрока.","Enter a player name."));continue;}
                // The owner acts directly; a guest asks the host, which checks the admin grant.
                if(!owner){HostActions.RequestAdminAction(verb,adminTarget.Trim());continue;}
                string msg;bool ok=verb=="KICK"?AdminTools.Kick(adminTarget.Trim(),out msg):verb=="BAN"?AdminTools.Ban(adminTarget.Trim(),out msg):AdminTools.Unban(adminTarget.Trim(),out msg);
                if(ok)ShowInfo(msg);else Warn(msg);
            }
            GUILayout.EndHorizontal();
            // An owner, or a guest without the dedicated channel, stops here.
            if(owner||!dedicatedAdminRpc.Connected)return;
            GUILayout.Space(10);GUILayout.Label(T("АДМИН-ПРАВА НА ВЫДЕЛЕННОМ СЕРВЕРЕ","DEDICATED SERVER ADMIN RIGHTS"),label);
            GUILayout.Label(T("Только для админов из списка сервера; сервер проверяет права сам.","For listed server admins only; the server checks the rights itself."),tiny);
            if(GUILayout.Button(T("Получить список игроков сервера","Fetch server player list"))&&!dedicatedAdminRpc.RequestRoster())Warn(T("Запрос не отправлен. Проверь соединение.","Request not sent. Check the connection."));
            foreach(DedicatedAdminRpc.PlayerRow row in dedicatedAdminRpc.Players)
                if(SelectPlayerRow(dedicatedSelection==row.PeerId,row.Name,HasHackheimBadge(row.Name),IsHostPlayer(row.Name)))dedicatedSelection=row.PeerId;
            // Grant and revoke stay disabled until a roster row with a positive peer id is chosen.
            // GUI.enabled is then put back to showing, the value DrawWindow set.
            GUI.enabled=showing&&dedicatedSelection>0;GUILayout.BeginHorizontal();
            if(GUILayout.Button(T("Выдать админ-права (2 нажатия)","Grant admin (confirm twice)")))ConfirmAdminGrant(dedicatedSelection,true);
            if(GUILayout.Button(T("Отозвать права (2 нажатия)","Revoke admin (confirm twice)")))ConfirmAdminGrant(dedicatedSelection,false);
            GUILayout.EndHorizontal();GUI.enabled=showing;
        }

        /// <summary>
        /// Lists each release with its added, fixed and removed lines in the chosen language.
        /// </summary>
        void ChangelogPage(){
            GUILayout.Label(T("ПАТЧНОУТ","CHANGELOG"),header);
            foreach(ReleaseNote note in VersionHistory.Releases){
                GUILayout.Label("v"+note.Version,label);
                ChangeList(T("Добавлено","Added"),note.Added);ChangeList(T("Исправлено","Fixed"),note.Fixed);ChangeList(T("Удалено","Removed"),note.Removed);
                GUILayout.Space(6);
            }
        }
        /// <summary>
        /// Empty sections are skipped entirely, heading included.
        /// </summary>
        void ChangeList(string title,ChangeLine[] lines){if(lines.Length==0)return;GUILayout.Label(title,tiny);foreach(ChangeLine l in lines)GUILayout.Label("• "+l.Text(RU),tiny);}

        /// <summary>
        /// Two levels: with no group chosen (−1) it lists the tool groups; with one chosen it lists
        /// that group's bindings. Going back also drops any pending capture so it cannot land on a
        /// hidden binding.
        /// </summary>
        void HotkeysPage(){
            string[] groups={T("Меню и общие","Menu and general"),T("Метки","Markers"),T("Ландшафт","Landscape"),T("Чертежи","Blueprints"),T("Фермерство","Farming"),T("Массовая стройка","Mass building"),T("Деревья","Trees"),T("Существа и арены","Creatures and arenas"),T("Удаление объектов","Object removal"),T("Телепорт и предметы","Teleport and items")};
            GUILayout.Label(T("ГОРЯЧИЕ КЛАВИШИ","HOTKEYS"),header);
            if(hotkeyGroup<0){
                GUILayout.Label(T("Выбери инструмент. Нажми на клавишу в строке, затем новую клавишу (с модификаторами); Esc отменяет.","Pick a tool. Click a binding, then press the new key (modifiers held); Esc cancels."),tiny);
                for(int i=0;i<groups.Length;i++)if(GUILayout.Button(groups[i],GUILayout.Height(30)))hotkeyGroup=i;
                return;
            }
            if(GUILayout.Button(T("← НАЗАД К ИНСТРУМЕНТАМ","← BACK TO TOOLS"),GUILayout.Height(30))){hotkeyGroup=-1;capture=null;return;}
            GUILayout.Label(groups[hotkeyGroup],label);
            switch(hotkeyGroup){
                case 0:Rebind(MenuKey,T("Открыть меню","Open menu"));Rebind(QuickPanelKey,T("Быстрая панель","Quick panel"));Rebind(MapKey,T("Временно открыть карту","Reveal map temporarily"));Rebind(QualityGlowKey,T("Свечение улучшений","Upgrade glow"));Rebind(CameraKey,T("Свободная камера","Free camera"));Rebind(PhotoModeKey,T("Фоторежим","Photo mode"));break;
                case 1:Rebind(MarkerPointPrimaryKey,T("Точка A","Point A"));Rebind(MarkerPointSecondaryKey,T("Точка B","Point B"));Rebind(MarkerPointCenterKey,T("Центр","Centre"));break;
                case 2:Rebind(TerrainDisableKey,T("Режим ландшафта","Landscape mode"));Rebind(TerrainKey,T("Применить по прицелу","Apply at crosshair"));Rebind(TerrainUndoKey,T("Отменить","Undo"));Rebind(TerrainRedoKey,T("Повторить","Redo"));break;
                case 3:Rebind(BlueprintCancelKey,T("Режим чертежей","Blueprint mode"));Rebind(BuildKey,T("Вставить чертёж","Paste blueprint"));Rebind(BlueprintUndoKey,T("Отменить вставку","Undo paste"));Rebind(BlueprintRedoKey,T("Повторить вставку","Redo paste"));Rebind(BlueprintCopyModeKey,T("Режим копирования","Copy mode"));Rebind(BlueprintCaptureStepKey,T("Шаг выделения","Capture step"));Rebind(BlueprintRotateLeftKey,T("Повернуть влево","Rotate left"));Rebind(BlueprintRotateRightKey,T("Повернуть вправо","Rotate right"));Rebind(BlueprintDragRotateKey,T("Вращение перетаскиванием","Drag rotate"));break;
                case 4:Rebind(FarmModeKey,T("Режим фермы","Farm mode"));Rebind(FarmAnchorKey,T("Закрепить сетку","Lock grid"));Rebind(FarmBatchPlantKey,T("Пакетная посадка","Batch planting"));break;
                case 5:Rebind(MassModeKey,T("Режим массовой стройки","Mass building mode"));Rebind(MassCornerAKey,T("Угол A","Corner A"));Rebind(MassCornerBKey,T("Угол B","Corner B"));Rebind(MassExecuteKey,T("Построить","Build"));Rebind(MassUndoKey,T("Отменить","Undo"));Rebind(MassRedoKey,T("Повторить","Redo"));Rebind(MassRotateSelectionKey,T("Повернуть выделение","Rotate selection"));if(MassDragKey!=null)Rebind(MassDragKey,T("Перетаскивание","Drag"));break;
                case 6:Rebind(TreesModeKey,T("Режим деревьев","Tree mode"));Rebind(TreePlantKey,T("Посадить","Plant"));break;
                case 7:Rebind(MobTargetKey,T("Поведение цели","Aimed creature behaviour"));Rebind(MobRadiusKey,T("Поведение в радиусе","Behaviour in radius"));Rebind(ArenaModeKey,T("Режим арены","Arena mode"));Rebind(ArenaPointAKey,T("Сторона A","Side A"));Rebind(ArenaPointBKey,T("Сторона B","Side B"));Rebind(ArenaCenterKey,T("Центр арены","Arena centre"));Rebind(ArenaCornerKey,T("Угол границы","Boundary corner"));Rebind(ArenaCircleDragKey,T("Круглая граница","Circular boundary"));break;
                case 8:Rebind(GroundItemsDeleteKey,T("Удалить предметы на земле","Delete ground items"));Rebind(TargetDeleteModeKey,T("Режим удаления","Deletion mode"));Rebind(TargetDeleteKey,T("Удалить по прицелу","Delete at crosshair"));Rebind(AreaDeleteStepKey,T("Шаг области","Area step"));Rebind(AreaDeleteResetKey,T("Сбросить область","Reset area"));Rebind(AreaDeleteExecuteKey,T("Удалить область","Delete area"));break;
                case 9:Rebind(BookmarkSaveKey,T("Сохранить закладку","Save bookmark"));Rebind(BookmarkTeleportKey,T("Телепорт к закладке","Teleport to bookmark"));Rebind(LoadoutSaveKey,T("Сохранить комплект","Save loadout"));Rebind(LoadoutApplyKey,T("Надеть комплект","Equip loadout"));Rebind(StorageSearchKey,T("Поиск в сундуках","Search chests"));Rebind(StorageStackKey,T("Разложить по сундукам","Quick stack"));break;
            }
        }

        /// <summary>
        /// Each change here is saved immediately. Language index 0 is RU and 1 is EN. Animation
        /// speed is rounded to tenths, e.g. a slider value of 1.23 stores 1.2.
        /// </summary>
        void InterfacePage(){
            GUILayout.Label(T("ЯЗЫК И ОКНО","LANGUAGE AND WINDOW"),header);
            int lang=GUILayout.Toolbar(RU?0:1,new[]{"RU","EN"},GUILayout.Width(200));
            if(lang!=(RU?0:1)){Language.Value=lang==0?"ru":"en";Config.Save();}
            bool animate=ModeToggle(AnimateWindow.Value,T("Анимация окна","Window animation"));
            if(animate!=AnimateWindow.Value){AnimateWindow.Value=animate;Config.Save();}
            GUILayout.BeginHorizontal();GUILayout.Label(T("Скорость анимации: ","Animation speed: ")+AnimationSpeed.Value.ToString("0.0")+"×",label,GUILayout.Width(240));
            float speed=Mathf.Round(GUILayout.HorizontalSlider(AnimationSpeed.Value,.5f,3f,GUILayout.Width(260))*10f)/10f;GUILayout.EndHorizontal();
            if(!Mathf.Approximately(speed,AnimationSpeed.Value)){AnimationSpeed.Value=speed;Config.Save();}
            GUILayout.Space(12);GUILayout.Label(T("ОБЫЧНАЯ ИГРА","NORMAL PLAY"),label);
            GUILayout.Label(T("Выключает читы, открытую карту, быструю панель, свободную камеру и все режимы стройки и арен.","Turns off cheats, map reveal, quick panel, free camera and all build and arena modes."),tiny);
            if(GUILayout.Button(T("Пресет «Обычная игра»","Normal play preset"),GUILayout.Height(30)))DisableAllGameplayFeatures();
        }

        /// <summary>
        /// Both left and right modifiers count as held keys for a new binding.
        /// </summary>
        static readonly KeyCode[] ModifierKeys={KeyCode.LeftShift,KeyCode.RightShift,KeyCode.LeftControl,KeyCode.RightControl,KeyCode.LeftAlt,KeyCode.RightAlt};
        /// <summary>
        /// Completes a pending rebind from the current event. A mouse click becomes Mouse0 plus the
        /// button index (button 1 gives Mouse1). Escape cancels; a lone modifier waits for the next
        /// key. Otherwise every modifier held at that moment joins the binding, e.g. LeftControl
        /// held plus Z gives Ctrl+Z, and the config is saved.
        /// </summary>
        void CaptureKey(){
            Event e=Event.current;KeyCode main=KeyCode.None;
            if(e.type==EventType.KeyDown)main=e.keyCode;else if(e.type==EventType.MouseDown)main=KeyCode.Mouse0+e.button;
            if(main==KeyCode.None)return;
            // Using the event stops the same press from also clicking a widget under the cursor.
            e.Use();
            if(main==KeyCode.Escape){capture=null;Report(T("Переназначение отменено.","Rebind cancelled."));return;}
            // A modifier alone only starts a combination; the next key completes it.
            if(Array.IndexOf(ModifierKeys,main)>=0)return;
            List<KeyCode> held=new List<KeyCode>();foreach(KeyCode m in ModifierKeys)if(Input.GetKey(m))held.Add(m);
            capture.Value=new KeyboardShortcut(main,held.ToArray());Config.Save();
            Report(T("Клавиша назначена: ","Key bound: ")+capture.Value);capture=null;
        }

        /// <summary>
        /// Centred horizontally and 420 px wide; the top sits at 8% of screen height clamped to
        /// 70–105 px, so a 1080 px screen places it at 86.4 px. The × button answers no.
        /// </summary>
        void DrawProfileReminder(){
            Rect r=new Rect((Screen.width-420f)*.5f,Mathf.Clamp(Screen.height*.08f,70f,105f),420f,96f);
            DrawNineSlice(r,bg,14f);
            GUI.Label(new Rect(r.x+18f,r.y+10f,340f,22f),T("НАСТРОЙКИ И ПРОФИЛИ","SETTINGS AND PROFILES"),label);
            GUI.Label(new Rect(r.x+18f,r.y+34f,384f,36f),T("Открыть раздел «Настройки»? Y — открыть, N — закрыть.","Open the Settings page? Y — open, N — dismiss."),tiny);
            if(GUI.Button(new Rect(r.xMax-42f,r.y+8f,30f,28f),"×"))RespondToProfileReminder(false);
        }

        /// <summary>
        /// Shared on/off control for the pages. It returns the toggled value and the caller
        /// compares it with the old one to detect a click. The style is built once on first use.
        /// </summary>
        internal bool ModeToggle(bool value,string caption){
            if(modeStyle==null){
                modeStyle=new GUIStyle(checkboxText){border=new RectOffset(6,6,6,6),padding=new RectOffset(10,10,5,5),margin=new RectOffset(2,2,3,3)};
                modeStyle.normal.background=boxOff;modeStyle.hover.background=boxHot;modeStyle.onNormal.background=boxOn;modeStyle.onHover.background=boxOn;modeStyle.onNormal.textColor=Color.white;modeStyle.hover.textColor=Color.white;modeStyle.onHover.textColor=Color.white;
            }
            return GUILayout.Toggle(value,(value?"● ":"○ ")+caption,modeStyle,GUILayout.Height(28));
        }
        bool HostPermissionToggle(bool value,string title)=>ModeToggle(value,title);
        /// <summary>
        /// A check mark shows when the capability is already granted.
        /// </summary>
        bool PermissionRequestButton(string capability)=>GUILayout.Button((terrainPermissions.Allowed(capability)?"✔ ":"")+TerrainPermissions.Caption(capability,RU));
        /// <summary>
        /// Draws one selectable player row with a "V" mark for players flagged with the mod and a
        /// crown for the host; the empty labels keep the columns aligned. Returns true on the click
        /// that selects the row.
        /// </summary>
        bool SelectPlayerRow(bool selected,string text,bool badge,bool host){
            if(badgeStyle==null){
                badgeStyle=new GUIStyle(label){fontStyle=FontStyle.Bold,alignment=TextAnchor.MiddleCenter};badgeStyle.normal.textColor=new Color(1f,.2f,.27f);
                crownStyle=new GUIStyle(badgeStyle);crownStyle.normal.textColor=new Color(1f,.82f,.2f);
            }
            GUILayout.BeginHorizontal();
            GUILayout.Label(badge?"V":"",badgeStyle,GUILayout.Width(18),GUILayout.Height(26));
            GUILayout.Label(host?"♛":"",crownStyle,GUILayout.Width(18),GUILayout.Height(26));
            bool clicked=GUILayout.Button(text,selected?sideOnStyle:GUI.skin.button,GUILayout.Height(26));
            GUILayout.EndHorizontal();
            return clicked;
        }
    }
}
