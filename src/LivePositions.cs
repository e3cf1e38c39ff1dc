/*
 * Keeps a table from player name to the last known position, together with the time that position
 * was seen. Tick is called repeatedly with the terrain permissions object. It registers the
 * position RPC through PeerPresence.Ready and prunes stale entries once a second. On the world
 * owner it also builds a "POS" payload, stores each entry locally and sends the payload to peers
 * flagged as running the mod. OnPositions is the RPC handler: it accepts payloads from the host
 * only and parses them into the same table, which TryGet reads under the same 3-second age limit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace WeltaVik
{
    /// <summary>
    /// Every 0.5 s the host sends its modded peers the public map positions of the players it
    /// knows and its own, so a guest's list and teleports use fresh positions rather than the slower map
    /// data. An entry older than 3 s is stale and dropped.
    /// </summary>
    internal sealed class LivePositions
    {
        /// <summary>
        /// Sender and receiver register and send under this same string.
        /// </summary>
        const string Rpc = "Hackheim_LivePositions_v1";
        const float StaleAfter = 3f;
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// At holds Time.unscaledTime, so changes to the time scale do not change how fast entries
        /// age.
        /// </summary>
        sealed class Seen { internal Vector3 Position; internal float At; }
        /// <summary>
        /// Keys ignore case, so "Bob" and "bob" share one entry and the later write wins.
        /// </summary>
        readonly Dictionary<string, Seen> positions = new Dictionary<string, Seen>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Handle passed by ref to PeerPresence.Ready and read by PeerPresence.FromHost to tell
        /// whether a sender is the host.
        /// </summary>
        object registered;
        /// <summary>
        /// nextSend and nextPrune are unscaled-time deadlines for the 0.5 s send and the 1 s prune.
        /// retryAt belongs to PeerPresence.Ready.
        /// </summary>
        float retryAt, nextSend, nextPrune;

        /// <summary>
        /// Returns false, with pos left at zero, for a null name, an unknown name, or an entry
        /// older than StaleAfter. Stale entries can remain in the table until the next prune, which
        /// is why the age is checked here as well.
        /// </summary>
        internal bool TryGet(string name, out Vector3 pos)
        {
            pos = Vector3.zero;
            if (name == null || !positions.TryGetValue(name, out Seen seen) || Time.unscaledTime - seen.At > StaleAfter) return false;
            pos = seen.Position;
            return true;
        }

        internal void Tick(TerrainPermissions tp)
        {
            object rpc = TerrainPermissions.CurrentRouted();
            // When the RPC is not ready, the table is cleared only if no routed RPC object exists
            // at all. While registration is still pending, old entries stay and age out through
            // TryGet.
            if (!PeerPresence.Ready(rpc, ref registered, ref retryAt, Rpc, OnPositions)) { if (rpc == null) positions.Clear(); return; }
            if (Time.unscaledTime >= nextPrune)
            {
                nextPrune = Time.unscaledTime + 1f;
                // Stale keys are collected first, because removing entries from a Dictionary while
                // enumerating it throws.
                List<string> stale = new List<string>();
                foreach (KeyValuePair<string, Seen> kv in positions) if (Time.unscaledTime - kv.Value.At > StaleAfter) stale.Add(kv.Key);
                foreach (string name in stale) positions.Remove(name);
            }
            // Only the world owner sends. Guests stop here after pruning and fill the table only
            // through OnPositions.
            if (Time.unscaledTime < nextSend || Plugin.Instance == null || !GameBridge.IsWorldOwner()) return;
            nextSend = Time.unscaledTime + .5f;
            StringBuilder payload = new StringBuilder("POS");
            List<TeleportModule.Target> targets = Plugin.Instance.TeleportAccess.GetPublicPlayerPositions();
            // The host's own player too: that list leaves out the local player, which here is the host.
            Component me = GameBridge.Player() as Component;
            string myName = Plugin.Instance.TeleportAccess.OwnName;
            // Skipped when there is no player or no own name, so a host in the menu sends only the
            // other players.
            if (me != null && !string.IsNullOrEmpty(myName)) targets.Add(new TeleportModule.Target { name = myName, position = me.transform.position });
            foreach (TeleportModule.Target t in targets)
            {
                // The host stores every entry it sends, so TryGet also works on the host.
                positions[t.name] = new Seen { Position = t.position, At = Time.unscaledTime };
                // Each entry is |name,x,y,z, for example "POS|<name>,12.5,30,-4.25". The "R"
                // format and the invariant culture let OnPositions parse the floats back on any
                // locale.
                payload.Append('|').Append(PeerPresence.Encode(t.name)).Append(',').Append(t.position.x.ToString("R", Inv))
                    .Append(',').Append(t.position.y.ToString("R", Inv)).Append(',').Append(t.position.z.ToString("R", Inv));
            }
            // The finished payload goes to every peer with HasHackheim set. Other peers never
            // receive this RPC.
            foreach (TerrainPermissions.PeerInfo peer in tp.HostPeers())
                if (peer.HasHackheim) TerrainPermissions.Send(rpc, peer.Id, Rpc, payload.ToString());
        }

        void OnPositions(long sender, string payload)
        {
            // A payload from any sender that PeerPresence.FromHost does not accept as the host is
            // ignored.
            if (payload == null || !payload.StartsWith("POS", StringComparison.Ordinal) || !PeerPresence.FromHost(registered, sender)) return;
            string[] entries = payload.Split('|');
            // Index 0 is the "POS" head, so entries start at 1.
            for (int i = 1; i < entries.Length; i++)
            {
                string[] f = entries[i].Split(',');
                // An entry that does not split into exactly four fields gets an empty name and is
                // skipped. The short-circuit also keeps f[1] to f[3] from being read.
                string name = f.Length == 4 ? PeerPresence.Decode(f[0]) : "";
                if (name.Length == 0 || !float.TryParse(f[1], NumberStyles.Float, Inv, out float x) || !float.TryParse(f[2], NumberStyles.Float, Inv, out float y) || !float.TryParse(f[3], NumberStyles.Float, Inv, out float z)) continue;
                Vector3 at = new Vector3(x, y, z);
                // Positions that fail AimHelpers.Valid are dropped. A valid position replaces any
                // earlier one for that name and gets a fresh timestamp.
                if (AimHelpers.Valid(at)) positions[name] = new Seen { Position = at, At = Time.unscaledTime };
            }
        }
    }
}
