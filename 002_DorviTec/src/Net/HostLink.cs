using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using LiteNetLib;
using LiteNetLib.Utils;
using DorviTec.Physics;
namespace DorviTec.Net;
/// <summary>
/// Cross-process host discovery: one LiteNetLib unconnected UDP message to a
/// local port decides whether a host is running there.
///   • DorviTec?host + token → DorviTec!host + token + same + pid + stopping
///     (same = the host runs the caller's config).
///   • DorviTec?hoststop + token → the same answer, then shutdown.
/// Both are gated behind a fresh per-boot token and accepted only from loopback.
/// </summary>
public static class HostLink
{
    /// <summary>
    /// These strings are the wire protocol; the host must send and compare the same literals.
    /// </summary>
    public const string Ask = "DorviTec?host";
    public const string Stop = "DorviTec?hoststop";
    public const string Answer = "DorviTec!host";
    /// <summary>A fresh per-boot 96-bit token (12 crypto-random bytes, hex).</summary>
    public static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
    /// <summary>Probe whether UDP "port" is free to bind.</summary>
    public static bool PortFree(int port)
    {
        if (port <= 0 || port > 65535) return false;
        try
        {
            // Binding only to IPv4 Any shows the port is free at this moment. The socket closes at
            // once, so another process may take it afterwards.
            using var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            s.Bind(new IPEndPoint(IPAddress.Any, port));
            return true;
        }
        catch { return false; }
    }

    /// <summary>First port at/above 'from' with both port and port+1 free.</summary>
    public static int NextFreePort(int from)
    {
        // Steps by 2 and checks each pair. For example, from 27015 it tries 27015, 27017, and so
        // on below 27215. The 65534 cap keeps p+1 within range.
        for (int p = Math.Max(1024, from); p < Math.Min(65534, from + 200); p += 2)
            if (PortFree(p) && PortFree(p + 1)) return p;
        // 0 means no free pair was found.
        return 0;
    }

    /// <summary>A parsed 'DorviTec!host' answer.</summary>
    public sealed class Reply
    {
        public bool Same;      // the host is running THIS config (identity equal)
        public bool Stopping;  // it is going down after answering
        public int Pid;        // the answering host's own pid
    }

    /// <summary>
    /// Send the ask/stop to 'port' and briefly wait for the answer, resending
    /// every 200 ms. Returns null when nothing answered (no host, or a foreign
    /// UDP port).
    /// </summary>
    public static Reply AskNow(int port, string token, int ms = 600, bool stop = false)
    {
        // Each call opens its own NetManager on an ephemeral port and stops it on return.
        using var p = new Probe(token);
        var sw = Stopwatch.StartNew();
        long next = 0;
        while (sw.ElapsedMilliseconds < ms)
        {
            // next starts at 0, so the first send is immediate. With the default 600 ms that gives
            // up to three sends.
            if (sw.ElapsedMilliseconds >= next)
            {
                p.Send(port, stop);   // UDP loss: resend
                next = sw.ElapsedMilliseconds + 200;
            }
            p.Poll();
            if (p.Result != null) return p.Result;
            // The short sleep keeps the wait loop from spinning while the deadline still bounds
            // it.
            Thread.Sleep(15);
        }
        return null;
    }

    /// <summary>Server side: a request is honoured only from loopback and only with the
    /// exact per-boot token (at least 16 characters).</summary>
    public static bool Matches(string serverToken, string asked, IPAddress from)
    {
        if (from == null) return false;
        if (from.IsIPv4MappedToIPv6) from = from.MapToIPv4();
        // Ordinal exact match. A server token that is empty or shorter than 16 characters refuses
        // every request.
        return IPAddress.IsLoopback(from) && !string.IsNullOrEmpty(serverToken)
            && serverToken.Length >= 16 && string.Equals(serverToken, asked, StringComparison.Ordinal);
    }

    /// Client side: answer capture.
    public sealed class Probe : INetEventListener, IDisposable
    {
        private readonly NetManager _net;
        private readonly string _token;
        public Reply Result;
        public Probe(string token)
        {
            _token = token ?? "";
            // Unconnected messages must be enabled or the answer is never delivered. Sends go only
            // to IPv4 loopback.
            _net = new NetManager(this) { UnconnectedMessagesEnabled = true, IPv6Enabled = false };
            _net.Start();
        }
        public bool Send(int port, bool stop = false)
        {
            try
            {
                var w = new NetDataWriter();
                // The command comes first, then the token; the host reads them in this order.
                w.Put(stop ? Stop : Ask);
                w.Put(_token);
                return _net.SendUnconnectedMessage(w, new IPEndPoint(IPAddress.Loopback, port));
            }
            catch { return false; }
        }
        public void Poll() => _net.PollEvents();
        public void Dispose() => _net.Stop();
        public void OnNetworkReceiveUnconnected(IPEndPoint remote, NetPacketReader r, UnconnectedMessageType type)
        {
            try
            {
                // An answer echoing a different token is ignored, so a host started with another
                // token does not count as a reply.
                if (r.GetString() != Answer || r.GetString() != _token) return;
                // Field order Same, Pid, Stopping must match the order the host writes them.
                Result = new() { Same = r.GetBool(), Pid = r.GetInt(), Stopping = r.GetBool() };
            }
            catch { }
        }
        public void OnPeerConnected(NetPeer peer) { }
        public void OnPeerDisconnected(NetPeer peer, DisconnectInfo disconnectInfo) { }
        public void OnNetworkError(IPEndPoint endPoint, System.Net.Sockets.SocketError socketError) { }
        public void OnNetworkReceive(NetPeer peer, NetPacketReader reader, byte channelNumber, DeliveryMethod deliveryMethod) { }
        public void OnNetworkLatencyUpdate(NetPeer peer, int latency) { }
        /// <summary>
        /// The probe uses only unconnected messages, so every connection attempt is refused.
        /// </summary>
        public void OnConnectionRequest(ConnectionRequest request) => request.Reject();
    }
}
