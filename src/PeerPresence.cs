using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace WeltaVik
{
    /// <summary>
    /// The host tells its modded peers which players run the mod. It knows that from the
    /// authenticated permission polls (TerrainPermissions presence), so a guest never vouches for
    /// itself. Guests keep the last roster for 15 s; the host resends it every 5 s.
    /// </summary>
    internal sealed class PeerPresence
    {
        const string Rpc = "Hackheim_PeerPresence_v1";
        object registered;
        float retryAt, nextSend, rosterUntil;
        readonly HashSet<string> roster = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        internal bool Has(string playerName) => !string.IsNullOrEmpty(playerName) && Time.unscaledTime < rosterUntil && roster.Contains(playerName);

        /// <summary>
        /// Registers the handler once per routed channel, retried every 5 s; a new channel object
        /// is a new session. Shared with LivePositions, whose feed works the same way.
        /// </summary>
        internal static bool Ready(object rpc, ref object registered, ref float retryAt, string name, Action<long, string> handler)
        {
            if (rpc == null) { registered = null; retryAt = 0f; return false; }
            if (registered == rpc) return true;
            if (Time.unscaledTime < retryAt) return false;
            retryAt = Time.unscaledTime + 5f;
            try
            {
                if (TerrainPermissions.Register(rpc, name, handler)) { registered = rpc; return true; }
            }
            catch (Exception e) { Plugin.Instance?.LogInternalWarning(name + " registration: " + e.GetType().Name); }
            return false;
        }

        internal static string Encode(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
        internal static string Decode(string s) { try { return Encoding.UTF8.GetString(Convert.FromBase64String(s)); } catch { return ""; } }

        /// <summary>
        /// Replies count only from the server peer on the channel registered this session.
        /// </summary>
        internal static bool FromHost(object registered, long sender)
        {
            object rpc = TerrainPermissions.CurrentRouted();
            return !GameBridge.IsWorldOwner() && rpc != null && rpc == registered && sender == TerrainPermissions.ServerPeer(rpc);
        }

        internal void Tick(TerrainPermissions tp)
        {
            object rpc = TerrainPermissions.CurrentRouted();
            if (!Ready(rpc, ref registered, ref retryAt, Rpc, OnRoster)) { if (rpc == null) roster.Clear(); return; }
            if (Time.unscaledTime < nextSend || !GameBridge.IsWorldOwner()) return;
            nextSend = Time.unscaledTime + 5f;
            List<TerrainPermissions.PeerInfo> peers = tp.HostPeers();
            roster.Clear();
            foreach (TerrainPermissions.PeerInfo peer in peers) if (peer.HasHackheim) roster.Add(peer.Name);
            // The host runs the mod as well; a dedicated server has no player name to add.
            string own = Plugin.Instance == null ? "" : Plugin.Instance.TeleportAccess.OwnName;
            if (!string.IsNullOrEmpty(own)) roster.Add(own);
            rosterUntil = Time.unscaledTime + 15f;
            StringBuilder payload = new StringBuilder("ROSTER");
            foreach (string name in roster) payload.Append('|').Append(Encode(name));
            foreach (TerrainPermissions.PeerInfo peer in peers)
                if (peer.HasHackheim) TerrainPermissions.Send(rpc, peer.Id, Rpc, payload.ToString());
        }

        void OnRoster(long sender, string payload)
        {
            if (payload == null || !payload.StartsWith("ROSTER", StringComparison.Ordinal) || !FromHost(registered, sender)) return;
            roster.Clear();
            string[] parts = payload.Split('|');
            for (int i = 1; i < parts.Length; i++) { string name = Decode(parts[i]); if (name.Length > 0) roster.Add(name); }
            rosterUntil = Time.unscaledTime + 15f;
        }
    }
}
