// Stand-in for Valheim's peer sockets (ISocket, and ZSocket2, the TCP socket) (assembly_valheim): plain
// length-prefixed frames over TCP. A background writer thread drains each socket's send queue and a background
// reader thread collects whole frames, which the main thread takes with Recv (ZNet.Poll).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

public interface ISocket
{
    bool IsConnected();
    void Send(ZPackage pkg);
    ZPackage Recv();
    int GetSendQueueSize();
    string GetHostName();
    void Close();
}

/// <summary>One TCP connection. Frames are a 4-byte little-endian length followed by that many bytes.</summary>
public class ZSocket2 : ISocket
{
    private const int MaxFrame = 64 * 1024 * 1024;

    private readonly TcpClient m_client;
    private readonly NetworkStream m_stream;
    private readonly string m_hostName;
    private readonly Queue<byte[]> m_sendQueue = new Queue<byte[]>();
    private readonly ConcurrentQueue<ZPackage> m_recvQueue = new ConcurrentQueue<ZPackage>();
    private int m_queuedBytes;
    private volatile bool m_connected = true;

    public ZSocket2(TcpClient client)
    {
        m_client = client;
        m_client.NoDelay = true;
        m_stream = client.GetStream();
        var ep = client.Client.RemoteEndPoint as IPEndPoint;
        IPAddress addr = ep?.Address;
        if (addr != null && addr.IsIPv4MappedToIPv6) addr = addr.MapToIPv4();
        m_hostName = addr?.ToString() ?? "";
        new Thread(WriteLoop) { IsBackground = true, Name = "ZSocket2 writer " + m_hostName }.Start();
        new Thread(ReadLoop) { IsBackground = true, Name = "ZSocket2 reader " + m_hostName }.Start();
    }

    public bool IsConnected() => m_connected;

    /// <summary>The remote address, e.g. "127.0.0.1" (what the admin list is matched against).</summary>
    public string GetHostName() => m_hostName;

    /// <summary>Bytes queued and not yet written to the connection.</summary>
    public int GetSendQueueSize() => Volatile.Read(ref m_queuedBytes);

    /// <summary>Queues one frame; safe from any thread.</summary>
    public void Send(ZPackage pkg)
    {
        if (!m_connected) return;
        byte[] data = pkg.GetArray();
        lock (m_sendQueue)
        {
            m_sendQueue.Enqueue(data);
            m_queuedBytes += data.Length + 4;
            Monitor.Pulse(m_sendQueue);
        }
    }

    /// <summary>The next whole received frame, or null.</summary>
    public ZPackage Recv() => m_recvQueue.TryDequeue(out var pkg) ? pkg : null;

    public void Close()
    {
        m_connected = false;
        lock (m_sendQueue) Monitor.PulseAll(m_sendQueue);
        try { m_client.Close(); } catch (Exception) { }
    }

    private void WriteLoop()
    {
        var header = new byte[4];
        try
        {
            while (true)
            {
                byte[] data;
                lock (m_sendQueue)
                {
                    while (m_sendQueue.Count == 0 && m_connected) Monitor.Wait(m_sendQueue);
                    if (!m_connected) return;
                    data = m_sendQueue.Peek();
                }
                BitConverter.TryWriteBytes(header, data.Length);
                if (!BitConverter.IsLittleEndian) Array.Reverse(header);
                m_stream.Write(header, 0, 4);
                m_stream.Write(data, 0, data.Length);
                lock (m_sendQueue)
                {
                    m_sendQueue.Dequeue();
                    m_queuedBytes -= data.Length + 4;
                }
            }
        }
        catch (Exception) { m_connected = false; }
    }

    private void ReadLoop()
    {
        var header = new byte[4];
        try
        {
            while (m_connected)
            {
                if (!ReadExactly(header)) break;
                if (!BitConverter.IsLittleEndian) Array.Reverse(header);
                int len = BitConverter.ToInt32(header, 0);
                if (len < 0 || len > MaxFrame) break;
                var data = new byte[len];
                if (!ReadExactly(data)) break;
                m_recvQueue.Enqueue(new ZPackage(data));
            }
        }
        catch (Exception) { }
        m_connected = false;
        lock (m_sendQueue) Monitor.PulseAll(m_sendQueue);
    }

    private bool ReadExactly(byte[] buf)
    {
        int off = 0;
        while (off < buf.Length)
        {
            int n = m_stream.Read(buf, off, buf.Length - off);
            if (n <= 0) return false;
            off += n;
        }
        return true;
    }
}
