/*
 * Shows a slowly spinning, lit copy of a prefab in a GUI panel beside the main window. Open builds
 * a visual-only clone, holding only transforms, mesh and skinned renderers, and animators, on a
 * hidden stage on layer 30. It measures the clone's bounds and frames an orthographic camera that
 * sees only that layer and renders into a 512×512 texture. Tick runs each frame to fade the panel,
 * turn the clone about its bounds centre and render the camera by hand. Draw runs from GUI code to
 * place the panel, show the texture and handle zoom, dragging, pause, reset and close. Close only
 * hides the panel; Dispose destroys the camera, texture and stage.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeltaVik
{
    internal sealed class ModelPreview3D
    {
        internal bool Visible { get { return visible; } }
        /// <summary>
        /// The camera's culling mask and both lights are limited to this layer, so the camera sees,
        /// and the lights light, only objects placed on it.
        /// </summary>
        const int PreviewLayer = 30;

        GameObject stage;
        GameObject visual;
        GameObject cameraObject;
        Camera previewCamera;
        RenderTexture renderTexture;
        Animator visualAnimator;
        bool visible;
        bool paused;
        bool dragging;
        /// <summary>
        /// Fades between 0 and 1; nothing is rendered or drawn once it reaches 0.
        /// </summary>
        float opacity;
        /// <summary>
        /// pivot is the world-space centre of the clone's bounds, and pivotLocal is the same point
        /// in the clone's local space; Tick uses both to keep that point fixed while the clone
        /// turns.
        /// </summary>
        Vector3 pivot;
        Vector3 pivotLocal;
        /// <summary>
        /// These start values match the ones restored by Open and by the Reset button.
        /// </summary>
        float yaw = 18f;
        float pitch = 12f;
        float zoom = 1f;
        string caption = "";
        string state = "";
        Color captionColor = new Color(1f, 0.78f, 0.8f);
        float modelRadius = 1f;

        static bool ValidBounds(Bounds b)
        {
            // Rejects near-empty bounds (size squared ≤ 1e-6), very large ones (diagonal ≥ 2000
            // units) and a NaN or infinite centre; only the x coordinate of the centre is tested.
            return b.size.sqrMagnitude > 0.000001f && b.size.magnitude < 2000f && !float.IsNaN(b.center.x) && !float.IsInfinity(b.center.x);
        }

        void EnsureStage()
        {
            // Returns early when all three objects exist, so the stage is built once and reused by
            // later Opens.
            if (stage != null && previewCamera != null && renderTexture != null) return;
            stage = new GameObject("Hackheim_3D_Viewer_VISUAL_ONLY");
            stage.hideFlags = HideFlags.HideAndDontSave;
            // The stage is placed far from the origin at (1000, 1000, 1000).
            stage.transform.position = new Vector3(1000f, 1000f, 1000f);

            cameraObject = new GameObject("Hackheim_3D_Viewer_Camera");
            cameraObject.hideFlags = HideFlags.HideAndDontSave;
            previewCamera = cameraObject.AddComponent<Camera>();
            // A disabled camera does not render on its own; Tick calls Render only while the panel
            // is visible.
            previewCamera.enabled = false;
            previewCamera.clearFlags = CameraClearFlags.SolidColor;
            previewCamera.backgroundColor = new Color(0.035f, 0.045f, 0.065f, 1f);
            previewCamera.cullingMask = 1 << PreviewLayer;
            // With an orthographic camera, orthographicSize sets the framing instead of distance,
            // which is why zoom scales it in UpdateCamera.
            previewCamera.orthographic = true;
            previewCamera.nearClipPlane = 0.01f;
            previewCamera.farClipPlane = 500f;
            previewCamera.allowHDR = false;

            // Square texture with a 16-bit depth buffer; Draw stretches it into the square
            // viewport.
            renderTexture = new RenderTexture(512, 512, 16, RenderTextureFormat.ARGB32);
            renderTexture.name = "Hackheim3DPreviewOnly";
            renderTexture.Create();
            previewCamera.targetTexture = renderTexture;

            // A warm key light and a cool fill light from roughly the opposite side, both children
            // of the stage so that destroying the stage removes them.
            GameObject keyLightObject = new GameObject("Preview_KeyLight");
            keyLightObject.transform.SetParent(stage.transform, false);
            keyLightObject.layer = PreviewLayer;
            Light keyLight = keyLightObject.AddComponent<Light>();
            keyLight.type = LightType.Directional;
            keyLight.color = new Color(1f, 0.88f, 0.82f);
            keyLight.intensity = 1.25f;
            keyLight.cullingMask = 1 << PreviewLayer;
            keyLightObject.transform.rotation = Quaternion.Euler(40f, -35f, 0f);
            GameObject fillLightObject = new GameObject("Preview_FillLight");
            fillLightObject.transform.SetParent(stage.transform, false);
            fillLightObject.layer = PreviewLayer;
            Light fillLight = fillLightObject.AddComponent<Light>();
            fillLight.type = LightType.Directional;
            fillLight.color = new Color(0.55f, 0.7f, 1f);
            fillLight.intensity = 0.6f;
            fillLight.cullingMask = 1 << PreviewLayer;
            fillLightObject.transform.rotation = Quaternion.Euler(25f, 130f, 0f);
        }

        /// <summary>
        /// Recursively copies only names, local transforms and active state, and records each
        /// source→copy pair in map for the later renderer and bone lookups. Each node uses one unit
        /// of budget; once it drops below zero, calls return null and the remaining subtrees are
        /// left out, so a budget of 600 allows at most 600 copied nodes.
        /// </summary>
        static Transform MakeVisualTree(Transform source, Transform parent, Dictionary<Transform, Transform> map, ref int budget)
        {
            if (source == null || --budget < 0) return null;
            GameObject go = new GameObject(source.name);
            go.layer = PreviewLayer;
            Transform t = go.transform;
            t.SetParent(parent, false);
            // The clone root sits at the stage origin; every descendant keeps its source's local
            // offset.
            t.localPosition = parent == null ? Vector3.zero : source.localPosition;
            t.localRotation = source.localRotation;
            t.localScale = source.localScale;
            // True only for the clone root, whose parent is the parentless stage, so the root is
            // shown even if the prefab root is inactive; deeper nodes copy their source's
            // activeSelf.
            bool topLevelSubTree = parent != null && parent.parent == null;
            go.SetActive(topLevelSubTree || source.gameObject.activeSelf);
            map[source] = t;
            for (int i = 0; i < source.childCount; i++) MakeVisualTree(source.GetChild(i), t, map, ref budget);
            return t;
        }

        bool BuildVisual(GameObject prefab)
        {
            Dictionary<Transform, Transform> map = new Dictionary<Transform, Transform>();
            // Skinned models get a larger node budget, because rigs carry many bone transforms.
            int budget = prefab.GetComponentInChildren<SkinnedMeshRenderer>(true) != null ? 2500 : 600;
            Transform copy = MakeVisualTree(prefab.transform, stage.transform, map, ref budget);
            if (copy == null)
            {
                return false;
            }
            visual = copy.gameObject;

            // Renderers in LOD 0 stay on, and renderers found only in higher LODs are switched
            // off, so the clone does not draw every level of detail on top of each other.
            HashSet<Renderer> firstLod = new HashSet<Renderer>();
            HashSet<Renderer> nextLods = new HashSet<Renderer>();
            foreach (LODGroup group in prefab.GetComponentsInChildren<LODGroup>(true))
            {
                LOD[] lods = group.GetLODs();
                for (int l = 0; l < lods.Length; l++)
                    foreach (Renderer r in lods[l].renderers)
                        if (r != null)
                        {
                            if (l == 0) firstLod.Add(r);
                            else nextLods.Add(r);
                        }
            }
            // A renderer listed in both LOD 0 and a later LOD stays enabled.
            nextLods.ExceptWith(firstLod);

            int count = 0;
            foreach (KeyValuePair<Transform, Transform> pair in map)
            {
                Component source = pair.Key;
                Transform target = pair.Value;
                MeshFilter sf = source.GetComponent<MeshFilter>();
                MeshRenderer sr = source.GetComponent<MeshRenderer>();
                if (sf != null && sf.sharedMesh != null && sr != null)
                {
                    MeshFilter tf = target.gameObject.AddComponent<MeshFilter>();
                    tf.sharedMesh = sf.sharedMesh;
                    MeshRenderer tr = target.gameObject.AddComponent<MeshRenderer>();
                    tr.sharedMaterials = sr.sharedMaterials;
                    // A renderer disabled in the source stays disabled in the copy.
                    tr.enabled = sr.enabled && !nextLods.Contains(sr);
                    count++;
                }
                SkinnedMeshRenderer ssr = source.GetComponent<SkinnedMeshRenderer>();
                if (ssr != null && ssr.sharedMesh != null)
                {
                    SkinnedMeshRenderer tsr = target.gameObject.AddComponent<SkinnedMeshRenderer>();
                    tsr.sharedMesh = ssr.sharedMesh;
                    tsr.sharedMaterials = ssr.sharedMaterials;
                    tsr.enabled = ssr.enabled && !nextLods.Contains(ssr);
                    tsr.localBounds = ssr.localBounds;
                    // updateWhenOffscreen makes Unity recompute the skinned bounds from the pose,
                    // and Open relies on those bounds for framing.
                    tsr.updateWhenOffscreen = true;
                    // Each bone is remapped to its copied transform through map. A bone outside
                    // the copy, whether null, outside the prefab or cut by the budget, is pointed
                    // at the renderer's own node, and the whole renderer is then disabled so that
                    // it is hidden rather than drawn with a broken rig.
                    Transform[] bones = new Transform[ssr.bones.Length];
                    int missingBones = 0;
                    for (int i = 0; i < bones.Length; i++)
                    {
                        if (ssr.bones[i] != null && map.TryGetValue(ssr.bones[i], out Transform copiedBone)) bones[i] = copiedBone;
                        else
                        {
                            bones[i] = target;
                            missingBones++;
                        }
                    }
                    tsr.bones = bones;
                    if (missingBones > 0) tsr.enabled = false;
                    if (ssr.rootBone != null && map.TryGetValue(ssr.rootBone, out Transform copiedRoot)) tsr.rootBone = copiedRoot;
                    // count includes renderers created disabled, so a true result does not promise
                    // anything visible; Open checks for visible bounds separately.
                    count++;
                }
            }
            // Animators are added after all renderers and bones exist; the first one found becomes
            // visualAnimator, whose speed Tick controls.
            foreach (KeyValuePair<Transform, Transform> pair in map)
            {
                Animator source = pair.Key.GetComponent<Animator>();
                if (source != null && source.runtimeAnimatorController != null)
                {
                    try
                    {
                        Animator copiedAnimator = pair.Value.gameObject.AddComponent<Animator>();
                        copiedAnimator.runtimeAnimatorController = source.runtimeAnimatorController;
                        copiedAnimator.avatar = source.avatar;
                        // Root motion is off so the animation cannot move the clone away from its
                        // pivot, and AlwaysAnimate keeps it playing whatever its visibility.
                        copiedAnimator.applyRootMotion = false;
                        copiedAnimator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                        if (visualAnimator == null) visualAnimator = copiedAnimator;
                    }
                    catch { }
                }
            }
            return count > 0;
        }

        internal void SetAccent(Color accent)
        {
            captionColor = accent;
        }

        internal bool Open(GameObject prefab, string name, out string diagnostic)
        {
            diagnostic = "";
            if (prefab == null)
            {
                diagnostic = "3D: prefab not loaded";
                return false;
            }
            try
            {
                EnsureStage();
                // Object.Destroy takes effect at the end of the frame; the references are cleared
                // at once so the new clone replaces the old one.
                if (visual != null) UnityEngine.Object.Destroy(visual);
                visual = null;
                visualAnimator = null;
                if (!BuildVisual(prefab))
                {
                    if (visual != null) UnityEngine.Object.Destroy(visual);
                    visual = null;
                    diagnostic = "У модели нет доступных 3D-мешей / Model has no loaded 3D meshes";
                    state = diagnostic;
                    visible = false;
                    return false;
                }
                if (visualAnimator != null)
                {
                    // Rebinding and evaluating one zero-length step poses the skeleton before its
                    // bounds are measured.
                    try { visualAnimator.Rebind(); visualAnimator.Update(0f); } catch { }
                }

                // The start value is replaced by the first valid renderer's bounds, so the root
                // position does not stretch the measured box.
                Bounds bounds = new Bounds(visual.transform.position, Vector3.zero);
                bool any = false;
                Renderer[] renderers = visual.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < renderers.Length; i++)
                {
                    Renderer renderer = renderers[i];
                    // Only enabled, active renderers with valid bounds count toward the framing.
                    if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy || !ValidBounds(renderer.bounds)) continue;
                    if (!any) { bounds = renderer.bounds; any = true; }
                    else bounds.Encapsulate(renderer.bounds);
                }
                if (!any)
                {
                    diagnostic = "Нельзя вычислить габариты модели / Model bounds unavailable";
                    visible = false;
                    return false;
                }
                pivot = bounds.center;
                // The model turns about its bounds centre, which need not be its root.
                pivotLocal = visual.transform.InverseTransformPoint(pivot);
                // Radius is the half-diagonal of the bounds, at least 0.035; for a 2×2×1 box the
                // extents are (1, 1, 0.5), so the radius is 1.5.
                modelRadius = Mathf.Max(0.035f, bounds.extents.magnitude);
                zoom = 1f;
                yaw = 18f;
                pitch = 12f;
                paused = false;
                dragging = false;
                visible = true;
                // Opacity restarts at 0, so every Open fades in.
                opacity = 0f;
                caption = string.IsNullOrEmpty(name) ? prefab.name : name;
                state = "";
                UpdateCamera();
                return true;
            }
            catch (Exception ex)
            {
                // Any exception while building or measuring is returned as text instead of being
                // thrown.
                diagnostic = "3D preview: " + ex.GetType().Name + " " + ex.Message;
                visible = false;
                return false;
            }
        }

        void UpdateCamera()
        {
            if (previewCamera == null) return;
            // The camera looks at the pivot from a fixed direction, and the model turns instead of
            // the camera. Distance only keeps the model inside the clip planes: a radius of 1.5
            // gives 1.5 × 3.5 + 2 = 7.25 units.
            Vector3 direction = new Vector3(0.75f, 0.36f, -1f).normalized;
            previewCamera.transform.position = pivot + direction * (modelRadius * 3.5f + 2f);
            previewCamera.transform.rotation = Quaternion.LookRotation(pivot - previewCamera.transform.position, Vector3.up);
            // Framing: radius 1.5 at zoom 1 gives a half-height of 2.025; a larger zoom shows more
            // of the scene, so the model looks smaller.
            previewCamera.orthographicSize = Mathf.Clamp(modelRadius * 1.35f * zoom, 0.025f, 250f);
        }

        internal void Tick(bool showingMenu)
        {
            const float FadeInSeconds = 0.44f, FadeOutSeconds = 0.34f;
            // The panel fades in over 0.44 s and out over 0.34 s; at 60 fps the fade-in step is
            // about 0.0167 / 0.44 ≈ 0.038. The target is 1 only while the preview is visible and
            // the menu is shown.
            float fadeStep = Time.unscaledDeltaTime / ((visible && showingMenu) ? FadeInSeconds : FadeOutSeconds);
            opacity = Mathf.MoveTowards(opacity, visible && showingMenu ? 1f : 0f, fadeStep);
            if (opacity <= 0f || visual == null || previewCamera == null) return;
            // 28.8 degrees per second is one full turn every 12.5 seconds; auto-spin stops while
            // paused or dragging.
            if (visible && !paused && !dragging) yaw = Mathf.Repeat(yaw + Time.unscaledDeltaTime * 28.8f, 360f);
            // Rotation is set absolutely from yaw and pitch every frame, so drag changes and
            // resets take effect immediately.
            visual.transform.rotation = Quaternion.Euler(pitch, yaw, 0f);
            // After rotating about the root, the clone is shifted so that its local pivot lands
            // back on the world pivot; the net effect is rotation about the bounds centre.
            visual.transform.position += pivot - visual.transform.TransformPoint(pivotLocal);
            // Pausing freezes the animation as well as the spin.
            if (visualAnimator != null) visualAnimator.speed = paused ? 0f : 1.2f;
            UpdateCamera();
            // A render failure is shown as the state line instead of being thrown each frame.
            try { previewCamera.Render(); }
            catch (Exception ex) { state = ex.GetType().Name; }
        }

        /// <summary>
        /// Reads Event.current, so it must be called during GUI event handling; it runs for every
        /// GUI event, not only repaints.
        /// </summary>
        internal void Draw(Plugin plugin, Rect mainWindow)
        {
            if (opacity <= 0.005f || renderTexture == null) return;
            // The panel is 410 px on a 1080 px-high screen and never smaller than 280 px, even on
            // shorter screens.
            float size = Mathf.Clamp(Mathf.Min(Screen.height - 45f, 410f), 280f, 410f);
            // It prefers a spot 15 px right of the main window; when that leaves less than 2 px of
            // gap, it is pinned 12 px from the right screen edge instead.
            float left = Mathf.Min(Screen.width - size - 12f, mainWindow.xMax + 15f);
            if (left < mainWindow.xMax + 2f) left = Screen.width - size - 12f;
            float top = Mathf.Clamp((Screen.height - size) * 0.5f, 18f, Screen.height - size - 18f);
            Rect outer = new Rect(left, top, size, size);
            Color oldColor = GUI.color, oldBackground = GUI.backgroundColor;
            // GUI.color's alpha fades everything drawn below, including the chrome and buttons.
            GUI.color = new Color(1f, 1f, 1f, opacity);
            plugin.Draw3DPreviewChrome(outer, opacity);
            GUIStyle title = new GUIStyle(GUI.skin.label);
            title.fontStyle = FontStyle.Bold;
            title.fontSize = 13;
            title.normal.textColor = captionColor;
            GUI.Label(new Rect(left + 12f, top + 7f, size - 55f, 22f), "3D • " + caption, title);
            Rect closeButton = new Rect(left + size - 38f, top + 5f, 31f, 29f);
            // Hovering enlarges and brightens the ×.
            bool closeHot = closeButton.Contains(Event.current.mousePosition);
            GUIStyle closeStyle = new GUIStyle(GUI.skin.label);
            closeStyle.alignment = TextAnchor.MiddleCenter;
            closeStyle.fontStyle = FontStyle.Bold;
            closeStyle.fontSize = closeHot ? 26 : 23;
            closeStyle.normal.textColor = closeHot ? new Color(1f, 0f, 0f, 1f) : new Color(0.8f, 0.13f, 0.2f, 1f);
            GUI.Label(closeButton, "×", closeStyle);
            // An invisible button over the × label takes the click, and only while visible, so a
            // panel that is fading out ignores it.
            if (visible && GUI.Button(closeButton, GUIContent.none, GUIStyle.none)) Close();

            float viewSize = size - 90f;
            // The viewport is 90 px smaller than the panel, centred horizontally and placed under
            // the title.
            Rect viewport = new Rect(left + (size - viewSize) * 0.5f, top + 35f, viewSize, viewSize);
            // Textures are drawn only on Repaint events; the input events below are handled in
            // their own passes.
            if (Event.current.type == EventType.Repaint) GUI.DrawTexture(viewport, renderTexture, ScaleMode.StretchToFill, false);
            Event e = Event.current;
            if (visible && e.type == EventType.ScrollWheel && viewport.Contains(e.mousePosition))
            {
                // Each wheel step changes zoom by 0.08 × delta, clamped to 0.4–3.2; a delta.y of 3
                // adds 0.24, which zooms out.
                zoom = Mathf.Clamp(zoom + e.delta.y * 0.08f, 0.4f, 3.2f);
                e.Use();
            }
            // A drag can start only with a left press inside the viewport, but once started it
            // continues wherever the mouse goes.
            if (visible && e.type == EventType.MouseDown && e.button == 0 && viewport.Contains(e.mousePosition))
            {
                dragging = true;
                e.Use();
            }
            if (visible && e.type == EventType.MouseDrag && dragging && e.button == 0)
            {
                yaw += e.delta.x * 0.8f;
                // Yaw is left unbounded, while pitch is kept within ±60 degrees.
                pitch = Mathf.Clamp(pitch - e.delta.y * 0.6f, -60f, 60f);
                e.Use();
            }
            // Releasing the left button always ends a drag, even while the panel is fading out.
            if (e.type == EventType.MouseUp && e.button == 0) dragging = false;

            // Buttons are greyed out and inactive while the panel is fading out.
            GUI.enabled = visible;
            GUI.backgroundColor = new Color(0.28f, 0.07f, 0.11f, 1f);
            if (GUI.Button(new Rect(left + 10f, top + size - 41f, size * 0.48f - 10f, 30f), paused ? plugin.T("▶ Продолжить", "▶ Resume") : plugin.T("Ⅱ Пауза", "Ⅱ Pause"))) paused = !paused;
            // Reset restores the same view values that Open sets.
            if (GUI.Button(new Rect(left + size * 0.51f, top + size - 41f, size * 0.49f - 20f, 30f), plugin.T("↺ Сбросить вид", "↺ Reset view"))) { yaw = 18f; pitch = 12f; zoom = 1f; paused = false; }
            GUI.enabled = true;
            if (!string.IsNullOrEmpty(state)) GUI.Label(new Rect(left + 10f, top + size - 66f, size - 20f, 18f), state);
            // GUI colours are shared state, so they are restored for the GUI code that runs after
            // this.
            GUI.backgroundColor = oldBackground;
            GUI.color = oldColor;
        }

        /// <summary>
        /// Only hides the panel; Tick fades it out, and the clone and stage stay until the next
        /// Open or Dispose.
        /// </summary>
        internal void Close()
        {
            visible = false;
            dragging = false;
        }

        internal void Dispose()
        {
            Close();
            // The texture is detached from the camera before it is released and destroyed.
            if (previewCamera != null) previewCamera.targetTexture = null;
            if (renderTexture != null) { renderTexture.Release(); UnityEngine.Object.Destroy(renderTexture); }
            if (cameraObject != null) UnityEngine.Object.Destroy(cameraObject);
            // Destroying the stage also removes its child lights and the clone; the next Open
            // rebuilds everything through EnsureStage.
            if (stage != null) UnityEngine.Object.Destroy(stage);
            visual = null;
            stage = null;
            cameraObject = null;
            previewCamera = null;
            renderTexture = null;
        }
    }
}
