/*
 * Lets a non-host client fetch the host's list of connected players and grant or revoke live admin
 * rights for one of them, over two named RPC messages. Tick binds OnRequest and OnReply to
 * whatever routed RPC object TerrainPermissions reports, retrying every five seconds, and clears
 * all cached state when there is none. On the client, RequestRoster and RequestChange go through
 * Send to the server peer. On the world owner, OnRequest checks role, connection and admin
 * listing, then answers through SendReply. OnReply runs only on non-owners, accepts answers from
 * the server peer, rebuilds Players from LIST replies and shows OK and ERR text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace WeltaVik
{
    // These socket-owned messages carry only a whitelist command. The server
    // verifies both the authoritative host role and that the sender is a listed admin.
    internal sealed class DedicatedAdminRpc
    {
        /// <summary>
        /// Both sides must use these exact strings, since they are the keys under which Register
        /// binds the two callbacks.
        /// </summary>
        private const string Request = "Hackheim_DedicatedAdmin_Request_v1";
        private const string Reply = "Hackheim_DedicatedAdmin_Reply_v1";
        /// <summary>
        /// Per-sender earliest unscaled time for that sender's next SET on the server.
        /// </summary>
        private readonly Dictionary<long, float> lastMutation = new Dictionary<long, float>();

        internal sealed class PlayerRow { internal long PeerId; internal string Name; }
        private readonly List<PlayerRow> players = new List<PlayerRow>();
        internal IList<PlayerRow> Players { get { return players; } }
        /// <summary>
        /// The routed RPC object the handlers were last bound to; a different instance means
        /// binding must be redone.
        /// </summary>
        private object registered;
        private float retryAt;
        /// <summary>
        /// Set six seconds after a successful send and zeroed when a reply from the server peer
        /// arrives.
        /// </summary>
        private float responseDeadline;

        /// <summary>
        /// Compares by reference, so a new routed object reads as disconnected until Tick binds to
        /// it.
        /// </summary>
        internal bool Connected { get { return registered != null && registered == TerrainPermissions.CurrentRouted(); } }

        internal void Tick()
        {
            object active = TerrainPermissions.CurrentRouted();
            // Resetting retryAt to zero lets the next routed object be bound on the first Tick
            // that sees it.
            if (active == null) { registered = null; players.Clear(); lastMutation.Clear(); retryAt = 0f; return; }
            if (registered == active || Time.unscaledTime < retryAt) return;
            // The delay is set before the attempt, so a failing or throwing registration is
            // retried at most every five seconds.
            retryAt = Time.unscaledTime + 5f;
            try
            {
                // The && means Reply is tried only if Request succeeded, and registered is set
                // only when both did.
                if (Register(active, Request, OnRequest) && Register(active, Reply, OnReply)) registered = active;
            }
            catch (Exception ex) { Plugin.Instance?.LogInternalWarning("Dedicated admin RPC: " + ex.Message); }
        }

        /// <summary>
        /// Scans the object's methods named Register for one taking a string and a delegate type
        /// the callback fits. A generic definition with one type argument is first closed over
        /// string. The first match is invoked and true returned; false if none fits.
        /// </summary>
        private static bool Register(object rpc, string name, Action<long, string> callback)
        {
            foreach (var method in rpc.GetType().GetMethods(GameBridge.Flags))
            {
                if (method.Name != "Register") continue; MethodInfo candidate = method;
                if (candidate.IsGenericMethodDefinition)
                {
                    if (candidate.GetGenericArguments().Length != 1) continue;
                    candidate = candidate.MakeGenericMethod(typeof(string));
                }
                ParameterInfo[] parameters = candidate.GetParameters();
                if (parameters.Length == 2 && parameters[0].ParameterType == typeof(string) &&
                    parameters[1].ParameterType.IsInstanceOfType(callback))
                { candidate.Invoke(rpc, new object[] { name, callback }); return true; }
            }
            return false;
        }

        internal bool RequestRoster() { return Send("LIST"); }
        internal bool RequestChange(long target, bool grant)
        {
            // Payload is "SET|id|1" to grant or "SET|id|0" to revoke, e.g. target 42 revoked gives
            // "SET|42|0"; ids of zero or below are refused without sending.
            return target > 0 && Send("SET|" + target.ToString(CultureInfo.InvariantCulture) + "|" + (grant ? "1" : "0"));
        }

        private bool Send(string payload)
        {
            object active = TerrainPermissions.CurrentRouted();
            // The world owner never sends to itself; only a bound non-owner can.
            if (!Connected || GameBridge.IsWorldOwner()) return false;
            long target = TerrainPermissions.ServerPeer(active);
            bool sent = target > 0 && TerrainPermissions.Send(active, target, Request, payload);
            if (sent) responseDeadline = Time.unscaledTime + 6f;
            return sent;
        }

        private void SendReply(long peer, string response)
        {
            // Replies go only to still-connected peers, and send failures are logged rather than
            // thrown.
            if (!TerrainPermissions.IsConnectedPeer(peer)) return;
            try { TerrainPermissions.Send(TerrainPermissions.CurrentRouted(), peer, Reply, response); }
            catch (Exception ex) { Plugin.Instance?.LogInternalWarning("Dedicated admin reply: " + ex.Message); }
        }

        private void OnRequest(long sender, string payload)
        {
            // Non-owners and unknown senders are ignored silently; a connected non-admin gets an
            // explicit error instead.
            if (!GameBridge.IsWorldOwner() || !TerrainPermissions.IsConnectedPeer(sender)) return;
            if (!TerrainPermissions.IsListedAdmin(sender))
            {
                SendReply(sender, "ERR|Server denied: your Platform ID is not an authorized admin");
                return;
            }
            if (payload == "LIST")
            {
                StringBuilder roster = new StringBuilder();
                Plugin plugin = Plugin.Instance;
                // Each roster line is "id TAB name NEWLINE"; tab and line breaks in names become
                // spaces so they cannot split fields, names are cut to 70 chars, and the whole
                // text is Base64-encoded UTF-8.
                if (plugin != null) foreach (var info in plugin.TerrainAccess.HostPeers())
                {
                    if (!TerrainPermissions.IsConnectedPeer(info.Id)) continue;
                    string name = (info.Name ?? "").Replace("\r", " ").Replace("\n", " ")
                        .Replace("\t", " ");
                    if (name.Length > 70) name = name.Substring(0, 70);
                    roster.Append(info.Id.ToString(CultureInfo.InvariantCulture)).Append('\t').Append(name).Append('\n');
                }
                SendReply(sender, "LIST|" + Convert.ToBase64String(Encoding.UTF8.GetBytes(roster.ToString())));
                return;
            }
            // Any other payload that is null or over 75 chars is dropped without a reply.
            if (payload == null || payload.Length > 75) return;
            string[] parts = payload.Split('|');
            long target;
            // NumberStyles.None accepts bare digits only, so "-5" or " 5" fail; the target must
            // also be connected.
            if (parts.Length != 3 || parts[0] != "SET" ||
                !long.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out target) ||
                (parts[2] != "1" && parts[2] != "0") || !TerrainPermissions.IsConnectedPeer(target))
            { SendReply(sender, "ERR|Invalid or disconnected target player"); return; }

            float minTime;
            // A change at t=10.0 sets the limit to 11.5; a request at 11.0 gets the wait error and
            // does not move the limit.
            if (lastMutation.TryGetValue(sender, out minTime) && Time.unscaledTime < minTime)
            { SendReply(sender, "ERR|Please wait before the next admin change"); return; }
            // Stamped before Set runs, so failed changes also count toward the throttle.
            lastMutation[sender] = Time.unscaledTime + 1.5f;
            bool grant = parts[2] == "1";
            string message;
            bool ok = LiveAdminGrants.Set(target, grant, out message);
            SendReply(sender, (ok ? "OK|" : "ERR|") + message);
        }

        private void OnReply(long sender, string payload)
        {
            // Replies over 15000 chars are dropped.
            if (GameBridge.IsWorldOwner() || payload == null || payload.Length > 15000) return;
            object active = TerrainPermissions.CurrentRouted();
            // Only the current server peer's replies are trusted.
            if (sender != TerrainPermissions.ServerPeer(active)) return;
            responseDeadline = 0f;
            Plugin plugin = Plugin.Instance;
            if (payload.StartsWith("LIST|", StringComparison.Ordinal))
            {
                try
                {
                    // Decoding precedes Clear, so invalid Base64 throws before the previous list
                    // is touched.
                    string text = Encoding.UTF8.GetString(Convert.FromBase64String(payload.Substring(5)));
                    players.Clear();
                    foreach (var line in text.Split('\n'))
                    {
                        int tab = line.IndexOf('\t'); long id;
                        // tab <= 0 skips lines with no id, including the empty piece after the
                        // final newline.
                        if (tab <= 0 || !long.TryParse(line.Substring(0, tab), NumberStyles.None,
                            CultureInfo.InvariantCulture, out id) || id <= 0) continue;
                        string name = line.Substring(tab + 1); if (name.Length > 70) name = name.Substring(0, 70);
                        // The client keeps at most 120 rows.
                        if (players.Count >= 120) break;
                        players.Add(new PlayerRow { PeerId = id, Name = name });
                    }
                    plugin?.ShowInfo(plugin.T("Список игроков сервера обновлён.", "Dedicated server player list refreshed."));
                }
                catch (Exception) { plugin?.Warn(plugin.T("Ошибка ответа сервера о списке игроков.", "Malformed dedicated server player list.")); }
            }
            else if (payload.StartsWith("OK|", StringComparison.Ordinal))
            {
                if (plugin != null) plugin.ShowInfo(plugin.T("Сервер подтвердил изменение прав: ", "Server confirmed admin change: ") + payload.Substring(3));
            }
            else if (payload.StartsWith("ERR|", StringComparison.Ordinal))
                plugin?.Warn(plugin.T("Выдача прав отклонена сервером: ", "Server rejected admin update: ") + payload.Substring(4));
        }
    }
}
