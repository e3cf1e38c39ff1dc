/*
 * Lets a player pick a tree prefab from the loaded game and instantiate full-size copies on a grid
 * of ground points around the aimed spot. TreePlacer builds its tree list by reflection over the
 * scene's named prefabs and the zone vegetation, filtered by IsTree, and draws an IMGUI panel for
 * selection, grid size and spacing. While the mode is on, Tick recomputes grid points at most
 * every 0.1 s and passes them to pooled rune markers and to TreeGhostPreview. TreeGhostPreview
 * merges the selected prefab's meshes into at most five translucent combined meshes that every
 * ghost shares. Owners of the world plant locally, and guests send a request to the host once they
 * have permission.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace WeltaVik
{
    // Tree planting never invents a tree visual: it instantiates the game's own, already-grown
    // tree prefabs (found through TreeBase components or known tree names) at the aimed grid points.
    // TreeGhostPreview shows translucent copies of the selected prefab at those points.
    internal sealed class TreeGhostPreview
    {
        /// <summary>
        /// Upper bound on ghost objects; the constructor clamps it to 1..48.
        /// </summary>
        private readonly int maxGhosts;
        /// <summary>
        /// Vertex budget for all combined meshes of one prefab together; it also decides which LOD
        /// level is used.
        /// </summary>
        private readonly int maxVertices;
        private readonly string paletteKey;
        /// <summary>
        /// Instance ID of the prefab the parts were last built for, 0 when none; Display compares
        /// it to decide whether to rebuild.
        /// </summary>
        private int currentPrefabId;
        /// <summary>
        /// Separates "never built" from "built for nothing", because both leave currentPrefabId at
        /// 0.
        /// </summary>
        private bool everBuilt;
        /// <summary>
        /// Combined meshes and materials shared by every ghost, so recolouring a material recolours
        /// all ghosts at once.
        /// </summary>
        private readonly List<Part> parts = new List<Part>();
        private readonly List<GameObject> ghosts = new List<GameObject>();
        /// <summary>
        /// -1 forces the next Display to apply the palette colour. With no palette the revision is
        /// also -1, so the defaults from MakeTransparentMaterial stay in place.
        /// </summary>
        private int paletteRevision = -1;
        /// <summary>
        /// Inputs are clamped: 100 ghosts become 48, and a 500-vertex budget becomes 1500.
        /// </summary>
        internal TreeGhostPreview(int ghostCount = 16, int vertexBudget = 24000, string visualKey = "trees_ghost")
        {
            maxGhosts = Mathf.Clamp(ghostCount, 1, 48);
            maxVertices = Mathf.Clamp(vertexBudget, 1500, 45000);
            paletteKey = visualKey;
        }

        /// <summary>
        /// Ghosts go together with the parts because each ghost has one child per old part, which
        /// points at the meshes and materials destroyed here.
        /// </summary>
        private void DestroyVisuals()
        {
            foreach (GameObject ghost in ghosts) if (ghost != null) UnityEngine.Object.Destroy(ghost);
            ghosts.Clear();
            foreach (Part part in parts)
            {
                if (part.Mesh != null) UnityEngine.Object.Destroy(part.Mesh);
                if (part.Material != null) UnityEngine.Object.Destroy(part.Material);
            }
            parts.Clear();
        }

        /// <summary>
        /// Tries three shaders in turn and returns null if none is found; Rebuild then drops that
        /// mesh. Queue 3001 draws after the standard transparent queue, and ZWrite is turned off
        /// where the shader supports it.
        /// </summary>
        private static Material MakeTransparentMaterial(Texture texture)
        {
            Shader shader = Shader.Find("Legacy Shaders/Transparent/Diffuse")
                ?? Shader.Find("Unlit/Transparent")
                ?? Shader.Find("Sprites/Default");
            if (shader == null) return null;
            Material material = new Material(shader);
            material.name = "Hackheim_Original_GrownPlant_Ghost";
            material.hideFlags = HideFlags.HideAndDontSave;
            material.renderQueue = 3001;
            if (material.HasProperty("_ZWrite")) material.SetInt("_ZWrite", 0);
            if (texture != null && material.HasProperty("_MainTex")) material.mainTexture = texture;
            // Default tint; Display replaces it when a palette revision is applied.
            material.color = new Color(0.30f, 0.90f, 0.60f, 0.28f);
            return material;
        }

        /// <summary>
        /// Hides and destroys the old visuals before anything else, so a null prefab leaves an
        /// empty, hidden preview marked as built.
        /// </summary>
        private void Rebuild(GameObject prefab)
        {
            Hide();
            DestroyVisuals();
            everBuilt = true;
            currentPrefabId = prefab == null ? 0 : prefab.GetInstanceID();
            paletteRevision = -1;
            if (prefab == null) return;

            HashSet<Renderer> registered = new HashSet<Renderer>();
            HashSet<Renderer> replaceable = new HashSet<Renderer>();
            // For each LODGroup, picks the first level whose vertex total is above zero and within
            // budget, or level 0 if none fits. Example with a budget of 24000: LOD0 30000, LOD1
            // 8000 → level 1.
            foreach (LODGroup group in prefab.GetComponentsInChildren<LODGroup>(true))
            {
                if (group == null) continue;
                LOD[] lods = group.GetLODs();
                int chosen = 0;
                for (int level = 0; level < lods.Length; level++)
                {
                    int count = 0;
                    Renderer[] candidates = lods[level].renderers;
                    if (candidates != null) foreach (Renderer candidate in candidates)
                    {
                        MeshFilter f = candidate == null ? null : candidate.GetComponent<MeshFilter>();
                        if (f != null && f.sharedMesh != null) count += f.sharedMesh.vertexCount;
                    }
                    if (count > 0 && count <= maxVertices) { chosen = level; break; }
                }
                // Renderers of unchosen levels are registered but not replaceable, so the mesh
                // loop skips them. Renderers that belong to no LODGroup are never registered and
                // stay eligible.
                for (int level = 0; level < lods.Length; level++)
                {
                    Renderer[] levelRenderers = lods[level].renderers;
                    if (levelRenderers == null) continue;
                    foreach (Renderer renderer in levelRenderers)
                    {
                        if (renderer == null) continue;
                        registered.Add(renderer);
                        if (level == chosen) replaceable.Add(renderer);
                    }
                }
            }

            // One bucket per main texture instance ID; 0 collects untextured submeshes. Each
            // bucket becomes one combined mesh and one material.
            Dictionary<int, List<CombineInstance>> buckets = new Dictionary<int, List<CombineInstance>>();
            Dictionary<int, Texture> textures = new Dictionary<int, Texture>();
            int total = 0;
            foreach (MeshFilter mf in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf == null || mf.sharedMesh == null) continue;
                MeshRenderer mr = mf.GetComponent<MeshRenderer>();
                if (mr == null) continue;
                if (registered.Contains(mr) && !replaceable.Contains(mr)) continue;
                Mesh mesh = mf.sharedMesh;
                // An oversized mesh is skipped, not a stopping point. With the budget at 24000 and
                // total at 20000, a 5000-vertex mesh is skipped and a following 3000-vertex mesh
                // is added (23000).
                if (mesh.vertexCount < 3 || total + mesh.vertexCount > maxVertices) continue;
                total += mesh.vertexCount;
                Material[] materials = mr.sharedMaterials;
                // Preserve the exact model-root-to-part pose used by the original renderer.
                Matrix4x4 modelLocal = prefab.transform.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                // Materials are matched by submesh index; a submesh beyond the material array has
                // no texture and lands in bucket 0.
                for (int sub = 0; sub < mesh.subMeshCount; sub++)
                {
                    Material material = materials != null && sub < materials.Length ? materials[sub] : null;
                    Texture texture = material == null ? null : material.mainTexture;
                    int key = texture == null ? 0 : texture.GetInstanceID();
                    if (!buckets.TryGetValue(key, out List<CombineInstance> bucket))
                    {
                        // A submesh that would need a sixth bucket is dropped, but its mesh's
                        // vertices have already been counted against the budget.
                        if (buckets.Count >= 5) continue; // keep the preview at five draw calls
                        bucket = new List<CombineInstance>();
                        buckets.Add(key, bucket);
                        textures.Add(key, texture);
                    }
                    bucket.Add(new CombineInstance { mesh = mesh, subMeshIndex = sub, transform = modelLocal });
                }
            }
            foreach (KeyValuePair<int, List<CombineInstance>> entry in buckets)
            {
                if (entry.Value.Count == 0) continue;
                Mesh combined = new Mesh();
                combined.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                combined.name = "Hackheim_Grown_Visual";
                combined.hideFlags = HideFlags.HideAndDontSave;
                try
                {
                    // Merging submeshes yields one submesh per bucket, matching its single
                    // material. Applying the matrices bakes each part's pose into prefab-root
                    // space.
                    combined.CombineMeshes(entry.Value.ToArray(), true, true, false);
                    Material material = MakeTransparentMaterial(textures[entry.Key]);
                    if (material != null) parts.Add(new Part { Mesh = combined, Material = material });
                    else UnityEngine.Object.Destroy(combined);
                }
                catch (Exception)
                {
                    UnityEngine.Object.Destroy(combined);
                }
            }
        }

        /// <summary>
        /// Builds one child per current part, sharing that part's mesh and material; the index only
        /// names the object. Shadows are off so the ghosts do not darken the ground.
        /// </summary>
        private GameObject CreateGhost(int index)
        {
            GameObject owner = new GameObject("Hackheim_Grown_Projection_" + index);
            owner.hideFlags = HideFlags.HideAndDontSave;
            for (int part = 0; part < parts.Count; part++)
            {
                GameObject child = new GameObject("Visual_" + part);
                child.hideFlags = HideFlags.HideAndDontSave;
                child.transform.SetParent(owner.transform, false);
                child.AddComponent<MeshFilter>().sharedMesh = parts[part].Mesh;
                MeshRenderer renderer = child.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = parts[part].Material;
                renderer.receiveShadows = false;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            return owner;
        }

        internal void Display(GameObject prefab, IList<Vector3> positions, MarkerVisualSettings palette)
        {
            // No prefab or no points hides the existing ghosts but keeps them pooled.
            if (prefab == null || positions == null || positions.Count == 0) { Hide(); return; }
            // Rebuilds only when the prefab instance changes, so a steady selection reuses the
            // same combined meshes every frame.
            if (!everBuilt || currentPrefabId != prefab.GetInstanceID()) Rebuild(prefab);
            if (parts.Count == 0) { Hide(); return; }
            // Shared materials are recoloured only when the palette revision changes, not on every
            // call.
            int revision = palette == null ? -1 : palette.Revision;
            if (paletteRevision != revision)
            {
                paletteRevision = revision;
                Color color = palette == null ? new Color(0.26f, 0.86f, 0.48f, 0.27f) : palette.Get(paletteKey);
                // The alpha comes from the separate opacity setting and overrides the palette
                // colour's alpha.
                color.a = palette == null ? 0.27f : palette.GetOpacity(paletteKey);
                foreach (Part part in parts) if (part.Material != null) part.Material.color = color;
            }
            int count = Mathf.Min(positions.Count, maxGhosts);
            while (ghosts.Count < count) ghosts.Add(CreateGhost(ghosts.Count));
            for (int index = 0; index < ghosts.Count; index++)
            {
                GameObject ghost = ghosts[index];
                if (ghost == null) continue;
                bool visible = index < count;
                if (visible)
                {
                    // Spreads the ghosts evenly over the points, with the first and last included.
                    // For 100 points and 16 ghosts: ghost 1 → 99/15 = 6, ghost 15 → 99. The long
                    // keeps the product from overflowing, and count 1 avoids dividing by zero.
                    int source = count == 1 ? 0 : (int)((long)index * (positions.Count - 1) / (count - 1));
                    ghost.transform.position = positions[source];
                    // Meshes are already in prefab-root space, so identity rotation and unit scale
                    // match Plant, which instantiates with Quaternion.identity.
                    ghost.transform.rotation = Quaternion.identity;
                    ghost.transform.localScale = Vector3.one;
                }
                if (ghost.activeSelf != visible) ghost.SetActive(visible);
            }
        }

        /// <summary>
        /// Only deactivates; meshes, materials and the pool survive for reuse.
        /// </summary>
        internal void Hide()
        {
            foreach (GameObject ghost in ghosts) if (ghost != null && ghost.activeSelf) ghost.SetActive(false);
        }

        /// <summary>
        /// Resetting everBuilt makes the next Display rebuild even for the same prefab.
        /// </summary>
        internal void Cleanup()
        {
            DestroyVisuals();
            everBuilt = false;
            currentPrefabId = 0;
            paletteRevision = -1;
        }

        private sealed class Part { internal Mesh Mesh; internal Material Material; }
    }

    internal sealed class TreePlacer
    {
        /// <summary>
        /// Tree prefabs, unique by case-insensitive name and sorted by name; rebuilt by Refresh.
        /// </summary>
        private readonly List<GameObject> trees = new List<GameObject>();
        /// <summary>
        /// Name of the selected prefab, or "" for none. It is resolved through Selected on each
        /// use, so a refresh that loses the prefab leaves it unresolved.
        /// </summary>
        private string chosen = "";
        private string search = "";
        private Vector2 treesScroll;
        /// <summary>
        /// Counts from the last local planting, shown through result.
        /// </summary>
        private int columns = 1, rows = 1, planted, skipped;
        private float spacing = 5f, nextRefresh;
        private string result = "";
        private bool preview;
        internal bool ModeEnabled { get { return preview; } }
        private float nextPreview;
        /// <summary>
        /// Current grid points, shared by the rune markers and the ghost preview.
        /// </summary>
        private readonly List<Vector3> previewPoints = new List<Vector3>();
        private readonly List<GameObject> markerPool = new List<GameObject>();
        private readonly TreeGhostPreview treeGhosts = new TreeGhostPreview(16, 24000, "trees_ghost");
        private const int MarkerLimit = 100;
        /// <summary>
        /// Updated only by a successful RefreshAim; a failed aim keeps the previous values.
        /// </summary>
        private Vector3 aim, heading = Vector3.forward;

        /// <summary>
        /// ActivateVisualTool runs only on an off-to-on change. Points are computed right away so
        /// the markers appear without waiting for Tick's throttle.
        /// </summary>
        internal void SetMode(Plugin plugin, bool enabled)
        {
            if (enabled && !preview) plugin.ActivateVisualTool("trees");
            preview = enabled;
            previewPoints.Clear();
            if (!enabled) { HideMarkers(); treeGhosts.Hide(); }
            if (preview)
            {
                if (RefreshAim()) foreach (Vector3 point in Positions()) previewPoints.Add(point);
                SyncMarkers();
                plugin.Report(plugin.T("Деревья: предпросмотр включён. Зелёные маркеры — точки посадки.", "Trees: preview enabled. Green markers indicate planting positions."));
            }
            else { plugin.ClearConfirmationToast(); plugin.Report(plugin.T("Режим посадки деревьев выключен.", "Tree planting mode disabled.")); }
        }

        private GameObject CreateMarker(int index)
        {
            return RunicWorldMarker.Create("Hackheim_Tree_Runic_Beacon_" + index, "trees_runes", "", index * 0.31f);
        }

        /// <summary>
        /// Markers without a RunicWorldMarker component fall back to plain deactivation.
        /// </summary>
        private void HideMarkers()
        {
            foreach (GameObject marker in markerPool)
            {
                if (marker == null) continue;
                RunicWorldMarker rune = marker.GetComponent<RunicWorldMarker>();
                if (rune != null) rune.SetVisible(false); else marker.SetActive(false);
            }
        }

        /// <summary>
        /// The marker pool grows up to 100. The ghost preview receives every point and thins them
        /// to its own ghost limit.
        /// </summary>
        private void SyncMarkers()
        {
            int needed = Mathf.Min(MarkerLimit, previewPoints.Count);
            while (markerPool.Count < needed) markerPool.Add(CreateMarker(markerPool.Count));
            // Passing a null prefab when preview is off makes Display hide the ghosts.
            treeGhosts.Display(preview ? Selected() : null, previewPoints, Plugin.Instance == null ? null : Plugin.Instance.VisualMarkers);
            for (int index = 0; index < markerPool.Count; index++)
            {
                GameObject marker = markerPool[index];
                if (marker == null) continue;
                // Markers are hidden while there is no local player, even in preview mode.
                bool visible = preview && index < needed && GameBridge.Player() != null;
                RunicWorldMarker rune = marker.GetComponent<RunicWorldMarker>();
                if (visible)
                {
                    if (rune != null) rune.SetTarget(previewPoints[index]); else marker.transform.position = previewPoints[index];
                }
                if (rune != null) rune.SetVisible(visible); else if (marker.activeSelf != visible) marker.SetActive(visible);
            }
        }

        /// <summary>
        /// The name exclusions run first, so an object named like "fir_log" is rejected even if it
        /// carries TreeBase. Otherwise a TreeBase component anywhere below, found by reflection
        /// with errors swallowed, accepts it. Failing that, known name prefixes decide.
        /// </summary>
        internal static bool IsTree(GameObject obj)
        {
            if (obj == null) return false;
            string n = obj.name.ToLowerInvariant();
            if (n.Contains("log") || n.Contains("stump") || n.Contains("sapling") || n.Contains("seed")
                || n.Contains("root") || n.Contains("branch") || n.Contains("cut") || n.Contains("destroyed")
                || n.Contains("piece_")) return false;
            Type treeType = GameBridge.Type("TreeBase");
            try { if (treeType != null && obj.GetComponentInChildren(treeType, true) != null) return true; } catch { }
            return n.StartsWith("beech") || n.StartsWith("birch") || n.StartsWith("oak")
                || n.StartsWith("firtree") || n.StartsWith("fir_tree") || n.StartsWith("pinetree")
                || n.StartsWith("pine_tree") || n.StartsWith("swamptree") || n.StartsWith("yggashoot")
                || n.StartsWith("ashlandstree") || n.StartsWith("snowfirtree") || n.StartsWith("timberwoodtree");
        }

        private void AddTree(GameObject go, HashSet<string> seen)
        {
            // The first prefab seen for a name wins, and named scene prefabs are read before
            // vegetation entries.
            if (!IsTree(go) || !seen.Add(go.name)) return;
            trees.Add(go);
        }

        /// <summary>
        /// Schedules the next refresh 10 s ahead before reading, so Draw rereads at most every 10
        /// s. A source that does not yield an IDictionary or IEnumerable is skipped.
        /// </summary>
        private void Refresh()
        {
            nextRefresh = Time.unscaledTime + 10f;
            trees.Clear();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Type zNetSceneType = GameBridge.Type("ZNetScene");
            object instance = GameBridge.Get(zNetSceneType, "instance") ?? GameBridge.Get(zNetSceneType, "m_instance");
            IDictionary names = GameBridge.Get(instance, "m_namedPrefabs") as IDictionary;
            if (names != null) foreach (DictionaryEntry entry in names) AddTree(entry.Value as GameObject, seen);
            Type zoneSystemType = GameBridge.Type("ZoneSystem");
            object zone = GameBridge.Get(zoneSystemType, "instance") ?? GameBridge.Get(zoneSystemType, "m_instance");
            if (GameBridge.Get(zone, "m_vegetation") is IEnumerable vegetation)
                foreach (object item in vegetation) AddTree(GameBridge.Get(item, "m_prefab") as GameObject, seen);
            trees.Sort((a, b) => string.Compare(a.name, b.name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Linear, case-insensitive match on name; null when the chosen prefab is absent.
        /// </summary>
        private GameObject Selected()
        {
            foreach (GameObject tree in trees) if (tree != null && string.Equals(tree.name, chosen, StringComparison.OrdinalIgnoreCase)) return tree;
            return null;
        }

        /// <summary>
        /// Writes aim and heading only on success.
        /// </summary>
        private bool RefreshAim()
        {
            Vector3 groundAim;
            Vector3 groundHeading;
            if (!TerrainGround.Aim(out groundAim, out groundHeading)) return false;
            aim = groundAim;
            heading = groundHeading;
            return true;
        }

        /// <summary>
        /// Lazy grid centred on the aim and read at enumeration time. With 3 columns and 5 m
        /// spacing, the x offsets are -5, 0 and 5; with 2 columns, -2.5 and 2.5. Cells whose ground
        /// sample fails are dropped, so fewer than rows × columns points can come out.
        /// </summary>
        private IEnumerable<Vector3> Positions()
        {
            Vector3 right = AimHelpers.Right(heading);
            for (int z = 0; z < rows; z++)
            {
                for (int x = 0; x < columns; x++)
                {
                    Vector3 sampled;
                    Vector3 offset = right * ((x - (columns - 1) / 2f) * spacing) + heading * ((z - (rows - 1) / 2f) * spacing);
                    if (TerrainGround.Sample(aim + offset, out sampled)) yield return sampled;
                }
            }
        }

        /// <summary>
        /// Checks the selection first to give a specific warning; Plant repeats the checks.
        /// </summary>
        internal void PlantFromHotkey(Plugin plugin)
        {
            if (Selected() == null) { plugin.Warn(plugin.T("Посадка невозможна: сначала выбери дерево.", "Cannot plant: select a tree first.")); return; }
            Plant(plugin);
        }

        /// <summary>
        /// Checks run in order: mode on, permission for non-owners, ground aim, prefab. A guest
        /// without permission triggers a request and stops there.
        /// </summary>
        private void Plant(Plugin plugin)
        {
            if (!preview) { plugin.Warn(plugin.T("Сначала включи режим посадки деревьев.", "Enable tree planting first.")); return; }
            if (!GameBridge.IsWorldOwner() && !plugin.TerrainAccess.Allowed("trees"))
            {
                plugin.TerrainAccess.Request("trees");
                plugin.Warn(plugin.T("Посадка деревьев: требуется разрешение хоста.", "Tree planting requires host permission.")); return;
            }
            if (!RefreshAim()) { plugin.Report(plugin.T("Наведи прицел на грунт.", "Aim at ground.")); return; }
            GameObject prefab = Selected();
            if (prefab == null) { plugin.Report(plugin.T("Не выбран игровой префаб дерева.", "Select a vanilla tree prefab.")); return; }
            planted = 0;
            skipped = 0;
            // Guests send the name and grid parameters, not computed positions; result is not
            // updated on this path.
            if (!GameBridge.IsWorldOwner())
            {
                plugin.HostActions.RequestTreePlant(chosen, rows, columns, spacing, aim, heading);
                return;
            }
            foreach (Vector3 p in Positions())
            {
                try
                {
                    // A failed or null instantiation counts as skipped without stopping the rest
                    // of the grid.
                    GameObject live = UnityEngine.Object.Instantiate(prefab, p, Quaternion.identity);
                    if (live != null) planted++;
                    else skipped++;
                }
                catch { skipped++; }
            }
            result = plugin.T("Посажено деревьев: ", "Trees planted: ") + planted + plugin.T("; пропущено: ", "; skipped: ") + skipped;
            if (planted > 0) plugin.ShowInfo(plugin.T("Посадка завершена! ", "Planting complete! ") + result);
            else plugin.Warn(plugin.T("Деревья не посажены. Проверь место посадки.", "No trees planted. Check the target ground."));
        }

        /// <summary>
        /// Between refreshes the old points are re-synced every call, so markers and ghosts still
        /// react to palette and player changes.
        /// </summary>
        internal void Tick()
        {
            if (!preview) { previewPoints.Clear(); HideMarkers(); treeGhosts.Hide(); return; }
            if (Time.unscaledTime < nextPreview) { SyncMarkers(); return; }
            nextPreview = Time.unscaledTime + 0.10f;
            previewPoints.Clear();
            if (RefreshAim()) foreach (Vector3 p in Positions()) previewPoints.Add(p);
            SyncMarkers();
        }

        /// <summary>
        /// Prefers real localization. Only when it yields the plain id name does a prefix table
        /// supply a readable title, and unknown prefixes fall back to that id name.
        /// </summary>
        private static string TreeTitle(GameObject prefab, bool russian)
        {
            string localized = PrefabLocalization.Display(prefab, russian);
            string id = GameBridge.Label(prefab);
            if (localized != PrefabLocalization.IdName(id)) return localized;
            string key = id.ToLowerInvariant();
            string known = "";
            if (key.StartsWith("beech")) known = russian ? "Бук" : "Beech";
            else if (key.StartsWith("birch")) known = russian ? "Берёза" : "Birch";
            else if (key.StartsWith("oak")) known = russian ? "Дуб" : "Oak";
            else if (key.StartsWith("firtree") || key.StartsWith("fir_tree")) known = russian ? "Пихта" : "Fir";
            else if (key.StartsWith("pinetree") || key.StartsWith("pine_tree")) known = russian ? "Сосна" : "Pine";
            else if (key.StartsWith("ashlandstree")) known = russian ? "Дерево Пепельных земель" : "Ashlands tree";
            else if (key.StartsWith("swamptree")) known = russian ? "Болотное дерево" : "Swamp tree";
            else if (key.StartsWith("yggashoot")) known = russian ? "Побег Иггдрасиля" : "Yggdrasil shoot";
            else if (key.StartsWith("timberwoodtree")) known = russian ? "Северное дерево" : "Northern timberwood";
            return known.Length == 0 ? localized : known;
        }

        /// <summary>
        /// Drawing the panel also drives the periodic list refresh, so the list is not refreshed
        /// while the panel is not drawn.
        /// </summary>
        internal void Draw(Plugin plugin)
        {
            bool enabled = plugin.ModeToggle(preview, plugin.T("ВКЛЮЧИТЬ посадку и 3D-предпросмотр", "ENABLE planting and 3D preview"));
            if (enabled != preview) SetMode(plugin, enabled);
            GUILayout.Label(plugin.T("ВЫСАДКА ВЗРОСЛЫХ ДЕРЕВЬЕВ", "INSTANT FULL-GROWN TREES"));
            GUILayout.Label(plugin.T("Используются реальные префабы деревьев из загруженной игры. В одиночном мире/у хоста или у гостя с выданным разрешением. Сохранение зависит от сетевых компонентов префаба.", "Solo/host, or an explicitly authorized guest; persistence depends on prefab network data."));
            if (Time.unscaledTime > nextRefresh) Refresh();
            search = GUILayout.TextField(search);
            // Clears the selection when neither its prefab name nor its title contains the search
            // text any more (the list below filters the same way), and closes its model preview.
            if (!string.IsNullOrEmpty(search) && !string.IsNullOrEmpty(chosen) && chosen.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0 &&
                !trees.Exists(t => t != null && t.name == chosen && TreeTitle(t, plugin.RU).IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0))
            {
                chosen = "";
                plugin.HideModelPreview();
            }
            GUILayout.Label(plugin.T("Найдено деревьев: ", "Tree prefabs found: ") + trees.Count);
            treesScroll = GUILayout.BeginScrollView(treesScroll, GUILayout.Height(235));
            foreach (GameObject tree in trees)
            {
                if (tree == null) continue;
                string title = TreeTitle(tree, plugin.RU);
                // A tree is listed when its prefab name or its title contains the search text.
                if (!string.IsNullOrEmpty(search) && tree.name.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0 && title.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0) continue;
                // The prefab name is appended only when the title differs from the id-derived
                // name.
                string label = title == PrefabLocalization.IdName(tree.name) ? title : title + "  [" + tree.name + "]";
                // Clicking the selected tree deselects it and closes the model preview; clicking
                // another tree selects it and opens its preview.
                if (GUILayout.Button((chosen == tree.name ? "◆  " : "") + label, GUILayout.Height(23))) { if (chosen == tree.name) { chosen = ""; plugin.HideModelPreview(); } else { chosen = tree.name; plugin.ShowModelPreview(tree, title); } }
            }
            GUILayout.EndScrollView();
            GUILayout.BeginHorizontal();
            GUILayout.Label(plugin.T("Столбцы", "Columns") + ": " + columns, GUILayout.Width(130));
            // Sliders are rounded to whole counts from 1 to 10, so a grid holds at most 100
            // points, which matches MarkerLimit.
            columns = Mathf.RoundToInt(GUILayout.HorizontalSlider(columns, 1, 10));
            GUILayout.Label(plugin.T("Ряды", "Rows") + ": " + rows, GUILayout.Width(105));
            rows = Mathf.RoundToInt(GUILayout.HorizontalSlider(rows, 1, 10));
            GUILayout.EndHorizontal();
            GUILayout.Label(plugin.T("Шаг между деревьями, м: ", "Tree spacing, m: ") + spacing.ToString("0.0"));
            spacing = GUILayout.HorizontalSlider(spacing, 2, 20);
            GUILayout.Label(plugin.T("Руны показывают точки посадки. До 16 прозрачных 3D-проекций выбранных деревьев помогают оценить высоту и форму посадки. Их цвета и прозрачность настраиваются отдельно.", "Runes mark planting sites. Up to 16 translucent 3D tree projections show growth shape. Configure colours and opacity separately."));
            if (GUILayout.Button(plugin.T("Посадить выбранные деревья", "Plant selected trees"))) Plant(plugin);
            GUILayout.Label(plugin.T("Выбери дерево: справа откроется 3D-просмотр.", "Select a tree to open its 3D preview on the right."));
            GUILayout.Label(result);
        }


        internal void DrawPreview()
        {
        }
        /// <summary>
        /// Destroys the markers, clears the points and releases the ghost meshes and materials
        /// through Cleanup.
        /// </summary>
        internal void CleanupMarkers()
        {
            foreach (GameObject marker in markerPool) if (marker != null) UnityEngine.Object.Destroy(marker);
            markerPool.Clear();
            previewPoints.Clear();
            treeGhosts.Cleanup();
        }
    }
}
