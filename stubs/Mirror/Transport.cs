// Stand-in for Mirror's Transport and kcp2k's KcpTransport. The transport carries the port a server listens on and a
// client connects to. With Transport.sockets off (the tests) nothing leaves the process (see Network.cs); the
// program's start turns it on, and then a server listens over real sockets on its Port: a TCP stream for the
// messages (each a length-prefixed frame written by MessageCodec; in order and lossless, channels alike) and the UDP
// port held as kcp's socket would hold it, so another process finds the port bound. The sockets stay on loopback:
// a server listens on 127.0.0.1, and a client given "localhost" or an address of this machine (its LAN address, as
// BilliardsLanMatch picks it) connects to 127.0.0.1; an address of another machine is not reached. Socket reads run
// on background threads; what arrives is queued and handled on the engine's frame (EngineHost.EarlyUpdate).
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using Mirror;

namespace Mirror
{
    public abstract class Transport : UnityEngine.MonoBehaviour
    {
        public static Transport active;

        // Stand-in only: true when the program's start asks for real sockets.
        public static bool sockets;

        // The loopback address to use for this address, or null when it is not this machine.
        internal static IPAddress ThisMachine(string address)
        {
            if (address == "localhost") return IPAddress.Loopback;
            if (!IPAddress.TryParse(address, out var ip)) return null;
            if (IPAddress.IsLoopback(ip)) return IPAddress.Loopback;
            bool mine = NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(n => n.GetIPProperties().UnicastAddresses).Any(u => u.Address.Equals(ip));
            return mine ? IPAddress.Loopback : null;
        }
    }

    public interface PortTransport
    {
        ushort Port { get; set; }
    }

    // Runs what the socket threads received on the engine's frame, then the server's per-frame sends.
    internal static class NetworkLoop
    {
        static readonly ConcurrentQueue<Action> inbox = new ConcurrentQueue<Action>();

        internal static void Post(Action action) { inbox.Enqueue(action); }

        internal static void EarlyUpdate()
        {
            while (inbox.TryDequeue(out var action)) action();
            NetworkServer.Broadcast();
        }
    }

    // One TCP stream between a client and a server: frames of [int32 length][MessageCodec bytes].
    internal class Link
    {
        readonly TcpClient tcp;
        readonly NetworkStream stream;
        volatile bool closed;

        internal Link(TcpClient client, Action<NetworkMessage> received, Action ended)
        {
            tcp = client;
            tcp.NoDelay = true;
            stream = tcp.GetStream();
            var reader = new Thread(() => Read(received, ended)) { IsBackground = true, Name = "Mirror link" };
            reader.Start();
        }

        void Read(Action<NetworkMessage> received, Action ended)
        {
            try
            {
                var r = new BinaryReader(stream);
                while (true)
                {
                    int length = r.ReadInt32();
                    var message = MessageCodec.Unpack(r.ReadBytes(length));
                    NetworkLoop.Post(() => received(message));
                }
            }
            catch (Exception e)
            {
                if (!closed && !(e is IOException || e is ObjectDisposedException))
                    NetworkLoop.Post(() => UnityEngine.Debug.LogError("Mirror: cannot read a message: " + e.Message));
            }
            closed = true;
            NetworkLoop.Post(ended);
        }

        internal void Send(NetworkMessage message)
        {
            if (closed) return;
            byte[] data = MessageCodec.Pack(message);
            try
            {
                stream.Write(BitConverter.GetBytes(data.Length), 0, 4);
                stream.Write(data, 0, data.Length);
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException) { Close(); }
        }

        internal void Close()
        {
            closed = true;
            tcp.Close();
        }
    }
}

namespace kcp2k
{
    public class KcpTransport : Transport, PortTransport
    {
        public ushort Port { get; set; } = 7777;
        public bool DualMode = true;
        public int Timeout = 10000;
        public uint SendWindowSize = 4096;
        public uint ReceiveWindowSize = 4096;
        public uint MaxRetransmit = 40;
    }
}
