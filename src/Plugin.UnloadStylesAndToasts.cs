/*
 * Builds, draws and releases the plugin's immediate-mode GUI art: a menu skin and a progress toast
 * for long-running work. Styles runs once and bakes rounded textures with Rounded and flat ones
 * with Solid, then rewrites the shared GUI.skin so every later button, box, field and slider uses
 * them. DrawNineSlice stretches those small textures to any size while keeping their corners
 * intact. DrawWorkToast draws the toast on each repaint, placing it below the minimap while the
 * menu shows and easing, fading and sliding it into place. OnDestroy shuts down the helper tools,
 * switches off the player cheats and patches, and destroys every texture this code created.
 */
using System;
using BepInEx;
using UnityEngine;

namespace WeltaVik;

public sealed partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Helper cleanups run first. The game-state reset sits in its own try with an empty catch, so
    /// a throwing game call or Patches.Shutdown cannot stop the texture destruction that follows.
    /// </summary>
    void OnDestroy()
    {
        qualityGlowControl.Restore();
        freeCamera.StopPhoto();
        modelPreview.Dispose();
        npcSpawner.CleanupMarkers();
        terrain.CleanupVisuals();
        blueprintEditor.CleanupVisuals();
        treePlacer.CleanupMarkers();
        farmPlanner.ClearMarkers();
        massBuildPlanner.Reset();
        farmHarvestTools.Reset();
        worldMaintenance.Reset();
        worldDeletion.Cleanup();
        workshopAssistant.Reset();
        ReleaseCursor();
        try
        {
            // The flight, god-mode and speed resets need a live player, so they are skipped when
            // none exists; Patches.Shutdown still runs either way.
            if (GameBridge.Player() != null)
            {
                // Never leave flight or the editors mode enabled after uninstall.
                GameBridge.NoPlacementCost(false);
                GameBridge.Flight(false);
                GameBridge.GodMode(false);
                // The Fly and SpeedEnabled toggles are cleared before their Apply calls run, and
                // lastFactor is set to -1 before ApplySpeed.
                Fly.Value = false;
                ApplyFlightSpeed();
                SpeedEnabled.Value = false;
                lastFactor = -1f;
                ApplySpeed();
            }
            Patches.Shutdown();
        }
        catch { }
        // Textures made with new Texture2D stay alive until Destroy is called on them. Each array
        // is destroyed element by element, skipping null slots.
        if (tabIcons != null)
            foreach (Texture2D tabIcon in tabIcons) if (tabIcon != null) Destroy(tabIcon);
        if (bg != null) Destroy(bg);
        if (red != null) Destroy(red);
        if (dark != null) Destroy(dark);
        if (panel != null) Destroy(panel);
        if (soft != null) Destroy(soft);
        if (boxOn != null) Destroy(boxOn);
        if (boxOff != null) Destroy(boxOff);
        if (boxHot != null) Destroy(boxHot);
        if (runeWatermark != null) Destroy(runeWatermark);
        if (whiteDot != null) Destroy(whiteDot);
        if (toastBackground != null) Destroy(toastBackground);
        if (toastShadow != null) Destroy(toastShadow);
        if (cornerArt != null) foreach (Texture2D art in cornerArt) if (art != null) Destroy(art);
    }

    /// <summary>
    /// A 1×1 texture that IMGUI stretches to fill any rectangle it is drawn into; Apply uploads the
    /// pixel so it can be drawn.
    /// </summary>
    Texture2D Solid(Color c)
    {
        var t = new Texture2D(1, 1, TextureFormat.RGBA32, false);
        t.SetPixel(0, 0, c);
        t.Apply();
        return t;
    }

    /// <summary>
    /// The bg check makes this a one-time setup. It reads and writes GUI.skin, which Unity allows
    /// only during OnGUI, and the skin changes apply to every control drawn afterwards.
    /// </summary>
    void Styles()
    {
        if (bg != null) return;
        tabIcons = TabIcons.Create();
        bg = Rounded(new Color(0.018f, 0.018f, 0.027f, .86f), 48, 14, true, new Color(.78f, .12f, .19f, .94f));
        runeWatermark = CreateRuneWatermark();
        whiteDot = Rounded(Color.white, 24, 12, false, Color.clear);
        // A failed load leaves cornerArt null. EnsureToastArt tries again later and logs the error
        // at that point.
        if (cornerArt == null) { try { cornerArt = HackheimThemeArt.LoadKnots(); } catch { cornerArt = null; } }
        panel = Rounded(new Color(.035f, .035f, .048f, .70f), 48, 12, false, Color.clear);
        red = Solid(new Color(.80f, .12f, .18f, 1));
        dark = Solid(new Color(.12f, .12f, .14f, .92f));
        soft = Solid(new Color(.45f, .45f, .50f, .35f));
        boxOff = Rounded(new Color(.45f, .45f, .50f, .35f), 18, 6, true, new Color(.70f, .70f, .74f, .30f));
        boxOn = Rounded(new Color(.42f, .08f, .12f, .55f), 18, 6, true, new Color(.9f, .18f, .24f, .95f));
        boxHot = Rounded(new Color(.60f, .12f, .18f, .30f), 18, 6, true, new Color(.9f, .18f, .24f, .95f));
        // The later styles copy label, so they keep its white text unless they set their own size
        // or colour.
        label = new GUIStyle(GUI.skin.label) { fontSize = 13 };
        label.normal.textColor = Color.white;
        header = new GUIStyle(label) { fontSize = 22, fontStyle = FontStyle.Bold };
        tiny = new GUIStyle(label) { fontSize = 11 };
        tiny.normal.textColor = new Color(.72f, .72f, .75f);
        statusStyle = new GUIStyle(label) { fontSize = 12 };
        statusStyle.normal.textColor = new Color(1f, .5f, .5f);
        checkboxText = new GUIStyle(label) {
            alignment = TextAnchor.MiddleLeft,
            fontSize = 13
        };
        tabTitleStyle = new GUIStyle(label)
        {
            fontSize = 12,
            alignment = TextAnchor.MiddleLeft,
            clipping = TextClipping.Clip
        };
        watermarkStyle = new GUIStyle(GUI.skin.label) { fontSize = 73, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
        watermarkStyle.normal.textColor = Color.white;
        creatorStyle = new GUIStyle(tiny) { alignment = TextAnchor.MiddleRight };
        creatorStyle.normal.textColor = new Color(.85f, .85f, .89f, .86f);
        // Buttons use boxOff at rest, boxHot on hover and boxOn when pressed or toggled on. The
        // 6-pixel border matches the 6-pixel corner radius of these textures, so the corners are
        // never stretched.
        GUI.skin.button.normal.background = boxOff;
        GUI.skin.button.hover.background = boxHot;
        GUI.skin.button.active.background = boxOn;
        GUI.skin.button.onNormal.background = boxOn;
        GUI.skin.button.onHover.background = boxHot;
        GUI.skin.button.normal.textColor = Color.white;
        GUI.skin.button.hover.textColor = Color.white;
        GUI.skin.button.active.textColor = Color.white;
        GUI.skin.button.border = new RectOffset(6,6,6,6);
        GUI.skin.button.padding = new RectOffset(11,11,6,6);
        GUI.skin.button.fontSize = 12;
        GUI.skin.box.normal.background = panel;
        GUI.skin.box.border = new RectOffset(8,8,8,8);
        GUI.skin.box.normal.textColor = Color.white;
        GUI.skin.textField.normal.background = dark;
        GUI.skin.textField.normal.textColor = Color.white;
        GUI.skin.textField.focused.textColor = Color.white;
        GUI.skin.horizontalSlider.normal.background = dark;
        GUI.skin.horizontalSliderThumb.normal.background = boxOn;
        // A window style with its background removed, so the caller can draw the window frame
        // itself.
        transparentWindowStyle = new GUIStyle(GUI.skin.window);
        transparentWindowStyle.normal.background = null;
        transparentWindowStyle.onNormal.background = null;
    }

    /// <summary>
    /// Bakes a size×size rounded square. A pixel inside one of the four radius×radius corner
    /// squares is kept only if it lies within that corner's circle; every other pixel gets fill.
    /// For example, with size 48 and radius 14, pixel (0,0) gives dx=dy=13 and 338 &gt; 196, so it
    /// is clear.
    /// </summary>
    Texture2D Rounded(Color fill, int size, int radius, bool border, Color borderColor)
    {
        var t = new Texture2D(size, size, TextureFormat.RGBA32, false);
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                bool inside = true;
                // The four branches cover the four corners; texture y starts at the bottom row.
                if (x < radius && y < radius) { float dx = radius - x - 1, dy = radius - y - 1; inside = dx*dx + dy*dy <= radius*radius; }
                else if (x >= size-radius && y < radius) { float dx = x - (size-radius), dy = radius - y - 1; inside = dx*dx + dy*dy <= radius*radius; }
                else if (x < radius && y >= size-radius) { float dx = radius - x - 1, dy = y - (size-radius); inside = dx*dx + dy*dy <= radius*radius; }
                else if (x >= size-radius && y >= size-radius) { float dx = x - (size-radius), dy = y - (size-radius); inside = dx*dx + dy*dy <= radius*radius; }
                var c = inside ? fill : Color.clear;
                // The border is the outermost one-pixel ring plus the band between the outer
                // corner curves and smaller curves of radius−2.
                if (inside && border)
                {
                    bool edge = x < 1 || y < 1 || x >= size - 1 || y >= size - 1;
                    if (!edge)
                    {
                        bool innerInside = true;
                        // Math.Max keeps the radius non-negative. With innerRadius 0 no branch
                        // matches, so innerInside stays true and only the outer ring is drawn as
                        // border.
                        int innerRadius = Math.Max(0, radius - 2);
                        if (x < innerRadius && y < innerRadius) { float dx = innerRadius - x - 1, dy = innerRadius - y - 1; innerInside = dx*dx + dy*dy <= innerRadius*innerRadius; }
                        else if (x >= size-innerRadius && y < innerRadius) { float dx = x - (size-innerRadius), dy = innerRadius - y - 1; innerInside = dx*dx + dy*dy <= innerRadius*innerRadius; }
                        else if (x < innerRadius && y >= size-innerRadius) { float dx = innerRadius - x - 1, dy = y - (size-innerRadius); innerInside = dx*dx + dy*dy <= innerRadius*innerRadius; }
                        else if (x >= size-innerRadius && y >= size-innerRadius) { float dx = x - (size-innerRadius), dy = y - (size-innerRadius); innerInside = dx*dx + dy*dy <= innerRadius*innerRadius; }
                        edge = !innerInside;
                    }
                    if (edge) c = borderColor;
                }
                t.SetPixel(x, y, c);
            }
        }
        t.Apply();
        return t;
    }

    Texture2D CreateRuneWatermark()
    {
        try { return ValheimBranding.LoadLogo(); }
        catch (Exception e) { Logger.LogWarning("Hackheim logo: " + e.Message); return null; }
    }

    /// <summary>
    /// Splits area into a 3×3 grid. Corner cells keep a fixed size of edge pixels, edge cells
    /// stretch along one axis and the centre stretches along both. For example, a 300×127 area with
    /// a 48-pixel texture and edge 12 gives corners that sample UV 0–0.25, and a 276-pixel middle
    /// that samples UV 0.25–0.75.
    /// </summary>
    void DrawNineSlice(Rect area, Texture2D texture, float edge)
    {
        if (texture == null || area.width <= 0 || area.height <= 0) return;
        // Clamping to half the area stops opposite corners from overlapping when the area is
        // smaller than 2×edge.
        float left = Mathf.Min(edge, area.width * .5f);
        float right = left;
        float top = Mathf.Min(edge, area.height * .5f);
        float bottom = top;
        float sourceLeft = left / texture.width;
        float sourceTop = top / texture.height;
        float middleWidth = Mathf.Max(0, area.width - left - right);
        float middleHeight = Mathf.Max(0, area.height - top - bottom);
        // GUI Y is top-left based, while UV Y is bottom-left based.
        GUI.DrawTextureWithTexCoords(new Rect(area.x, area.y, left, top), texture,
            new Rect(0, 1 - sourceTop, sourceLeft, sourceTop));
        GUI.DrawTextureWithTexCoords(new Rect(area.xMax - right, area.y, right, top), texture,
            new Rect(1 - sourceLeft, 1 - sourceTop, sourceLeft, sourceTop));
        GUI.DrawTextureWithTexCoords(new Rect(area.x, area.yMax - bottom, left, bottom), texture,
            new Rect(0, 0, sourceLeft, sourceTop));
        GUI.DrawTextureWithTexCoords(new Rect(area.xMax - right, area.yMax - bottom, right, bottom), texture,
            new Rect(1 - sourceLeft, 0, sourceLeft, sourceTop));
        // If the area is only as wide or tall as its corners, the stretched pieces are skipped.
        if (middleWidth > 0)
        {
            GUI.DrawTextureWithTexCoords(new Rect(area.x + left, area.y, middleWidth, top), texture,
                new Rect(sourceLeft, 1 - sourceTop, 1 - 2 * sourceLeft, sourceTop));
            GUI.DrawTextureWithTexCoords(new Rect(area.x + left, area.yMax - bottom, middleWidth, bottom), texture,
                new Rect(sourceLeft, 0, 1 - 2 * sourceLeft, sourceTop));
        }
        if (middleHeight > 0)
        {
            GUI.DrawTextureWithTexCoords(new Rect(area.x, area.y + top, left, middleHeight), texture,
                new Rect(0, sourceTop, sourceLeft, 1 - 2 * sourceTop));
            GUI.DrawTextureWithTexCoords(new Rect(area.xMax - right, area.y + top, right, middleHeight), texture,
                new Rect(1 - sourceLeft, sourceTop, sourceLeft, 1 - 2 * sourceTop));
        }
        if (middleWidth > 0 && middleHeight > 0)
            GUI.DrawTextureWithTexCoords(new Rect(area.x + left, area.y + top, middleWidth, middleHeight), texture,
                new Rect(sourceLeft, sourceTop, 1 - 2 * sourceLeft, 1 - 2 * sourceTop));
    }


    /// <summary>
    /// Creates only the art the toast needs, and only what is still missing, so the toast can draw
    /// before Styles has ever run.
    /// </summary>
    void EnsureToastArt()
    {
        if (toastBackground == null)
            toastBackground = Rounded(new Color(.075f,.075f,.100f,.96f), 48, 12, true, new Color(.92f,.15f,.25f,.98f));
        if (toastShadow == null)
            toastShadow = Rounded(new Color(0,0,0,.54f), 48, 12, false, Color.clear);
        if (cornerArt == null)
        {
            try { cornerArt = HackheimThemeArt.LoadKnots(); } catch (Exception e) { Logger.LogWarning("Toast ornaments: " + e.Message); }
        }
    }

    /// <summary>
    /// Reuses the toast frame for a preview panel. GUI.color is tinted by alpha and then restored,
    /// so later GUI drawing is not faded.
    /// </summary>
    internal void Draw3DPreviewChrome(Rect bounds, float alpha)
    {
        EnsureToastArt();
        var previous = GUI.color;
        GUI.color = new Color(1,1,1,alpha);
        DrawNineSlice(bounds, toastBackground, 12);
        GUI.color = previous;
        DrawToastCorners(bounds, alpha);
    }

    void DrawToastCorners(Rect bounds, float alpha)
    {
        // Needs exactly four ornaments. They are drawn clockwise from top-left as 25-pixel squares
        // inset 6 pixels from each corner.
        if (cornerArt == null || cornerArt.Length != 4) return;
        var previous = GUI.color;
        GUI.color = new Color(1,1,1,alpha);
        if (cornerArt[0] != null) GUI.DrawTexture(new Rect(bounds.x + 6, bounds.y + 6, 25, 25), cornerArt[0], ScaleMode.ScaleToFit, true);
        if (cornerArt[1] != null) GUI.DrawTexture(new Rect(bounds.xMax - 6 - 25, bounds.y + 6, 25, 25), cornerArt[1], ScaleMode.ScaleToFit, true);
        if (cornerArt[2] != null) GUI.DrawTexture(new Rect(bounds.xMax - 6 - 25, bounds.yMax - 6 - 25, 25, 25), cornerArt[2], ScaleMode.ScaleToFit, true);
        if (cornerArt[3] != null) GUI.DrawTexture(new Rect(bounds.x + 6, bounds.yMax - 6 - 25, 25, 25), cornerArt[3], ScaleMode.ScaleToFit, true);
        GUI.color = previous;
    }

    /// <summary>
    /// Finds the small minimap's screen rectangle through reflection, trying two field names at
    /// each step. On any failure it returns false, leaving right at the screen width minus 18 and
    /// bottom at 0.
    /// </summary>
    bool TryGetSmallMinimapBottom(out float right, out float bottom)
    {
        right = Screen.width - 18f;
        bottom = 0f;
        try
        {
            var minimapType = GameBridge.Type("Minimap");
            object minimap = GameBridge.Get(minimapType, "instance") ?? GameBridge.Get(minimapType, "m_instance");
            if (minimap == null) return false;
            object rootValue = GameBridge.Get(minimap, "m_smallRoot") ?? GameBridge.Get(minimap, "m_smallMapRoot");
            RectTransform root = rootValue as RectTransform;
            if (root == null)
            {
                if (rootValue is GameObject go) root = go.GetComponent<RectTransform>();
                else if (rootValue is Component component) root = component.GetComponent<RectTransform>();
            }
            // An inactive minimap root would give a stale rectangle, so it is treated as not
            // found.
            if (root == null || !root.gameObject.activeInHierarchy) return false;
            Vector3[] corners = new Vector3[4];
            root.GetWorldCorners(corners);
            // GetWorldCorners fills bottom-left at index 0 and top-right at index 2; these values
            // are used as screen pixels measured up from the bottom.
            float sourceRight = Mathf.Max(corners[0].x, corners[2].x);
            float sourceBottom = Mathf.Min(corners[0].y, corners[2].y);
            float sourceHeight = Mathf.Abs(corners[2].y - corners[0].y);
            // These bounds reject rectangles that are too small, too tall or not near the
            // right-hand side of the screen.
            if (sourceHeight < 28f || sourceHeight > Screen.height * .65f) return false;
            if (sourceRight < Screen.width * .60f || sourceRight > Screen.width + 16f) return false;
            right = Mathf.Clamp(sourceRight, Screen.width * .65f, Screen.width - 8f);
            // Converts from bottom-up to the top-down GUI y. For example, on a 1080-pixel screen a
            // map edge at 780 gives 300, which passes the check below 756.
            bottom = Screen.height - sourceBottom;
            return bottom >= 0f && bottom < Screen.height * .70f;
        }
        catch { return false; }
    }

    /// <summary>
    /// While the menu is shown or still more than 12% open, the toast is right-aligned 16 pixels
    /// below the minimap; otherwise it sits at the top centre.
    /// </summary>
    void ToastScreenAnchor(float width, float height, out float x, out float y)
    {
        float screenW = Screen.width, screenH = Screen.height;
        if (showing || menuOpenFraction > .12f)
        {
            if (!TryGetSmallMinimapBottom(out float mapRight, out float mapBottom))
            {
                // Fallback values when the minimap is not found. On a 1920×1080 screen this gives
                // mapRight 1885.44 and mapBottom 210.6, so y becomes 226.6.
                mapRight = screenW - Mathf.Clamp(screenW * .018f, 12f, 35f);
                mapBottom = Mathf.Clamp(screenH * .195f, 160f, 250f);
            }
            // Mathf.Max keeps each clamp's upper limit at least 8, so the range stays valid when
            // the toast is bigger than the screen.
            x = Mathf.Clamp(mapRight - width, 8f, Mathf.Max(8f, screenW - width - 8f));
            y = Mathf.Clamp(mapBottom + 16f, 8f, Mathf.Max(8f, screenH - height - 12f));
            return;
        }

        // For example, a 480-wide toast on a 1920×1080 screen gets x=720 and y=86.4.
        x = (screenW - width) * .5f;
        y = Mathf.Clamp(screenH * .08f, 70f, 105f);
    }

    /// <summary>
    /// The toast shows while work is active and for 3 seconds after workCompletedAt. Once hidden,
    /// the position flag is reset so the next toast jumps straight to its anchor instead of sliding
    /// in from an old spot.
    /// </summary>
    void DrawWorkToast()
    {
        float now = Time.unscaledTime;
        if (!workActive && (workCompletedAt <= 0 || now - workCompletedAt >= 3f))
        {
            toastDrawPositionValid = false;
            return;
        }
        // Drawing and position easing both happen only on Repaint, so layout passes do not advance
        // the easing a second time each frame.
        if (Event.current.type != EventType.Repaint) return;
        EnsureToastArt();
        float screenW = Screen.width;
        // Base widths are 420, 480 or 520 depending on screen width, capped at 75% of the screen
        // but with that cap never below 200. For example, an 800-pixel screen gives min(420, 600)
        // = 420.
        float width = Mathf.Min(screenW < 1450f ? 420f : screenW < 2300f ? 480f : 520f, Mathf.Max(200f, screenW * .75f));
        ToastScreenAnchor(width, 127f, out float targetX, out float targetY);
        if (!toastDrawPositionValid)
        {
            toastDrawX = targetX;
            toastDrawY = targetY;
            toastDrawPositionValid = true;
            toastLastPositionTime = now;
        }
        else
        {
            // Exponential easing that does not depend on frame rate. At 60 fps, follow ≈
            // 1−e^−0.217 ≈ 0.195. Clamping dt to 0.08 stops a long stall from snapping the toast
            // into place.
            float dt = Mathf.Clamp(now - toastLastPositionTime, 0f, .08f);
            float follow = 1f - Mathf.Exp(-13f * dt);
            toastDrawX = Mathf.Lerp(toastDrawX, targetX, follow);
            toastDrawY = Mathf.Lerp(toastDrawY, targetY, follow);
            toastLastPositionTime = now;
        }
        // opening rises over 0.18 seconds and also lifts the toast from 12 pixels low. After
        // completion, fade stays at 1 until the last 0.25 seconds of the window; for example, at
        // 2.9 seconds it is smoothstep(0.4) ≈ 0.352.
        float opening = Mathf.SmoothStep(0, 1, Mathf.Clamp01((now - workStarted) / .18f));
        float fade = workActive ? 1f : Mathf.SmoothStep(0, 1, Mathf.Clamp01((workCompletedAt + 3f - now) / .25f));
        float alpha = opening * fade;
        var toast = new Rect(toastDrawX, toastDrawY + 12f * (1 - opening), width, 127f);
        // A depth of -100 draws the toast above normal GUI. The finally block restores the colour
        // and depth even if a draw call throws.
        Color oldColor = GUI.color; int oldDepth = GUI.depth;
        GUI.depth = -100;
        try
        {
            if (toastShadow != null)
            {
                GUI.color = new Color(1,1,1,alpha * .75f);
                DrawNineSlice(new Rect(toast.x + 2, toast.y + 6, toast.width, toast.height), toastShadow, 12);
            }
            if (toastBackground != null)
            {
                GUI.color = new Color(1,1,1,alpha);
                DrawNineSlice(toast, toastBackground, 12);
            }
            DrawToastCorners(toast, alpha);

            // These styles are rebuilt on every repaint and do not depend on Styles having run.
            var title = new GUIStyle(GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Bold };
            title.normal.textColor = workFailed ? new Color(1f,.35f,.38f) : new Color(1f,.32f,.40f);
            var message = new GUIStyle(GUI.skin.label) { fontSize = 12, wordWrap = true };
            message.normal.textColor = Color.white;
            var right = new GUIStyle(message) { alignment = TextAnchor.MiddleRight };

            GUI.color = new Color(1,1,1,alpha);
            GUI.Label(new Rect(toast.x + 32, toast.y + 11, toast.width - 64, 22), workTitle, title);
            GUI.color = new Color(.92f,.18f,.27f,alpha * .80f);
            GUI.DrawTexture(new Rect(toast.x + 32, toast.y + 37, toast.width - 64, 1), Texture2D.whiteTexture);
            GUI.color = new Color(1,1,1,alpha);
            GUI.Label(new Rect(toast.x + 33, toast.y + 46, toast.width - 66, 31), workPhase, message);
            // Progress is shown as a done/total count plus a percentage; for example, workFraction
            // 0.456 shows as 46%.
            string counts = workDone + " / " + workTotal;
            GUI.Label(new Rect(toast.x + 33, toast.y + 83, toast.width - 138, 19), counts, message);
            GUI.Label(new Rect(toast.x + toast.width - 106, toast.y + 83, 74, 19), Mathf.RoundToInt(workFraction * 100) + "%", right);
            Rect track = new Rect(toast.x + 33, toast.yMax - 16, toast.width - 66, 6);
            GUI.color = new Color(.22f,.22f,.27f,alpha);
            GUI.DrawTexture(track, Texture2D.whiteTexture);
            GUI.color = new Color(workFailed ? 1f : .96f,.18f,.29f,alpha);
            // The red fill's width is the track width multiplied by workFraction, drawn over the
            // grey track.
            GUI.DrawTexture(new Rect(track.x, track.y, track.width * workFraction, track.height), Texture2D.whiteTexture);
        }
        finally { GUI.color = oldColor; GUI.depth = oldDepth; }
    }
}
