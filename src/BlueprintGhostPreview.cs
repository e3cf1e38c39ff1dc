/*
 * Builds a translucent preview of a set of building pieces by merging their prefab meshes into
 * five combined meshes, one per piece category, each drawn by its own child renderer under one
 * hidden root. Ensure creates the root, meshes, materials and a unit box once. Build sorts pieces
 * into categories by name, copies real submeshes within two vertex budgets, falls back to scaled
 * boxes, and then rebuilds each combined mesh. SetPose places and shows the root, Tint recolours
 * each category, and Hide and Cleanup deactivate or destroy it all. A second static class strips
 * the player's status effects and food through reflection.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeltaVik
{
// Five transparent batches submit geometry from the recovered pieces.
internal sealed class BlueprintGhostPreview
{
    /// <summary>
    /// Indexed by group number (0 floor, 1 wall, 2 roof, 3 opening, 4 support), matching GroupFor's
    /// return values and the per-group loop in Tint.
    /// </summary>
    static readonly string[] PaletteKeys = { "blueprint_piece_floor", "blueprint_piece_wall", "blueprint_piece_roof", "blueprint_piece_opening", "blueprint_piece_support" };
    const int Groups = 5;
    /// <summary>
    /// RealMeshBudget caps vertices copied from real prefab meshes. MaxCombinedVertices caps those
    /// plus 8 per proxy box, so boxes can still be added after real meshes stop fitting. For
    /// example, with 95,000 real vertices used, 65,000 remain, which is room for 8,125 boxes.
    /// </summary>
    const int RealMeshBudget = 95000;
    const int MaxCombinedVertices = 160000;
    readonly Mesh[] combined = new Mesh[Groups];
    readonly Material[] materials = new Material[Groups];
    readonly MeshRenderer[] renderers = new MeshRenderer[Groups];
    /// <summary>
    /// -1 means no palette applied yet. Cleanup restores it.
    /// </summary>
    int paletteRevision = -1;
    GameObject root;
    Mesh fallbackBox;
    /// <summary>
    /// -1 never equals a real version, so the next Build always rebuilds. Invalidate and Cleanup
    /// reset it.
    /// </summary>
    int buildVersion = -1;
    /// <summary>
    /// Set by SetPose and cleared by Hide and Cleanup.
    /// </summary>
    bool rendered;
    float opacity;
    readonly Color[] paletteColors = new Color[Groups];
    /// <summary>
    /// Stays false when Ensure found no usable shader, because then the root is never created.
    /// </summary>
    internal bool Ready { get { return root != null; } }

    /// <summary>
    /// The order of the tests breaks ties. A name containing both "wall" and "window" lands in
    /// group 3, and one containing "roof" and "floor" lands in group 2. A null id becomes the empty
    /// string and falls through to group 4.
    /// </summary>
    internal static int GroupFor(string id)
    {
        string n = (id ?? "").ToLowerInvariant();
        if (n.Contains("door") || n.Contains("gate") || n.Contains("portcullis") || n.Contains("window") || n.Contains("shutter")) return 3;
        if (n.Contains("roof") || n.Contains("ridge") || n.Contains("thatch") || n.Contains("shingle")) return 2;
        if (n.Contains("floor") || n.Contains("platform") || n.Contains("foundation") || n.Contains("_tile") || n.Contains("paved")) return 0;
        if (n.Contains("wall") || n.Contains("palisade") || n.Contains("fence")) return 1;
        return 4;
    }

    /// <summary>
    /// When none of the three shaders exists, nothing is created and root stays null. Each later
    /// call then retries, and Build, SetPose and Tint do nothing.
    /// </summary>
    void Ensure()
    {
        if (root != null) return;
        Shader shader = Shader.Find("Unlit/Transparent") ?? Shader.Find("Legacy Shaders/Transparent/Diffuse") ?? Shader.Find("Sprites/Default");
        if (shader == null) return;
        root = new GameObject("Hackheim_Blueprint_Combined_3D_Preview");
        root.hideFlags = HideFlags.HideAndDontSave;
        for (int i = 0; i < Groups; i++)
        {
            GameObject g = new GameObject("BlueprintGhostCategory_" + i.ToString());
            g.hideFlags = HideFlags.HideAndDontSave;
            // With worldPositionStays false the child keeps an identity local transform, so
            // combined vertices end up in root space.
            g.transform.SetParent(root.transform, false);
            combined[i] = new Mesh();
            combined[i].name = "Hackheim_Blueprint_Ghost_" + i.ToString();
            // 32-bit indices let one combined mesh exceed 65,535 vertices. A single group may
            // reach 160,000.
            combined[i].indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            combined[i].hideFlags = HideFlags.HideAndDontSave;
            g.AddComponent<MeshFilter>().sharedMesh = combined[i];
            // Unique per batch only to allow distinct render-queue ordering.
            Material material = new Material(shader);
            material.hideFlags = HideFlags.HideAndDontSave;
            // Queues 3003 to 3007 give the five groups a fixed draw order among transparent
            // objects.
            material.renderQueue = 3003 + i;
            // Fully transparent until the Tint(null) call below sets the default colours.
            material.color = new Color(1f, 1f, 1f, 0f);
            // Depth writes are turned off only where the shader exposes _ZWrite, so overlapping
            // translucent pieces do not cut each other out.
            if (material.HasProperty("_ZWrite")) material.SetInt("_ZWrite", 0);
            materials[i] = material;
            MeshRenderer mr = g.AddComponent<MeshRenderer>();
            mr.sharedMaterial = material;
            mr.receiveShadows = false;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderers[i] = mr;
        }
        fallbackBox = new Mesh();
        fallbackBox.name = "Hackheim_Approximate_Piece_Box";
        fallbackBox.hideFlags = HideFlags.HideAndDontSave;
        // A unit cube centred on the origin, so the scale that AddProxy passes becomes the box's
        // size directly.
        fallbackBox.vertices = new[] {
            new Vector3(-.5f,-.5f,-.5f), new Vector3(.5f,-.5f,-.5f), new Vector3(.5f,-.5f,.5f), new Vector3(-.5f,-.5f,.5f),
            new Vector3(-.5f,.5f,-.5f), new Vector3(.5f,.5f,-.5f), new Vector3(.5f,.5f,.5f), new Vector3(-.5f,.5f,.5f) };
        // Twelve triangles, two per face.
        fallbackBox.triangles = new[] { 0,2,1,0,3,2, 4,5,6,4,6,7, 0,1,5,0,5,4, 1,2,6,1,6,5, 2,3,7,2,7,6, 3,0,4,3,4,7 };
        fallbackBox.RecalculateNormals();
        // Works here because root is already set. The null palette yields the default green at 0.3
        // alpha.
        Tint(null);
        // Stays hidden until SetPose activates it.
        root.SetActive(false);
    }

    /// <summary>
    /// The group alone decides the size, except in group 4, where pole, beam and pillar names get a
    /// thin 0.22×2×0.22 column and everything else a 0.7 cube.
    /// </summary>
    static Vector3 ApproximateSize(int group, string name)
    {
        string n = (name ?? "").ToLowerInvariant();
        if (group == 0) return new Vector3(2f, .18f, 2f);
        if (group == 1) return new Vector3(2f, 2f, .16f);
        if (group == 2) return new Vector3(2f, .35f, 2f);
        if (group == 3) return new Vector3(1.7f, 2.1f, .24f);
        if (n.Contains("pole") || n.Contains("beam") || n.Contains("pillar")) return new Vector3(.22f, 2f, .22f);
        return new Vector3(.7f, .7f, .7f);
    }

    void AddProxy(List<CombineInstance> group, PieceGhost part, int category)
    {
        // fallbackBox is null only before a successful Ensure or after Cleanup.
        if (fallbackBox == null) return;
        group.Add(new CombineInstance { mesh = fallbackBox, transform = Matrix4x4.TRS(part.Position, part.Rotation, ApproximateSize(category, part.Name)) });
    }

    /// <summary>
    /// Forces the next Build to rebuild even when it is given the same version number.
    /// </summary>
    internal void Invalidate() { buildVersion = -1; }

    internal struct PieceGhost
    {
        /// <summary>
        /// Position and Rotation are taken relative to the preview root, because SetPose moves the
        /// whole root afterwards.
        /// </summary>
        internal GameObject Prefab; internal string Name; internal Vector3 Position; internal Quaternion Rotation;
    }

    internal void Build(IList<PieceGhost> pieces, int version)
    {
        Ensure();
        // A repeated version returns without work, so callers must bump the version or call
        // Invalidate after changing the pieces.
        if (root == null || buildVersion == version) return;
        buildVersion = version;
        List<CombineInstance>[] groups = new List<CombineInstance>[Groups];
        for (int gi = 0; gi < Groups; gi++) groups[gi] = new List<CombineInstance>();
        int vertices = 0;
        int combinedVertices = 0;
        for (int i = 0; i < pieces.Count; i++)
        {
            PieceGhost part = pieces[i];
            int group = GroupFor(part.Name);
            bool copied = false;
            if (part.Prefab != null)
            {
                // The true argument includes inactive children.
                MeshFilter[] filters = part.Prefab.GetComponentsInChildren<MeshFilter>(true);
                foreach (MeshFilter filter in filters)
                {
                    // Only filters whose own object also carries a MeshRenderer contribute
                    // geometry.
                    if (filter == null || filter.sharedMesh == null || filter.GetComponent<MeshRenderer>() == null) continue;
                    Mesh mesh = filter.sharedMesh;
                    // Each submesh instance below copies all of the mesh's vertices, so they count
                    // once per submesh.
                    int meshVertices = mesh.vertexCount * Mathf.Max(1, mesh.subMeshCount);
                    // A mesh that does not fit is skipped, but later smaller meshes can still fit.
                    // For example, 1,000 vertices in 3 submeshes are charged as 3,000.
                    if (mesh.vertexCount < 3 || vertices + meshVertices > RealMeshBudget || combinedVertices + meshVertices > MaxCombinedVertices) continue;
                    // The original prefab child carries nested scale/rotation. Preserve that in prefab-local space.
                    Matrix4x4 local = part.Prefab.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                    // Unit scale is applied here. The local matrix already excludes the prefab
                    // root's own transform, so the root's scale is dropped.
                    Matrix4x4 world = Matrix4x4.TRS(part.Position, part.Rotation, Vector3.one) * local;
                    // One instance per submesh, because each CombineInstance contributes only the
                    // submesh named by subMeshIndex.
                    for (int s = 0; s < mesh.subMeshCount; s++) groups[group].Add(new CombineInstance { mesh = mesh, subMeshIndex = s, transform = world });
                    vertices += meshVertices;
                    combinedVertices += meshVertices;
                    // A piece with at least one copied mesh gets no proxy box, even if some of its
                    // other meshes were skipped.
                    copied = true;
                }
            }
            // Pieces without usable meshes get an approximate box while the vertex ceiling allows it.
            if (!copied && combinedVertices + 8 <= MaxCombinedVertices) { AddProxy(groups[group], part, group); combinedVertices += 8; }
        }
        for (int i = 0; i < Groups; i++)
        {
            // Clearing first stops the previous build's geometry from lingering in a group that is
            // now empty.
            combined[i].Clear();
            if (groups[i].Count == 0) { renderers[i].enabled = false; continue; }
            try
            {
                // The arguments merge everything into one submesh so one material covers it, apply
                // each transform, and carry no lightmap data.
                combined[i].CombineMeshes(groups[i].ToArray(), true, true, false);
                combined[i].RecalculateBounds();
                renderers[i].enabled = true;
            }
            catch (Exception ex) { renderers[i].enabled = false; Debug.LogWarning("Hackheim blueprint ghost category " + i.ToString() + ": " + ex.Message); }
        }
    }

    internal void SetPose(Vector3 anchor, Quaternion basis)
    {
        // Does nothing until Ensure has succeeded. It never builds, so call Build first or the
        // meshes may be empty.
        if (root == null) return;
        root.transform.position = anchor;
        root.transform.rotation = basis;
        root.SetActive(true);
        rendered = true;
    }

    // Colors are reapplied only when the palette revision changes.
    internal void Tint(MarkerVisualSettings palette)
    {
        if (root == null) return;
        // No palette has its own revision, so the first Tint(null) from Ensure is not taken for the
        // initial -1 and does set the default colours.
        int revision = palette == null ? int.MinValue : palette.Revision;
        // A palette whose revision has not changed is ignored, so callers can call Tint every
        // frame cheaply.
        if (revision == paletteRevision) return;
        paletteRevision = revision;
        for (int i = 0; i < Groups; i++)
        {
            Color c = palette == null ? new Color(.35f, 1f, .7f, 1f) : palette.Get(PaletteKeys[i]);
            // Alpha comes from the palette's per-key opacity, or 0.3 with no palette.
            c.a = palette == null ? .3f : palette.GetOpacity(PaletteKeys[i]);
            paletteColors[i] = c;
            if (materials[i] != null) materials[i].color = c;
        }
    }

    internal void Hide()
    {
        // Meshes are kept, so a later SetPose shows the same geometry without a rebuild.
        rendered = false;
        if (root != null) root.SetActive(false);
    }

    internal void Cleanup()
    {
        // Destroying root also removes its child objects and renderers. Meshes and materials are
        // separate objects and are destroyed in the loop below.
        if (root != null) UnityEngine.Object.Destroy(root);
        if (fallbackBox != null) UnityEngine.Object.Destroy(fallbackBox);
        for (int i = 0; i < Groups; i++)
        {
            if (combined[i] != null) UnityEngine.Object.Destroy(combined[i]);
            if (materials[i] != null) UnityEngine.Object.Destroy(materials[i]);
            combined[i] = null; materials[i] = null; renderers[i] = null;
        }
        // Resetting both versions makes the next Ensure and Build start from scratch.
        root = null; fallbackBox = null; buildVersion = -1; paletteRevision = -1; rendered = false;
    }
}

// Removes shield/protection or positive effects from the player on request, leaving harmful effects alone.
internal static class BuffKeeper
{
    /// <summary>
    /// Substrings are matched against lower-cased names. Partial stems such as "suffocat" or
    /// "petrif" also match longer word forms, in both Latin and Cyrillic.
    /// </summary>
    static readonly string[] Harmful = { "poison", "burning", "burn", "wet", "cold", "freezing", "frostbite", "smoke", "tarred", "slow", "debuff", "weak", "stagger", "suffocat", "drown", "heatstroke", "overheat", "exhaust", "disease", "bleed", "fear", "curse", "petrif", "encumber", "hurt", "damageover", "sick", "vomit", "acid", "spiritdamage", "slimed", "отрав", "горит", "ожог", "мокр", "холод", "замерз", "устал", "проклят", "задыха" };

    /// <summary>
    /// Filled by RemoveShields with user-facing text, or by RemoveStatus with the last exception
    /// message.
    /// </summary>
    internal static string LastShieldDiagnostic { get; private set; }

    static bool HarmfulEffect(object effect)
    {
        // Convert.ToString turns a missing field into an empty string, so absent names only
        // shorten the text that is searched.
        string n = (Convert.ToString(GameBridge.Get(effect, "m_name")) + " " + Convert.ToString(GameBridge.Get(effect, "name")) + " " + effect.GetType().Name).ToLowerInvariant();
        // Resistance and immunity words win over the list, so a name like "cold resist" counts as
        // not harmful.
        if (n.Contains("resist") || n.Contains("immune") || n.Contains("сопротив")) return false;
        foreach (string bad in Harmful) if (n.Contains(bad)) return true;
        return false;
    }

    // Magic Barrier and Vengeance Sphere are recognized by the SE_Shield class or by their names.
    static bool ShieldEffect(object effect)
    {
        if (effect == null) return false;
        string type = effect.GetType().Name;
        if (string.Equals(type, "SE_Shield", StringComparison.OrdinalIgnoreCase)) return true;
        string objectName = "";
        UnityEngine.Object unityObject = effect as UnityEngine.Object;
        if (unityObject != null) objectName = unityObject.name ?? "";
        string n = (objectName + " " + Convert.ToString(GameBridge.Get(effect, "m_name")) + " " + Convert.ToString(GameBridge.Get(effect, "name")) + " " + type).ToLowerInvariant();
        return n.Contains("staff_shield") || n.Contains("se_shield") || n.Contains("staffshield") ||
            n.Contains("magic barrier") || n.Contains("magicbarrier") || n.Contains("магический барьер") ||
            n.Contains("staff_frostorbs") || n.Contains("stafffrostorbs") || n.Contains("se_frostorbs") ||
            n.Contains("сфера мести") || n.Contains("vengeance sphere");
    }

    /// <summary>
    /// The effects are copied into a new list, so callers can remove effects while iterating over
    /// the result.
    /// </summary>
    static List<object> ActiveEffects(object player)
    {
        List<object> result = new List<object>();
        object seman = null;
        // If the method call throws, the manager is read from the field instead.
        try { seman = GameBridge.Call(player, "GetSEMan"); } catch { seman = GameBridge.Get(player, "m_seman"); }
        if (seman == null) return result;
        System.Collections.IEnumerable effects = null;
        try { effects = GameBridge.Call(seman, "GetStatusEffects") as System.Collections.IEnumerable; } catch { }
        if (effects == null) effects = GameBridge.Get(seman, "m_statusEffects") as System.Collections.IEnumerable;
        if (effects != null) foreach (object effect in effects) if (effect != null) result.Add(effect);
        return result;
    }

    static bool StillActive(object player, object effect)
    {
        // Reads the effects again and compares by reference, to confirm that a removal really took
        // effect.
        foreach (object active in ActiveEffects(player)) if (ReferenceEquals(active, effect)) return true;
        return false;
    }

    /// <summary>
    /// Tries every RemoveStatusEffect overload that takes one argument, or one argument plus a
    /// bool, passing the effect itself or its name hash. It returns true after the first overload
    /// that makes the effect disappear.
    /// </summary>
    static bool RemoveStatus(object player, object effect)
    {
        object seman = null;
        try { seman = GameBridge.Call(player, "GetSEMan"); } catch { seman = GameBridge.Get(player, "m_seman"); }
        if (seman == null || effect == null) return false;
        int nameHash = 0;
        // A hash of 0 means it could not be read, so overloads that take an int are skipped.
        try { object h = GameBridge.Call(effect, "NameHash"); if (h is int) nameHash = (int)h; } catch { }
        foreach (System.Reflection.MethodInfo method in seman.GetType().GetMethods(GameBridge.Flags))
        {
            if (method.Name != "RemoveStatusEffect") continue;
            System.Reflection.ParameterInfo[] parameters = method.GetParameters();
            if (parameters.Length < 1 || parameters.Length > 2) continue;
            if (parameters.Length == 2 && parameters[1].ParameterType != typeof(bool)) continue;
            object argument = null;
            if (parameters[0].ParameterType.IsInstanceOfType(effect)) argument = effect;
            else if (parameters[0].ParameterType == typeof(int) && nameHash != 0) argument = nameHash;
            else continue;
            // The optional bool argument is always passed as false.
            object[] arguments = parameters.Length == 1 ? new[] { argument } : new[] { argument, false };
            try { method.Invoke(seman, arguments); if (!StillActive(player, effect)) return true; }
            catch (Exception ex) { LastShieldDiagnostic = ex.GetBaseException().Message; }
        }
        return false;
    }

    // An explicit request: clear only the Magic Barrier/Vengeance Sphere active effects.
    internal static int RemoveShields()
    {
        LastShieldDiagnostic = "";
        object player = GameBridge.Player();
        // -1 signals that no player was found, separately from a count of 0 removed.
        if (player == null) { LastShieldDiagnostic = "Персонаж ещё не загружен / Player not loaded"; return -1; }
        List<object> effects = ActiveEffects(player);
        int found = 0, removed = 0;
        foreach (object effect in effects)
            if (ShieldEffect(effect)) { found++; if (RemoveStatus(player, effect)) removed++; }
        if (found == 0) LastShieldDiagnostic = "На персонаже нет магического барьера или Сферы мести. / Neither Magic Barrier nor Vengeance Sphere is active on your character.";
        else if (removed != found && string.IsNullOrEmpty(LastShieldDiagnostic)) LastShieldDiagnostic = "SEMan не подтвердил снятие одной или нескольких защит: проверьте версию Valheim и LogOutput.log. / Protection removal was not confirmed by SEMan.";
        return removed;
    }

    /// <summary>
    /// Returns the number of food entries cleared, -1 without a player, or -2 when the food
    /// collection is not an IList or cannot be cleared.
    /// </summary>
    internal static int RemoveFoodBuffs()
    {
        object player = GameBridge.Player(); if (player == null) return -1;
        object foods = null; try { foods = GameBridge.Call(player, "GetFoods"); } catch { foods = GameBridge.Get(player, "m_foods"); }
        System.Collections.IList list = foods as System.Collections.IList; if (list == null) return -2;
        int removed = list.Count;
        try { list.Clear(); } catch { return -2; }
        return removed;
    }

    internal static int RemoveAllPositive()
    {
        object player = GameBridge.Player(); if (player == null) return -1;
        int removed = RemoveFoodBuffs();
        // A food error is passed on unchanged, and then no status effects are touched.
        if (removed < 0) return removed;
        // Only HarmfulEffect filters here, so shield effects count as positive and are removed
        // too.
        foreach (object effect in ActiveEffects(player)) if (!HarmfulEffect(effect) && RemoveStatus(player, effect)) removed++;
        return removed;
    }
}

}
