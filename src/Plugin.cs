using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace WeltaVik {
    internal static class FirstRunLanguage {
        internal static string Select(string valheimLanguage, string windowsUiCulture) {
            // The game language wins; the Windows UI culture is used only when it is blank.
            // "ru-RU" or "Russian" gives "ru"; "German" or blank input gives "en".
            var primary = string.IsNullOrWhiteSpace(valheimLanguage) ? windowsUiCulture : valheimLanguage;
            if (string.IsNullOrWhiteSpace(primary)) return "en";
            primary = primary.Trim();
            bool russian = primary.Equals("Russian", StringComparison.OrdinalIgnoreCase) ||
                primary.Equals("Русский", StringComparison.OrdinalIgnoreCase) ||
                primary.Equals("ru", StringComparison.OrdinalIgnoreCase) ||
                primary.StartsWith("ru-", StringComparison.OrdinalIgnoreCase) ||
                primary.StartsWith("ru_", StringComparison.OrdinalIgnoreCase);
            return russian ? "ru" : "en";
        }
    }
    internal sealed class FreeCamera
    {
        private readonly List<KeyFrame> frames = new List<KeyFrame>();
        private float recordStarted;
        private float nextSample;
        private float playStarted;
        private float speed = 22f;
        private float playbackSpeed = 1f;
        private bool recording;
        private bool playing;
        private bool loop;
        private int playIndex;
        private const int MaxFrames = 3600;
        private bool photoMode;
        private bool photoHideHud;
        private float photoFov = 60f;
        private Camera photoCamera;
        private float photoOriginalFov;
        private GameObject photoHiddenHud;
        private bool photoHudWasActive;

        private struct KeyFrame { internal float Time; internal Vector3 Position; internal Quaternion Rotation; }

        private object CameraInstance() {
            // Both field names are tried; null when neither yields a value.
            return GameBridge.Get(GameBridge.Type("GameCamera"), "instance") ?? GameBridge.Get(GameBridge.Type("GameCamera"), "m_instance");
        }

        private Transform CameraTransform() {
            Component c = CameraInstance() as Component;
            return c == null ? null : c.transform;
        }

        private static GameObject HudRoot() {
            object hud = GameBridge.Get(GameBridge.Type("Hud"), "instance") ?? GameBridge.Get(GameBridge.Type("Hud"), "m_instance");
            return GameBridge.Get(hud, "m_rootObject") as GameObject;
        }

        /// <summary>
        /// Falls back from the camera field to a Camera on the instance, then to Camera.main.
        /// </summary>
        private static Camera LocalCamera() {
            object cameraInstance = GameBridge.Get(GameBridge.Type("GameCamera"), "instance");
            Camera camera = GameBridge.Get(cameraInstance, "m_camera") as Camera;
            if (camera != null) return camera;
            Component cameraComponent = cameraInstance as Component;
            if (cameraComponent != null) return cameraComponent.GetComponent<Camera>();
            return Camera.main;
        }

        internal void TogglePhoto(Plugin plugin) {
            if (photoMode) { StopPhoto(); plugin.ShowInfo(plugin.T("Фоторежим выключен.", "Photo mode disabled.")); return; }
            if (GameBridge.Player() == null) { plugin.Warn(plugin.T("Сначала загрузи мир.", "Load a world first.")); return; }
            photoCamera = LocalCamera();
            if (photoCamera == null) { plugin.Warn(plugin.T("Камера недоступна.", "Camera unavailable.")); return; }
            // The original FOV is captured before ApplyPhoto changes it; StopPhoto restores this
            // value.
            photoOriginalFov = photoCamera.fieldOfView;
            // The starting value is clamped to the slider's 30–100 range.
            photoFov = Mathf.Clamp(photoOriginalFov, 30f, 100f);
            photoMode = true;
            ApplyPhoto();
            plugin.ShowInfo(plugin.T("Фоторежим включён.", "Photo mode enabled."));
        }

        private void ApplyPhoto() {
            if (!photoMode) return;
            var current = LocalCamera();
            // When the game camera is replaced mid-session, the old one gets its FOV back and the
            // new one's FOV becomes the value restored on exit.
            if (current != photoCamera && current != null) {
                if (photoCamera != null) photoCamera.fieldOfView = photoOriginalFov;
                photoCamera = current;
                photoOriginalFov = current.fieldOfView;
            }
            if (photoCamera != null) photoCamera.fieldOfView = photoFov;
            var hud = HudRoot();
            // A previously hidden HUD is restored when the HUD object changed or hiding was
            // switched off. This runs before a new hide so photoHudWasActive is not overwritten
            // with an already hidden state.
            if (photoHiddenHud != null && (photoHiddenHud != hud || !photoHideHud)) {
                photoHiddenHud.SetActive(photoHudWasActive);
                photoHiddenHud = null;
            }
            if (photoHideHud && hud != null && photoHiddenHud == null) {
                photoHiddenHud = hud;
                photoHudWasActive = hud.activeSelf;
                hud.SetActive(false);
            }
        }

        internal void StopPhoto() {
            photoMode = false;
            if (photoCamera != null) photoCamera.fieldOfView = photoOriginalFov;
            photoCamera = null;
            if (photoHiddenHud != null) photoHiddenHud.SetActive(photoHudWasActive);
            photoHiddenHud = null;
        }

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
            // Applied every draw so slider and HUD toggle changes take effect immediately.
            ApplyPhoto();
        }

        /// <summary>
        /// False when the camera is missing or the field is not a bool.
        /// </summary>
        internal bool Enabled { get { object v = GameBridge.Get(CameraInstance(), "m_freeFly"); return v is bool && (bool)v; } }

        internal void Toggle(Plugin plugin) {
            object cam = CameraInstance();
            if (cam == null) { plugin.Warn(plugin.T("Камера не готова.", "Game camera not ready.")); return; }
            try {
                // Recording and playback stop before toggling so the path does not keep driving
                // the camera.
                if (playing || recording) { playing = false; recording = false; }
                GameBridge.Call(cam, "ToggleFreeFly");
                plugin.Report(plugin.T("Свободная камера переключена.", "Free camera toggled."));
            } catch (Exception e) { plugin.Warn("Free camera: " + e.Message); }
        }

        internal void Tick() {
            if (photoMode) {
                // Photo mode ends once no player exists, restoring FOV and HUD.
                if (GameBridge.Player() == null) StopPhoto(); else ApplyPhoto();
            }
            object cam = CameraInstance();
            // Speed is written every tick while free-fly is on, so slider changes apply at once.
            if (cam != null && Enabled) GameBridge.Set(cam, "m_freeFlySpeed", speed);
        }

        internal void TickRecording(Plugin p) {
            // Recording and playback only run while free-fly is on and a player exists; either
            // condition failing ends both.
            if (!Enabled || GameBridge.Player() == null) {
                if (playing || recording) {
                    playing = false;
                    recording = false;
                    p.ShowInfo(p.T("Запись камеры остановлена: свободная камера выключена.", "Camera recording stopped: free camera disabled."));
                }
                return;
            }
            Transform t = CameraTransform();
            // Without a camera transform nothing is sampled or replayed, but state is kept for the
            // next tick.
            if (t == null) return;
            float now = Time.unscaledTime;
            if (recording && now >= nextSample) {
                // Samples are taken every 0.05 s (20 per second). At that rate MaxFrames of 3600
                // covers 180 s, the three-minute cap reported below.
                nextSample = now + 0.05f;
                // Frame times are relative to recording start. The first sample lands at about 0
                // because Record sets nextSample to the start time.
                frames.Add(new KeyFrame { Time = now - recordStarted, Position = t.position, Rotation = t.rotation });
                if (frames.Count >= MaxFrames) {
                    recording = false;
                    p.Report(p.T("Запись ограничена тремя минутами.", "Recording capped at three minutes."));
                }
            }
            // Interpolation needs at least two frames.
            if (!playing || frames.Count < 2) return;
            // Elapsed real time is scaled by the replay speed, so a 10 s path at 2× finishes in 5
            // s.
            float seconds = (now - playStarted) * playbackSpeed;
            float duration = frames[frames.Count - 1].Time;
            if (seconds >= duration) {
                // The index search only moves forward, so looping must reset playIndex along with
                // the clock.
                if (loop) { playStarted = now; playIndex = 0; seconds = 0f; }
                else { seconds = duration; playing = false; }
            }
            while (playIndex < frames.Count - 2 && frames[playIndex + 1].Time < seconds) playIndex++;
            // The index search stops at Count-2, so b is the following frame; Math.Min also keeps
            // b in range when only two frames exist.
            KeyFrame a = frames[playIndex], b = frames[Math.Min(playIndex + 1, frames.Count - 1)];
            // Zero or equal frame times would divide by zero, so the gap is floored at 0.00001.
            // With a.Time 1.00, b.Time 1.05 and seconds 1.02, f is 0.4.
            float f = Mathf.Clamp01((seconds - a.Time) / Mathf.Max(0.00001f, b.Time - a.Time));
            t.position = Vector3.Lerp(a.Position, b.Position, f);
            t.rotation = Quaternion.Slerp(a.Rotation, b.Rotation, f);
        }

        private void Export(Plugin p) {
            if (frames.Count < 2) { p.Warn(p.T("Нет записи для экспорта.", "No recorded frames to export.")); return; }
            try {
                string path = Path.Combine(Paths.ConfigPath, "Hackheim_Camera_Path.tsv");
                var lines = new List<string> { "Seconds\tX\tY\tZ\tQX\tQY\tQZ\tQW" };
                // Invariant culture keeps '.' as the decimal separator in any locale, so the
                // tab-separated columns parse consistently.
                foreach (KeyFrame k in frames) lines.Add(k.Time.ToString("F3", System.Globalization.CultureInfo.InvariantCulture) + "\t" + k.Position.x.ToString("F4", System.Globalization.CultureInfo.InvariantCulture) + "\t" + k.Position.y.ToString("F4", System.Globalization.CultureInfo.InvariantCulture) + "\t" + k.Position.z.ToString("F4", System.Globalization.CultureInfo.InvariantCulture) + "\t" + k.Rotation.x.ToString("F5", System.Globalization.CultureInfo.InvariantCulture) + "\t" + k.Rotation.y.ToString("F5", System.Globalization.CultureInfo.InvariantCulture) + "\t" + k.Rotation.z.ToString("F5", System.Globalization.CultureInfo.InvariantCulture) + "\t" + k.Rotation.w.ToString("F5", System.Globalization.CultureInfo.InvariantCulture));
                // Each export replaces the previous file.
                File.WriteAllLines(path, lines.ToArray());
                p.Report(p.T("Траектория экспортирована: ", "Camera path exported: ") + path);
            } catch (Exception e) { p.Warn(p.T("Ошибка экспорта: ", "Export error: ") + e.Message); }
        }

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
            // Record discards the previous path. Setting nextSample to the start time takes the
            // first sample on the next tick.
            if (GUILayout.Button(plugin.T("Начать запись", "Record"))) { frames.Clear(); recordStarted = Time.unscaledTime; nextSample = recordStarted; BeginRecording(); }
            GUI.enabled = recording || playing;
            if (GUILayout.Button(plugin.T("Остановить", "Stop"))) { recording = false; playing = false; plugin.Report(plugin.T("Запись или воспроизведение остановлены.", "Camera recording or playback stopped.")); }
            GUI.enabled = Enabled && !recording && !playing && frames.Count >= 2;
            if (GUILayout.Button(plugin.T("Воспроизвести", "Replay"))) { playing = true; playIndex = 0; playStarted = Time.unscaledTime; }
            GUI.enabled = true; GUILayout.EndHorizontal();
            GUILayout.Label(plugin.T("Кадров: ", "Frames: ") + frames.Count + (recording ? plugin.T(" · запись", " · recording") : playing ? plugin.T(" · воспроизведение", " · replaying") : ""));
            GUILayout.BeginHorizontal(); GUILayout.Label(plugin.T("Скорость повтора: ", "Replay speed: ") + playbackSpeed.ToString("0.0") + "×"); playbackSpeed = GUILayout.HorizontalSlider(playbackSpeed, 0.25f, 2f); loop = GUILayout.Toggle(loop, plugin.T("Повторять", "Loop")); GUILayout.EndHorizontal();
            if (GUILayout.Button(plugin.T("Экспортировать траекторию TSV", "Export path TSV"))) Export(plugin);
            PhotoControls(plugin);
        }
        /// <summary>
        /// Starting a recording also ends any playback.
        /// </summary>
        private void BeginRecording() { recording = true; playing = false; playIndex = 0; }
    }

    [BepInPlugin("sellalio.hack.client", "Hackheim Menu", ModVersion)]
    public sealed partial class Plugin : BaseUnityPlugin
    {
        // The newest VersionHistory entry; the update check compares the feed against it.
        internal const string ModVersion = "1.4.7";
        // The first commit names no DonatePay address anywhere (code, texts or history), so the welcome
        // card's button opens nothing until the real page is filled in here. OpenURL("") is harmless.
        const string SupportUrl = "";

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
        ConfigEntry<KeyboardShortcut> capture; internal int suppressGameEscapeFrame; float menuOpenFraction;
        int modernCategory; readonly int[] modernSub = new int[8]; int terrainSubtab;
        bool cursorHeld, savedCursorVisible; CursorLockMode savedCursorLock;
        float nextHotkeyError, nextTick, nextVisualPreviewTick, nextGuiError, nextPlayerRefresh, nextUpdateAnnouncementAt, supportWelcomeNextCheck, nextAchievementCheck, nextHostLookup;
        string lastStatus = ""; bool? achievementState; string hostName = "";
        bool profileReminderVisible, profileReminderShownThisLaunch; float profileReminderShownAt; object knownPlayer;
        // Teleport tab and permission panel.
        List<TeleportModule.Target> connectedPlayers = new List<TeleportModule.Target>(); Vector2 playersScroll;
        string teleportSelection = "", pendingForceName = ""; float pendingForceUntil;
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
        object speedPlayer, flyPlayer; float[] baseSpeeds, baseFly; float lastFactor = -1f, lastFlyFactor = -1f;

        void Awake()
        {
            Instance = this;
            Language = Config.Bind("General", "Language", "", "ru or en. Left blank, it is chosen once from the game language (else the Windows UI language).");
            // Chosen once: a later change of the game's language must not override the player's pick.
            if (Language.Value != "ru" && Language.Value != "en") Language.Value = FirstRunLanguage.Select(GameLanguage(), System.Globalization.CultureInfo.CurrentUICulture.Name);
            God = GameplaySwitch("God"); Stamina = GameplaySwitch("Stamina"); InfiniteEitr = GameplaySwitch("InfiniteEitr"); Fly = GameplaySwitch("Fly");
            InfiniteItems = GameplaySwitch("InfiniteItems"); FreeCraft = GameplaySwitch("FreeCraft"); FreeBuild = GameplaySwitch("FreeBuild"); ESP = GameplaySwitch("ESP");
            SpeedEnabled = GameplaySwitch("SpeedEnabled"); OneHitKill = GameplaySwitch("OneHitKill"); OneHitStructures = GameplaySwitch("OneHitStructures");
            OutgoingDamageEnabled = GameplaySwitch("OutgoingDamageEnabled"); IncomingDamageEnabled = GameplaySwitch("IncomingDamageEnabled");
            SkillXPEnabled = GameplaySwitch("SkillXPEnabled"); InfiniteAdrenaline = GameplaySwitch("InfiniteAdrenaline"); InfiniteBuffs = GameplaySwitch("InfiniteBuffs");
            InfiniteFoodBuffs = GameplaySwitch("InfiniteFoodBuffs"); InfiniteWeaponBuffs = GameplaySwitch("InfiniteWeaponBuffs");
            InfiniteOtherBuffs = GameplaySwitch("InfiniteOtherBuffs"); AdminMode = GameplaySwitch("AdminMode");
            SpeedFactor = Config.Bind("Gameplay", "SpeedFactor", 2f, "Movement speed multiplier while SpeedEnabled is on.");
            FlightSpeed = Config.Bind("Gameplay", "FlightSpeed", 20f, "Flight speed while Fly is on.");
            TerrainArmed = Config.Bind("Terrain", "TerrainArmed", false, ""); TerrainPreview = Config.Bind("Terrain", "TerrainPreview", false, "");
            HideQualityGlow = Config.Bind("Interface", "HideQualityGlow", false, "");
            AnimateWindow = Config.Bind("Interface", "AnimateWindow", true, ""); AnimationSpeed = Config.Bind("Interface", "AnimationSpeed", 1f, "0.5 to 3.");
            WindowWidthSetting = Config.Bind("Interface", "WindowWidth", 980, "At least 790."); WindowHeightSetting = Config.Bind("Interface", "WindowHeight", 640, "At least 530.");
            AllowGuestTerrainEdits = Config.Bind("Server", "AllowGuestTerrainEdits", false, ""); AllowGuestBlueprints = Config.Bind("Server", "AllowGuestBlueprints", false, "");
            AllowGuestCreatures = Config.Bind("Server", "AllowGuestCreatures", false, ""); AllowGuestRecon = Config.Bind("Server", "AllowGuestRecon", false, "");
            AllowGuestCombat = Config.Bind("Server", "AllowGuestCombat", false, "");
            ServerAdminIds = Config.Bind("Server", "ServerAdminIds", "", "Platform ids with every grant, separated by commas, semicolons or new lines.");
            DedicatedAdminDirectory = Config.Bind("Server", "DedicatedAdminDirectory", "", "Folder of the dedicated server's adminlist.txt. Blank: -savedir, else the game's data folder.");
            UpdateManifestUrls = Config.Bind("Updates", "ManifestUrls", "https://drive.usercontent.google.com/download?id={id}&export=download&confirm=t https://drive.google.com/uc?export=download&id={id}&confirm=t",
                "Addresses tried in turn for each update manifest, separated by spaces; {id} stands for the manifest's file id.");
            KeyCode shift = KeyCode.LeftShift, alt = KeyCode.LeftAlt, ctrl = KeyCode.LeftControl;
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
            VisualMarkers = new MarkerVisualSettings(Config);

            // Only the three switches with a game-side state are written to the player; the others are read where they act.
            God.SettingChanged += (s, e) => GameBridge.GodMode(God.Value);
            Fly.SettingChanged += (s, e) => { GameBridge.Flight(Fly.Value); ApplyFlightSpeed(); };
            FreeBuild.SettingChanged += (s, e) => GameBridge.NoPlacementCost(FreeBuild.Value);
            FlightSpeed.SettingChanged += (s, e) => ApplyFlightSpeed();
            SpeedEnabled.SettingChanged += (s, e) => ApplySpeed();
            SpeedFactor.SettingChanged += (s, e) => ApplySpeed();

            harmony = new Harmony("sellalio.hack.client");
            Patches.Install(harmony);
            TerrainHook.Install(harmony);
        }

        // Gameplay switches reset on every launch (1.1.17); hotkeys, profiles and server grants persist.
        ConfigEntry<bool> GameplaySwitch(string name) { var e = Config.Bind("Gameplay", name, false, ""); e.Value = false; return e; }
        ConfigEntry<KeyboardShortcut> BindKey(string name, KeyCode main = KeyCode.None, params KeyCode[] modifiers) =>
            Config.Bind("Hotkeys", name, main == KeyCode.None ? KeyboardShortcut.Empty : new KeyboardShortcut(main, modifiers), "");

        static string GameLanguage()
        {
            try { return GameBridge.Call(GameBridge.Get(GameBridge.Type("Localization"), "instance"), "GetSelectedLanguage") as string; }
            catch (MissingMethodException) { return null; }
        }

        internal bool RU => Language.Value == "ru";
        internal string T(string ru, string en) => RU ? ru : en;

        internal void Report(string message) { lastStatus = message; Logger.LogInfo(message); }
        internal void Warn(string message) { Toast(message, 5f, false, true); Logger.LogWarning(message); }
        internal void ShowInfo(string message) => Toast(message, 5f, true, false);
        internal void ShowConfirmation(string message) => Toast(message, 10f, false, false);
        internal void ClearConfirmationToast() { confirmationToast = ""; confirmationToastUntil = 0f; }
        internal void LogInternalWarning(string message) => Logger.LogWarning(message);
        void Toast(string message, float seconds, bool info, bool warning)
        {
            confirmationToast = message; confirmationInfo = info; confirmationWarning = warning;
            confirmationToastStarted = Time.unscaledTime; confirmationToastUntil = Time.unscaledTime + seconds;
        }

        internal bool IsWorkActive => workActive;
        internal void BeginWork(string title, string phase, int total)
        {
            workActive = true; workFailed = false; workTitle = title; workPhase = phase; workDone = 0; workTotal = total;
            workFraction = 0f; workStarted = Time.unscaledTime; workCompletedAt = 0f;
        }
        internal void UpdateWork(string phase, int done, int total, float fraction = -1f)
        {
            workPhase = phase; workDone = done; workTotal = total;
            workFraction = Mathf.Clamp01(fraction >= 0f ? fraction : total > 0 ? (float)done / total : 0f);
        }
        internal void EndWork(bool success, string message)
        {
            // Without a running job the toast keeps whatever it last showed; the message still reaches the status line.
            if (workActive)
            {
                workActive = false; workFailed = !success; workPhase = message; workCompletedAt = Time.unscaledTime;
                if (success) { workDone = workTotal; workFraction = 1f; }
            }
            Report(message);
        }
        internal void CancelWork(string message) => EndWork(false, message);

        internal bool IsSwitchingVisualTool { get; private set; }
        internal void ActivateVisualTool(string tool)
        {
            // The tools switched off here call back into this on their way; the flag keeps that from recursing
            // and lets them skip their own "disabled" toasts.
            if (IsSwitchingVisualTool) return;
            IsSwitchingVisualTool = true;
            try
            {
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
        internal void NotifyVisualMode(string ruGenitive, string en, bool enabled)
        {
            // A tool switched off by another one stays quiet, so only the new tool's toast shows.
            if (!enabled && IsSwitchingVisualTool) return;
            string english = en.Length > 0 ? char.ToUpperInvariant(en[0]) + en.Substring(1) : en;
            ShowInfo(enabled ? T("Режим " + ruGenitive + " включён.", english + " mode enabled.") : T("Режим " + ruGenitive + " выключен.", english + " mode disabled."));
        }

        internal void ShowModelPreview(GameObject prefab, string title, Color? accent = null)
        {
            // Without an accent the viewer's own caption colour comes back, so a creature's group colour doesn't linger.
            modelPreview.SetAccent(accent ?? new Color(1f, 0.78f, 0.8f));
            string diagnostic;
            if (!modelPreview.Open(prefab, title, out diagnostic)) Logger.LogWarning("Hackheim 3D preview: " + diagnostic);
        }
        internal void HideModelPreview() => modelPreview.Close();
        internal MarkerVisualSettings VisualMarkers { get; private set; }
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
        internal bool BlocksGameInput => showing || menuOpenFraction > 0f || capture != null || profileReminderVisible;
        internal void OnServerArenaSeriesResult(string message) => npcSpawner.OnServerSeriesResult(message);
        internal bool HasHackheimBadge(string playerName) => peerPresence.Has(playerName) || terrainPermissions.IsHackheimPlayerName(playerName);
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
                long server = TerrainPermissions.ServerPeer(TerrainPermissions.CurrentRouted());
                object net = GameBridge.Get(GameBridge.Type("ZNet"), "instance") ?? GameBridge.Get(GameBridge.Type("ZNet"), "m_instance");
                if (server == 0L || !(GameBridge.Call(net, "GetPlayerList") is System.Collections.IEnumerable players)) return "";
                foreach (object p in players)
                {
                    object id = GameBridge.Get(p, "m_characterID"), user = GameBridge.Get(id, "UserID") ?? GameBridge.Get(id, "m_userID");
                    if (user != null && Convert.ToInt64(user) == server) return Convert.ToString(GameBridge.Get(p, "m_name"));
                }
            }
            catch (MissingMethodException) { }
            return "";
        }

        void RefreshPlayers() { nextPlayerRefresh = Time.unscaledTime + 1f; connectedPlayers = teleport.GetOnlinePlayers(); }

        void CheckWorldEntryReminder()
        {
            object player = GameBridge.Player();
            // A new player object (world entry, respawn) starts with the game's own values, so the switches are written again.
            if (player != knownPlayer) { knownPlayer = player; if (player != null) ApplyPlayerSwitches(); }
            if (player != null && !profileReminderShownThisLaunch)
            {
                profileReminderShownThisLaunch = profileReminderVisible = true;
                profileReminderShownAt = Time.unscaledTime;
            }
            if (profileReminderVisible && (player == null || Time.unscaledTime - profileReminderShownAt >= 10f)) profileReminderVisible = false;
        }
        void RespondToProfileReminder(bool yes)
        {
            profileReminderVisible = false;
            if (!yes) return;
            if (!showing) ToggleMenuVisibility();
            modernCategory = SettingsCategory;
        }
        void TrackAchievementStatus()
        {
            // ReadState reflects over the profile, so it runs every two seconds rather than every frame.
            if (Time.unscaledTime < nextAchievementCheck) return;
            nextAchievementCheck = Time.unscaledTime + 2f;
            achievementState = AchievementOptIn.ReadState();
        }

        void ApplyPlayerSwitches()
        {
            GameBridge.GodMode(God.Value); GameBridge.Flight(Fly.Value); GameBridge.NoPlacementCost(FreeBuild.Value);
            ApplyFlightSpeed(); ApplySpeed();
        }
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
        float[] ReadFloats(object player, string[] fields) => fields.Select(f => AsFloat(GameBridge.Get(player, f))).ToArray();
    }
}
