/*
 * Kick, Ban and Unban share one flow: LocalAuthorized must pass, SafeName must accept the name,
 * and then the path is chosen. When this machine owns the world, the method of the same name is
 * called on the network singleton. A MissingMethodException on that call, or not owning the world,
 * leads to building a text console command sent through TryConsoleCommand. Each method returns
 * success as a bool and explains the outcome through an out message.
 */
using System;
using System.Reflection;
using UnityEngine;
namespace WeltaVik
{
    /// <summary>Server moderation wrappers. Valheim exposes Ban/Unban/Kick on the
    /// host server object; other clients fall back to the game console.</summary>
    internal static class AdminTools
    {
        /// <summary>
        /// Checks run in order: the network singleton must exist, world ownership grants access at
        /// once, and otherwise the game's own parameterless LocalPlayerIsAdminOrHost decides.
        /// </summary>
        internal static bool LocalAuthorized(out string explanation)
        {
            object zn = GameBridge.Get(GameBridge.Type("ZNet"), "instance") ?? GameBridge.Get(GameBridge.Type("ZNet"), "m_instance");
            if (zn == null) { explanation = "Valheim network is not loaded / Мир не загружен"; return false; }
            if (GameBridge.IsWorldOwner()) { explanation = "Local world host / Хост мира"; return true; }
            try
            {
                // Type.EmptyTypes restricts the lookup to the parameterless overload, so an
                // overload that takes arguments is never picked up.
                MethodInfo m = zn.GetType().GetMethod("LocalPlayerIsAdminOrHost", GameBridge.Flags, null, Type.EmptyTypes, null);
                if (m != null && m.ReturnType == typeof(bool))
                {
                    bool ok = (bool)m.Invoke(zn, null);
                    explanation = ok ? "Valheim reports local admin access / Игра подтвердила права" : "Access denied by Valheim / Valheim не подтвердил права";
                    return ok;
                }
            }
            catch (Exception e) { explanation = "Admin check failed / Ошибка проверки прав: " + e.GetType().Name; return false; }
            // Reached when that method is missing or does not return bool; the answer is then "not
            // authorized", not "unknown".
            explanation = "Cannot confirm remote admin status in this game build / Нет доступной проверки прав клиента";
            return false;
        }

        internal static bool Kick(string playerName, out string message)
        {
            message = "";
            // Authorization is checked before the name, so an unauthorized caller gets the
            // privilege message even when the name is also invalid.
            if (!LocalAuthorized(out string why)) { message = "No admin privileges / Недостаточно прав: " + why; return false; }
            if (!SafeName(playerName)) { message = "Unsafe or missing player name / Недопустимое имя игрока"; return false; }
            object zn = GameBridge.Get(GameBridge.Type("ZNet"), "instance") ?? GameBridge.Get(GameBridge.Type("ZNet"), "m_instance");
            if (GameBridge.IsWorldOwner())
            {
                // Success here means only that the host call did not throw. A
                // MissingMethodException falls through to the console path, while any other
                // exception stops with failure.
                try { GameBridge.Call(zn, "Kick", new object[] { playerName }); message = "Host kicked / Хост отправил команду кика: " + playerName; return true; }
                catch (MissingMethodException) { }
                catch (Exception e) { message = "Server rejected kick / Ошибка кика: " + e.GetType().Name; return false; }
            }
            // Non-owners, and owners whose network object has no Kick method, end up sending "kick
            // <name>" as console text.
            return TryConsoleCommand("kick " + playerName, out message);
        }

