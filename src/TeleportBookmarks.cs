/*
 * Stores a short list of named world positions and teleports the local player to them. Load reads
 * the file once, on first use by any public method. AddCurrent and the delete path in Draw change
 * the in-memory list and then call Write, which saves the whole list; if the save fails, the
 * change is undone. The selection is held by name in selected, and Find matches names without
 * regard to case, so lookups and duplicate checks ignore case. TeleportSelected asks the game to
 * move the player through GameBridge.Call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace WeltaVik
{
    /// <summary>
    /// Named positions kept one per line in a TSV file: "V1", the Base64 name, then x, y, z. At
    /// most 50 bookmarks with names of up to 48 characters.
    /// </summary>
    internal sealed class TeleportBookmarks
    {
        sealed class Mark { internal string Name; internal Vector3 Position; }
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        readonly List<Mark> marks = new List<Mark>();
        bool loaded;
        /// <summary>
        /// The selection and the pending delete hold bookmark names rather than indexes. An empty
        /// string means none.
        /// </summary>
        string inputName = "", selected = "", pendingDelete = "";
        /// <summary>
        /// Unscaled-time deadline by which the second Delete press must come.
        /// </summary>
        float pendingUntil;
        Vector2 scroll;

        /// <summary>
        /// Lives in a HackheimMenu subfolder of the BepInEx config path. Write creates that folder
        /// when needed.
        /// </summary>
        static string FilePath => Path.Combine(BepInEx.Paths.ConfigPath, "HackheimMenu", "teleport_bookmarks.tsv");

        void Load()
        {
            // Set before reading, so a broken file is not read again every frame.
            if (loaded) return;
            // The list is cleared before parsing, so afterwards it holds only what this read
            // accepted.
            loaded = true; marks.Clear();
            try
            {
                // A missing file yields an empty list with no warning.
                if (!File.Exists(FilePath)) return;
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    string[] p = line.Split('\t');
                    // Lines with the wrong field count or header are skipped, as is every line
                    // after 50 bookmarks have been kept.
                    if (p.Length != 5 || p[0] != "V1" || marks.Count >= 50) continue;
                    // Malformed Base64 or an unparsable number throws and ends the whole read in
                    // the catch. Bookmarks parsed before that line stay in the list.
                    string name = Encoding.UTF8.GetString(Convert.FromBase64String(p[1]));
                    // Among names that differ only in case, the first one in the file is kept.
                    if (name.Length == 0 || name.Length > 48 || Find(name) != null) continue;
                    marks.Add(new Mark { Name = name, Position = new Vector3(float.Parse(p[2], Inv), float.Parse(p[3], Inv), float.Parse(p[4], Inv)) });
                }
            }
            catch (Exception e) { Plugin.Instance?.LogInternalWarning("Bookmarks read: " + e.GetType().Name); }
        }

        /// <summary>
        /// Rewrites the whole file from marks. On failure it warns and returns false, and the
        /// caller rolls back its in-memory change.
        /// </summary>
        bool Write(Plugin plugin)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                List<string> lines = new List<string>();
                // For example, a mark named "Home" at (1.5, 30, -2) is written as V1, SG9tZQ==,
                // 1.5, 30 and -2, separated by tabs.
                foreach (Mark m in marks)
                    lines.Add("V1\t" + Convert.ToBase64String(Encoding.UTF8.GetBytes(m.Name)) + "\t" + m.Position.x.ToString("R", Inv) + "\t" + m.Position.y.ToString("R", Inv) + "\t" + m.Position.z.ToString("R", Inv));
                // Written to a temp file first, so a failed write never leaves half a list.
                string temp = FilePath + ".tmp";
                // Written as UTF-8 without a byte-order mark, so the first line begins exactly
                // with V1 and passes Load's header check.
                File.WriteAllLines(temp, lines.ToArray(), new UTF8Encoding(false));
                // File.Replace swaps in the new file and keeps the previous one as .bak. Replace
                // needs an existing target, so the first save uses a plain move instead.
                if (File.Exists(FilePath)) File.Replace(temp, FilePath, FilePath + ".bak"); else File.Move(temp, FilePath);
                return true;
            }
            catch (Exception e) { plugin.Warn(plugin.T("Закладки не сохранены: ", "Bookmarks not saved: ") + e.Message); return false; }
        }

        /// <summary>
        /// Returns the first mark whose name matches while ignoring case, or null when none does.
        /// </summary>
        Mark Find(string name) => marks.Find(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Saves the player's position under the typed name, or under the next free "Point N" when
        /// the field is empty (the hotkey path).
        /// </summary>
        internal void AddCurrent(Plugin plugin)
        {
            // Loads first, so the 50-bookmark limit and the duplicate check see the bookmarks
            // stored in the file.
            Load();
            Component player = GameBridge.Player() as Component;
            if (player == null) { plugin.Warn(plugin.T("Сначала войди в мир.", "Enter a world first.")); return; }
            if (marks.Count >= 50) { plugin.Warn(plugin.T("Максимум 50 закладок.", "Maximum 50 bookmarks.")); return; }
            string name = (inputName ?? "").Trim();
            if (name.Length == 0)
                for (int n = marks.Count + 1; name.Length == 0 || Find(name) != null; n++) name = plugin.T("Точка ", "Point ") + n;
            // A name over 48 characters and a name already taken, ignoring case, both stop here
            // with the same warning.
            if (name.Length > 48 || Find(name) != null) { plugin.Warn(plugin.T("Закладка с таким именем уже есть.", "A bookmark with that name exists.")); return; }
            Mark mark = new Mark { Name = name, Position = player.transform.position };
            marks.Add(mark);
            // If the save fails, the new mark is removed again so the list matches the file.
            if (!Write(plugin)) { marks.Remove(mark); return; }
            // On success the new bookmark becomes the selection and the text field is cleared for
            // the next name.
            selected = name; inputName = "";
            plugin.ShowInfo(plugin.T("Закладка сохранена: ", "Bookmark saved: ") + name);
        }

        internal void TeleportSelected(Plugin plugin)
        {
            Load();
            // If selected is empty or names a removed bookmark, Find returns null and the warning
            // below is shown.
            Mark mark = Find(selected);
            Component player = GameBridge.Player() as Component;
            if (mark == null || player == null) { plugin.Warn(plugin.T("Выбери закладку и войди в мир.", "Select a bookmark and enter a world.")); return; }
            // The game's own teleport loads the area first, so the player does not land inside
            // unloaded ground.
            if (GameBridge.Call(player, "TeleportTo", mark.Position, player.transform.rotation, true) is bool ok && ok)
                plugin.ShowInfo(plugin.T("Телепорт к закладке: ", "Teleporting to bookmark: ") + mark.Name);
            else plugin.Warn(plugin.T("Телепорт недоступен или отклонён.", "Teleport cooldown or rejected."));
        }

        /// <summary>
        /// Load runs every time the panel is drawn but reads the file only once.
        /// </summary>
        internal void Draw(Plugin plugin)
        {
            // Saved here and restored at the end, so disabling the Teleport and Delete buttons
            // does not carry over to later panels.
            bool wasEnabled = GUI.enabled;
            Load();
            GUILayout.Label(plugin.T("ЗАКЛАДКИ ТЕЛЕПОРТА", "TELEPORT BOOKMARKS"), GUI.skin.box);
            GUILayout.BeginHorizontal();
            // The text field stops typing at 48 characters, which is the name limit.
            inputName = GUILayout.TextField(inputName ?? "", 48);
            if (GUILayout.Button(plugin.T("Сохранить позицию", "Save position"), GUILayout.Width(180f))) AddCurrent(plugin);
            GUILayout.EndHorizontal();
            scroll = GUILayout.BeginScrollView(scroll, GUILayout.Height(120f));
            // Each row is a button that selects its bookmark by name. The label shows only x and
            // z, rounded to whole metres.
            foreach (Mark m in marks)
                if (GUILayout.Button((m.Name == selected ? "◆ " : "  ") + m.Name + "  (" + m.Position.x.ToString("0") + ", " + m.Position.z.ToString("0") + ")", GUILayout.Height(28f))) selected = m.Name;
            GUILayout.EndScrollView();
            Mark chosen = Find(selected);
            // With no valid selection, both buttons below are disabled.
            GUI.enabled = chosen != null;
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(plugin.T("Телепорт", "Teleport"), GUILayout.Height(30f))) TeleportSelected(plugin);
            if (GUILayout.Button(plugin.T("Удалить", "Delete"), GUILayout.Height(30f)))
            {
                // A second press on the same bookmark within 10 s deletes it.
                if (pendingDelete == selected && Time.unscaledTime < pendingUntil)
                {
                    // The index is kept so that a failed save can put the bookmark back in the
                    // same place.
                    int at = marks.IndexOf(chosen);
                    marks.Remove(chosen);
                    // On a failed save the bookmark is restored and stays selected.
                    if (Write(plugin)) { selected = ""; plugin.ShowInfo(plugin.T("Закладка удалена.", "Bookmark deleted.")); } else marks.Insert(at, chosen);
                    // Cleared in both cases, so the next Delete press asks for confirmation again.
                    pendingDelete = "";
                }
                else { pendingDelete = selected; pendingUntil = Time.unscaledTime + 10f; plugin.ShowConfirmation(plugin.T("Нажми «Удалить» ещё раз в течение 10 секунд.", "Press Delete again within 10 seconds.")); }
            }
            GUILayout.EndHorizontal();
            GUI.enabled = wasEnabled;
            // Shows the configured hotkey values, which call AddCurrent and TeleportSelected from
            // outside this panel.
            GUILayout.Label(plugin.T("Клавиши: сохранить ", "Keys: save ") + plugin.BookmarkSaveKey.Value + plugin.T(", телепорт к выбранной ", ", teleport to selected ") + plugin.BookmarkTeleportKey.Value);
        }
    }
}
