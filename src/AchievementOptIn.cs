/*
 * Turns on the game's achievement allowance by sending a fixed console command, then checks that
 * the player profile reflects the change. The game, console and profile are all found by
 * reflection, using alternative member names. Profile and ReadState return null when the answer
 * cannot be determined, so null is kept distinct from a real false. Enable calls Profile first as
 * a guard, runs the first usable TryRunCommand overload it finds, and then uses ReadState to
 * confirm the result.
 */
using System;
using System.Reflection;
using UnityEngine;
namespace WeltaVik
{
    /// <summary>Valheim opt-in via Console.TryRunCommand(..., true, true).</summary>
    internal static class AchievementOptIn
    {
        private const string Command = "yesiuseddevcommandsbutiwantmyachievementsanyway 1";
        /// <summary>
        /// Both instance and static members are included so the same flags work for field, property
        /// and method lookups on any of the reflected objects.
        /// </summary>
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;

        internal static object Profile()
        {
            try
            {
                // Looks for the singleton under "instance" first and uses "m_instance" only when
                // the first lookup gives null.
                object game = GameBridge.Get(GameBridge.Type("Game"), "instance") ?? GameBridge.Get(GameBridge.Type("Game"), "m_instance");
                if (game == null) return null;
                MethodInfo m = game.GetType().GetMethod("GetPlayerProfile", Flags);
                // Only a parameterless GetPlayerProfile is invoked; any other shape falls back to
                // reading the m_playerProfile field.
                if (m != null && m.GetParameters().Length == 0) return m.Invoke(game, null);
                return GameBridge.Get(game, "m_playerProfile");
            }
            catch { return null; }
        }

        internal static bool? ReadState()
        {
            // A missing profile gives null ("unknown") rather than false, and Enable treats the
            // two differently.
            object profile = Profile(); if (profile == null) return null;
            // Names are tried in this order, and the first one that resolves to a bool wins.
            string[] names = { "m_cheatBypass", "m_cheatBypassEnabled", "m_allowCheatAchievements", "m_allowAchievementsWithCheats", "m_achievementCheatBypass", "m_achievementsCheatBypass", "CheatBypass", "GetCheatBypass" };
            Type t = profile.GetType();
            foreach (string n in names)
            {
                try
                {
                    // For each name the lookup goes field, then property, then parameterless
                    // method, so a non-bool field of that name still lets a bool property of the
                    // same name match.
                    FieldInfo f = t.GetField(n, Flags); if (f != null && f.FieldType == typeof(bool)) return (bool)f.GetValue(profile);
                    PropertyInfo p = t.GetProperty(n, Flags); if (p != null && p.PropertyType == typeof(bool) && p.GetIndexParameters().Length == 0) return (bool)p.GetValue(profile, null);
                    MethodInfo m = t.GetMethod(n, Flags); if (m != null && m.ReturnType == typeof(bool) && m.GetParameters().Length == 0) return (bool)m.Invoke(profile, null);
                }
                catch { }
            }
            // Reached when no candidate resolved to a bool, or every lookup threw; callers read
            // this as "state unknown".
            return null;
        }

        internal static bool Enable(out string error)
        {
            error = "";
            if (Profile() == null)
            {
                error = "Character not loaded / Персонаж не загружен";
                return false;
            }
            try
            {
                object console = GameBridge.Get(GameBridge.Type("Console"), "instance") ?? GameBridge.Get(GameBridge.Type("Console"), "m_instance");
                if (console == null)
                {
                    error = "Valheim console unavailable / Консоль Valheim недоступна";
                    return false;
                }
                // Overloads are scanned in reflection order, and the first one with an accepted
                // signature is invoked; the method returns after that single call.
                foreach (MethodInfo m in console.GetType().GetMethods(Flags))
                {
                    if (m.Name != "TryRunCommand" || m.IsGenericMethod) continue;
                    ParameterInfo[] ps = m.GetParameters();
                    if (ps.Length == 0 || ps[0].ParameterType != typeof(string)) continue;
                    object[] args;
                    // Two signatures are accepted: (string), or (string, bool, bool), which is
                    // passed true for both flags.
                    if (ps.Length == 1) args = new object[] { Command };
                    else if (ps.Length == 3 && ps[1].ParameterType == typeof(bool) && ps[2].ParameterType == typeof(bool)) args = new object[] { Command, true, true };
                    else continue;
                    object result = m.Invoke(console, args);
                    // Only an explicit false counts as rejection; a void overload gives a non-bool
                    // result and is treated as accepted.
                    if (result is bool && !(bool)result) { error = "Game rejected the command / Команда отклонена игрой"; return false; }
                    bool? state = ReadState();
                    // Only a confirmed false fails here; when ReadState returns null because no
                    // flag was found, the result still counts as success.
                    if (state == false) { error = "Opt-in not applied / Разрешение не применилось"; return false; }
                    return true;
                }
                // Reached only when no TryRunCommand overload had an accepted signature.
                error = "Console API is unsupported / API консоли не поддерживается";
            }
            catch (Exception e) { error = e.GetType().Name + ": " + e.Message; }
            return false;
        }
    }
}
