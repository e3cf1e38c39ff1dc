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
}
