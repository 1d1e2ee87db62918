// A plain stand-in for Unity's network transport (UnityEngine.Networking), not Unity: NetworkTransport
// over real UDP sockets, one datagram a message. Channels and the SSL paths are taken and not simulated.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace UnityEngine.Networking
{
    public class GlobalConfig { }

    public enum QosType
    {
        Reliable,
        ReliableFragmented
    }

    public class ConnectionConfig
    {
        byte channels;

        public ushort FragmentSize { get; set; }
        public string SSLCertFilePath { get; set; }
        public string SSLCAFilePath { get; set; }
        public string SSLPrivateKeyFilePath { get; set; }

        /// <summary>
        /// The QoS argument is dropped here. Every message goes out as one plain UDP datagram with
        /// no resending or ordering, unlike Unity's Reliable channels.
        /// </summary>
        public byte AddChannel(QosType value) => channels++;
    }

    public class HostTopology
    {
        /// <summary>
        /// The connection limit is ignored here, whereas Unity refuses connections beyond
        /// maxDefaultConnections.
        /// </summary>
        public HostTopology(ConnectionConfig defaultConfig, int maxDefaultConnections) { }
    }

    public enum NetworkEventType
    {
        DataEvent,
        ConnectEvent,
        DisconnectEvent,
        Nothing
    }

    public enum NetworkError : byte
    {
        Ok,
        WrongHost,
        WrongConnection
    }

    // The first datagram from a new address and port is a ConnectEvent for a new connection, then its
    // bytes as a DataEvent; each later datagram is a DataEvent; an empty datagram is a DisconnectEvent.
    public static class NetworkTransport
    {
        class Host
        {
            public Socket Socket;
            public Dictionary<IPEndPoint, int> Connections = new Dictionary<IPEndPoint, int>();
            public Dictionary<int, IPEndPoint> EndPoints = new Dictionary<int, IPEndPoint>();
            public int NextConnection = 1;
        }

        static readonly List<Host> hosts = new List<Host>();
        static readonly Queue<(int host, int connection, NetworkEventType type, byte[] data)> events = new Queue<(int, int, NetworkEventType, byte[])>();
        static readonly byte[] datagram = new byte[65536];

        public static void Init(GlobalConfig config) { }

        public static int AddHost(HostTopology topology, int port, string ip)
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.Bind(new IPEndPoint(IPAddress.Parse(ip), port));
            hosts.Add(new Host { Socket = socket });
            return hosts.Count - 1;
        }

        /// <summary>
        /// This opens a plain UDP socket, unlike Unity, which takes WebSocket connections on such a
        /// host.
        /// </summary>
        public static int AddWebsocketHost(HostTopology topology, int port, string ip) => AddHost(topology, port, ip);

        public static NetworkEventType Receive(out int hostId, out int connectionId, out int channelId, byte[] buffer, int bufferSize, out int receivedSize, out byte error)
        {
            if (events.Count == 0)
                Poll();
            // channelId is always 0 here, whereas Unity reports the channel that the message came
            // on.
            hostId = connectionId = channelId = receivedSize = 0;
            error = (byte)NetworkError.Ok;
            if (events.Count == 0)
                return NetworkEventType.Nothing;
            var next = events.Dequeue();
            hostId = next.host;
            connectionId = next.connection;
            if (next.data != null)
            {
                receivedSize = Math.Min(next.data.Length, bufferSize);
                Array.Copy(next.data, buffer, receivedSize);
            }
            return next.type;
        }

        static void Poll()
        {
            for (int id = 0; id < hosts.Count; id++)
            {
                Host host = hosts[id];
                while (host.Socket.Poll(0, SelectMode.SelectRead))
                {
                    EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    int size;
                    try
                    {
                        size = host.Socket.ReceiveFrom(datagram, ref from);
                    }
                    catch (SocketException)
                    {
                        continue;
                    }
                    var endPoint = (IPEndPoint)from;
                    if (!host.Connections.TryGetValue(endPoint, out int connection))
                    {
                        connection = host.NextConnection++;
                        host.Connections[endPoint] = connection;
                        host.EndPoints[connection] = endPoint;
                        events.Enqueue((id, connection, NetworkEventType.ConnectEvent, null));
                    }
                    if (size > 0)
                    {
                        events.Enqueue((id, connection, NetworkEventType.DataEvent, datagram[..size]));
                        continue;
                    }
                    host.Connections.Remove(endPoint);
                    host.EndPoints.Remove(connection);
                    events.Enqueue((id, connection, NetworkEventType.DisconnectEvent, null));
                }
            }
        }

        public static bool Send(int hostId, int connectionId, int channelId, byte[] buffer, int size, out byte error)
        {
            if (hostId < 0 || hostId >= hosts.Count)
            {
                error = (byte)NetworkError.WrongHost;
                return false;
            }
            if (!hosts[hostId].EndPoints.TryGetValue(connectionId, out IPEndPoint to))
            {
                error = (byte)NetworkError.WrongConnection;
                return false;
            }
            // channelId is ignored, so all channels share one unreliable datagram stream.
            hosts[hostId].Socket.SendTo(buffer, 0, size, SocketFlags.None, to);
            error = (byte)NetworkError.Ok;
            return true;
        }

        public static void GetConnectionInfo(int hostId, int connectionId, out string address, out int port, out Types.NetworkID network, out Types.NodeID dstNode, out byte error)
        {
            network = default;
            dstNode = default;
            address = null;
            port = 0;
            error = (byte)NetworkError.WrongConnection;
            if (hostId >= 0 && hostId < hosts.Count && hosts[hostId].EndPoints.TryGetValue(connectionId, out IPEndPoint endPoint))
            {
                address = endPoint.Address.ToString();
                port = endPoint.Port;
                error = (byte)NetworkError.Ok;
            }
        }
    }
}

namespace UnityEngine.Networking.Types
{
    public enum NetworkID : ulong { }

    public enum NodeID : ushort { }
}