        /// <summary>
        /// Follows the same host-then-console flow as Kick, with English-only messages.
        /// </summary>
        internal static bool Ban(string playerName, out string message)
        {
            message = "";
            if (!LocalAuthorized(out string why)) { message = "No admin privileges: " + why; return false; }
            if (!SafeName(playerName)) { message = "Invalid player name"; return false; }
            object zn = GameBridge.Get(GameBridge.Type("ZNet"), "instance") ?? GameBridge.Get(GameBridge.Type("ZNet"), "m_instance");
            if (GameBridge.IsWorldOwner())
            {
                // A host call that did not throw is reported as "request sent"; no ban state is
                // read back.
                try { GameBridge.Call(zn, "Ban", new object[] { playerName }); message = "Host ban request sent: " + playerName; return true; }
                catch (MissingMethodException) { }
                catch (Exception e) { message = "Ban rejected: " + e.GetType().Name; return false; }
            }
            return TryConsoleCommand("ban " + playerName, out message);
        }

        /// <summary>
        /// Follows the same flow as Ban, sending "unban &lt;name&gt;" through the console fallback.
        /// </summary>
        internal static bool Unban(string playerName, out string message)
        {
            message = "";
            if (!LocalAuthorized(out string why)) { message = "No admin privileges: " + why; return false; }
            if (!SafeName(playerName)) { message = "Invalid player name"; return false; }
            object zn = GameBridge.Get(GameBridge.Type("ZNet"), "instance") ?? GameBridge.Get(GameBridge.Type("ZNet"), "m_instance");
            if (GameBridge.IsWorldOwner())
            {
                try { GameBridge.Call(zn, "Unban", new object[] { playerName }); message = "Host unban request sent: " + playerName; return true; }
                catch (MissingMethodException) { }
                catch (Exception e) { message = "Unban rejected: " + e.GetType().Name; return false; }
            }
            return TryConsoleCommand("unban " + playerName, out message);
        }

        /// <summary>
        /// The name is concatenated straight into console command text, so only non-blank names of
        /// at most 45 characters pass. Control characters and ; / \ ` " are refused; for example
        /// "Bob;ban Ann" fails at the ';'.
        /// </summary>
        private static bool SafeName(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || name.Length > 45) return false;
            foreach (char c in name) if (char.IsControl(c) || c == ';' || c == '\n' || c == '\r' || c == '/' || c == '\\' || c == '`' || c == '"') return false;
            return true;
        }

        /// <summary>
        /// Unlike AchievementOptIn.Enable, only the "instance" member is tried, so a console
        /// exposed only as m_instance gives the -console hint.
        /// </summary>
        private static bool TryConsoleCommand(string command, out string message)
        {
            message = "";
            object console = GameBridge.Get(GameBridge.Type("Console"), "instance");
            if (console == null) { message = "Enable game console (-console) for admin commands / Включи консоль Valheim (-console)"; return false; }
            try
            {
                foreach (MethodInfo m in console.GetType().GetMethods(GameBridge.Flags))
                {
                    if (m.Name != "TryRunCommand" || m.IsGenericMethod) continue;
                    ParameterInfo[] ps = m.GetParameters();
                    if (ps.Length < 1 || ps[0].ParameterType != typeof(string)) continue;
                    object[] args;
                    // The (string, bool, bool) form is tested before the single-string form, but
                    // because each overload is tested on its own, the first acceptable overload in
                    // reflection order is still the one used.
                    if (ps.Length == 3 && ps[1].ParameterType == typeof(bool) && ps[2].ParameterType == typeof(bool)) args = new object[] { command, true, true };
                    else if (ps.Length == 1) args = new object[] { command };
                    else continue;
                    object r = m.Invoke(console, args);
                    if (r is bool && !(bool)r) { message = "Console refused command / Команда отклонена консолью"; return false; }
                    // True means the console accepted the dispatch, not that the server carried
                    // out the action, which is why the message asks for the result to be checked
                    // on the server.
                    message = "Command dispatched via Valheim console / Команда передана консоли Valheim. Проверь результат на сервере.";
                    return true;
                }
                message = "Valheim console API changed / API консоли изменился";
            }
            catch (Exception e) { message = "Console command error / Ошибка команды: " + e.GetType().Name; }
            return false;
        }
    }
}
