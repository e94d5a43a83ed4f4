// Stand-in for Valheim's ZNet (assembly_valheim): a plain network manager on a GameObject. Single player (server,
// no peers), a dedicated server listening on 127.0.0.1:PORT, or a client connected to one, exchanging
// length-prefixed frames (ZSocket2). Every peer has a uid; a client says hello with its uid, the server answers
// with its own and then runs ZoneSystem.OnNewPeer for it. The host drives it once per frame with Poll().
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    internal const int FrameHello = 1;
    internal const int FrameRoutedRpc = 2;

    public static ZNet instance { get; private set; }

    private static bool m_isServer = true;
    private static bool m_openServer;
    private static bool m_isDedicated;
    private static TcpListener s_pendingListener;
    private static TcpClient s_pendingClient;

    private long m_uid;
    private ZRoutedRpc m_routedRpc;
    private TcpListener m_listener;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private ZNetPeer m_serverPeer;
    private bool m_shutdown;

    // --- host-facing start / stop ---

    /// <summary>Single player: this process is the server, with no peers and no socket.</summary>
    public static ZNet StartSinglePlayer()
    {
        m_isDedicated = false;
        SetServer(true, false, false);
        return Create();
    }

    /// <summary>Dedicated server listening on 127.0.0.1:<paramref name="port"/>.</summary>
    public static ZNet StartServer(int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        s_pendingListener = listener;
        m_isDedicated = true;
        SetServer(true, true, false);
        return Create();
    }

    /// <summary>Client of the server at <paramref name="host"/>:<paramref name="port"/>; connects at once (throws SocketException if it cannot).</summary>
    public static ZNet StartClient(string host, int port)
    {
        var client = new TcpClient(AddressFamily.InterNetwork);
        client.Connect(host, port);
        s_pendingClient = client;
        m_isDedicated = false;
        SetServer(false, false, false);
        return Create();
    }

    /// <summary>Leaves the world as the game does: Shutdown, then the ZNet object is destroyed (OnDestroy runs now).</summary>
    public static void Quit()
    {
        ZNet net = instance;
        if (net == null) return;
        net.Shutdown();
        DestroyImmediate(net.gameObject);
    }

    private static ZNet Create()
    {
        var go = new GameObject("_ZNet");
        DontDestroyOnLoad(go);
        return go.AddComponent<ZNet>();
    }

    // --- the game's own methods (patched by the plug-in) ---

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SetServer(bool server, bool openServer, bool publicServer)
    {
        m_isServer = server;
        m_openServer = openServer;
    }

    private void Awake()
    {
        instance = this;
        m_uid = NewUID();
        m_routedRpc = new ZRoutedRpc(m_isServer);
        m_routedRpc.SetUID(m_uid);
        if (m_isServer && m_openServer && s_pendingListener != null)
        {
            m_listener = s_pendingListener;
            s_pendingListener = null;
            Debug.Log("[ZNet] server listening on " + m_listener.LocalEndpoint);
        }
        else if (!m_isServer && s_pendingClient != null)
        {
            m_serverPeer = new ZNetPeer(new ZSocket2(s_pendingClient), true);
            s_pendingClient = null;
            lock (m_peers) m_peers.Add(m_serverPeer);
            // The hello is the first frame on the connection.
            var hello = new ZPackage();
            hello.Write(FrameHello);
            hello.Write(m_uid);
            m_serverPeer.m_socket.Send(hello);
            Debug.Log("[ZNet] connected to " + m_serverPeer.m_socket.GetHostName());
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown(bool save = true)
    {
        if (m_shutdown) return;
        m_shutdown = true;
        Debug.Log("[ZNet] shutdown");
        m_listener?.Stop();
        m_listener = null;
        lock (m_peers)
        {
            foreach (ZNetPeer p in m_peers) p.m_socket.Close();
            m_peers.Clear();
        }
        m_serverPeer = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (!m_shutdown) Shutdown();
        m_routedRpc?.Clear();
        if (instance == this) instance = null;
    }

    /// <summary>Once per frame on the main thread: accepts connections, reads frames and runs the routed calls.</summary>
    public void Poll()
    {
        if (m_shutdown) return;
        while (m_listener != null && m_listener.Pending())
        {
            var peer = new ZNetPeer(new ZSocket2(m_listener.AcceptTcpClient()), false);
            lock (m_peers) m_peers.Add(peer);
        }
        foreach (ZNetPeer peer in GetPeers())
        {
            ZPackage frame;
            while (!m_shutdown && (frame = peer.m_socket.Recv()) != null)
                HandleFrame(peer, frame);
        }
        m_routedRpc.RunPending();
        foreach (ZNetPeer peer in GetPeers())
        {
            if (peer.m_socket.IsConnected()) continue;
            peer.m_socket.Close();
            lock (m_peers) m_peers.Remove(peer);
            Debug.Log("[ZNet] peer " + peer.m_uid + " (" + peer.m_socket.GetHostName() + ") disconnected");
            if (peer == m_serverPeer)
            {
                // Connection to the server lost: log out as the game does (world, then ZNet: Shutdown, OnDestroy).
                Game.Logout();
                return;
            }
        }
    }

    private void HandleFrame(ZNetPeer peer, ZPackage frame)
    {
        try
        {
            int kind = frame.ReadInt();
            if (kind == FrameHello)
            {
                if (peer.m_uid != 0L) return;
                peer.m_uid = frame.ReadLong();
                if (!m_isServer) return;
                var reply = new ZPackage();
                reply.Write(FrameHello);
                reply.Write(m_uid);
                peer.m_socket.Send(reply);
                Debug.Log("[ZNet] new peer " + peer.m_uid + " from " + peer.m_socket.GetHostName());
                CallOnNewPeer(peer);
            }
            else if (kind == FrameRoutedRpc && peer.m_uid != 0L)
            {
                m_routedRpc.OnRoutedFrame(peer, frame);
            }
        }
        catch (Exception ex)
        {
            Debug.LogError("[ZNet] bad frame from " + peer.m_socket.GetHostName() + ": " + ex);
        }
    }

    // ZoneSystem.OnNewPeer is private in the game; it is found by name.
    private static void CallOnNewPeer(ZNetPeer peer)
    {
        Type zs = typeof(ZNet).Assembly.GetType("ZoneSystem");
        if (zs == null) return;
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
        object zsInstance = (object)zs.GetProperty("instance", Any)?.GetValue(null) ?? zs.GetField("instance", Any)?.GetValue(null);
        MethodInfo m = zs.GetMethod("OnNewPeer", Any);
        if (zsInstance == null || m == null) return;
        ParameterInfo[] ps = m.GetParameters();
        object arg = ps.Length == 1 && ps[0].ParameterType == typeof(ZNetPeer) ? peer : (object)peer.m_uid;
        try
        {
            m.Invoke(m.IsStatic ? null : zsInstance, new[] { arg });
        }
        catch (TargetInvocationException ex)
        {
            Debug.LogError("[ZNet] ZoneSystem.OnNewPeer failed: " + ex.InnerException);
        }
    }

    private static long NewUID()
    {
        long id = 0L;
        while (id == 0L) id = (long)(System.Random.Shared.NextInt64() & long.MaxValue);
        return id;
    }

    // --- queries ---

    public long GetUID() => m_uid;
    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;

    /// <summary>The server's uid (this one's on the server; 0 until the server's hello on a client).</summary>
    public long GetServerUID() => m_isServer ? m_uid : m_serverPeer?.m_uid ?? 0L;

    public ZNetPeer GetServerPeer() => m_serverPeer;

    public ZNetPeer GetPeer(long uid)
    {
        if (uid == 0L) return null;
        lock (m_peers)
        {
            foreach (ZNetPeer p in m_peers)
                if (p.m_uid == uid) return p;
        }
        return null;
    }

    /// <summary>All peers, including those that have not said hello yet (copy; any thread).</summary>
    public List<ZNetPeer> GetPeers()
    {
        lock (m_peers) return new List<ZNetPeer>(m_peers);
    }

    /// <summary>The peers that said hello and are still connected (copy; any thread).</summary>
    public List<ZNetPeer> GetConnectedPeers()
    {
        var list = new List<ZNetPeer>();
        lock (m_peers)
        {
            foreach (ZNetPeer p in m_peers)
                if (p.IsReady()) list.Add(p);
        }
        return list;
    }

    /// <summary>adminlist.txt in the game folder (Game.GameDir, else the current directory), read on each call: one host
    /// (as ISocket.GetHostName gives it, e.g. 127.0.0.1) per line; blank lines and "//" comments are skipped.</summary>
    public List<string> GetAdminList()
    {
        var list = new List<string>();
        string path = Path.Combine(Game.GameDir ?? Directory.GetCurrentDirectory(), "adminlist.txt");
        if (!File.Exists(path)) return list;
        foreach (string raw in File.ReadAllLines(path))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("//")) continue;
            list.Add(line);
        }
        return list;
    }
}
