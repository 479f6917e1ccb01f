using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Billiards.Networking
{
    /// <summary>Client-initiated LAN challenge + accept flow.</summary>
    public static class BilliardsLanMatch
    {
        public static bool HostPending;
        public static bool ClientPending;
        public static string PendingAddress = "";
        public static string Player1Name = "";
        public static string Player2Name = "";
        /// <summary>Combined usernames (inviter then invitee) for dedicated-room matchmaking.</summary>
        public static string PendingMatchId = "";
        public static bool PendingIsInviter;

        /// <summary>True while auto-match should trigger game load (host listen or client connect).</summary>
        public static bool IsAutoMatchPending => HostPending || ClientPending;

        /// <summary>Lobby override before connecting. Used when LAN listen host is not allowed; empty falls back to the default host.</summary>
        public static string DedicatedServerHost = DefaultDedicatedServerHost;

        /// <summary>UDP port for Room service / room server (default <c>7777</c>). Override per process via <c>-port &lt;int&gt;</c>.</summary>
        public static ushort DedicatedServerPort = DefaultDedicatedServerPort;

        /// <summary>
        /// LAN SERVER players always connect to this host where the room service listens (has local UDP :7777).
        /// </summary>
        public const string DefaultDedicatedServerHost = "203.0.113.10";

        public const ushort DefaultDedicatedServerPort = 7777;

        /// <summary>
        /// Plain concatenation with no separator, so "ab"+"c" and "a"+"bc" both give "abc".
        /// </summary>
        public static string BuildMatchId(string inviterName, string inviteeName)
        {
            return inviterName + inviteeName;
        }

        /// <summary>
        /// Takes the token after the last " matchid " marker, up to the next space; for "join x
        /// matchid alicebob extra" it returns "alicebob". Returns "" when the marker is absent.
        /// </summary>
        public static string TryParseMatchIdSuffix(string message)
        {
            if (string.IsNullOrEmpty(message))
                return "";
            const string marker = " matchid ";
            int idx = message.LastIndexOf(marker);
            if (idx < 0)
                return "";
            string tail = message.Substring(idx + marker.Length).Trim();
            int end = tail.IndexOf(' ');
            if (end > -1)
                tail = tail.Substring(0, end);
            return tail;
        }

        /// <summary>Host listen runs on this machine; never use the cloud IP.</summary>
        public static void SetHostPending(string player1, string player2)
        {
            HostPending = true;
            ClientPending = false;
            PendingAddress = "";
            Player1Name = player1 ?? "";
            Player2Name = player2 ?? "";
        }

        /// <summary>Client joins the server reported by the service; never use 127.0.0.1.</summary>
        public static void SetClientPending(string address, string player1, string player2)
        {
            HostPending = false;
            ClientPending = true;
            PendingAddress = address ?? "";
            Player1Name = player1 ?? "";
            Player2Name = player2 ?? "";
        }

        /// <summary>
        /// Leaves player names and the match id untouched; ClearMatchJoin resets the match id
        /// separately.
        /// </summary>
        public static void ClearPending()
        {
            HostPending = false;
            ClientPending = false;
            PendingAddress = "";
        }

        public static void ClearMatchJoin()
        {
            PendingMatchId = "";
            PendingIsInviter = false;
        }

        /// <summary>
        /// If UDP port <c>7777</c> is already bound on any interface, another process is already the
        /// Mirror server (common when two Unity editors both tick LAN host). The caller should
        /// <see cref="ClearPending"/> instead of calling <see cref="UnityEngine.Application.LoadLevel"/>.
        /// </summary>
        public static bool IsLanPortBound()
        {
            // Probes by binding the port; if the bind fails for any reason, including missing
            // permissions, the port is reported as bound.
            try
            {
                // The socket is disposed at once, so the probe never keeps the port occupied.
                using (var c = new UdpClient(new IPEndPoint(IPAddress.Any, DefaultDedicatedServerPort)))
                    return false;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Fallback order: configured host (or default) when listen hosting is off, else this
        /// machine's LAN IPv4, else loopback.
        /// </summary>
        public static string DedicatedJoinAddress()
        {
            if (!AllowLanListenHost)
                return string.IsNullOrEmpty(DedicatedServerHost) ? DefaultDedicatedServerHost :
                    DedicatedServerHost;
            string ip = GetLocalIPv4();
            if (!string.IsNullOrEmpty(ip))
                return ip;
            return "127.0.0.1";
        }

        /// <summary>LAN IPv4 this process uses when hosting UDP 7777 (same record clients should use).</summary>
        public static string GetLocalIPv4()
        {
            GetLocalIPv4AndMask(out string ip, out string _unused);
            return ip;
        }

        /// <summary>
        /// Private ranges win over public ones; any exception leaves both outputs empty instead of
        /// propagating.
        /// </summary>
        public static void GetLocalIPv4AndMask(out string ip, out string mask)
        {
            ip = "";
            mask = "";
            try
            {
                if (TryPickLocalIPv4AndMask(preferPrivate: true, out ip, out mask))
                    return;
                TryPickLocalIPv4AndMask(preferPrivate: false, out ip, out mask);
            }
            catch
            {
            }
        }

        private static bool TryPickLocalIPv4AndMask(bool preferPrivate, out string ip, out string mask)
        {
            ip = "";
            mask = "";
            foreach (var netIf in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Skips down and loopback interfaces and returns the first qualifying address
                // found, so the result follows interface enumeration order.
                if (netIf == null || netIf.OperationalStatus != OperationalStatus.Up ||
                    netIf.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;
                foreach (var unicast in netIf.GetIPProperties().UnicastAddresses)
                {
                    if (unicast == null || unicast.Address == null ||
                        unicast.Address.AddressFamily != AddressFamily.InterNetwork ||
                        IPAddress.IsLoopback(unicast.Address))
                        continue;
                    string addr = unicast.Address.ToString();
                    // Link-local 169.254.x.x addresses are skipped because they appear when no
                    // DHCP lease was obtained.
                    if (string.IsNullOrEmpty(addr) || addr.StartsWith("169.254."))
                        continue;
                    bool isPrivate = addr.StartsWith("192.168.") || addr.StartsWith("10.") ||
                        IsPrivate172(addr);
                    if (preferPrivate && !isPrivate)
                        continue;
                    ip = addr;
                    mask = "";
                    // Mask stays empty when the platform reports none, and SameSubnet then returns
                    // false.
                    if (unicast.IPv4Mask != null)
                        mask = unicast.IPv4Mask.ToString();
                    return true;
                }
            }
            return false;
        }

        /// <summary>True when both addresses use the same non-zero IPv4 mask and the same subnet.</summary>
        public static bool SameSubnet(string ipA, string maskA, string ipB, string maskB)
        {
            if (string.IsNullOrEmpty(ipA) || string.IsNullOrEmpty(maskA) ||
                string.IsNullOrEmpty(ipB) || string.IsNullOrEmpty(maskB))
                return false;
            if (!TryParseIPv4ToUInt(ipA, out uint a) || !TryParseIPv4ToUInt(maskA, out uint ma) ||
                !TryParseIPv4ToUInt(ipB, out uint b) || !TryParseIPv4ToUInt(maskB, out uint mb))
                return false;
            // Differing masks count as different subnets even if the network bits would match.
            if (ma != mb)
                return false;
            return (a & ma) == (b & ma);
        }

        private static bool TryParseIPv4ToUInt(string s, out uint value)
        {
            value = 0;
            if (string.IsNullOrEmpty(s))
                return false;
            if (!IPAddress.TryParse(s.Trim(), out var addr))
                return false;
            if (addr.AddressFamily != AddressFamily.InterNetwork)
                return false;
            byte[] b = addr.GetAddressBytes();
            if (b == null || b.Length != 4)
                return false;
            value = (uint)((b[0] << 24) | (b[1] << 16) | (b[2] << 8) | b[3]);
            return true;
        }

        private static bool IsPrivate172(string s)
        {
            if (!s.StartsWith("172."))
                return false;
            string[] parts = s.Split('.');
            if (parts.Length < 2)
                return false;
            if (!int.TryParse(parts[1], out int second))
                return false;
            return second >= 16 && second <= 31;
        }

        /// <summary>
        /// When false, DedicatedJoinAddress sends players to the configured dedicated host rather
        /// than this machine.
        /// </summary>
        public static bool AllowLanListenHost = true;
    }
}
