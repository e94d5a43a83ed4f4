// Stand-in for Valheim's ZNetPeer and ZRpc (assembly_valheim): one connected peer, its uid (0 until its hello
// has arrived) and its socket, reachable as m_socket and through m_rpc.GetSocket() as in the game.
public class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public bool m_server;

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_server = server;
    }

    /// <summary>True once the peer has said who it is and is still connected.</summary>
    public bool IsReady() => m_uid != 0L && m_socket != null && m_socket.IsConnected();
}

public class ZRpc
{
    private readonly ISocket m_socket;

    public ZRpc(ISocket socket)
    {
        m_socket = socket;
    }

    public ISocket GetSocket() => m_socket;
}
