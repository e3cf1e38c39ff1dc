/*
 * Negotiates per-capability permissions between a host and connecting clients over the game's
 * routed RPC. On the host, OnRequest records requests and peer presence, and ServerAllows combines
 * admin lists, explicit per-peer grants and guest config defaults. SendGrants then replies with
 * one flag per capability, and the host UI changes grants through SetGrant, SetAllGrants and
 * ResolvePending. On a client, Tick registers both handlers on each new routed-RPC handle and
 * polls the server with CHECK every 5 seconds; OnReply stores the flags, which Allowed honours for
 * only 13 seconds after the last GRANT. All cached state is wiped when the routed-RPC handle
 * disappears or changes, so Tick must run regularly for polling, expiry and cleanup to happen.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace WeltaVik;

internal sealed class TerrainPermissions
{
    /// <summary>
    /// The order is part of the wire format: GRANT replies carry flags in this order, Caption's
    /// name arrays are indexed by it, and OnReply maps the first five entries to dedicated fields.
    /// With 18 entries, a GRANT payload splits into 19 parts.
    /// </summary>
    internal static readonly string[] Capabilities =
    {
        "terrain", "blueprints", "creatures", "recon", "combat", "tame", "arena", "clock", "weather",
        "events", "forceTeleport", "admin", "massbuild", "trees", "harvest", "maintenance", "farming", "delete"
    };
    /// <summary>
    /// Host and client must use identical names. RequestRpc carries client-to-host "CHECK" or
    /// "ASK|capability"; ReplyRpc carries "PENDING|capability", "DENIED" or "GRANT|" followed by
    /// the flags.
    /// </summary>
    private const string RequestRpc = "Hackheim_Permissions_Request_v5";
    private const string ReplyRpc = "Hackheim_Permissions_Reply_v5";
    /// <summary>
    /// The routed-RPC object the handlers were registered on, compared by reference with Routed()
    /// to detect a new session.
    /// </summary>
    private object registeredRpc;
    /// <summary>
    /// Throttles registration attempts to one every 5 seconds.
    /// </summary>
    private float nextRegister;
    /// <summary>
    /// Time of the next client CHECK; it is reset to 0 after registering.
    /// </summary>
    private float nextPoll;
    /// <summary>
    /// Client grants are honoured until this time, which is set to now plus 13 on each GRANT. With
    /// a 5-second poll, two replies can be missed before expiry.
    /// </summary>
    private float authorizedUntil;
    /// <summary>
    /// Enforces a 2-second gap between outgoing ASK requests.
    /// </summary>
    private float nextAsk;
    /// <summary>
    /// Client-side flags for the first five capabilities; the others live in extraGrants.
    /// </summary>
    private bool terrain;
    private bool blueprints;
    private bool creatures;
    private bool recon;
    private bool combat;
    /// <summary>
    /// Raw status text. The Status getter localizes it and parses a "Host approval pending: "
    /// prefix out of it.
    /// </summary>
    private string status = "Not connected";
    private readonly HashSet<string> extraGrants = new();
    /// <summary>
    /// Host-only explicit grants per peer id, set from the admin UI.
    /// </summary>
    private readonly Dictionary<long, HashSet<string>> granted = new();
    /// <summary>
    /// Host-only capabilities each peer has asked for that await a decision.
    /// </summary>
    private readonly Dictionary<long, HashSet<string>> pending = new();
    /// <summary>
    /// Time of each peer's last ASK; Tick drops the pending entry after 40 seconds.
    /// </summary>
    private readonly Dictionary<long, float> requestTimes = new();
    /// <summary>
    /// Host-only time of each peer's last CHECK or ASK, used as evidence that the peer runs this
    /// module.
    /// </summary>
    private readonly Dictionary<long, float> modLastSeen = new();
    // Allow for a missed heartbeat before a peer is no longer treated as running the module.
    private const float PresenceTimeoutSeconds = 18f;

    /// <summary>
    /// Finds the capability's index and reads the parallel name array, e.g. "recon" at index 3
    /// gives "World reconnaissance". Unknown names come back unchanged.
    /// </summary>
    internal static string Caption(string cap, bool ru)
    {
        var ru_names = new[] { "Терраформинг", "Вставка чертежей", "Создание существ", "Разведка мира", "Боевые команды", "Приручение животных", "Боевые арены", "Время игрового мира", "Погода", "Запуск и остановка событий", "Принудительная телепортация", "Администрирование Hackheim", "Массовая стройка", "Посадка деревьев", "Массовый сбор урожая", "Обслуживание участка", "Пакетная посадка", "Удаление объектов" };
        var en_names = new[] { "Terrain editing", "Blueprint placement", "Creature spawning", "World reconnaissance", "Combat commands", "Animal taming", "Combat arenas", "World clock", "Weather", "Start/stop events", "Force teleport", "Hackheim administration", "Mass construction", "Tree planting", "Mass harvest", "Area maintenance", "Batch planting", "Object deletion" };
        for (int i = 0; i < Capabilities.Length; i++) if (cap == Capabilities[i]) return ru ? ru_names[i] : en_names[i];
        return cap;
    }

    /// <summary>
    /// True only on the host, when the peer sent CHECK or ASK within the last 18 seconds and is
    /// still connected.
    /// </summary>
    internal bool IsHackheimPeer(long id)
    {
        return GameBridge.IsWorldOwner() && modLastSeen.TryGetValue(id, out float seen) &&
               Time.unscaledTime - seen <= PresenceTimeoutSeconds &&
               IsConnectedPeer(id);
    }

    /// <summary>
    /// Matches names case-insensitively across HostPeers. If two peers share the name, the result
    /// is false.
    /// </summary>
    internal bool IsHackheimPlayerName(string playerName)
    {
        if (!GameBridge.IsWorldOwner() || string.IsNullOrEmpty(playerName)) return false;

        long found = 0L;
        foreach (var peer in HostPeers())
        {
            if (!string.Equals(peer.Name, playerName, StringComparison.OrdinalIgnoreCase)) continue;
            // Never attach a resource request to an ambiguous player name.
            if (found != 0L) return false;
            found = peer.Id;
        }
        return found != 0L && IsHackheimPeer(found);
    }

    /// <summary>
    /// These gates all go through Allowed, so on the host they are always true.
    /// </summary>
    internal bool CanEdit => Allowed("terrain");
    internal bool CanBlueprint => Allowed("blueprints");
    internal bool CanCreature => Allowed("creatures");
    internal bool CanRecon => Allowed("recon");

    internal string Status
    {
        get
        {
            var plugin = Plugin.Instance;
            // Russian is the default when no plugin instance exists.
            bool ru = plugin == null || plugin.RU;
            if (GameBridge.IsWorldOwner()) return ru ? "Хост / сервер" : "Host / server";
            if (ServiceOnline)
            {
                // While status carries the pending prefix, the capability after it is shown as a
                // caption instead of the granted list.
                if (status.StartsWith("Host approval pending: ", StringComparison.Ordinal))
                {
                    string capability = status.Substring("Host approval pending: ".Length);
                    return (ru ? "Ожидает подтверждения хоста: " : "Awaiting host approval: ") + Caption(capability, ru);
                }
                var allowed = new List<string>();
                foreach (string c in Capabilities) if (Allowed(c)) allowed.Add(Caption(c, ru));
                if (allowed.Count > 0) return (ru ? "Получены разрешения: " : "Granted permissions: ") + string.Join(", ", allowed.ToArray());
                return ru ? "Сервер подключён. Дополнительных прав пока нет."
                          : "Connected to host. No additional permissions yet.";
            }
            // When offline, the Russian text is fixed while the English side shows the raw status,
            // e.g. a registration error.
            return ru ? "Ожидаем подключение к модулю прав хоста." : status;
        }
    }
    /// <summary>
    /// Parses as owner OR (a handler is registered on the current handle AND the grant window has
    /// not lapsed).
    /// </summary>
    internal bool ServiceOnline => GameBridge.IsWorldOwner() || registeredRpc != null && registeredRpc == Routed() && Time.unscaledTime < authorizedUntil;
    /// <summary>
    /// Linear check against Capabilities, used wherever a name from the network or UI becomes a
    /// key.
    /// </summary>
    private static bool Valid(string capability)
    {
        foreach (string c in Capabilities) if (c == capability) return true;
        return false;
    }
    internal bool Allowed(string name)
    {
        if (GameBridge.IsWorldOwner()) return true;
        // Client capabilities are unlocked only after a host-issued grant and remain bound to
        // the active authenticated RPC handle until they expire. The server always revalidates.
        if (!ServiceOnline || GameBridge.Player() == null) return false;
        switch (name)
        {
            case "terrain": return terrain;
            case "blueprints": return blueprints;
            case "creatures": return creatures;
            case "recon": return recon;
            case "combat": return combat;
            // Any name other than the five field-backed ones is looked up in extraGrants, so names
            // outside Capabilities are false on clients.
            default: return extraGrants.Contains(name);
        }
    }

    /// <summary>
    /// Reads the ZRoutedRpc singleton through either member name; the result is null before a
    /// session exists.
    /// </summary>
    private static object Routed()
    {
        var type = GameBridge.Type("ZRoutedRpc");
        return GameBridge.Get(type, "instance") ?? GameBridge.Get(type, "m_instance");
    }

    /// <summary>
    /// Scans methods named Register and closes one-argument generic definitions over string. It
    /// invokes the first overload taking a string plus a parameter the callback can be passed as,
    /// and returns false if none fits. Exceptions from Invoke reach the caller; Tick catches them.
    /// </summary>
    internal static bool Register(object rpc, string name, Action<long, string> callback)
    {
        foreach (var mi in rpc.GetType().GetMethods(GameBridge.Flags))
        {
            if (mi.Name != "Register") continue;
            var method = mi;
            if (method.IsGenericMethodDefinition)
            {
                var generic = method.GetGenericArguments();
                if (generic.Length != 1) continue;
                method = method.MakeGenericMethod(typeof(string));
            }

            var p = method.GetParameters();
            if (p.Length != 2 || p[0].ParameterType != typeof(string)) continue;
            if (!p[1].ParameterType.IsInstanceOfType(callback)) continue;

            method.Invoke(rpc, new object[] { name, callback });
            return true;
        }
        return false;
    }

    internal static bool Send(object rpc, long peer, string name, string payload)
    {
        // A null handle, a null payload or a payload over 12000 characters returns false without
        // sending.
        if (rpc == null || payload == null || payload.Length > 12000) return false;

        foreach (var candidate in rpc.GetType().GetMethods(GameBridge.Flags))
        {
            if (candidate.Name != "InvokeRoutedRPC") continue;
            var method = candidate;
            if (method.IsGenericMethodDefinition)
            {
                var generic = method.GetGenericArguments();
                if (generic.Length != 1) continue;
                method = method.MakeGenericMethod(typeof(string));
            }

            ParameterInfo[] p = method.GetParameters();
            if (p.Length != 3 || p[0].ParameterType != typeof(long) || p[1].ParameterType != typeof(string)) continue;
            // Supports both InvokeRoutedRPC shapes; for the params object[] form, the payload is
            // wrapped in a one-element array.
            if (p[2].ParameterType == typeof(object[]))
            {
                method.Invoke(rpc, new object[] { peer, name, new object[] { payload } });
                return true;
            }
            if (p[2].ParameterType == typeof(string))
            {
                method.Invoke(rpc, new object[] { peer, name, payload });
                return true;
            }
        }
        return false;
    }

    internal static object CurrentRouted() => Routed();

    /// <summary>
    /// Returns 0 when the handle is null or the call yields null; callers treat 0 as no server.
    /// </summary>
    internal static long ServerPeer(object rpc)
    {
        if (rpc == null) return 0L;
        object value = GameBridge.Call(rpc, "GetServerPeerID");
        return value == null ? 0L : Convert.ToInt64(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Id 0 is never connected. Otherwise true only if ZNet exists and GetPeer returns non-null; an
    /// exception counts as not connected.
    /// </summary>
    internal static bool IsConnectedPeer(long sender)
    {
        if (sender == 0L) return false;
        object net = GameBridge.Get(GameBridge.Type("ZNet"), "instance") ?? GameBridge.Get(GameBridge.Type("ZNet"), "m_instance");
        if (net == null) return false;
        try { return GameBridge.Call(net, "GetPeer", sender) != null; }
        catch { return false; }
    }

    /// <summary>
    /// Resolves the peer's socket id and returns false when it is empty. It then checks the
    /// ServerAdminIds config, split on commas, semicolons or newlines, trimmed and compared
    /// case-insensitively, e.g. "123; 456" matches 456.
    /// </summary>
    internal static bool IsListedAdmin(long sender)
    {
        if (!IsConnectedPeer(sender)) return false;
        object net = GameBridge.Get(GameBridge.Type("ZNet"), "instance") ?? GameBridge.Get(GameBridge.Type("ZNet"), "m_instance");
        object peer = GameBridge.Get(GameBridge.Call(net, "GetPeer", sender), "m_socket");
        object id = null;
        try { id = GameBridge.Call(peer, "GetPeerID"); } catch { }
        string playerId = id == null ? "" : id.ToString()!;
        if (playerId.Length == 0) return false;
        var plugin = Plugin.Instance;
        foreach (string token in (plugin != null && plugin.ServerAdminIds != null ? plugin.ServerAdminIds.Value : "")
                 ?.Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries) ?? Array.Empty<string>())
            if (string.Equals(playerId, token.Trim(), StringComparison.OrdinalIgnoreCase)) return true;

        // Fall back to the game's own server-admin list.
        object adminList = GameBridge.Get(net, "m_adminList");
        try
        {
            // Exceptions from the game's admin list are swallowed and mean not an admin.
            object result = GameBridge.Call(adminList, "Contains", playerId);
            if (result is bool && (bool)result) return true;
        }
        catch
        {
        }
        return false;
    }

    /// <summary>
    /// Host-side decision order: listed admins get everything, then explicit grants apply, then
    /// guest config defaults for the first five capabilities; the rest need an explicit grant.
    /// Removing an explicit grant does not override a guest default that is on.
    /// </summary>
    internal bool ServerAllows(long sender, string capability)
    {
        if (!GameBridge.IsWorldOwner() || !IsConnectedPeer(sender) || !Valid(capability)) return false;
        var plugin = Plugin.Instance;
        if (plugin == null) return false;
        if (IsListedAdmin(sender)) return true;
        if (granted.TryGetValue(sender, out var set) && set.Contains(capability)) return true;
        switch (capability)
        {
            case "terrain": return plugin.AllowGuestTerrainEdits.Value;
            case "blueprints": return plugin.AllowGuestBlueprints.Value;
            case "creatures": return plugin.AllowGuestCreatures.Value;
            case "recon": return plugin.AllowGuestRecon.Value;
            case "combat": return plugin.AllowGuestCombat.Value;
            default: return false;
        }
    }

    /// <summary>
    /// Falls back to the numeric id when the name is missing or blank.
    /// </summary>
    private static string PeerName(long sender)
    {
        object net = GameBridge.Get(GameBridge.Type("ZNet"), "instance") ?? GameBridge.Get(GameBridge.Type("ZNet"), "m_instance");
        try
        {
            var name = Convert.ToString(GameBridge.Get(GameBridge.Call(net, "GetPeer", sender), "m_playerName"));
            if (!string.IsNullOrWhiteSpace(name)) return name;
        }
        catch
        {
            // The numeric peer ID is the fallback.
        }
        return sender.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Lists connected peers from m_peers, deduplicated by id, then appends connected peers that
    /// appear only in pending. The list is empty on clients.
    /// </summary>
    internal List<PeerInfo> HostPeers()
    {
        var result = new List<PeerInfo>();
        if (!GameBridge.IsWorldOwner()) return result;
        object net = GameBridge.Get(GameBridge.Type("ZNet"), "instance") ?? GameBridge.Get(GameBridge.Type("ZNet"), "m_instance");
        var peersObj = GameBridge.Get(net, "m_peers");
        var seen = new HashSet<long>();
        if (peersObj is IEnumerable peers)
            foreach (object peer in peers)
            {
                if (peer == null) continue;
                long id = 0L;
                try { id = Convert.ToInt64(GameBridge.Get(peer, "m_uid"), CultureInfo.InvariantCulture); } catch { }
                // The id stays 0 when m_uid is missing or unconvertible, and the peer is skipped.
                if (id == 0L || !IsConnectedPeer(id)) continue;
                if (!seen.Add(id)) continue;
                result.Add(new PeerInfo { Id = id, Name = PeerName(id), Requested = PendingText(id), HasHackheim = IsHackheimPeer(id) });
            }
        foreach (var entry in pending)
        {
            if (!IsConnectedPeer(entry.Key)) continue;
            if (!seen.Add(entry.Key)) continue;
            result.Add(new PeerInfo { Id = entry.Key, Name = PeerName(entry.Key), Requested = PendingText(entry.Key), HasHackheim = IsHackheimPeer(entry.Key) });
        }
        return result;
    }

    /// <summary>
    /// Returns the captions of pending capabilities joined by commas, or an empty string when none
    /// are pending.
    /// </summary>
    internal string PendingText(long peer)
    {
        if (!pending.TryGetValue(peer, out var set) || set.Count == 0) return "";
        var list = new List<string>();
        bool ru = Plugin.Instance == null || Plugin.Instance.RU;
        foreach (string c in set) list.Add(Caption(c, ru));
        return string.Join(", ", list.ToArray());
    }
    internal bool HasExplicitGrant(long id, string capability)
    {
        return granted.TryGetValue(id, out var set) && set.Contains(capability);
    }

    /// <summary>
    /// Adds or removes one explicit grant, clears that capability from the peer's pending set
    /// (dropping an emptied set), and pushes the full flag list immediately. Returns false with no
    /// change when not host, the peer is disconnected or the capability is unknown.
    /// </summary>
    internal bool SetGrant(long id, string capability, bool value)
    {
        if (!GameBridge.IsWorldOwner() || !IsConnectedPeer(id) || !Valid(capability)) return false;
        if (!granted.TryGetValue(id, out var set)) granted[id] = set = new HashSet<string>();
        if (value) set.Add(capability); else set.Remove(capability);
        if (pending.TryGetValue(id, out var requested))
        {
            requested.Remove(capability);
            if (requested.Count == 0) pending.Remove(id);
        }
        SendGrants(id);
        return true;
    }
    /// <summary>
    /// Replaces the explicit set with all capabilities or none. Admin status and guest defaults
    /// still apply in SendGrants, so "none" can still send some 1 flags.
    /// </summary>
    internal bool SetAllGrants(long id, bool value)
    {
        if (!GameBridge.IsWorldOwner() || !IsConnectedPeer(id)) return false;
        if (!granted.TryGetValue(id, out var set)) granted[id] = set = new HashSet<string>();
        set.Clear(); if (value) foreach (string c in Capabilities) set.Add(c);
        pending.Remove(id); requestTimes.Remove(id); SendGrants(id);
        return true;
    }
    /// <summary>
    /// Applies the same decision to each pending capability. On denial, DENIED follows the GRANT
    /// messages sent by SetGrant.
    /// </summary>
    internal void ResolvePending(long id, bool approve)
    {
        if (!pending.TryGetValue(id, out var set)) return;
        // Clone before granting changes pending, otherwise enumeration could throw.
        foreach (string c in new List<string>(set)) SetGrant(id, c, approve);
        // Removes the entry even when SetGrant refused, e.g. because the peer disconnected.
        pending.Remove(id);
        if (!approve) Send(Routed(), id, ReplyRpc, "DENIED");
    }

    /// <summary>
    /// Appends "|1" or "|0" per capability in Capabilities order from ServerAllows; with only
    /// terrain allowed, the payload is "GRANT|1" followed by seventeen "|0".
    /// </summary>
    private void SendGrants(long id)
    {
        if (!IsConnectedPeer(id)) return;
        var sb = new System.Text.StringBuilder("GRANT");
        foreach (string c in Capabilities) sb.Append('|').Append(ServerAllows(id, c) ? "1" : "0");
        Send(Routed(), id, ReplyRpc, sb.ToString());
    }

    /// <summary>
    /// Order per call: wipe on a missing handle, re-register on a changed handle, client poll,
    /// client expiry, host cleanup.
    /// </summary>
    internal void Tick()
    {
        object rpc = Routed();
        // No routed RPC: drop all cached service state.
        if (rpc == null)
        {
            registeredRpc = null;
            authorizedUntil = 0f;
            terrain = blueprints = creatures = recon = combat = false;
            extraGrants.Clear();
            granted.Clear(); pending.Clear(); requestTimes.Clear(); modLastSeen.Clear();
            status = "Not connected";
            nextRegister = 0f;
            return;
        }
        // Retried at most every 5 seconds until registration succeeds on this handle.
        if (rpc != null && rpc != registeredRpc && Time.unscaledTime >= nextRegister)
        {
            nextRegister = Time.unscaledTime + 5f;
            // A fresh routed-RPC handle is a new session. Never carry authority across it.
            authorizedUntil = 0f;
            terrain = blueprints = creatures = recon = combat = false;
            extraGrants.Clear();
            granted.Clear();
            pending.Clear();
            requestTimes.Clear();
            modLastSeen.Clear();
            try
            {
                // Both handlers must register. If either fails, the handle is not stored and Tick
                // tries again after 5 seconds.
                if (Register(rpc, RequestRpc, OnRequest) && Register(rpc, ReplyRpc, OnReply))
                {
                    registeredRpc = rpc;
                    // Ask immediately after registering.
                    nextPoll = 0f;
                    status = "Host permission request pending";
                }
                else status = "Host permission RPC not supported by this game build";
            }
            catch (Exception ex) { status = "RPC registration error: " + ex.GetType().Name; }
        }
        // Polling runs only on clients with a local player and a registered current handle.
        if (!GameBridge.IsWorldOwner() && GameBridge.Player() != null && rpc == registeredRpc && Time.unscaledTime >= nextPoll)
        {
            nextPoll = Time.unscaledTime + 5f;
            Poll();
        }
        // Once the 13-second window lapses, client flags are cleared, so a host that stops
        // replying revokes client abilities.
        if (!GameBridge.IsWorldOwner() && Time.unscaledTime >= authorizedUntil)
        {
            terrain = blueprints = creatures = recon = combat = false; extraGrants.Clear();
        }

        // Pending requests older than 40 seconds or from disconnected peers are dropped. Explicit
        // grants are discarded only when the peer has disconnected.
        if (GameBridge.IsWorldOwner())
        {
            var expired = new List<long>();
            foreach (var kv in requestTimes)
                if (Time.unscaledTime - kv.Value > 40f || !IsConnectedPeer(kv.Key)) expired.Add(kv.Key);
            foreach (long id in expired)
            {
                pending.Remove(id); requestTimes.Remove(id);
                if (!IsConnectedPeer(id)) granted.Remove(id);
            }
            // Presence entries expire after 18 seconds or on disconnect.
            var inactive = new List<long>();
            foreach (var kv in modLastSeen)
                if (Time.unscaledTime - kv.Value > PresenceTimeoutSeconds || !IsConnectedPeer(kv.Key)) inactive.Add(kv.Key);
            foreach (long id in inactive) modLastSeen.Remove(id);
        }
    }

    /// <summary>
    /// Sends CHECK to the server peer; the host's GRANT reply refreshes authorizedUntil.
    /// </summary>
    private void Poll()
    {
        if (GameBridge.IsWorldOwner()) return;
        object rpc = Routed();
        if (rpc == null || rpc != registeredRpc) return;
        try
        {
            long server = ServerPeer(rpc);
            if (server != 0L && Send(rpc, server, RequestRpc, "CHECK")) status = "Checking host permissions";
        }
        catch (Exception ex) { status = "Host permission poll: " + ex.GetType().Name; }
    }

    /// <summary>
    /// "all" asks for every capability the host does not already allow.
    /// </summary>
    internal void RequestNow()
    {
        Request("all");
    }

    /// <summary>
    /// Client-only. An already allowed capability shows a notice and sends nothing. Otherwise
    /// sending needs the registered current handle and a nonzero server peer.
    /// </summary>
    internal void Request(string capability)
    {
        if (GameBridge.IsWorldOwner()) return;
        if (capability != "all" && !Valid(capability)) return;
        var plugin = Plugin.Instance;
        if (capability != "all" && Allowed(capability))
        {
            if (plugin != null) plugin.ShowInfo(plugin.T("Разрешение уже получено: ", "Permission already granted: ") + Caption(capability, plugin.RU));
            return;
        }
        // The throttle is checked after validation, so requests that end earlier do not use up the
        // 2-second window.
        if (Time.unscaledTime < nextAsk) return;
        nextAsk = Time.unscaledTime + 2f;
        object rpc = Routed();
        if (rpc == null || rpc != registeredRpc)
        {
            status = "Host RPC unavailable; Hackheim must be installed on the host/server.";
            if (plugin != null) plugin.Warn(plugin.T("Нет связи с модулем прав хоста.", "No connection to the host permission service."));
            return;
        }
        try
        {
            long server = ServerPeer(rpc);
            if (server == 0L) { status = "Server peer unavailable"; if (plugin != null) plugin.Warn(status); return; }
            if (Send(rpc, server, RequestRpc, "ASK|" + capability))
            {
                status = "Permission requested: " + capability;
                if (plugin != null) plugin.Warn(plugin.T("Запрос разрешения отправлен хосту: ", "Host permission request sent: ") + (capability == "all" ? plugin.T("все доступные права", "all permissions") : Caption(capability, plugin.RU)));
            }
            else
            {
                status = "Unable to send host request";
                if (plugin != null) plugin.Warn(status);
            }
        }
        catch (Exception ex) { status = "Host request: " + ex.GetType().Name; if (plugin != null) plugin.Warn(status); }
    }

    /// <summary>
    /// Host-side handler. Messages from disconnected peers or arriving on a stale handle are
    /// ignored.
    /// </summary>
    private void OnRequest(long sender, string payload)
    {
        if (!GameBridge.IsWorldOwner() || !IsConnectedPeer(sender) || string.IsNullOrEmpty(payload)) return;
        object rpc = Routed();
        if (rpc != registeredRpc) return;
        // Only recognized messages count as presence.
        if (payload == "CHECK" || payload.StartsWith("ASK|", StringComparison.Ordinal))
            modLastSeen[sender] = Time.unscaledTime;
        try
        {
            if (payload == "CHECK") { SendGrants(sender); return; }
            if (!payload.StartsWith("ASK|", StringComparison.Ordinal)) return;
            string capability = payload.Substring(4);
            if (capability != "all" && !Valid(capability)) return;
            // A capability that is already allowed gets the current flags instead of a pending
            // entry.
            if (capability != "all" && ServerAllows(sender, capability)) { SendGrants(sender); return; }
            if (!pending.TryGetValue(sender, out var set)) pending[sender] = set = new HashSet<string>();
            // "all" queues only capabilities not yet allowed; if that leaves nothing, the client
            // gets grants instead of PENDING.
            if (capability == "all") { foreach (string c in Capabilities) if (!ServerAllows(sender, c)) set.Add(c); }
            else set.Add(capability);
            if (set.Count == 0) { SendGrants(sender); return; }
            // Each ASK refreshes the timestamp, so repeated asks extend the 40-second window.
            requestTimes[sender] = Time.unscaledTime;
            // PENDING echoes the requested name, which may be "all".
            Send(rpc, sender, ReplyRpc, "PENDING|" + capability);
            var plugin = Plugin.Instance;
            if (plugin != null) plugin.Warn(plugin.T("Игрок запросил права: ", "Player requested permissions: ") + PeerName(sender) + " [" + PendingText(sender) + "]  " + plugin.T("Открой: Прочее → Администрирование.", "Open: Misc → Administration."));
        }
        catch (Exception ex) { if (Plugin.Instance != null) Plugin.Instance.LogInternalWarning("Permission request: " + ex.Message); }
    }

    /// <summary>
    /// Client-side handler that accepts only messages from the server peer on the registered
    /// handle.
    /// </summary>
    private void OnReply(long sender, string payload)
    {
        if (GameBridge.IsWorldOwner() || payload == null) return;
        object rpc = Routed();
        if (rpc != registeredRpc || sender != ServerPeer(rpc)) return;
        if (payload.StartsWith("PENDING|", StringComparison.Ordinal))
        {
            string capability = payload.Substring(8);
            // Status keeps the prefix so the Status getter can show the capability caption.
            status = "Host approval pending: " + capability;
            if (Plugin.Instance != null)
                Plugin.Instance.ShowInfo(Plugin.Instance.T("Запрос ожидает решения хоста: ", "Awaiting host approval: ") + Caption(capability, Plugin.Instance.RU));
            return;
        }
        if (payload == "DENIED") { status = "Host denied permission"; if (Plugin.Instance != null) Plugin.Instance.Warn(Plugin.Instance.T("Хост отказал в доступе.", "The host denied permission.")); return; }
        string[] parts = payload.Split('|');
        // A malformed or wrong-length GRANT is ignored, leaving the previous flags and expiry in
        // place.
        if (parts.Length != Capabilities.Length + 1 || parts[0] != "GRANT") return;
        var previous = new HashSet<string>(extraGrants); bool hadTerrain = terrain, hadBlueprints = blueprints, hadCreatures = creatures, hadRecon = recon, hadCombat = combat;
        terrain = parts[1] == "1";
        blueprints = parts[2] == "1";
        creatures = parts[3] == "1";
        recon = parts[4] == "1";
        combat = parts[5] == "1";
        extraGrants.Clear();
        // Indexes 0 to 4 map to fields; from index 5 on, the flag at parts[i + 1] decides
        // membership in extraGrants.
        for (int i = 5; i < Capabilities.Length; i++) if (parts[i + 1] == "1") extraGrants.Add(Capabilities[i]);
        // Set before the notice loop because Allowed depends on ServiceOnline, which checks this
        // time.
        authorizedUntil = Time.unscaledTime + 13f;
        status = "Host: terrain=" + terrain + ", blueprints=" + blueprints + ", NPC=" + creatures + ", recon=" + recon + ", combat=" + combat;
        if (Plugin.Instance != null)
        {
            var p = Plugin.Instance;
            for (int i = 0; i < Capabilities.Length; i++)
            {
                string c = Capabilities[i];
                // Compares against the state captured before parsing, so only newly granted
                // capabilities are announced and a repeated GRANT announces nothing.
                bool before = c == "terrain" ? hadTerrain : c == "blueprints" ? hadBlueprints : c == "creatures" ? hadCreatures : c == "recon" ? hadRecon : c == "combat" ? hadCombat : previous.Contains(c);
                if (!before && Allowed(c)) p.ShowInfo(p.T("Хост выдал разрешение: ", "Host granted permission: ") + Caption(c, p.RU));
            }
        }
    }
    /// <summary>
    /// One row of the host admin list: Requested holds PendingText and HasHackheim holds
    /// IsHackheimPeer at the time of listing.
    /// </summary>
    internal sealed class PeerInfo { internal long Id; internal string Name; internal string Requested; internal bool HasHackheim; }
}
