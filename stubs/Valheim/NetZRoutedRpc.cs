// Stand-in for Valheim's ZRoutedRpc (assembly_valheim): named handlers called with the sender's uid, and
// InvokeRoutedRPC, which serializes the arguments by their runtime type into a ZPackage and routes them:
// target Everybody (0) runs locally and goes to every peer, a client's calls go through the server, and the
// server forwards what is not meant for itself. Handlers always run on the main thread (ZNet.Poll).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

public class ZRoutedRpc
{
    public const long Everybody = 0L;

    public static ZRoutedRpc instance { get; private set; }

    private readonly bool m_server;
    private long m_id;
    private readonly int m_mainThread;
    private readonly Dictionary<string, Action<long, ZPackage>> m_functions = new Dictionary<string, Action<long, ZPackage>>();
    private readonly ConcurrentQueue<(long sender, string method, byte[] args)> m_pendingLocal =
        new ConcurrentQueue<(long, string, byte[])>();

    public ZRoutedRpc(bool server)
    {
        m_server = server;
        m_mainThread = Environment.CurrentManagedThreadId;
        instance = this;
    }

    internal void SetUID(long uid) => m_id = uid;

    internal void Clear()
    {
        if (instance == this) instance = null;
    }

    public void Register(string name, Action<long> f)
    {
        m_functions[name] = (sender, args) => f(sender);
    }

    public void Register<T>(string name, Action<long, T> f)
    {
        m_functions[name] = (sender, args) => f(sender, (T)Read(args, typeof(T)));
    }

    /// <summary>Calls <paramref name="method"/> on the server.</summary>
    public void InvokeRoutedRPC(string method, params object[] args)
    {
        InvokeRoutedRPC(GetServerPeerID(), method, args);
    }

    /// <summary>The server's peer id (this peer's own id on the server).</summary>
    public long GetServerPeerID() => ZNet.instance != null ? ZNet.instance.GetServerUID() : m_id;

    /// <summary>Calls <paramref name="method"/> on peer <paramref name="target"/> (Everybody = all, this one included). Any thread.</summary>
    public void InvokeRoutedRPC(long target, string method, params object[] args)
    {
        byte[] data = Serialize(args);
        if (target == m_id || target == Everybody)
            HandleLocal(m_id, method, data);
        if (target != m_id)
            Route(m_id, target, method, data);
    }

    /// <summary>A routed call that arrived from <paramref name="from"/> (main thread, from ZNet.Poll).</summary>
    internal void OnRoutedFrame(ZNetPeer from, ZPackage frame)
    {
        long sender = frame.ReadLong();
        long target = frame.ReadLong();
        string method = frame.ReadString();
        byte[] data = frame.ReadByteArray();
        // The server knows who sent it; a client trusts the server's forwarding.
        if (m_server) sender = from.m_uid;
        if (target == m_id || target == Everybody)
            HandleLocal(sender, method, data);
        if (m_server && target != m_id)
            Route(sender, target, method, data);
    }

    /// <summary>Runs the local calls queued by other threads (main thread, from ZNet.Poll).</summary>
    internal void RunPending()
    {
        while (m_pendingLocal.TryDequeue(out var call))
            Handle(call.sender, call.method, call.args);
    }

    private void HandleLocal(long sender, string method, byte[] data)
    {
        if (Environment.CurrentManagedThreadId == m_mainThread)
            Handle(sender, method, data);
        else
            m_pendingLocal.Enqueue((sender, method, data));
    }

    private void Handle(long sender, string method, byte[] data)
    {
        if (!m_functions.TryGetValue(method, out var f)) return;
        try
        {
            f(sender, new ZPackage(data));
        }
        catch (Exception ex)
        {
            Debug.LogError("[ZRoutedRpc] " + method + " from " + sender + " failed: " + ex);
        }
    }

    private void Route(long sender, long target, string method, byte[] data)
    {
        ZNet net = ZNet.instance;
        if (net == null) return;
        var frame = new ZPackage();
        frame.Write(ZNet.FrameRoutedRpc);
        frame.Write(sender);
        frame.Write(target);
        frame.Write(method);
        frame.Write(data);
        if (!m_server)
        {
            // A client sends everything to the server (its uid may not be known yet; the hello went first).
            net.GetServerPeer()?.m_socket.Send(frame);
            return;
        }
        foreach (ZNetPeer peer in net.GetConnectedPeers())
        {
            // The server sends to the target, or to everyone but the sender.
            if (target != Everybody ? peer.m_uid != target : peer.m_uid == sender) continue;
            peer.m_socket.Send(frame);
        }
    }

    private static byte[] Serialize(object[] args)
    {
        var pkg = new ZPackage();
        foreach (object o in args ?? Array.Empty<object>())
        {
            switch (o)
            {
                case int v: pkg.Write(v); break;
                case uint v: pkg.Write(v); break;
                case long v: pkg.Write(v); break;
                case float v: pkg.Write(v); break;
                case bool v: pkg.Write(v); break;
                case string v: pkg.Write(v); break;
                case byte[] v: pkg.Write(v); break;
                case Vector3 v: pkg.Write(v); break;
                case ZPackage v: pkg.Write(v); break;
                default: throw new ArgumentException("ZRoutedRpc: cannot send a " + (o?.GetType().Name ?? "null"));
            }
        }
        return pkg.GetArray();
    }

    private static object Read(ZPackage pkg, Type t)
    {
        if (t == typeof(int)) return pkg.ReadInt();
        if (t == typeof(uint)) return pkg.ReadUInt();
        if (t == typeof(long)) return pkg.ReadLong();
        if (t == typeof(float)) return pkg.ReadSingle();
        if (t == typeof(bool)) return pkg.ReadBool();
        if (t == typeof(string)) return pkg.ReadString();
        if (t == typeof(byte[])) return pkg.ReadByteArray();
        if (t == typeof(Vector3)) return pkg.ReadVector3();
        if (t == typeof(ZPackage)) return pkg.ReadPackage();
        throw new ArgumentException("ZRoutedRpc: cannot receive a " + t.Name);
    }
}
