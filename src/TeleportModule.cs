/*
 * Lists online players by reading the game's network singleton through reflection, and moves
 * players in three ways: the local player teleports next to another player's known position,
 * players send consent-based invitations that the recipient accepts or declines, and the world
 * owner can force-summon a player, which is delivered to one peer. TickRegistration registers both
 * custom handlers on the routed-RPC singleton and remembers that instance by reference. Every
 * sender and receiver checks that the remembered instance is still the current one. An incoming
 * invitation waits in the pending fields for sixty seconds, until AcceptInvite or DeclineInvite
 * clears it. Payloads are pipe-separated text, with names as Base64 UTF-8 and coordinates as
 * invariant-culture floats.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace WeltaVik
{
    internal sealed class TeleportModule
    {
        /// <summary>
        /// Sender and receiver must use identical names. Invitations go out to every peer under the
        /// first name, and forced summons go to a single peer under the second.
        /// </summary>
        private const string InviteRpcName = "EvroNex_ModMenu_SummonInvite_v1";
        private const string ForceRpcName = "Hackheim_AuthorizedForceTeleport_v2";
        /// <summary>
        /// The routed-RPC instance the handlers were registered on. When a new instance appears,
        /// the reference check fails, so registration runs again and senders refuse until it has.
        /// </summary>
        private object registeredRpc;
        /// <summary>
        /// Limits TickRegistration to one attempt per five seconds of unscaled time.
        /// </summary>
        private float nextRegisterTime;
        /// <summary>
        /// Earliest time another invitation may be sent. It is set twelve seconds after a
        /// successful send.
        /// </summary>
        private float nextInviteAllowed;
        /// <summary>
        /// Either an empty pendingFrom or an elapsed pendingUntil means there is no invitation.
        /// </summary>
        private float pendingUntil;
        private string pendingFrom = "";
        private Vector3 pendingDestination;
        /// <summary>
        /// Unscaled time keeps pausing or a changed time scale from stretching the sixty-second
        /// window.
        /// </summary>
        internal bool HasPendingInvite { get { return pendingFrom.Length > 0 && Time.unscaledTime < pendingUntil; } }
        internal string PendingFrom { get { return HasPendingInvite ? pendingFrom : ""; } }
        internal string PendingCoordinates
        {
            get
            {
                if (!HasPendingInvite) return "";
                // Display only, rounded to whole units: (12.6, 30.2, -4.4) becomes "13, 30, -4".
                return pendingDestination.x.ToString("0") + ", " + pendingDestination.y.ToString("0") + ", " + pendingDestination.z.ToString("0");
            }
        }

        /// <summary>
        /// One row per player name. hasPosition says position is usable. privatePosition marks a
        /// player whose map position is hidden, and GetOnlinePlayers never leaves such an entry
        /// with hasPosition set. livePosition means the coordinates came from the local transform
        /// or the live-position feed rather than a network snapshot.
        /// </summary>
        internal sealed class Target
        {
            internal string name;
            internal Vector3 position;
            internal bool hasPosition;
            internal bool privatePosition;
            internal bool livePosition;
            internal bool isLocal;
        }

        private object Znet()
        {
            Type type = GameBridge.Type("ZNet");
            // Returns the first non-null of the two static members, or null when there is no
            // network session.
            return GameBridge.Get(type, "instance") ?? GameBridge.Get(type, "m_instance");
        }

        private static string Text(object value)
        {
            return value == null ? "" : Convert.ToString(value);
        }

        private static string LocalName()
        {
            // If the method call throws, reads the name field directly instead.
            try { return Text(GameBridge.Call(GameBridge.Player(), "GetPlayerName")); }
            catch { return Text(GameBridge.Get(GameBridge.Player(), "m_name")); }
        }

        internal string OwnName { get { return LocalName(); } }

        /// <summary>
        /// Rejects NaN, infinity and any point within 0.1 units of the origin (squared magnitude
        /// 0.01). A zeroed default vector from a missing field therefore counts as invalid.
        /// </summary>
        private static bool Valid(Vector3 v)
        {
            return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z)
                && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z) && v.sqrMagnitude > 0.01f;
        }

        /// <summary>
        /// Merges the local player, the player list and the peer list by name, then swaps
        /// non-private snapshot positions for live observations and sorts by name, ignoring case.
        /// Each network source sits in its own try block, so if one throws, entries from the other
        /// are still kept.
        /// </summary>
        public List<Target> GetOnlinePlayers()
        {
            List<Target> list = new List<Target>();
            object znet = Znet();
            string local = LocalName();
            Component localPlayer = GameBridge.Player() as Component;
            // The local entry is added first, and both loops skip the local name, so nothing
            // overwrites it except the live feed below.
            if (localPlayer != null && !string.IsNullOrEmpty(local))
                list.Add(new Target { name = local, position = localPlayer.transform.position, hasPosition = true, livePosition = true, isLocal = true });
            if (znet == null) return list;

            try
            {
                IEnumerable players = GameBridge.Call(znet, "GetPlayerList") as IEnumerable;
                if (players != null)
                    foreach (object p in players)
                    {
                        string name = Text(GameBridge.Get(p, "m_name"));
                        if (string.IsNullOrEmpty(name) || name == local) continue;
                        object posValue = GameBridge.Get(p, "m_position");
                        object publicValue = GameBridge.Get(p, "m_publicPosition");
                        // Only a real boolean true counts as public. A missing or non-bool field
                        // makes the player private.
                        bool isPublic = publicValue is bool && (bool)publicValue;
                        Vector3 pos = posValue is Vector3 ? (Vector3)posValue : Vector3.zero;
                        // A non-public player is passed as hidden, which marks the entry private
                        // even if the entry already existed.
                        Upsert(list, name, pos, isPublic && Valid(pos), !isPublic);
                    }
            }
            catch { }

            try
            {
                IEnumerable peers = GameBridge.Call(znet, "GetPeers") as IEnumerable;
                if (peers != null)
                    foreach (object peer in peers)
                    {
                        string name = Text(GameBridge.Get(peer, "m_playerName"));
                        if (string.IsNullOrEmpty(name) || name == local) continue;
                        object posValue = null;
                        // If GetRefPos throws, reads the stored reference position field instead.
                        try { posValue = GameBridge.Call(peer, "GetRefPos"); } catch { posValue = GameBridge.Get(peer, "m_refPos"); }
                        Vector3 pos = posValue is Vector3 ? (Vector3)posValue : Vector3.zero;
                        object publicValue = GameBridge.Get(peer, "m_publicRefPos");
                        // Peers never pass hidden. They can add a new entry or supply a position,
                        // and Upsert ignores that position for an entry the player list already
                        // marked private.
                        Upsert(list, name, pos, publicValue is bool && (bool)publicValue && Valid(pos), false);
                    }
            }
            catch { }
            // Live observations override every non-private entry, including the local one.
            if (Plugin.Instance != null)
                foreach (Target target in list)
                {
                    Vector3 observed;
                    if (!target.privatePosition && Plugin.Instance.LivePositions.TryGet(target.name, out observed))
                    {
                        target.position = observed;
                        target.hasPosition = true;
                        target.livePosition = true;
                    }
                }
            // Sorting ignores case, but merging compares names exactly, so "Ann" and "ann" stay as
            // separate rows.
            list.Sort(delegate(Target a, Target b) { return string.Compare(a.name, b.name, StringComparison.OrdinalIgnoreCase); });
            return list;
        }

        /// <summary>
        /// Skips the local name ignoring case, and uses only the player list, never peers or live
        /// observations.
        /// </summary>
        public List<Target> GetPublicPlayerPositions()
        {
            // Only players with a public, valid position are listed; any failure publishes nothing.
            List<Target> list = new List<Target>();
            object znet = Znet();
            if (znet == null) return list;
            try
            {
                IEnumerable players = GameBridge.Call(znet, "GetPlayerList") as IEnumerable;
                if (players == null) return list;
                string local = LocalName();
                foreach (object p in players)
                {
                    string name = Text(GameBridge.Get(p, "m_name"));
                    if (string.IsNullOrEmpty(name) || string.Equals(name, local, StringComparison.OrdinalIgnoreCase)) continue;
                    object isPublic = GameBridge.Get(p, "m_publicPosition");
                    if (!(isPublic is bool) || !(bool)isPublic) continue;
                    object posObj = GameBridge.Get(p, "m_position");
                    if (!(posObj is Vector3)) continue;
                    Vector3 pos = (Vector3)posObj;
                    if (Valid(pos)) Upsert(list, name, pos, true, false);
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Matches names exactly and case-sensitively. A new name is appended. For an existing
        /// name, hidden wins and clears its position for good, while an available position
        /// overwrites only a non-private entry. Example: the player list marks Ann private, then
        /// the peer list offers a valid point for Ann, and the second call changes nothing.
        /// </summary>
        private static void Upsert(List<Target> targets, string name, Vector3 pos, bool available, bool hidden)
        {
            foreach (Target t in targets)
            {
                if (t.name == name)
                {
                    if (hidden) { t.privatePosition = true; t.hasPosition = false; return; }
                    // Peer and ZDO caches can briefly disagree. Never erase a previously
                    // valid streamed position with a transient zero/false snapshot.
                    if (available && !t.privatePosition) { t.position = pos; t.hasPosition = true; }
                    return;
                }
            }
            targets.Add(new Target { name = name, position = pos, hasPosition = available, privatePosition = hidden });
        }

        private object RoutedRpc()
        {
            Type t = GameBridge.Type("ZRoutedRpc");
            return GameBridge.Get(t, "instance") ?? GameBridge.Get(t, "m_instance");
        }

        /// <summary>
        /// Safe to call every frame. It returns early until five seconds have passed, and also when
        /// it is already registered on the current instance. It looks for a Register overload
        /// taking a string and a delegate that both handlers fit, closing a one-parameter generic
        /// over string. It sets registeredRpc only after both handlers are registered, so after an
        /// exception the next tick tries again.
        /// </summary>
        internal void TickRegistration()
        {
            if (Time.unscaledTime < nextRegisterTime) return;
            // The timer moves forward before the work, so a failed attempt also waits five seconds
            // before the next one.
            nextRegisterTime = Time.unscaledTime + 5f;
            object routed = RoutedRpc(); if (routed == null || registeredRpc == routed) return;
            try
            {
                Action<long, string> invite = OnInvite;
                Action<long, string> forced = OnAuthorizedForceTeleport;
                foreach (MethodInfo method in routed.GetType().GetMethods(GameBridge.Flags))
                {
                    if (method.Name != "Register") continue;
                    MethodInfo candidate = method;
                    if (method.IsGenericMethodDefinition)
                    {
                        if (method.GetGenericArguments().Length != 1) continue;
                        candidate = method.MakeGenericMethod(typeof(string));
                    }
                    ParameterInfo[] p = candidate.GetParameters();
                    // IsInstanceOfType confirms the delegate parameter accepts an Action<long,
                    // string>, so overloads with other signatures are skipped.
                    if (p.Length == 2 && p[0].ParameterType == typeof(string) && p[1].ParameterType.IsInstanceOfType(invite)
                        && p[1].ParameterType.IsInstanceOfType(forced))
                    {
                        candidate.Invoke(routed, new object[] { InviteRpcName, invite });
                        candidate.Invoke(routed, new object[] { ForceRpcName, forced });
                        registeredRpc = routed;
                        return;
                    }
                }
            }
            catch (Exception exception) { if (Plugin.Instance != null) Plugin.Instance.Report("Summon RPC registration: " + exception.GetType().Name); }
        }

        /// <summary>
        /// Acts only on a client. It refuses on the world owner, when the handlers are not
        /// registered on the current instance, and when the sender is zero or not the server peer.
        /// The payload must be Base64 name|x|y|z and at most 260 characters long.
        /// </summary>
        private void OnAuthorizedForceTeleport(long senderPeer, string payload)
        {
            object routed = RoutedRpc();
            if (GameBridge.IsWorldOwner() || routed == null || routed != registeredRpc
                || senderPeer != TerrainPermissions.ServerPeer(routed) || senderPeer == 0
                || string.IsNullOrEmpty(payload) || payload.Length > 260) return;
            try
            {
                string[] parts = payload.Split('|');
                if (parts.Length != 4)
                    return;
                // Invalid Base64 throws and lands in the catch, which logs only the exception
                // type.
                string target = Encoding.UTF8.GetString(Convert.FromBase64String(parts[0]));
                // Even a peer-targeted request is ignored unless the encoded name matches the
                // local player, ignoring case.
                if (!string.Equals(target, LocalName(), StringComparison.OrdinalIgnoreCase))
                    return;
                float x, y, z;
                // Parsing uses the invariant culture, so the sender's "R" invariant output reads
                // back exactly. Any unparsable coordinate drops the request silently.
                if (!float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                    || !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out y)
                    || !float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out z))
                    return;
                Vector3 destination = new Vector3(x, y, z);
                // Uses the same bounds as sending: a destination near the origin or more than
                // 100000 units from it is refused.
                if (!Valid(destination) || destination.magnitude > 100000f)
                    return;
                Component playerComponent = GameBridge.Player() as Component;
                if (playerComponent == null)
                    return;
                // TeleportTo gets the destination, the player's current rotation and true. Only a
                // boolean true result is reported as initiated.
                object result = GameBridge.Call(playerComponent, "TeleportTo", destination,
                    playerComponent.transform.rotation, true);
                Plugin plugin = Plugin.Instance;
                if (plugin != null)
                    plugin.Report(result is bool && (bool)result
                        ? plugin.T("Хост подтвердил принудительный телепорт.", "Host-authorized teleport initiated.")
                        : plugin.T("Игра отклонила принудительную телепортацию.", "Game rejected host-authorized teleport."));
            }
            catch (Exception exception)
            {
                if (Plugin.Instance != null) Plugin.Instance.LogInternalWarning("Authorized forced teleport: " + exception.GetType().Name);
            }
        }

        /// <summary>
        /// Handles broadcast invitations whose payload is target|from|x|y|z, with Base64 names and
        /// at most 700 characters. Only the named recipient stores one, and invitations naming the
        /// local player as sender are ignored. The sender peer is not checked because nothing moves
        /// until the user accepts.
        /// </summary>
        private void OnInvite(long senderPeer, string payload)
        {
            try
            {
                if (string.IsNullOrEmpty(payload) || payload.Length > 700) return;
                string[] parts = payload.Split('|');
                if (parts.Length != 5) return;
                string target = Encoding.UTF8.GetString(Convert.FromBase64String(parts[0]));
                string from = Encoding.UTF8.GetString(Convert.FromBase64String(parts[1]));
                if (!string.Equals(target, LocalName(), StringComparison.OrdinalIgnoreCase)) return;
                if (string.IsNullOrEmpty(from) || string.Equals(from, LocalName(), StringComparison.OrdinalIgnoreCase)) return;
                // float.Parse throws on bad text, and the outer catch swallows it, so a malformed
                // invitation disappears without any message.
                Vector3 pos = new Vector3(
                    float.Parse(parts[2], CultureInfo.InvariantCulture),
                    float.Parse(parts[3], CultureInfo.InvariantCulture),
                    float.Parse(parts[4], CultureInfo.InvariantCulture));
                if (!Valid(pos) || pos.magnitude > 100000f) return;
                // One pending invitation at a time: prevents repeated-RPC notification spam.
                if (HasPendingInvite) return;
                // After sixty seconds HasPendingInvite turns false by itself, even though
                // pendingFrom keeps its value.
                pendingFrom = from; pendingDestination = pos; pendingUntil = Time.unscaledTime + 60f;
                if (Plugin.Instance != null)
                {
                    Plugin.Instance.ShowInfo(Plugin.Instance.T("Приглашение телепортироваться к ",
                        "Teleport invitation from ") + from + Plugin.Instance.T(" — открой вкладку Телепорт (F1), чтобы принять или отклонить.",
                        " — open Teleport (F1) to accept or decline."));
                }
            }
            catch { }
        }

        /// <summary>
        /// A null name encodes as an empty string. Base64 also keeps any pipe characters in a name
        /// from breaking the receiver's split.
        /// </summary>
        private static string Encode(string name) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(name ?? "")); }

        /// <summary>
        /// Checks run in this order: a loaded player, a non-blank name, not self, the cooldown, the
        /// target being online, and registration on the current RPC instance. The invitation is
        /// sent to every peer, and each recipient keeps it only if its own name matches.
        /// </summary>
        public bool TryInviteToMe(string name, out string message)
        {
            message = "";
            Component playerComponent = GameBridge.Player() as Component;
            if (playerComponent == null) { message = "Load a world first / Сначала загрузи мир"; return false; }
            if (string.IsNullOrWhiteSpace(name)) { message = "Choose a player / Выбери игрока"; return false; }
            if (string.Equals(name, LocalName(), StringComparison.OrdinalIgnoreCase)) { message = "Нельзя пригласить самого себя / Cannot invite yourself"; return false; }
            if (Time.unscaledTime < nextInviteAllowed) { message = "Wait before inviting again / Подожди перед повторным приглашением"; return false; }
            bool isOnline = false;
            foreach (Target target in GetOnlinePlayers())
            {
                if (!string.Equals(target.name, name, StringComparison.OrdinalIgnoreCase)) continue;
                isOnline = true;
                break;
            }
            if (!isOnline) { message = "Player is offline / Игрок отключился"; return false; }
            // Gives registration a chance first, although it still respects its five-second
            // throttle.
            TickRegistration(); object routed = RoutedRpc();
            if (routed == null || registeredRpc != routed) { message = "Network RPC is unavailable / Сетевой RPC ещё недоступен"; return false; }
            // The destination is 2 units along world x and 1.5 up from the inviter.
            Vector3 destination = playerComponent.transform.position + new Vector3(2f, 1.5f, 0f);
            if (!Valid(destination)) { message = "Invalid coordinates / Ошибка координат"; return false; }
            // The "R" format round-trips each float, and the invariant culture keeps the decimal
            // separator a period so the receiver's parse succeeds.
            string payload = Encode(name) + "|" + Encode(LocalName()) + "|" +
                destination.x.ToString("R", CultureInfo.InvariantCulture) + "|" +
                destination.y.ToString("R", CultureInfo.InvariantCulture) + "|" +
                destination.z.ToString("R", CultureInfo.InvariantCulture);
            try
            {
                Type routedType = GameBridge.Type("ZRoutedRpc");
                // Looks for an Everybody member on the routed type, then on ZNetView, and falls
                // back to 0.
                object everybody = GameBridge.Get(routedType, "Everybody") ?? GameBridge.Get(GameBridge.Type("ZNetView"), "Everybody") ?? 0L;
                long targetPeer = Convert.ToInt64(everybody, CultureInfo.InvariantCulture);
                foreach (MethodInfo method in routed.GetType().GetMethods(GameBridge.Flags))
                {
                    if (!string.Equals(method.Name, "InvokeRoutedRPC", StringComparison.OrdinalIgnoreCase)) continue;
                    ParameterInfo[] p = method.GetParameters();
                    // Only InvokeRoutedRPC(long, string, object[]) qualifies, and the first such
                    // overload is used. The cooldown starts only after the invoke succeeds.
                    if (p.Length != 3 || p[1].ParameterType != typeof(string) || p[0].ParameterType != typeof(long) || p[2].ParameterType != typeof(object[])) continue;
                    method.Invoke(routed, new object[] { targetPeer, InviteRpcName, new object[] { payload } });
                    nextInviteAllowed = Time.unscaledTime + 12f;
                    message = "Invitation sent (requires EvroNex Mod Menu on the recipient and server RPC forwarding). / Приглашение отправлено (требуется мод у получателя и передача RPC сервером).";
                    return true;
                }
                message = "Routed RPC method not supported by this game build / Сетевой метод не поддерживается";
                return false;
            }
            catch (Exception exception) { message = "Invitation failed / Ошибка приглашения: " + exception.GetType().Name; return false; }
        }

        /// <summary>
        /// An expired invitation also clears pendingFrom. A missing character, an exception or a
        /// rejected teleport leaves the invitation in place, so the user can retry until it
        /// expires.
        /// </summary>
        public bool AcceptInvite(out string message)
        {
            message = "";
            if (!HasPendingInvite) { message = "Invite expired / Приглашение истекло"; pendingFrom = ""; return false; }
            Component playerComponent = GameBridge.Player() as Component;
            if (playerComponent == null) { message = "Load a character / Загрузи персонажа"; return false; }
            object result;
            try { result = GameBridge.Call(playerComponent, "TeleportTo", pendingDestination, playerComponent.transform.rotation, true); }
            catch (Exception exception) { message = "Teleport failed / Ошибка: " + exception.GetType().Name; return false; }
            if (!(result is bool) || !(bool)result) { message = "Teleport rejected by game / Игра отклонила телепорт"; return false; }
            message = "Teleport accepted / Телепортация принята"; pendingFrom = ""; pendingUntil = 0f; return true;
        }

        /// <summary>
        /// Zeroing both fields makes HasPendingInvite false at once.
        /// </summary>
        public void DeclineInvite() { pendingFrom = ""; pendingUntil = 0f; }

        /// <summary>
        /// The host-only destination is 2.5 units to the host's right and 2 up, keeping the host's
        /// rotation.
        /// </summary>
        public bool TryForceSummonToMe(string name, out string message)
        {
            message = "";
            if (!GameBridge.IsWorldOwner()) { message = "Принудительный телепорт требует прав хоста / Host rights required"; return false; }
            Component playerComponent = GameBridge.Player() as Component;
            if (playerComponent == null) { message = "Сначала загрузи мир / Load a world first"; return false; }
            return TryForceSummonToPosition(name, playerComponent.transform.position + playerComponent.transform.right * 2.5f + Vector3.up * 2f, playerComponent.transform.rotation, out message);
        }

        /// <summary>
        /// Checks host rights and the destination first. When the name is the host's own and
        /// permitHostTarget is set, it teleports the host directly. Otherwise it finds exactly one
        /// connected peer with that name and sends the forced RPC to it. Returning true means the
        /// message was sent, and the receiving client still applies its own checks.
        /// </summary>
        internal bool TryForceSummonToPosition(string name, Vector3 destination, Quaternion rotation, out string message, bool permitHostTarget = false)
        {
            message = "";
            if (!GameBridge.IsWorldOwner() || !Valid(destination) || destination.magnitude > 100000f) { message = "Недопустимые условия телепортации / Invalid teleport request"; return false; }
            if (string.IsNullOrWhiteSpace(name)) { message = "Выбери игрока / Select a player"; return false; }
            string local = LocalName();
            if (string.Equals(name, local, StringComparison.OrdinalIgnoreCase))
            {
                if (!permitHostTarget) { message = "Принудительный телепорт к себе невозможен / Cannot force-summon yourself"; return false; }
                Component playerComponent = GameBridge.Player() as Component;
                if (playerComponent == null) { message = "Персонаж хоста недоступен / Host character unavailable"; return false; }
                try
                {
                    object result = GameBridge.Call(playerComponent, "TeleportTo", destination, rotation, true);
                    bool started = result is bool && (bool)result;
                    message = started ? "Телепорт хоста запущен / Host teleport started" : "Игра отклонила телепорт хоста / Game rejected host teleport";
                    return started;
                }
                catch (Exception exception) { message = "Ошибка телепорта хоста / Host teleport error: " + exception.GetType().Name; return false; }
            }
            object znet = Znet(); object routed = RoutedRpc();
            if (znet == null || routed == null || routed != registeredRpc) { message = "Сетевая служба не готова / Network service not ready"; return false; }
            long target = 0; int matches = 0;
            // Reads the peer collection field directly and compares names ignoring case.
            IEnumerable peers = GameBridge.Get(znet, "m_peers") as IEnumerable;
            if (peers != null)
                foreach (object peer in peers)
                    if (string.Equals(Text(GameBridge.Get(peer, "m_playerName")), name, StringComparison.OrdinalIgnoreCase))
                    {
                        // A peer whose id cannot be converted is skipped, as is one with id zero
                        // or one not reported as connected.
                        long uid = 0; try { uid = Convert.ToInt64(GameBridge.Get(peer, "m_uid"), CultureInfo.InvariantCulture); } catch { continue; }
                        if (uid == 0 || !TerrainPermissions.IsConnectedPeer(uid)) continue;
                        target = uid; matches++;
                    }
            // Requiring exactly one match keeps two same-named peers from being summoned
            // ambiguously. Zero means no connected peer carries that name.
            if (matches != 1) { message = matches > 1 ? "Совпадающие имена игроков / Duplicate player names" : "Игрок не подключён или ID недоступен / Player peer unavailable"; return false; }
            // Four fields, matching the forced handler's format: Base64 name, then invariant
            // round-trip coordinates.
            string payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(name)) + "|" +
                destination.x.ToString("R", CultureInfo.InvariantCulture) + "|" +
                destination.y.ToString("R", CultureInfo.InvariantCulture) + "|" +
                destination.z.ToString("R", CultureInfo.InvariantCulture);
            if (!TerrainPermissions.Send(routed, target, ForceRpcName, payload))
            {
                message = "Не удалось отправить телепорт / Failed to send teleport"; return false;
            }
            message = "Сервер отправил телепорт игроку " + name + " (подтверждение доставки не означает завершение перемещения) / Teleport requested"; return true;
        }

        /// <summary>
        /// Teleports the local player next to another player. The self check ignores case, but
        /// finding the target compares names exactly. A hidden or unknown position is refused, and
        /// a snapshot-only position is used after a notice that it may be out of date.
        /// </summary>
        public bool TryTeleport(string name, out string error)
        {
            error = "";
            Component playerComponent = GameBridge.Player() as Component;
            if (playerComponent == null) { error = "Load a world first / Сначала загрузи мир"; return false; }
            if (string.Equals(name, LocalName(), StringComparison.OrdinalIgnoreCase)) { error = "Телепортация к себе невозможна / Cannot teleport to yourself"; return false; }
            Target selected = null;
            foreach (Target target in GetOnlinePlayers()) if (target.name == name) { selected = target; break; }
            if (selected == null) { error = "Player is offline / Игрок отключился"; return false; }
            if (!selected.hasPosition || selected.privatePosition) { error = "Позиция игрока скрыта или недоступна. Попроси включить показ позиции на карте / Player position is hidden or unavailable; ask them to enable public map position."; return false; }
            if (!selected.livePosition && Plugin.Instance != null)
                Plugin.Instance.ShowInfo(Plugin.Instance.T("Используется последняя публичная позиция игрока (возможна задержка).", "Using the player's last public map position (may be delayed)."));
            // Small lateral offset avoids spawning inside solid geometry.
            Vector3 destination = selected.position + new Vector3(2f, 2f, 0f);
            if (!Valid(destination)) { error = "Invalid target coordinates / Неверные координаты"; return false; }
            // Unlike AcceptInvite, this call is not wrapped in a try, so any exception reaches the
            // caller.
            object result = GameBridge.Call(playerComponent, "TeleportTo", destination, playerComponent.transform.rotation, true);
            if (!(result is bool) || !(bool)result) { error = "Teleport cooldown or rejected / Телепорт недоступен или отклонён"; return false; }
            return true;
        }
    }
}
