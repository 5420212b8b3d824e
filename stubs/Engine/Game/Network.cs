// Stand-in for the game's network: a binary package, remote procedure calls and peers over one
// TCP connection on 127.0.0.1 between two host processes. A reader thread queues each message,
// and ZNet hands them to their handlers on the main thread during a frame.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

/// <summary>A binary buffer: values are written at the end and read from the start.</summary>
public sealed class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(new byte[0])
    {
    }

    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
        m_stream.Position = 0;
    }

    private long m_readPosition;

    public int Size() => (int)m_stream.Length;

    public byte[] GetArray() => m_stream.ToArray();

    public void Write(int value) => Append(() => m_writer.Write(value));
    public void Write(float value) => Append(() => m_writer.Write(value));
    public void Write(bool value) => Append(() => m_writer.Write(value));
    public void Write(byte value) => Append(() => m_writer.Write(value));
    public void Write(string value) => Append(() => m_writer.Write(value ?? ""));

    public void Write(byte[] value) => Append(() =>
    {
        m_writer.Write(value.Length);
        m_writer.Write(value);
    });

    public int ReadInt() => Read(m_reader.ReadInt32);
    public float ReadSingle() => Read(m_reader.ReadSingle);
    public bool ReadBool() => Read(m_reader.ReadBoolean);
    public byte ReadByte() => Read(m_reader.ReadByte);
    public string ReadString() => Read(m_reader.ReadString);

    public byte[] ReadByteArray() => Read(() =>
    {
        int length = m_reader.ReadInt32();
        byte[] data = m_reader.ReadBytes(length);
        if (data.Length != length)
        {
            throw new EndOfStreamException();
        }

        return data;
    });

    private void Append(Action write)
    {
        m_stream.Position = m_stream.Length;
        write();
        m_writer.Flush();
    }

    private T Read<T>(Func<T> read)
    {
        m_stream.Position = m_readPosition;
        T value = read();
        m_readPosition = m_stream.Position;
        return value;
    }
}

public interface ISocket
{
    string GetHostName();
}

/// <summary>One TCP connection carrying length-prefixed messages.</summary>
public sealed class ZSocket : ISocket
{
    private readonly TcpClient m_client;
    private readonly NetworkStream m_stream;
    private readonly ConcurrentQueue<byte[]> m_received = new ConcurrentQueue<byte[]>();
    private readonly object m_sendLock = new object();
    private volatile bool m_connected = true;

    public ZSocket(TcpClient client)
    {
        m_client = client;
        m_stream = client.GetStream();
        new Thread(ReadLoop) { IsBackground = true, Name = "ZSocket reader" }.Start();
    }

    /// <summary>The name the far side announced when it connected.</summary>
    public string HostName { get; set; } = "";

    public bool IsConnected => m_connected || !m_received.IsEmpty;

    public string GetHostName() => HostName;

    public bool TryReceive(out byte[] message) => m_received.TryDequeue(out message);

    public void Send(byte[] message)
    {
        lock (m_sendLock)
        {
            m_stream.Write(BitConverter.GetBytes(message.Length), 0, 4);
            m_stream.Write(message, 0, message.Length);
        }
    }

    public void Close()
    {
        m_connected = false;
        m_client.Close();
    }

    private void ReadLoop()
    {
        try
        {
            var reader = new BinaryReader(m_stream);
            while (true)
            {
                int length = reader.ReadInt32();
                m_received.Enqueue(reader.ReadBytes(length));
            }
        }
        catch (Exception)
        {
            m_connected = false;
        }
    }
}

public sealed class ZRpc
{
    private readonly Dictionary<string, Action<ZRpc, ZPackage>> m_functions = new Dictionary<string, Action<ZRpc, ZPackage>>();

    public ZRpc(ZSocket socket)
    {
        Socket = socket;
    }

    public ZSocket Socket { get; }

    public void Register<T>(string name, Action<ZRpc, T> function)
    {
        // Works only when T is ZPackage, because the package is simply cast; the game's ZRpc reads
        // the handler's parameters out of the message according to their types.
        m_functions[name] = (rpc, package) => function(rpc, (T)(object)package);
    }

