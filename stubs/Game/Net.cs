// Stand-in for the host game's session layer (ZNet, ZNetPeer, ZRpc, ZRoutedRpc, SyncedList): a
// loopback-only TCP session so routed RPCs, peers, the admin list and the player list really cross
// between a host start and a guest start. Frames are [int length][byte kind][payload]. Of the world's objects
// only the players' characters cross: each start holds one for every other peer, as the game's own sync does.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public struct PlayerInfo { public string m_name; public string m_host; public ZDOID m_characterID; public bool m_publicPosition; public Vector3 m_position; }

    internal const byte Hello = 1, Welcome = 2, Rpc = 3, RefPos = 4, Players = 5, Admins = 6, AdminCmd = 7, Bye = 8;
    public static ZNet m_instance;
    public static ZNet instance => m_instance;
    public bool m_isServer = true;
    public bool m_isDedicated;
    public bool m_publicReferencePosition = true;
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public SyncedList m_adminList, m_bannedList;
    // The guest's copy of the host's admin list (sent by SendAdminList).
    public List<string> m_adminListForRpc = new List<string>();
    public List<PlayerInfo> m_players = new List<PlayerInfo>();
    // The other peers' characters in this world, by peer uid.
    readonly Dictionary<long, Player> m_characters = new Dictionary<long, Player>();
    internal readonly ConcurrentQueue<KeyValuePair<ZTcpSocket, byte[]>> m_inbox = new ConcurrentQueue<KeyValuePair<ZTcpSocket, byte[]>>();
    readonly ConcurrentQueue<TcpClient> m_accepted = new ConcurrentQueue<TcpClient>();
    readonly List<ZTcpSocket> m_sockets = new List<ZTcpSocket>();
    TcpListener m_listener;
    long m_uid;
    string m_platformId = "";
    double m_netTime = 2700.0; // day 1, noon
    float m_nextSync;

    void Awake()
    {
        m_instance = this;
        m_uid = 1 + (long)(new System.Random().NextDouble() * 1e15);
        string dir = Application.persistentDataPath;
        m_adminList = new SyncedList(Path.Combine(dir, "adminlist.txt"));
        m_bannedList = new SyncedList(Path.Combine(dir, "bannedlist.txt"));
        new ZDOMan(m_uid);
        ZRoutedRpc.s_instance = new ZRoutedRpc(m_uid);
    }

    void OnDestroy()
    {
        foreach (var s in m_sockets.ToArray()) s.Close();
        try { m_listener?.Stop(); } catch { }
        if (m_instance == this) { m_instance = null; ZRoutedRpc.s_instance = null; ZDOMan.s_instance = null; }
    }

    public bool IsServer() => m_isServer;
    public long GetUID() => m_uid;
    public double GetTimeSeconds() => m_netTime;
    public void SetNetTime(double time) => m_netTime = time;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => uid == 0 ? null : m_peers.Find(p => p.m_uid == uid);
    public List<PlayerInfo> GetPlayerList() => m_players;
    public bool LocalPlayerIsAdminOrHost() => m_isServer || m_adminListForRpc.Contains(m_platformId);

    // Host and dedicated server: accept guests on 127.0.0.1:port.
    public static void StandInListen(int port)
    {
        var net = m_instance;
        net.m_isServer = true;
        net.m_listener = new TcpListener(IPAddress.Loopback, port);
        net.m_listener.Start();
        var listener = net.m_listener;
        new Thread(() => { try { while (true) net.m_accepted.Enqueue(listener.AcceptTcpClient()); } catch { } }) { IsBackground = true }.Start();
        Debug.Log("ZNet: listening on 127.0.0.1:" + port);
    }

    // Guest: join the host on 127.0.0.1:port; the platform id is made from the name, as a stable "Steam_" id.
    public static void StandInConnect(int port, string playerName)
    {
        var net = m_instance;
        var tcp = new TcpClient();
        tcp.Connect(IPAddress.Loopback, port);
        net.m_isServer = false;
        net.m_platformId = "Steam_" + (76561190000000000L + (uint)playerName.GetStableHashCode());
        if (Game.instance != null) Game.instance.GetPlayerProfile().m_playerName = playerName;
        if (Player.m_localPlayer != null) Player.m_localPlayer.m_playerName = playerName;
        // A new session is a new routed RPC object; the mod registers again when it changes.
        ZRoutedRpc.s_instance = new ZRoutedRpc(net.m_uid);
        var socket = net.Open(tcp);
        net.m_peers.Add(new ZNetPeer(socket) { m_server = true });
        socket.Send(Hello, w => { w.Write(playerName); w.Write(net.m_platformId); w.Write(net.m_uid); });
    }

    ZTcpSocket Open(TcpClient tcp)
    {
        var s = new ZTcpSocket(tcp, this);
        m_sockets.Add(s);
        return s;
    }

    void Update()
    {
        m_netTime += Time.deltaTime;
        while (m_accepted.TryDequeue(out var tcp)) Open(tcp);
        while (m_inbox.TryDequeue(out var msg)) { try { Handle(msg.Key, msg.Value); } catch (Exception e) { Debug.LogWarning("ZNet: message failed: " + e); } }
        if (Time.unscaledTime < m_nextSync) return;
        m_nextSync = Time.unscaledTime + 0.5f;
        Player local = Player.m_localPlayer;
        if (!m_isServer)
        {
            ZNetPeer server = GetServerPeer();
            Vector3 pos = local != null ? local.transform.position : GameCamera.instance != null ? GameCamera.instance.transform.position : Vector3.zero;
            ZDOID id = Character(local);
            server?.m_socket.Send(RefPos, w => { WriteVec(w, pos); w.Write(m_publicReferencePosition); w.Write(id.UserID); w.Write(id.ID); });
            return;
        }
        m_players.Clear();
        var chars = new List<(long uid, string name, Vector3 pos)>();
        if (local != null)
        {
            m_players.Add(Info(local.GetPlayerName(), "", Character(local), m_publicReferencePosition, local.transform.position));
            chars.Add((m_uid, local.GetPlayerName(), local.transform.position));
        }
        foreach (var p in m_peers)
            if (p.m_uid != 0)
            {
                m_players.Add(Info(p.m_playerName, p.m_socket.GetHostName(), p.m_characterID, p.m_publicRefPos, p.m_refPos));
                chars.Add((p.m_uid, p.m_playerName, p.m_refPos));
            }
        SyncCharacters(chars);
        foreach (var p in m_peers)
            p.m_socket.Send(Players, w =>
            {
                w.Write(m_netTime); w.Write(m_players.Count);
                foreach (var i in m_players) { w.Write(i.m_name ?? ""); w.Write(i.m_host ?? ""); w.Write(i.m_characterID.UserID); w.Write(i.m_characterID.ID); w.Write(i.m_publicPosition); WriteVec(w, i.m_position); }
                // The characters at their real positions, whether or not they are public on the map.
                w.Write(chars.Count);
                foreach (var c in chars) { w.Write(c.uid); w.Write(c.name); WriteVec(w, c.pos); }
            });
    }

    // One character for every other peer listed: made when it first appears, moved, removed when it is gone.
    void SyncCharacters(List<(long uid, string name, Vector3 pos)> chars)
    {
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Player") : null;
        foreach (var c in chars)
        {
            if (c.uid == m_uid || prefab == null) continue;
            if (!m_characters.TryGetValue(c.uid, out Player p) || p == null)
            {
                p = Instantiate(prefab, c.pos, Quaternion.identity).GetComponent<Player>();
                p.m_playerID = c.uid;
                p.GetComponent<ZNetView>().GetZDO()?.SetOwner(c.uid);
                m_characters[c.uid] = p;
            }
            p.m_playerName = c.name;
            p.transform.position = c.pos;
        }
        foreach (long gone in m_characters.Keys.Where(k => !chars.Any(c => c.uid == k)).ToList())
        {
            if (m_characters[gone] != null) Destroy(m_characters[gone].gameObject);
            m_characters.Remove(gone);
        }
    }

    static PlayerInfo Info(string name, string host, ZDOID character, bool pub, Vector3 pos) => new PlayerInfo { m_name = name, m_host = host, m_characterID = character, m_publicPosition = pub, m_position = pub ? pos : Vector3.zero };

    // The player's character object: its ZDO id carries the owning peer's uid.
    static ZDOID Character(Player player)
    {
        ZNetView view = player != null ? player.GetComponent<ZNetView>() : null;
        ZDO zdo = view != null ? view.GetZDO() : null;
        return zdo != null ? zdo.m_uid : ZDOID.None;
    }

    void Handle(ZTcpSocket s, byte[] frame)
    {
        ZNetPeer peer = m_peers.Find(p => p.m_socket == s);
        if (frame == null) { Drop(s, "connection closed"); return; }
        var r = new BinaryReader(new MemoryStream(frame));
        byte kind = r.ReadByte();
        // Only the banned list is checked before a guest is let in, unlike the game, which also
        // turns away a wrong version or password and a full server, and, when its permitted list
        // is in use, anyone not on it.
        if (m_isServer && kind == Hello)
        {
            string name = r.ReadString(), id = r.ReadString(); long uid = r.ReadInt64();
            if (m_bannedList.Contains(id) || m_bannedList.Contains(name)) { s.Send(Bye, w => w.Write("banned")); s.Close(); return; }
            s.m_peerId = id;
            peer = new ZNetPeer(s) { m_uid = uid, m_playerName = name };
            m_peers.Add(peer);
            string host = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "";
            s.Send(Welcome, w => { w.Write(m_uid); w.Write(host); w.Write(m_netTime); });
            SendAdminList(peer);
            Debug.Log("ZNet: " + name + " joined (" + id + ", uid " + uid + ")");
            return;
        }
        if (peer == null) return;
        switch (kind)
        {
            case Welcome: peer.m_uid = r.ReadInt64(); peer.m_playerName = r.ReadString(); m_netTime = r.ReadDouble(); Debug.Log("ZNet: joined host uid " + peer.m_uid); break;
            case Rpc:
                long sender = r.ReadInt64(), target = r.ReadInt64();
                // The host takes the sender from the connection, never from the frame.
                if (m_isServer) sender = peer.m_uid;
                ZRoutedRpc.instance?.Route(sender, target, r.ReadString(), ZRoutedRpc.ReadArgs(r), peer);
                break;
            case RefPos: peer.m_refPos = ReadVec(r); peer.m_publicRefPos = r.ReadBoolean(); peer.m_characterID = new ZDOID(r.ReadInt64(), r.ReadUInt32()); break;
            case Players:
                m_netTime = r.ReadDouble(); m_players.Clear();
                for (int n = r.ReadInt32(); n > 0; n--) m_players.Add(new PlayerInfo { m_name = r.ReadString(), m_host = r.ReadString(), m_characterID = new ZDOID(r.ReadInt64(), r.ReadUInt32()), m_publicPosition = r.ReadBoolean(), m_position = ReadVec(r) });
                var chars = new List<(long, string, Vector3)>();
                for (int n = r.ReadInt32(); n > 0; n--) chars.Add((r.ReadInt64(), r.ReadString(), ReadVec(r)));
                SyncCharacters(chars);
                break;
            case Admins: m_adminListForRpc.Clear(); for (int n = r.ReadInt32(); n > 0; n--) m_adminListForRpc.Add(r.ReadString()); break;
            case AdminCmd:
                string verb = r.ReadString(), user = r.ReadString();
                if (!m_adminList.Contains(s.m_peerId)) { Debug.Log("ZNet: " + peer.m_playerName + " is not admin: " + verb + " refused"); break; }
                if (verb == "kick") Kick(user); else if (verb == "ban") Ban(user); else if (verb == "unban") Unban(user);
                break;
            case Bye: Debug.Log("ZNet: disconnected: " + r.ReadString()); s.Close(); break;
        }
    }

    void Drop(ZTcpSocket s, string why)
    {
        m_sockets.Remove(s);
        var peer = m_peers.Find(p => p.m_socket == s);
        if (peer == null) return;
        m_peers.Remove(peer);
        // A guest that lost its host has no one else left in its world.
        if (peer.m_server) SyncCharacters(new List<(long, string, Vector3)>());
        Debug.Log("ZNet: peer " + peer.m_playerName + " left (" + why + ")");
    }

    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.Find(p => p.m_server);

    IEnumerable<ZNetPeer> Named(string user) => m_peers.Where(p => string.Equals(p.m_playerName, user, StringComparison.OrdinalIgnoreCase) || p.m_socket.GetPeerID() == user || p.m_uid.ToString() == user).ToList();

    public void Kick(string user)
    {
        if (!m_isServer) { AskServer("kick", user); return; }
        foreach (var p in Named(user)) { p.m_socket.Send(Bye, w => w.Write("kicked")); p.m_socket.Close(); Drop(p.m_socket, "kicked"); }
    }

    public void Ban(string user)
    {
        if (!m_isServer) { AskServer("ban", user); return; }
        var found = Named(user).ToList();
        if (found.Count == 0) m_bannedList.Add(user);
        foreach (var p in found) m_bannedList.Add(p.m_socket.GetPeerID());
        Kick(user);
    }

    public void Unban(string user)
    {
        if (!m_isServer) { AskServer("unban", user); return; }
        m_bannedList.Remove(user);
    }

    void AskServer(string verb, string user) => GetServerPeer()?.m_socket.Send(AdminCmd, w => { w.Write(verb); w.Write(user); });

    public void SendAdminList(ZNetPeer peer)
    {
        var ids = m_adminList.GetList();
        peer.m_socket.Send(Admins, w => { w.Write(ids.Count); foreach (var id in ids) w.Write(id); });
    }

    internal static void WriteVec(BinaryWriter w, Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
    internal static Vector3 ReadVec(BinaryReader r) => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public ZTcpSocket m_socket;
    public long m_uid;
    public bool m_server;
    public Vector3 m_refPos;
    public bool m_publicRefPos;
    public string m_playerName = "";
    public ZDOID m_characterID;
    public ZNetPeer(ZTcpSocket socket) { m_socket = socket; m_rpc = new ZRpc(socket); }
    public Vector3 GetRefPos() => m_refPos;
}

