/*
 * Lists every loaded prefab that carries the game's Piece component, filters the list by id or
 * localized name, and toggles a 3D model preview for the clicked entry. BuildingPieceNames
 * supplies the labels. Refresh reads the scene singleton's named-prefab dictionary through
 * reflection, and Draw is the immediate-mode GUI, which rescans on its own while the list is
 * empty.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace WeltaVik
{
// Localized display names for building pieces.
internal static class BuildingPieceNames
{
    /// <summary>
    /// Keys are case-insensitive. Index 0 holds the Russian label and index 1 the English one.
    /// </summary>
    static readonly Dictionary<string, string[]> exact = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase) {
        {"wood_floor", new[]{"Деревянный пол 2×2","Wood floor 2x2"}},{"wood_floor_1x1", new[]{"Деревянный пол 1×1","Wood floor 1x1"}},{"wood_floor_2x2", new[]{"Деревянный пол 2×2","Wood floor 2x2"}},{"stone_floor_2x2", new[]{"Каменный пол 2×2","Stone floor 2x2"}},{"iron_floor_2x2", new[]{"Железный пол 2×2","Iron floor 2x2"}},
        {"piece_grausten_floor_1x1", new[]{"Пол из граустена 1×1","Grausten floor 1x1"}},{"piece_grausten_floor_2x2", new[]{"Пол из граустена 2×2","Grausten floor 2x2"}},
        {"blackmarble_tile_floor_2x2", new[]{"Мраморная плита пола 2×2","Black marble floor tile 2x2"}},{"blackmarble_tile_floor_2x4", new[]{"Мраморная плита пола 2×4","Black marble floor tile 2x4"}},{"darkwood_beam", new[]{"Балка из тёмного дерева","Darkwood beam"}},{"wood_beam", new[]{"Деревянная балка","Wood beam"}}};
    // Curated names first (they carry the sizes); every other piece is named from the game's tables.
    internal static string Display(GameObject prefab, bool russian)
    {
        string[] pair;
        return exact.TryGetValue(GameBridge.Label(prefab), out pair) ? pair[russian ? 0 : 1] : PrefabLocalization.Display(prefab, russian);
    }
}
internal sealed class BuildingPreviewCatalog
{
    readonly List<Entry> pieces = new List<Entry>();
    /// <summary>
    /// state holds either "not-ready" or the piece count as text. lastScan starts at -999 so the
    /// first Draw with an empty list rescans at once.
    /// </summary>
    Vector2 scroll; string query = ""; string state = ""; string selected = ""; float lastScan = -999f;
    sealed class Entry { internal string name; internal GameObject prefab; }
    internal void Refresh()
    {
        pieces.Clear(); lastScan = Time.unscaledTime;
        Type piece = GameBridge.Type("Piece");
        // Looks for the singleton under "instance" first, then "m_instance".
        IDictionary prefabs = GameBridge.Get(GameBridge.Get(GameBridge.Type("ZNetScene"), "instance") ?? GameBridge.Get(GameBridge.Type("ZNetScene"), "m_instance"), "m_namedPrefabs") as IDictionary;
        // The list stays empty, so Draw retries after 12 seconds.
        if (piece == null || prefabs == null) { state = "not-ready"; return; }
        HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (DictionaryEntry item in prefabs)
        {
            GameObject go = item.Value as GameObject;
            if (go == null || go.GetComponent(piece) == null) continue;
            string name = go.name;
            // A case-insensitive duplicate name keeps the first prefab found.
            if (!seen.Add(name)) continue;
            pieces.Add(new Entry { name = name, prefab = go });
        }
        pieces.Sort((a, b) => string.Compare(a.name, b.name, StringComparison.OrdinalIgnoreCase));
        state = pieces.Count.ToString();
    }
    internal void Draw(Plugin plugin)
    {
        GUILayout.Label(plugin.T("3D-ПРОСМОТР СТРОИТЕЛЬНЫХ ДЕТАЛЕЙ", "BUILDING PART 3D VIEWER"));
        GUILayout.Label(plugin.T("Показываются только модели деталей, доступных в загруженном мире. Предпросмотр ничего не строит.", "Only loaded building prefabs are shown. Preview never places structures."));
        GUILayout.BeginHorizontal();
        GUILayout.Label(plugin.T("Поиск", "Search"), GUILayout.Width(60f));
        query = GUILayout.TextField(query, GUILayout.MinWidth(150f));
        // Clears the selection and hides the preview once the query matches neither the selected
        // id nor its display label.
        if (!string.IsNullOrEmpty(query) && !string.IsNullOrEmpty(selected) && selected.IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0 && !pieces.Exists(e => e.name == selected && BuildingPieceNames.Display(e.prefab, plugin.RU).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)) { selected = ""; plugin.HideModelPreview(); }
        if (GUILayout.Button(plugin.T("Обновить", "Refresh"), GUILayout.Width(98f))) Refresh();
        GUILayout.EndHorizontal();
        // While nothing is found, rescans at most once every 12 seconds of unscaled time.
        if (pieces.Count == 0 && Time.unscaledTime - lastScan > 12f) Refresh();
        scroll = GUILayout.BeginScrollView(scroll, GUILayout.Height(275f));
        int shown = 0;
        foreach (Entry e in pieces)
        {
            string label = BuildingPieceNames.Display(e.prefab, plugin.RU);
            if (!string.IsNullOrEmpty(query) && e.name.IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0 && label.IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0) continue;
            // At most 200 matching buttons are drawn. The loop stops at the 201st match.
            if (shown++ >= 200) break;
            // The id is appended in brackets unless the label equals PrefabLocalization.IdName for
            // that id.
            if (GUILayout.Button(label == PrefabLocalization.IdName(e.name) ? label : label + "  [" + e.name + "]", GUILayout.Height(24f))) {
                // Clicking the selected entry again clears the selection and closes the preview.
                if (selected == e.name) { selected = ""; plugin.HideModelPreview(); }
                else { selected = e.name; plugin.ShowModelPreview(e.prefab, label); }
            }
        }
        GUILayout.EndScrollView();
        GUILayout.Label(state == "not-ready" ? plugin.T("Сначала войди в мир.", "Enter a world first.") : plugin.T("Найдено строительных деталей: ", "Building pieces found: ") + state);
        GUILayout.Label(plugin.T("В окне справа: ЛКМ — вращать, колесо — масштаб, снизу — пауза и сброс вида.", "In the right panel: LMB rotates, wheel zooms; pause and reset are below."));
    }
}

}