    public void Invoke(string method, params object[] parameters)
    {
        var message = new ZPackage();
        // The method is sent by name here; the game's ZRpc sends a stable hash of the name and
        // looks handlers up by that int.
        message.Write(method);
        foreach (object parameter in parameters)
        {
            // Only ZPackage arguments work here, each written as a length-prefixed byte array; the
            // game's ZRpc also serializes ints, strings, bools and other simple types.
            message.Write(((ZPackage)parameter).GetArray());
        }

        Socket.Send(message.GetArray());
    }

    // A message for a method nobody registered is dropped.
    internal void Handle(byte[] data)
    {
        var message = new ZPackage(data);
        if (m_functions.TryGetValue(message.ReadString(), out Action<ZRpc, ZPackage> function))
        {
            function(this, new ZPackage(message.ReadByteArray()));
        }
    }
}

public sealed class ZNetPeer
{
    public long m_uid;
    public ZRpc m_rpc;
    public ISocket m_socket;
    public ZDOID m_characterID;
}

/// <summary>
/// The session: single-player by default, a server listening on a port, or a client connected to
/// one. A client announces its host name and its character's position when it connects.
/// </summary>
public sealed class ZNet : MonoBehaviour
{
    private const string PeerInfo = "PeerInfo";
    public static ZNet instance;

    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly List<ZRpc> m_connecting = new List<ZRpc>();
    private readonly HashSet<string> m_adminList = new HashSet<string>();
    private TcpListener m_listener;
    private ZRpc m_serverRpc;
    private bool m_isServer = true;
    private long m_nextUid;

    public static bool IsSinglePlayer { get; private set; } = true;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        m_listener?.Stop();
        m_serverRpc?.Socket.Close();
        foreach (ZNetPeer peer in m_peers)
        {
            ((ZSocket)peer.m_socket).Close();
        }

        if (instance == this)
        {
            instance = null;
        }
    }

    public void StartServer(int port, IEnumerable<string> admins)
    {
        IsSinglePlayer = false;
        m_adminList.UnionWith(admins);
        m_listener = new TcpListener(IPAddress.Loopback, port);
        m_listener.Start();
    }

    public int ListenPort => ((IPEndPoint)m_listener.LocalEndpoint).Port;

    public void Connect(string host, int port, string hostName, Vector3 characterPosition)
    {
        IsSinglePlayer = false;
        m_isServer = false;
        m_serverRpc = new ZRpc(new ZSocket(new TcpClient(host, port)));
        var info = new ZPackage();
        info.Write(hostName);
        info.Write(characterPosition.x);
        info.Write(characterPosition.y);
        info.Write(characterPosition.z);
        m_serverRpc.Invoke(PeerInfo, info);
    }

    public bool IsServer() => m_isServer;

    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);

    public List<ZNetPeer> GetPeers() => m_peers;

    public ZRpc GetServerRPC() => m_serverRpc != null && m_serverRpc.Socket.IsConnected ? m_serverRpc : null;

    private void Update()
    {
        while (m_listener != null && m_listener.Pending())
        {
            var rpc = new ZRpc(new ZSocket(m_listener.AcceptTcpClient()));
            rpc.Register<ZPackage>(PeerInfo, OnPeerInfo);
            m_connecting.Add(rpc);
        }

        foreach (ZRpc rpc in m_connecting.Concat(m_peers.Select(peer => peer.m_rpc)).Append(m_serverRpc).Where(rpc => rpc != null).ToArray())
        {
            while (rpc.Socket.TryReceive(out byte[] message))
            {
                rpc.Handle(message);
            }

            if (!rpc.Socket.IsConnected)
            {
                m_connecting.Remove(rpc);
                m_peers.RemoveAll(peer => peer.m_rpc == rpc);
            }
        }
    }

    // The server keeps a network record for the client's character so its position can be found.
    private void OnPeerInfo(ZRpc rpc, ZPackage info)
    {
        rpc.Socket.HostName = info.ReadString();
        var position = new Vector3(info.ReadSingle(), info.ReadSingle(), info.ReadSingle());
        ZDO character = ZDOMan.instance.CreateNewZDO(position, ZNetScene.StableHash("Player"));
        m_connecting.Remove(rpc);
        // The server numbers peers itself here; in the game, the client's PeerInfo message carries
        // the client's own uid along with more, such as its version and player name.
        m_peers.Add(new ZNetPeer { m_uid = ++m_nextUid, m_rpc = rpc, m_socket = rpc.Socket, m_characterID = character.m_uid });
    }
}
