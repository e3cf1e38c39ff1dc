using BepInEx.Configuration;
using UnityEngine;

namespace WeltaVik
{
    /// <summary>
    /// A small panel outside the menu with the player switches. It only flips the settings; the
    /// Plugin core applies them to the player when they change, as it does for the main window.
    /// </summary>
    internal sealed class QuickPanel
    {
        internal readonly ConfigEntry<bool> Enabled;

        internal QuickPanel(ConfigFile config)
        {
            Enabled = config.Bind("QuickPanel", "Enabled", false, "Show the quick panel of player switches outside the menu");
        }

        internal void Toggle() { Enabled.Value = !Enabled.Value; }

        internal void Draw(Plugin plugin)
        {
            GUILayout.BeginArea(new Rect(Screen.width - 250f, 120f, 234f, 190f), GUI.skin.box);
            GUILayout.Label(plugin.T("БЫСТРАЯ ПАНЕЛЬ", "QUICK PANEL"));
            Switch(plugin, plugin.God, plugin.T("Бессмертие", "God mode"));
            Switch(plugin, plugin.Fly, plugin.T("Полёт", "Flight"));
            Switch(plugin, plugin.SpeedEnabled, plugin.T("Ускорение", "Speed"));
            Switch(plugin, plugin.FreeBuild, plugin.T("Стройка без материалов", "Free building"));
            GUILayout.EndArea();
        }

        static void Switch(Plugin plugin, ConfigEntry<bool> entry, string caption)
        {
            bool value = plugin.ModeToggle(entry.Value, caption);
            if (value != entry.Value) entry.Value = value;
        }
    }
}
