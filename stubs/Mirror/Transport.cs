// Stand-in for Mirror's Transport and kcp2k's KcpTransport: nothing is sent over a socket; the transport only
// carries the port a server listens on and a client connects to (see Network.cs).
using Mirror;

namespace Mirror
{
    public abstract class Transport : UnityEngine.MonoBehaviour
    {
        public static Transport active;
    }

    public interface PortTransport
    {
        ushort Port { get; set; }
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