/// <summary>
/// Holds only the socket, unlike the game's ZRpc, which also registers and invokes its own direct
/// calls over the connection.
/// </summary>
public class ZRpc
{
    readonly ZTcpSocket m_socket;
    public ZRpc(ZTcpSocket socket) { m_socket = socket; }
    public ZTcpSocket GetSocket() => m_socket;
}

// One loopback connection: a background reader queues whole frames for ZNet.Update on the main thread.
public class ZTcpSocket
{
    readonly TcpClient m_tcp;
    readonly NetworkStream m_stream;
    internal string m_peerId = "";
    readonly string m_host;
    public ZTcpSocket(TcpClient tcp, ZNet net)
    {
        m_tcp = tcp; tcp.NoDelay = true; m_stream = tcp.GetStream(); m_host = tcp.Client.RemoteEndPoint.ToString();
        new Thread(() =>
        {
            try { var r = new BinaryReader(m_stream); while (true) net.m_inbox.Enqueue(new KeyValuePair<ZTcpSocket, byte[]>(this, r.ReadBytes(r.ReadInt32()))); }
            catch { }
            net.m_inbox.Enqueue(new KeyValuePair<ZTcpSocket, byte[]>(this, null));
        }) { IsBackground = true }.Start();
    }
    public string GetPeerID() => m_peerId;
    public string GetHostName() => m_host;
    public void Close() { try { m_tcp.Close(); } catch { } }
    internal void Send(byte kind, Action<BinaryWriter> body)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write(0); w.Write(kind); body(w); w.Flush();
        byte[] data = ms.ToArray();
        BitConverter.GetBytes(data.Length - 4).CopyTo(data, 0);
        lock (this) { try { m_stream.Write(data, 0, data.Length); } catch { Close(); } }
    }
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc s_instance;
    public static ZRoutedRpc instance => s_instance;
    public long m_id;
    readonly Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();
    public ZRoutedRpc(long id) { m_id = id; }

    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (s, a) => { if (a.Length > 0 && a[0] is T t) f(s, t); };

    public long GetServerPeerID()
    {
        var net = ZNet.instance;
        if (net == null) return 0L;
        return net.IsServer() ? m_id : net.GetServerPeer()?.m_uid ?? 0L;
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (parameters == null) parameters = new object[0];
        Route(m_id, targetPeerID, methodName, parameters, null);
    }

    // Handles a call here when it is for this peer or everybody; the host forwards it to the other peers it is for.
    internal void Route(long sender, long target, string method, object[] args, ZNetPeer from)
    {
        var net = ZNet.instance;
        if (target == Everybody || target == m_id)
            if (m_functions.TryGetValue(method, out var f)) f(sender, args);
        if (net == null || target == m_id || (from != null && !net.IsServer())) return;
        foreach (var p in net.GetPeers().ToArray())
            if (p != from && p.m_uid != 0 && (target == Everybody || target == p.m_uid || (p.m_server && from == null)))
                p.m_socket.Send(ZNet.Rpc, w => { w.Write(sender); w.Write(target); w.Write(method); WriteArgs(w, args); });
    }

    /// <summary>
    /// Only these nine argument types can cross here, and any other type throws, unlike the game's
    /// routed RPCs, which also carry packages and object ids.
    /// </summary>
    static void WriteArgs(BinaryWriter w, object[] args)
    {
        w.Write(args.Length);
        foreach (object a in args)
            switch (a)
            {
                case string s: w.Write((byte)1); w.Write(s); break;
                case int i: w.Write((byte)2); w.Write(i); break;
                case long l: w.Write((byte)3); w.Write(l); break;
                case float f: w.Write((byte)4); w.Write(f); break;
                case double d: w.Write((byte)5); w.Write(d); break;
                case bool b: w.Write((byte)6); w.Write(b); break;
                case Vector3 v: w.Write((byte)7); ZNet.WriteVec(w, v); break;
                case Quaternion q: w.Write((byte)8); w.Write(q.x); w.Write(q.y); w.Write(q.z); w.Write(q.w); break;
                case byte[] bytes: w.Write((byte)9); w.Write(bytes.Length); w.Write(bytes); break;
                default: throw new ArgumentException("Unsupported routed RPC argument: " + (a == null ? "null" : a.GetType().Name));
            }
    }

    internal static object[] ReadArgs(BinaryReader r)
    {
        var args = new object[r.ReadInt32()];
        for (int i = 0; i < args.Length; i++)
            switch (r.ReadByte())
            {
                case 1: args[i] = r.ReadString(); break;
                case 2: args[i] = r.ReadInt32(); break;
                case 3: args[i] = r.ReadInt64(); break;
                case 4: args[i] = r.ReadSingle(); break;
                case 5: args[i] = r.ReadDouble(); break;
                case 6: args[i] = r.ReadBoolean(); break;
                case 7: args[i] = ZNet.ReadVec(r); break;
                case 8: args[i] = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); break;
                case 9: args[i] = r.ReadBytes(r.ReadInt32()); break;
            }
        return args;
    }
}

// A list of platform ids kept in a text file, one a line (adminlist.txt, bannedlist.txt).
public class SyncedList
{
    readonly string m_path;
    readonly List<string> m_list = new List<string>();
    public SyncedList(string path)
    {
        m_path = path;
        if (File.Exists(path)) m_list.AddRange(File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("//")));
    }
    public List<string> GetList() => new List<string>(m_list);
    public int Count() => m_list.Count;
    public bool Contains(string s) => m_list.Contains(s);
    public void Add(string s) { if (!m_list.Contains(s)) { m_list.Add(s); Save(); } }
    public void Remove(string s) { if (m_list.Remove(s)) Save(); }
    void Save() { try { File.WriteAllLines(m_path, m_list); } catch (Exception e) { Debug.LogWarning("SyncedList: " + e.Message); } }
}
