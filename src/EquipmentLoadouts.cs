/*
 * Keeps up to twelve named loadouts, each a list of "prefab#quality" keys of equipped items, in a
 * tab-separated file under the config folder. Load reads that file once, on first use. SaveCurrent
 * and the delete button change the in-memory list, then call Write, and undo the change if writing
 * fails. ApplySelected matches each stored key to a distinct inventory item and equips them
 * through the player's EquipItem method found by reflection. Draw is the immediate-mode panel that
 * drives all of this and runs on every GUI event.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace WeltaVik
{
    internal sealed class EquipmentLoadouts
    {
        /// <summary>
        /// Items holds at most 20 keys per preset.
        /// </summary>
        private sealed class Preset { internal string Name; internal readonly List<string> Items = new List<string>(); }
        private readonly List<Preset> presets = new List<Preset>();
        /// <summary>
        /// loaded is never reset, so the file is read once per instance; pendingDelete and
        /// pendingUntil drive the two-click delete.
        /// </summary>
        private bool loaded, saveQueued; private string inputName = "", selected = "", pendingDelete = "";
        private float pendingUntil;

        private static string FilePath { get { return Path.Combine(BepInEx.Paths.ConfigPath, "HackheimMenu", "equipment_loadouts.tsv"); } }
        /// <summary>
        /// Base64 of UTF-8 keeps tabs and line breaks inside names from breaking the file's fields
        /// and lines.
        /// </summary>
        private static string Encode(string s) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(s ?? "")); }
        private static string Decode(string s) { return Encoding.UTF8.GetString(Convert.FromBase64String(s)); }

        /// <summary>
        /// Builds "prefab name#quality"; a drop prefab named "Axe" at quality 3 gives "Axe#3".
        /// Items without a named drop prefab get "", which callers treat as not storable. If
        /// quality conversion throws, 1 is used.
        /// </summary>
        private static string Key(object item)
        {
            var prefab = GameBridge.Get(item, "m_dropPrefab") as UnityEngine.GameObject;
            if (prefab == null || string.IsNullOrEmpty(prefab.name)) return "";
            object quality = GameBridge.Get(item, "m_quality"); int q = 1;
            try { q = Convert.ToInt32(quality, CultureInfo.InvariantCulture); } catch { }
            return prefab.name + "#" + q.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Keeps items whose m_equipped is a boxed true and whose key is non-empty.
        /// </summary>
        private static List<object> Equipped()
        {
            var result = new List<object>(); var items = GameBridge.Items(); if (items == null) return result;
            foreach (var item in items)
            {
                if (item == null) continue;
                object e = GameBridge.Get(item, "m_equipped");
                if (e is bool && (bool)e && Key(item).Length > 0) result.Add(item);
            }
            return result;
        }

        private void Load()
        {
            // loaded is set before reading, so a read or decode error is not retried, and presets
            // parsed before the error stay.
            if (loaded) return; loaded = true; presets.Clear();
            try
            {
                if (!File.Exists(FilePath)) return;
                foreach (var raw in File.ReadAllLines(FilePath))
                {
                    // Limits: twelve presets, "V1" lines only, titles 1–48 chars with later
                    // duplicates skipped, keys 1–128 chars up to twenty, and presets with no keys
                    // dropped.
                    if (presets.Count >= 12) break;
                    var parts = raw.Split('\t'); if (parts.Length < 2 || parts[0] != "V1") continue;
                    string title = Decode(parts[1]);
                    if (title.Length == 0 || title.Length > 48 || presets.Exists(delegate(Preset x) { return x.Name == title; })) continue;
                    var preset = new Preset { Name = title };
                    for (int i = 2; i < parts.Length && preset.Items.Count < 20; i++)
                    {
                        string k = Decode(parts[i]);
                        if (k.Length > 0 && k.Length <= 128) preset.Items.Add(k);
                    }
                    if (preset.Items.Count > 0) presets.Add(preset);
                }
            }
            catch (Exception ex) { if (Plugin.Instance != null) Plugin.Instance.LogInternalWarning("Loadouts read: " + ex.GetType().Name); }
        }

        /// <summary>
        /// Writes all presets to a temporary file first, then swaps it in, keeping the old file as
        /// .bak, or moves it into place when none exists. Any exception leaves presets untouched
        /// and returns its message.
        /// </summary>
        private bool Write(out string error)
        {
            error = "";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)); var lines = new List<string>();
                foreach (var p in presets)
                {
                    var line = new StringBuilder("V1\t").Append(Encode(p.Name));
                    foreach (var k in p.Items) line.Append('\t').Append(Encode(k));
                    lines.Add(line.ToString());
                }
                string temp = FilePath + ".tmp";
                File.WriteAllLines(temp, lines.ToArray(), new UTF8Encoding(false));
                if (File.Exists(FilePath)) File.Replace(temp, FilePath, FilePath + ".bak"); else File.Move(temp, FilePath);
                return true;
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        internal void SaveCurrent(Plugin plugin)
        {
            Load(); if (GameBridge.Player() == null) { plugin.Warn(plugin.T("Сначала загрузи персонажа.", "Load a character first.")); return; }
            // Checks run in order: character loaded, name length, unique name, preset count,
            // something equipped.
            string label = (inputName ?? "").Trim(); if (label.Length == 0 || label.Length > 48) { plugin.Warn(plugin.T("Введи название (1–48 символов).", "Enter a name (1–48 characters).")); return; }
            // Names are compared case-insensitively here but exactly in Load, selection and
            // lookup.
            if (presets.Exists(delegate(Preset p) { return string.Equals(p.Name, label, StringComparison.OrdinalIgnoreCase); })) { plugin.Warn(plugin.T("Комплект с таким именем уже существует.", "That loadout name exists.")); return; }
            if (presets.Count >= 12) { plugin.Warn(plugin.T("Максимум 12 комплектов.", "Maximum 12 loadouts.")); return; }
            var equipped = Equipped(); if (equipped.Count == 0) { plugin.Warn(plugin.T("Сейчас ничего не экипировано.", "No equipped items found.")); return; }
            var preset = new Preset { Name = label };
            // Only the first twenty equipped items are stored.
            foreach (var item in equipped) if (preset.Items.Count < 20) preset.Items.Add(Key(item));
            presets.Add(preset); string error;
            // The preset is removed again if the file could not be written, so memory matches
            // disk.
            if (!Write(out error)) { presets.Remove(preset); plugin.Warn("Loadout save: " + error); return; }
            selected = label; inputName = ""; plugin.ShowInfo(plugin.T("Комплект сохранён: ", "Loadout saved: ") + label);
        }

        internal void ApplySelected(Plugin plugin)
        {
            Load(); var preset = presets.Find(delegate(Preset p) { return p.Name == selected; });
            var player = GameBridge.Player(); if (preset == null || player == null) { plugin.Warn(plugin.T("Выбери комплект и загрузи персонажа.", "Select a loadout and load a character.")); return; }
            var inventory = GameBridge.Items(); if (inventory == null) { plugin.Warn(plugin.T("Инвентарь недоступен.", "Inventory unavailable.")); return; }
            var available = new List<object>(); foreach (var item in inventory) if (item != null) available.Add(item);
            var claimed = new HashSet<object>();
            var selection = new List<object>();
            // Each key claims a distinct inventory item, so two "Ring#1" keys need two such rings;
            // any missing key aborts before anything is equipped.
            foreach (var token in preset.Items) { var found = available.Find(delegate(object o) { return !claimed.Contains(o) && Key(o) == token; }); if (found == null) { plugin.Warn(plugin.T("Отсутствует предмет из комплекта: ", "Missing loadout item: ") + token); return; } selection.Add(found); claimed.Add(found); }
            MethodInfo equip = null; bool two = false;
            MethodInfo[] methods = player.GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            foreach (var candidate in methods)
            {
                if (candidate.Name != "EquipItem") continue;
                // The overload is chosen by the first selected item's type only, taking either
                // just the item or the item and a bool.
                var parameters = candidate.GetParameters(); if (parameters.Length < 1 || !parameters[0].ParameterType.IsInstanceOfType(selection[0])) continue;
                if (parameters.Length == 1) { equip = candidate; two = false; break; }
                if (parameters.Length == 2 && parameters[1].ParameterType == typeof(bool)) { equip = candidate; two = true; break; }
            }
            if (equip == null) { plugin.Warn(plugin.T("Штатное экипирование недоступно.", "Vanilla EquipItem is unavailable.")); return; }
            int done = 0;
            foreach (var item in selection)
            {
                // A false bool result or an exception stops the loop; non-bool results count as
                // success.
                try { var result = equip.Invoke(player, two ? new object[] { item, false } : new object[] { item }); if (result is bool && !(bool)result) break; done++; }
                catch (Exception ex) { plugin.LogInternalWarning("Loadout equip: " + ex.GetType().Name); break; }
            }
            // With five items and the third returning false, this reports "Partially equipped:
            // 2/5".
            if (done == selection.Count) plugin.ShowInfo(plugin.T("Комплект экипирован: ", "Loadout equipped: ") + preset.Name);
            else plugin.Warn(plugin.T("Экипировано частично: ", "Partially equipped: ") + done + "/" + selection.Count + plugin.T(". Проверь требования предметов.", ". Check item requirements."));
        }

        internal void Draw(Plugin plugin)
        {
            // A save waits for the layout pass, so the new preset's button is counted in it.
            if (saveQueued && Event.current.type == EventType.Layout) { saveQueued = false; SaveCurrent(plugin); }
            Load(); GUILayout.Label(plugin.T("КОМПЛЕКТЫ ЭКИПИРОВКИ", "EQUIPMENT LOADOUTS"), GUI.skin.box);
            GUILayout.Label(plugin.T("Сохраняет список надетого снаряжения, не предметы. Применяет только реально имеющиеся вещи и использует штатные проверки Valheim.", "Saves equipped-item references, not items. Equips only owned items through vanilla checks."));
            GUILayout.BeginHorizontal();
            inputName = GUILayout.TextField(inputName ?? "", 48);
            if (GUILayout.Button(plugin.T("Сохранить текущий", "Save equipped"), GUILayout.Width(180))) saveQueued = true;
            GUILayout.EndHorizontal();
            // Clicking a row selects it by exact name; the diamond marks the selected row.
            foreach (var p in presets) if (GUILayout.Button((selected == p.Name ? "◆ " : "  ") + p.Name + " (" + p.Items.Count + ")", GUILayout.Height(30))) selected = p.Name;
            GUI.enabled = selected.Length > 0;
            if (GUILayout.Button(plugin.T("Экипировать выбранный", "Equip selected"), GUILayout.Height(32))) ApplySelected(plugin);
            if (GUILayout.Button(plugin.T("Удалить комплект", "Delete loadout"), GUILayout.Height(28))) {
                // The first click arms deletion of the selected name for ten seconds; a second
                // click on the same selection within that window deletes it. If Write fails, the
                // preset is re-added at the end of the list. Selection clears either way.
                if (pendingDelete == selected && Time.unscaledTime < pendingUntil) {
                    var p = presets.Find(delegate(Preset x) { return x.Name == selected; });
                    if (p != null) { presets.Remove(p); string error; if (!Write(out error)) { presets.Add(p); plugin.Warn(error); } else plugin.ShowInfo(plugin.T("Комплект удалён.", "Loadout deleted.")); }
                    selected = ""; pendingDelete = "";
                }
                else { pendingDelete = selected; pendingUntil = Time.unscaledTime + 10; plugin.ShowConfirmation(plugin.T("Нажми удалить ещё раз в течение 10 секунд.", "Press delete again within 10 seconds.")); }
            }
            GUI.enabled = true;
        }
    }
}
