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
            plugin.Switch(plugin.God, plugin.T("Бессмертие", "God mode"));
            plugin.Switch(plugin.Fly, plugin.T("Полёт", "Flight"));
            plugin.Switch(plugin.SpeedEnabled, plugin.T("Ускорение", "Speed"));
            plugin.Switch(plugin.FreeBuild, plugin.T("Стройка без материалов", "Free building"));
            GUILayout.EndArea();
        }
    }
}
