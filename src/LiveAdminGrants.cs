/*
 * Grants or revokes the game's admin status for one connected peer, working only on the host. Set
 * gets the peer's platform ID through TryPeerId, which rejects anything that fails ValidId. It
 * then changes the server's live admin list by reflection and confirms the change. Next it writes
 * the ID to adminlist.txt through PersistHostAdminId, and undoes the live change if that write
 * fails. Finally it tries to resend the admin list to that peer. Every game object is reached
 * through GameBridge by member name, and failures come back as false plus a message instead of
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace WeltaVik
{
    // Live vanilla F2 administration. The server's admin list holds platform IDs;
    // the change is also persisted to adminlist.txt in the host save directory,
    // taken from the plugin config or the -savedir command-line argument.
    internal static class LiveAdminGrants
    {
        private static object Znet()
        {
            // Tries the "instance" member first and uses "m_instance" only when that lookup yields
            // null.
            return GameBridge.Get(GameBridge.Type("ZNet"), "instance") ?? GameBridge.Get(GameBridge.Type("ZNet"), "m_instance");
        }

        /// <summary>
        /// An ID is accepted only if it is non-blank, at most 85 characters, and made only of
        /// letters, digits and underscores. It also needs an underscore somewhere after the first
        /// character. "Steam_123" passes. "123" has no underscore and fails, and "_abc" fails
        /// because its only underscore is at index 0.
        /// </summary>
        private static bool ValidId(string id)
        {
            // F2 platform IDs have no dots, colons or slashes. Do not treat 1.2.3 / Name:7777
            // as a durable administrator.
            if (string.IsNullOrWhiteSpace(id) || id.Length > 85) return false;
            if (id.IndexOf('.') >= 0 || id.IndexOf(':') >= 0 || id.IndexOf('/') >= 0) return false;
            foreach (char ch in id) if (!char.IsLetterOrDigit(ch) && ch != '_') return false;
            return id.IndexOf('_') > 0;
        }

        private static object FindPeer(object net, long id)
        {
            // Peer ID 0 is treated as "no peer" without asking the game.
            if (id == 0) return null;
            // Any exception from GetPeer becomes null, which callers report as "Peer is not
            // connected".
            try { return GameBridge.Call(net, "GetPeer", id); } catch { return null; }
        }

        internal static bool TryPeerId(long id, out string platformId, out string reason)
        {
            platformId = ""; reason = "";
            // The host check runs before any peer lookup, so non-host callers get a reason and
            // never reach the peer list.
            if (!GameBridge.IsWorldOwner()) { reason = "Only the host may manage admins"; return false; }
            object peer = FindPeer(Znet(), id);
            if (peer == null) { reason = "Peer is not connected"; return false; }
            try
            {
                object rpc = GameBridge.Get(peer, "m_rpc");
                // Uses the peer's m_socket when it is set, and otherwise asks the RPC object for
                // its socket.
                object socket = GameBridge.Get(peer, "m_socket") ?? GameBridge.Call(rpc, "GetSocket");
                object peerId = GameBridge.Call(socket, "GetPeerID");
                // A null peer ID becomes an empty string, which ValidId then rejects.
                platformId = peerId == null ? "" : peerId.ToString();
                if (!ValidId(platformId)) { reason = "No verified platform ID (F2 format)"; return false; }
                return true;
            }
            catch (Exception e) { reason = "Cannot read peer socket: " + e.GetType().Name; return false; }
        }

        private static bool PersistHostAdminId(string platformId, bool grant, out string result)
        {
            result = "";
            try
            {
                string dir = UnityEngine.Application.persistentDataPath;
                string configured = Plugin.Instance != null && Plugin.Instance.DedicatedAdminDirectory != null ? Plugin.Instance.DedicatedAdminDirectory.Value : null;
                // The save directory is chosen in this order: the configured
                // DedicatedAdminDirectory if it is non-blank, then the value after -savedir, then
                // Unity's persistentDataPath.
                if (!string.IsNullOrWhiteSpace(configured)) dir = Path.GetFullPath(configured.Trim());
                else
                {
                    string[] arguments = Environment.GetCommandLineArgs();
                    // The i + 1 bound means a trailing "-savedir" with no value is ignored. When
                    // the flag appears more than once, the first match wins.
                    for (int i = 0; i + 1 < arguments.Length; i++)
                        if (string.Equals(arguments[i], "-savedir", StringComparison.OrdinalIgnoreCase)) { dir = Path.GetFullPath(arguments[i + 1]); break; }
                }
                if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) { result = "Host save directory is unavailable"; return false; }
                string file = Path.Combine(dir, "adminlist.txt");
                var lines = new List<string>();
                if (File.Exists(file)) lines.AddRange(File.ReadAllLines(file));
                // Removes every line equal to the ID after trimming, ignoring case, and keeps all
                // other lines as read. Appending only on grant means a repeated grant leaves one
                // entry and a revoke leaves none.
                lines.RemoveAll(x => string.Equals(x.Trim(), platformId, StringComparison.OrdinalIgnoreCase));
                if (grant) lines.Add(platformId);
                // The existing file is copied to a backup first, replacing any earlier backup.
                if (File.Exists(file)) File.Copy(file, file + ".hackheim.bak", true);
                string temp = file + ".hackheim.tmp";
                // The new list goes to a temporary file, which is then copied over adminlist.txt
                // and deleted. An exception at any of these steps returns false with its type and
                // message.
                File.WriteAllLines(temp, lines.ToArray());
                File.Copy(temp, file, true);
                File.Delete(temp);
                result = "Local host adminlist.txt saved";
                return true;
            }
            catch (Exception e) { result = "Persistent adminlist write failed: " + e.GetType().Name + " " + e.Message; return false; }
        }

        internal static bool Set(long peerId, bool grant, out string message)
        {
            message = "";
            string platformId;
            string reason;
            if (!TryPeerId(peerId, out platformId, out reason)) { message = reason; return false; }

            object net = Znet();
            object adminList = GameBridge.Get(net, "m_adminList");
            if (adminList == null) { message = "Server adminlist unavailable"; return false; }
            try
            {
                var type = adminList.GetType();
                MethodInfo contains = type.GetMethod("Contains", GameBridge.Flags, null, new[] { typeof(string) }, null);
                // If the list type has no Contains(string), the ID is treated as not present.
                bool already = contains != null && (bool)contains.Invoke(adminList, new object[] { platformId });
                // When the live list already matches the request, only the file is rewritten so it
                // agrees. The result of that write becomes the return value.
                if (grant == already)
                {
                    string alreadySaveResult;
                    bool alreadySaved = PersistHostAdminId(platformId, grant, out alreadySaveResult);
                    message = (grant ? "Already admin; " : "Already not an admin; ") + alreadySaveResult;
                    return alreadySaved;
                }
                // Add and Remove are looked up by name with a single string parameter.
                MethodInfo mutation = type.GetMethod(grant ? "Add" : "Remove", GameBridge.Flags, null, new[] { typeof(string) }, null);
                if (mutation == null) { message = "This Valheim build cannot mutate adminlist at runtime"; return false; }
                mutation.Invoke(adminList, new object[] { platformId });
                object current = contains == null ? null : contains.Invoke(adminList, new object[] { platformId });
                // Confirmation needs Contains. Without it, current is null and false is returned
                // after the mutation has already been invoked.
                if (!(current is bool) || (bool)current != grant) { message = "Adminlist change was not confirmed"; return false; }

                string saveResult;
                // The rollback invokes the opposite of the method just used. A failed rollback is
                // appended to the message, but the result is still false.
                if (!PersistHostAdminId(platformId, grant, out saveResult))
                {
                    // Do not leave a world where the host believes players are admins,
                    // yet a dedicated restore would silently revert the decision.
                    try { MethodInfo rollback = type.GetMethod(grant ? "Remove" : "Add", GameBridge.Flags, null, new[] { typeof(string) }, null); if (rollback != null) rollback.Invoke(adminList, new object[] { platformId }); }
                    catch (Exception e) { saveResult += "; runtime rollback failed: " + e.GetType().Name; }
                    message = "Server adminlist save rejected: " + saveResult;
                    return false;
                }

                // The peer is looked up again because it may have disconnected during the update.
                object peer = FindPeer(net, peerId);
                // Refresh only this peer's admin list when a matching helper exists.
                bool synced = false;
                if (peer != null)
                {
                    foreach (MethodInfo method in net.GetType().GetMethods(GameBridge.Flags))
                    {
                        if (method.Name != "SendAdminList") continue;
                        ParameterInfo[] pars = method.GetParameters();
                        // Uses the first SendAdminList overload whose single parameter accepts
                        // this peer object. An exception from it is swallowed and leaves synced
                        // false.
                        if (pars.Length == 1 && pars[0].ParameterType.IsInstanceOfType(peer))
                        {
                            try { method.Invoke(net, new[] { peer }); synced = true; } catch { }
                            break;
                        }
                    }
                }
                message = (grant ? "Runtime admin granted" : "Runtime admin revoked") + "; " + saveResult;
                // True is still returned here, since both the live list and the file now hold the
                // change.
                if (!synced) message += "; client sync not confirmed, rejoin may be necessary";
                return true;
            }
            catch (Exception e) { message = "Adminlist update failed: " + e.GetType().Name + " " + e.Message; return false; }
        }
    }
}
