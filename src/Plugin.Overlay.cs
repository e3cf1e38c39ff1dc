/*
 * Draws the plugin's on-screen IMGUI overlays: a timed notification or confirmation toast, a
 * one-time welcome panel on the start screen, a start-screen update card, and in-game update
 * announcements. CheckMainMenuWelcome polls the game's start-screen component through GameBridge
 * reflection and sets the supportWelcome* flags. DrawSupportWelcome, DrawStartupUpdateNotice and
 * TickUpdateAnnouncements read those flags, so the welcome check has to run before they can show
 * anything. The toast keeps its smoothed position in fields across frames. OnGUI wraps the rest of
 * the drawing so that one exception cannot stop later frames.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace WeltaVik
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// When there is no confirmation text, or its end time has passed, this hands the toast
        /// area to DrawWorkToast. At most one of the two toasts is drawn per call.
        /// </summary>
        private void DrawConfirmationToast()
        {
            if (string.IsNullOrEmpty(confirmationToast) || Time.unscaledTime >= confirmationToastUntil)
            {
                DrawWorkToast();
                return;
            }
            // The toast has no controls, so only the repaint pass draws it. This also means the
            // smoothed position advances once per drawn frame and not once per layout or input
            // event.
            if (Event.current.type != EventType.Repaint) return;
            EnsureToastArt();
            float responsiveScreenW = Screen.width;
            // Width steps with screen width: under 1450 px it is 420, under 2300 px it is 480,
            // otherwise 520. It is then capped at 75% of the screen, but the cap is never below
            // 200. Example: on an 800 px screen, 420 is below 600 and stays 420. On a 500 px
            // screen the cap of 375 applies.
            float width = responsiveScreenW < 1450f
                ? 420f
                : responsiveScreenW < 2300f ? 480f : 520f;
            width = Mathf.Min(width, Mathf.Max(200f, responsiveScreenW * 0.75f));
            // Leaves 34 px on each side, which matches the +34 x offset used by the title, text
            // and bar.
            float textWidth = width - 68f;

            GUIStyle title = new GUIStyle(GUI.skin.label);
            title.fontStyle = FontStyle.Bold;
            title.fontSize = 14;
            title.alignment = TextAnchor.UpperLeft;
            title.normal.textColor = new Color(1f, 0.29f, 0.38f, 1f);
            GUIStyle text = new GUIStyle(GUI.skin.label);
            text.fontSize = 12;
            text.wordWrap = true;
            text.alignment = TextAnchor.UpperLeft;
            text.normal.textColor = Color.white;
            GUIStyle timer = new GUIStyle(GUI.skin.label);
            timer.fontSize = 11;
            timer.alignment = TextAnchor.LowerRight;
            timer.normal.textColor = new Color(1f, 0.46f, 0.52f, 1f);

            // Height is the wrapped message height plus 96 px for the title, divider, timer and
            // bar, clamped to 120..188. A very long message is clipped instead of growing the
            // toast. Example: 40 px of text gives 136.
            float height = Mathf.Clamp(
                text.CalcHeight(new GUIContent(confirmationToast), textWidth) + 96f,
                120f, 188f);
            // The first frame after the position is marked invalid snaps straight to the anchor.
            // Later frames ease toward it.
            ToastScreenAnchor(width, height, out float targetX, out float y);
            float now = Time.unscaledTime;
            if (!toastDrawPositionValid)
            {
                toastDrawX = targetX;
                toastDrawY = y;
                toastDrawPositionValid = true;
                toastLastPositionTime = now;
            }
            else
            {
                // Elapsed time is capped at 0.08 s, so after a stall the toast covers at most
                // 1-exp(-1.04), about 65% of the gap. At 60 fps, elapsed is about 0.0167 and
                // follow is about 0.195.
                float elapsed = Mathf.Clamp(now - toastLastPositionTime, 0f, 0.08f);
                // Exponential damping reacts quickly at the beginning but
                // settles without oscillation after interface resizes.
                float follow = 1f - Mathf.Exp(-13f * elapsed);
                toastDrawX = Mathf.Lerp(toastDrawX, targetX, follow);
                toastDrawY = Mathf.Lerp(toastDrawY, y, follow);
                toastLastPositionTime = now;
            }
            // The duration drives the bar and the clamp: 5 s for info or warning, 10 s for a
            // confirmation. Clamping remaining into 0..duration keeps the bar fraction between 0
            // and 1.
            float duration = confirmationInfo || confirmationWarning
                ? 5f : 10f;
            float remaining = Mathf.Clamp(confirmationToastUntil - Time.unscaledTime, 0f, duration);
            float shownFor = Mathf.Max(0f, Time.unscaledTime - confirmationToastStarted);
            // The toast fades in over 0.18 s from confirmationToastStarted and out over the last
            // 0.25 s, and alpha multiplies the two. While entering it also slides up from 12 px
            // lower. Example: 0.09 s in gives a clamp of 0.5, SmoothStep 0.5, alpha 0.5 and a 6 px
            // offset.
            float enter = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(shownFor / 0.18f));
            float exit = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(remaining / 0.25f));
            float alpha = enter * exit;
            Rect r = new Rect(toastDrawX, toastDrawY + 12f * (1f - enter), width, height);

            // The saved color and depth are restored in finally, so a throw while drawing does not
            // leak the toast's alpha or depth into later GUI drawing.
            Color oldColor = GUI.color; int oldDepth = GUI.depth;
            GUI.depth = -100;
            try
            {
                // The art textures can be null, and then that layer is skipped. The shadow sits 2
                // px right and 6 px down at 75% of the toast alpha.
                if (toastShadow != null)
                {
                    GUI.color = new Color(1f, 1f, 1f, alpha * 0.75f);
                    DrawNineSlice(new Rect(r.x + 2f, r.y + 6f, r.width, r.height), toastShadow, 12f);
                }
                if (toastBackground != null)
                {
                    GUI.color = new Color(1f, 1f, 1f, alpha);
                    DrawNineSlice(r, toastBackground, 12f);
                }
                DrawToastCorners(r, alpha);

                GUI.color = new Color(1f, 1f, 1f, alpha);
                // Header priority is info, then warning, then confirmation. Each T call is given a
                // Russian and an English form.
                GUI.Label(new Rect(r.x + 34f, r.y + 10f, r.width - 68f, 23f),
                    confirmationInfo ? T("УВЕДОМЛЕНИЕ", "NOTIFICATION") : confirmationWarning ? T("НЕ УДАЛОСЬ", "ACTION FAILED") : T("НУЖНО ПОДТВЕРЖДЕНИЕ", "CONFIRMATION REQUIRED"), title);
                GUI.color = new Color(0.92f, 0.18f, 0.27f, 0.8f * alpha);
                GUI.DrawTexture(new Rect(r.x + 32f, r.y + 37f, r.width - 64f, 1f), Texture2D.whiteTexture);
                GUI.color = new Color(1f, 1f, 1f, alpha);
                GUI.Label(new Rect(r.x + 34f, r.y + 45f, textWidth, Mathf.Max(12f, r.height - 91f)), confirmationToast, text);
                // The countdown rounds up, so 4.2 s left shows as 5.
                GUI.Label(new Rect(r.xMax - 106f, r.yMax - 34f, 73f, 18f),
                    Mathf.CeilToInt(remaining).ToString() + T(" сек.", " sec."), timer);

                // Progress bar shrinks as the remaining time runs out.
                Rect bar = new Rect(r.x + 34f, r.yMax - 14f, r.width - 68f, 4f);
                GUI.color = new Color(0.23f, 0.23f, 0.28f, alpha);
                GUI.DrawTexture(bar, Texture2D.whiteTexture);
                GUI.color = new Color(0.96f, 0.18f, 0.29f, alpha);
                // The fill is proportional to the time left. Example: 3 s left of 10 fills 30% of
                // the bar.
                GUI.DrawTexture(new Rect(bar.x, bar.y, bar.width * (remaining / duration), bar.height), Texture2D.whiteTexture);
            }
            finally { GUI.color = oldColor; GUI.depth = oldDepth; }
        }
        /// <summary>
        /// Checks for a playing cinematic in this order: the Patches flag, then the
        /// CinematicsManager instance from s_instance or a scene search, its boolean fields, its
        /// video player from fields or GetVideoPlayer, and finally every VideoPlayer in the scene.
        /// Any exception ends the search and reports false.
        /// </summary>
        private static bool StartupCinematicIsPlaying()
        {
            if (Patches.IntroCinematicActive) return true;
            try
            {
                Type manager = GameBridge.Type("CinematicsManager");
                object instance = manager != null
                    ? GameBridge.Get(manager, "s_instance") : null;
                if (instance == null && manager != null)
                    instance = FindObjectOfType(manager);
                if (instance != null)
                {
                    // Several candidate field names are tried. A result that is not a bool,
                    // including null, is ignored, and the next name is checked.
                    foreach (string name in new[] { "m_isPlaying", "m_playing", "m_cinematicPlaying" })
                    {
                        object value = GameBridge.Get(instance, name);
                        if (value is bool && (bool)value) return true;
                    }

                    object player = GameBridge.Get(instance, "m_videoPlayer")
                        ?? GameBridge.Get(instance, "m_player");
                    if (player == null)
                    {
                        // Only MissingMethodException is absorbed here, so a missing method falls
                        // through to the scene-wide scan. Any other exception reaches the outer
                        // catch and returns false.
                        try
                        {
                            player = GameBridge.Call(instance, "GetVideoPlayer");
                        }
                        catch (MissingMethodException) { }
                    }
                    if (player != null)
                    {
                        object value = GameBridge.Get(player, "isPlaying");
                        if (value is bool && (bool)value) return true;
                    }
                }

                // If the VideoPlayer type cannot be resolved, the answer is false. Otherwise any
                // playing VideoPlayer in the scene counts, whether or not it belongs to the
                // manager.
                Type videoPlayer = GameBridge.Type("UnityEngine.Video.VideoPlayer");
                if (videoPlayer == null) return false;
                UnityEngine.Object[] players = FindObjectsOfType(videoPlayer);
                for (int i = 0; i < players.Length; i++)
                {
                    object value = GameBridge.Get(players[i], "isPlaying");
                    if (value is bool && (bool)value) return true;
                }
            }
            catch (Exception) { }
            return false;
        }
        /// <summary>
        /// Accepts either a GameObject or a Component's GameObject. Null or any other value counts
        /// as hidden. activeInHierarchy also treats a panel with an inactive parent as hidden.
        /// </summary>
        private static bool StartupPanelVisible(object value)
        {
            GameObject panel = value as GameObject;
            if (panel == null && value is Component) panel = ((Component)value).gameObject;
            return panel != null && panel.activeInHierarchy;
        }
        // Use exact live menu state, not only the object reference.
        private static bool IsInteractiveStartMenu(Component startup)
        {
            // The menu is rejected when the component is missing, inactive or disabled, while a
            // cinematic plays, or within 0.12 s after Patches.IntroCinematicStoppedAt. A negative
            // value there skips the grace check.
            if (startup == null || !startup.gameObject.activeInHierarchy) return false;
            Behaviour behaviour = startup as Behaviour;
            if (behaviour != null && !behaviour.enabled) return false;
            if (StartupCinematicIsPlaying()) return false;
            // Example: with a stop at 10.00, a check at 10.05 is still inside the 0.12 s grace and
            // fails. A check at 10.13 goes on to the panel tests.
            if (Patches.IntroCinematicStoppedAt >= 0f
                && Time.unscaledTime - Patches.IntroCinematicStoppedAt < 0.12f)
                return false;

            GameObject mainMenu = GameBridge.Get(startup, "m_mainMenu") as GameObject;
            GameObject menuList = GameBridge.Get(startup, "m_menuList") as GameObject;
            // When the menu-list field yields nothing, a child named MenuList under the main menu
            // is used instead.
            if (menuList == null && mainMenu != null)
            {
                Transform child = mainMenu.transform.Find("MenuList");
                if (child != null) menuList = child.gameObject;
            }
            if (mainMenu != null && mainMenu.activeInHierarchy && StartupPanelVisible(menuList))
                return true;

            // Any one of these candidate panels being visible is enough to count the start screen
            // as interactive, even when the main menu list is hidden.
            string[] panels = new[] {
                "m_selectCharacterPanel", "m_selectCharacter",
                "m_characterSelectionPanel", "m_startGamePanel",
                "m_selectWorldPanel", "m_selectWorld",
                "m_serverListPanel", "m_selectServerPanel"
            };
            for (int i = 0; i < panels.Length; i++)
            {
                if (StartupPanelVisible(GameBridge.Get(startup, panels[i])))
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Polls at most every 0.05 s. Once the panel has been shown and is no longer visible, it
        /// returns at once for the rest of the launch. While the panel is visible it keeps polling,
        /// so the panel can be hidden if the menu stops being usable.
        /// </summary>
        private void CheckMainMenuWelcome()
        {
            if (supportWelcomeShownThisLaunch && !supportWelcomeVisible) return;
            if (Time.unscaledTime < supportWelcomeNextCheck) return;
            supportWelcomeNextCheck = Time.unscaledTime + 0.05f;
            // Any exception marks the menu unsafe, restarts the stability timer and logs a
            // warning. Visibility is left as it was.
            try
            {
                Type startupType = GameBridge.Type("FejdStartup");
                // The start-screen component is only searched for when GameBridge reports no
                // player. Inside a world, startup stays null and the menu counts as unsafe.
                Component startup = startupType != null && GameBridge.Player() == null
                    ? FindObjectOfType(startupType) as Component : null;
                supportWelcomeMenuIsSafe = IsInteractiveStartMenu(startup);
                if (!supportWelcomeMenuIsSafe)
                {
                    if (supportWelcomeVisible && startup != null
                        && startup.gameObject.activeInHierarchy
                        && !StartupCinematicIsPlaying())
                    {
                        // Keep a real close animation if something becomes active midway
                        // before it finishes; never show into cinematics or a game world.
                        supportWelcomeMenuIsSafe = true;
                    }
                    else
                    {
                        // Resetting the ready time means the 1.5 s stability wait starts over
                        // after any unsafe poll. A visible panel is dropped at once here, without
                        // its close animation.
                        supportWelcomeMenuReadySince = -1f;
                        if (supportWelcomeVisible)
                            supportWelcomeVisible = false;
                        return;
                    }
                }
                if (supportWelcomeShownThisLaunch) return;
                // Example: the first safe poll happens at 3.0 s. Polls up to 4.5 s return early,
                // and the first poll at or after 4.5 s opens the panel, provided no unsafe poll
                // reset the timer in between.
                if (supportWelcomeMenuReadySince < 0f) supportWelcomeMenuReadySince = Time.unscaledTime;
                // Prevent the welcome opening while Valheim is still creating and animating the logo menu.
                if (Time.unscaledTime - supportWelcomeMenuReadySince < 1.5f) return;
                // Nothing in this file clears supportWelcomeShownThisLaunch, so this path opens
                // the welcome panel at most once.
                supportWelcomeShownThisLaunch = true;
                supportWelcomeVisible = true;
                supportWelcomeOpenedAt = Time.unscaledTime;
                supportWelcomeClosing = false;
                Logger.LogInfo("HACKHEIM WELCOME v1.3.8: cinematic completed, 1.5s stable start UI; fading in.");
            }
            catch (Exception e) { supportWelcomeMenuIsSafe = false; supportWelcomeMenuReadySince = -1f; LogInternalWarning("Welcome post-cinematic check: " + e.Message); }
        }
        /// <summary>
        /// Hands SupportUrl to Application.OpenURL. A thrown exception becomes a user-facing
        /// warning rather than escaping the GUI call.
        /// </summary>
        private void OpenSupportPage()
        {
            try { Application.OpenURL(SupportUrl); }
            catch (Exception e) { Warn(T("Не удалось открыть DonatePay: ", "Could not open DonatePay: ") + e.Message); }
        }

        /// <summary>
        /// On the start screen (no player), pending startup notices are acknowledged once the
        /// welcome has shown on a safe menu, because the startup card covers them there. Inside a
        /// world, at most one notice is shown per 6 s cooldown.
        /// </summary>
        private void TickUpdateAnnouncements()
        {
            if (GameBridge.Player() == null)
            {
                if (supportWelcomeShownThisLaunch
                    && supportWelcomeMenuIsSafe)
                    updateNotifier.AcknowledgeStartupNotices();
                return;
            }
            if (Time.unscaledTime < nextUpdateAnnouncementAt) return;
            string notice = updateNotifier.TakeNotice();
            if (notice.Length == 0) return;
            // A notice has the form type|version. Example: "mod|1.4.0" gives the type "mod" and
            // the version "1.4.0".
            int split = notice.IndexOf('|');
            // Covers both a missing separator (-1) and an empty type (0). The notice is dropped
            // without starting the cooldown.
            if (split <= 0) return;
            string type = notice.Substring(0, split);
            string version = notice.Substring(split + 1);
            if (type == "mod")
                ShowInfo(T("Доступно обновление Hackheim Menu: v", "Hackheim Menu update available: v") + version);
            else if (type == "launcher")
                ShowInfo(T("Доступно обновление Hackheim Launcher: v", "Hackheim Launcher update available: v") + version);
            else if (type == "launcher-start")
                ShowInfo(T("Началось автоматическое обновление Hackheim Launcher.", "Hackheim Launcher automatic update has started."));
            // The cooldown starts for any notice that parsed, including one with an unrecognized
            // type that showed nothing.
            nextUpdateAnnouncementAt = Time.unscaledTime + 6f;
        }

        /// <summary>
        /// Shown only on the start screen, after the welcome, on a safe menu and with no cinematic
        /// playing.
        /// </summary>
        private void DrawStartupUpdateNotice()
        {
            if (!supportWelcomeShownThisLaunch
                || !supportWelcomeMenuIsSafe
                || GameBridge.Player() != null
                || StartupCinematicIsPlaying()) return;
            bool modUpdate = updateNotifier.ModAvailable;
            bool launcherUpdate = updateNotifier.LauncherAvailable;
            bool launcherUpdating = updateNotifier.LauncherUpdating;
            if (!modUpdate && !launcherUpdate && !launcherUpdating) return;
            // The key combines the shown versions and the updating flag, for example
            // "1.4.0||False". Dismissing stores it, so the card stays hidden until that
            // combination changes.
            string key = (modUpdate ? updateNotifier.LatestVersion : "")
                + "|" + (launcherUpdate ? updateNotifier.LatestLauncherVersion : "")
                + "|" + launcherUpdating;
            if (key == dismissedStartupUpdateKey) return;
            EnsureToastArt();
            // The width is capped at 458 with a 12 px margin on each side. Screens that leave less
            // than 280 px skip the card.
            float width = Mathf.Min(458f, Screen.width - 24f);
            if (width < 280f) return;
            // Example: at 1920x1080 the right margin is 134.4 (7%, clamped to 32..140) and the top
            // is 118.8 (11%, clamped to 42..120). The welcome panel uses the same values, so both
            // line up.
            float right = Mathf.Clamp(Screen.width * 0.07f, 32f, 140f);
            float top = Mathf.Clamp(Screen.height * 0.11f, 42f, 120f);
            // A single line gives 139 px and two lines give 164, plus 23 px when the launcher is
            // updating. Example: both updates while updating gives 187.
            float height = (modUpdate && launcherUpdate ? 164f : 139f) + (launcherUpdating ? 23f : 0f);
            // While the welcome is visible, the card moves 340 px down, below the 326 px welcome
            // plus a 14 px gap. It is then pulled up to fit the screen, and skipped if it would
            // start above 10 px.
            float y = supportWelcomeVisible ? top + 340f : top;
            y = Mathf.Min(y, Screen.height - height - 10f);
            if (y < 10f) return;
            Rect rect = new Rect(Mathf.Max(8f, Screen.width - width - right), y, width, height);
            Color oldColor = GUI.color; int oldDepth = GUI.depth;
            // In IMGUI a lower depth is drawn on top, so -12001 places this card above the welcome
            // at -12000.
            GUI.depth = -12001;
            try
            {
                GUI.color = Color.white;
                DrawNineSlice(rect, toastBackground, 12f);
                DrawToastCorners(rect, 1f);
                GUIStyle title = new GUIStyle(GUI.skin.label);
                title.fontSize = 15; title.fontStyle = FontStyle.Bold;
                title.normal.textColor = new Color(1f, 0.85f, 0.16f, 1f);
                GUI.Label(new Rect(rect.x + 23f, rect.y + 14f, width - 78f, 26f),
                    T("ДОСТУПНО ОБНОВЛЕНИЕ", "UPDATE AVAILABLE"), title);
                GUI.color = new Color(0.95f, 0.18f, 0.29f, 0.85f);
                GUI.DrawTexture(new Rect(rect.x + 22f, rect.y + 44f, width - 44f, 1f),
                    Texture2D.whiteTexture);
                GUI.color = Color.white;
                GUIStyle line = new GUIStyle(GUI.skin.label);
                line.fontSize = 13; line.wordWrap = true;
                line.normal.textColor = Color.white;
                // Each present update takes its own 25 px row, so the rows stack without gaps.
                float lineY = rect.y + 56f;
                if (modUpdate)
                {
                    GUI.Label(new Rect(rect.x + 23f, lineY, width - 46f, 23f),
                        "Hackheim Menu v" + updateNotifier.LatestVersion, line);
                    lineY += 25f;
                }
                if (launcherUpdate)
                {
                    GUI.Label(new Rect(rect.x + 23f, lineY, width - 46f, 23f),
                        "Hackheim Launcher v" + updateNotifier.LatestLauncherVersion, line);
                    lineY += 25f;
                }
                if (launcherUpdating)
                {
                    GUIStyle progress = new GUIStyle(line);
                    progress.fontSize = 11;
                    progress.normal.textColor = new Color(1f, 0.8f, 0.45f, 1f);
                    GUI.Label(new Rect(rect.x + 23f, lineY, width - 46f, 34f),
                        T("Автообновление лаунчера началось.", "Launcher auto-update started."), progress);
                }
                GUIStyle hint = new GUIStyle(line);
                hint.fontSize = 11;
                hint.normal.textColor = new Color(0.75f, 0.77f, 0.83f, 1f);
                GUI.Label(new Rect(rect.x + 23f, rect.yMax - 34f, width - 46f, 22f),
                    T("Установи обновление через Hackheim Launcher.", "Install the update through Hackheim Launcher."), hint);
                // The close button remembers the current key, not a plain flag.
                if (GUI.Button(new Rect(rect.xMax - 48f, rect.y + 9f, 32f, 31f), "×"))
                    dismissedStartupUpdateKey = key;
            }
            finally { GUI.color = oldColor; GUI.depth = oldDepth; }
        }
        /// <summary>
        /// Shown only while visible, safe, and with no player. It fades in over 0.64 s from the
        /// open time and, after close is clicked, fades out over 0.48 s. It slides in from 22 px to
        /// the right and drifts 12 px right while closing.
        /// </summary>
        private void DrawSupportWelcome()
        {
            if (!supportWelcomeVisible
                || !supportWelcomeMenuIsSafe
                || GameBridge.Player() != null) return;
            EnsureToastArt(); Styles();
            float width = Mathf.Min(458f, Screen.width - 24f), height = 326f;
            // The panel is skipped when it would be narrower than 300 px or taller than the screen
            // minus 24 px.
            if (width < 300f || Screen.height < height + 24f) return;
            float right = Mathf.Clamp(Screen.width * 0.07f, 32f, 140f);
            float top = Mathf.Clamp(Screen.height * 0.11f, 42f, 120f);
            float openProgress = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Time.unscaledTime - supportWelcomeOpenedAt) / 0.64f));
            float closeProgress = supportWelcomeClosing
                ? Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Time.unscaledTime - supportWelcomeCloseStarted) / 0.48f)) : 0f;
            // When the close fade completes, visibility is cleared here. That makes
            // CheckMainMenuWelcome stop polling for the launch.
            if (supportWelcomeClosing && closeProgress >= 0.999f) { supportWelcomeVisible = false; return; }
            float alpha = openProgress * (1f - closeProgress);
            // Example: 0.32 s after opening, progress is 0.5 and SmoothStep gives 0.5. Alpha is
            // then 0.5 and the shift is 11 px.
            float shiftX = (1f - openProgress) * 22f + closeProgress * 12f;
            Rect rect = new Rect(Mathf.Max(8f, Screen.width - width - right) + shiftX, top, width, height);
            int oldDepth = GUI.depth; Color oldColor = GUI.color; GUI.depth = -12000;
            try
            {
                GUI.color = new Color(1f, 1f, 1f, alpha);
                DrawNineSlice(rect, toastBackground, 12f);
                DrawToastCorners(rect, alpha);
                GUI.color = new Color(0.96f, 0.18f, 0.25f, alpha * 0.92f);
                GUI.DrawTexture(new Rect(rect.x + 18f, rect.y + 71f, width - 36f, 1f), Texture2D.whiteTexture);
                GUI.color = new Color(1f, 1f, 1f, alpha);
                Texture2D icon = HackheimSupportIcon.Image;
                if (icon != null)
                {
                    GUI.DrawTexture(new Rect(rect.x + 20f, rect.y + 14f, 47f, 47f),
                        icon, ScaleMode.ScaleToFit);
                }
                GUIStyle title = new GUIStyle(GUI.skin.label); title.fontSize = 17; title.fontStyle = FontStyle.Bold; title.normal.textColor = Color.white;
                GUI.Label(new Rect(rect.x + 77f, rect.y + 17f, width - 124f, 24f), "HACKHEIM MENU", title);
                GUIStyle kicker = new GUIStyle(GUI.skin.label); kicker.fontSize = 10; kicker.fontStyle = FontStyle.Bold;
                kicker.normal.textColor = new Color(1f, 0.42f, 0.47f, 1f);
                GUI.Label(new Rect(rect.x + 78f, rect.y + 39f, width - 118f, 19f), T("РАДЫ ВИДЕТЬ ТЕБЯ В ВАЛЬХЕЙМЕ", "WELCOME TO VALHEIM"), kicker);
                GUIStyle body = new GUIStyle(GUI.skin.label);
                body.fontSize = 14; body.fontStyle = FontStyle.Bold; body.normal.textColor = Color.white; body.wordWrap = true;
                GUI.Label(new Rect(rect.x + 22f, rect.y + 85f, width - 44f, 27f), T("Спасибо, что выбрал Hackheim Menu!", "Thanks for choosing Hackheim Menu!"), body);
                GUIStyle note = new GUIStyle(GUI.skin.label); note.fontSize = 12; note.wordWrap = true; note.normal.textColor = new Color(0.86f, 0.88f, 0.93f, 1f);
                GUI.Label(new Rect(rect.x + 22f, rect.y + 116f, width - 44f, 56f), T("Мы развиваем мод, чтобы у тебя было больше свободы для строительства, исследований и творчества.", "We're building more freedom for creating, exploring and building in Valheim."), note);
                GUIStyle thanks = new GUIStyle(note); thanks.fontSize = 11; thanks.normal.textColor = new Color(0.95f, 0.69f, 0.72f, 1f);
                GUI.Label(new Rect(rect.x + 22f, rect.y + 178f, width - 44f, 56f), T("Отдельная благодарность всем тестировщикам за помощь, идеи и найденные ошибки!", "Special thanks to all our testers for their help, ideas and bug reports!"), thanks);
                GUI.Label(new Rect(rect.x + 22f, rect.y + 246f, width - 44f, 19f), T("Хочешь помочь развитию? Это добровольно ♥", "Want to help? It's optional ♥"), thanks);
                GUIStyle button = new GUIStyle(GUI.skin.button); button.normal.background = boxOn; button.hover.background = boxHot; button.active.background = boxOn; button.fontSize = 13; button.fontStyle = FontStyle.Bold;
                button.normal.textColor = Color.white; button.hover.textColor = Color.white; button.active.textColor = Color.white;
                // The support button only exists once alpha passes 0.65 and no close has started,
                // so it cannot be clicked while faint or fading out.
                if (alpha > 0.65f && !supportWelcomeClosing && GUI.Button(new Rect(rect.x + 22f, rect.yMax - 52f, width - 44f, 35f), T("♥  Поддержать проект", "♥  Support the project"), button)) OpenSupportPage();
                Rect close = new Rect(rect.xMax - 47f, rect.y + 9f, 34f, 34f);
                // The × is drawn as a label that grows and gains a glow on hover. The click itself
                // comes from an invisible button over the same rectangle.
                bool hover = close.Contains(Event.current.mousePosition);
                GUIStyle x = new GUIStyle(GUI.skin.label); x.fontSize = hover ? 28 : 25; x.fontStyle = FontStyle.Bold; x.alignment = TextAnchor.MiddleCenter;
                x.normal.textColor = hover ? new Color(1f, 0.2f, 0.26f, alpha) : new Color(0.86f, 0.08f, 0.15f, alpha);
                if (hover) { GUIStyle glow = new GUIStyle(x); glow.fontSize = 31; glow.normal.textColor = new Color(1f, 0.09f, 0.16f, alpha * 0.24f); GUI.Label(new Rect(close.x - 2f, close.y - 2f, close.width + 4f, close.height + 4f), "×", glow); }
                GUI.Label(close, "×", x);
                // Clicking only starts the close animation. Visibility is cleared later, when the
                // fade finishes.
                if (alpha > 0.15f && !supportWelcomeClosing && GUI.Button(close, GUIContent.none, GUIStyle.none)) { supportWelcomeClosing = true; supportWelcomeCloseStarted = Time.unscaledTime; }
            }
            finally { GUI.color = oldColor; GUI.depth = oldDepth; }
        }
        private void OnGUI()
        {
            // A failure while drawing must not break later GUI frames.
            try { DrawGuiInternal(); }
            catch (Exception e)
            {
                // Full exception details are logged, and a short warning is shown, at most once
                // every 10 s. Errors in between are absorbed silently.
                if (Time.unscaledTime >= nextGuiError)
                {
                    nextGuiError = Time.unscaledTime + 10f;
                    Logger.LogError("HACKHEIM UI ERROR (OnGUI): " + e);
                    Warn(T("Ошибка интерфейса: ", "Interface error: ") + e.Message);
                }
            }
        }
    }
}
