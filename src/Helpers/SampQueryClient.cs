using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace RenbeNia.Helpers;

/// <summary>
/// One SA-MP server's live status, from a single UDP <c>i</c> (info) query.
/// </summary>
public sealed class SampQueryResult
{
    public string HostName { get; init; } = string.Empty;
    public int Players { get; init; }
    public int MaxPlayers { get; init; }
    public bool HasPassword { get; init; }
    public int PingMs { get; init; }
}

/// <summary>
/// Minimal SA-MP UDP query client: resolves players/max/name/password for a server using
/// an ordinary outbound UDP socket.
///
/// The request is the 11-byte SA-MP query header (<c>"SAMP"</c> + 4 IP octets + port LE
/// + opcode), which the server echoes at the start of its reply.
/// </summary>
public static class SampQueryClient
{
    // 1251 is the SA-MP server's locale: its single-byte high-ASCII letters decode
    // correctly here, unlike Encoding.Latin1.
    private static readonly Encoding Cp1251 = Encoding.GetEncoding(1251);

    /// <summary>
    /// Guards the three cache fields together so a reader never sees a host from one write paired
    /// with an IP from another.
    /// </summary>
    private static readonly object _dnsLock = new();
    private static IPAddress? _cachedIp;
    private static string? _cachedHost;
    private static DateTime _cachedAtUtc;
    private static readonly TimeSpan DnsTtl = TimeSpan.FromMinutes(5);

    /// <summary>
    /// A UDP info query against one SA-MP server. Resolution is cached on a
    /// 5-minute TTL so repeated polls re-query by numeric IP without hitting DNS every tick.
    /// </summary>
    public static SampQueryResult? Query(string host, int port, int timeoutMs = 3000)
    {
        IPAddress ip;
        try { ip = ResolveCached(host); }
        catch { return null; }

        var ep = new IPEndPoint(ip, port);
        using var s = new Socket(ep.AddressFamily, SocketType.Dgram, ProtocolType.Udp)
        {
            ReceiveTimeout = timeoutMs,
            SendTimeout = timeoutMs,
        };
        try
        {
            s.Connect(ep);
            // BuildHeader reads four address bytes, so only IPv4 is supported; ResolveCached only
            // returns IPv4 for names.
            var req = BuildHeader(ip, port, (byte)'i');
            // The measured ping covers the send and the blocking receive only, not DNS or socket
            // setup.
            var sw = Stopwatch.StartNew();
            s.Send(req);
            var buf = new byte[4096];
            // A single datagram: a reply larger than the buffer is cut off, and framing checks
            // below reject what cannot be read.
            var n = s.Receive(buf);
            sw.Stop();
            // A timeout throws SocketException, which the catch turns into null.
            if (n < 11) return null; // at least the echoed 11-byte header
            return ParseInfo(buf, n, (int)sw.ElapsedMilliseconds);
        }
        catch
        {
            return null;
        }
    }

    private static byte[] BuildHeader(IPAddress ip, int port, byte opcode)
    {
        var ipBytes = ip.GetAddressBytes();
        return new[] { (byte)'S', (byte)'A', (byte)'M', (byte)'P',
                    ipBytes[0], ipBytes[1], ipBytes[2], ipBytes[3],
                    (byte)(port & 0xff), (byte)((port >> 8) & 0xff),
                    opcode };
    }

    // Lenient framing: skips the echoed header without checking its contents.
    private static SampQueryResult? ParseInfo(byte[] buf, int len, int pingMs)
    {
        var i = 11; // echoed header
        // Example: the header (11 bytes) plus 5 bytes means a reply needs at least 16 bytes.
        if (i + 1 + 2 + 2 > len) return null; // passwd(1) + players(2) + maxplayers(2) minimum
        var hasPassword = buf[i] != 0; i += 1;
        var players = buf[i] | (buf[i + 1] << 8); i += 2;
        var maxPlayers = buf[i] | (buf[i + 1] << 8); i += 2;
        // A truncated or bad name length gives an empty host name, not a failed result.
        var hostName = ReadString(buf, len, ref i);
        return new SampQueryResult
        {
            HostName = hostName,
            Players = players,
            MaxPlayers = maxPlayers,
            HasPassword = hasPassword,
            PingMs = pingMs,
        };
    }

    private static string ReadString(byte[] buf, int len, ref int pos)
    {
        // Validate BEFORE arithmetic: reject a length larger than what is actually left
        // rather than trusting a remote count that may even be large enough to overflow
        // pos + sl.
        if (pos + 4 > len) { pos = len; return string.Empty; }
        // Little-endian 32-bit length. A top byte of 0x80 or higher makes it negative, which the
        // next check rejects.
        int sl = buf[pos] | (buf[pos + 1] << 8) | (buf[pos + 2] << 16) | (buf[pos + 3] << 24);
        pos += 4;
        // Written as len - pos so the comparison cannot overflow, whatever length the server
        // sends.
        if (sl < 0 || sl > len - pos) { pos = len; return string.Empty; }
        var s = Cp1251.GetString(buf, pos, sl);
        pos += sl;
        return s;
    }

    private static IPAddress ResolveCached(string host)
    {
        // Numeric hosts skip the cache and DNS entirely.
        if (IPAddress.TryParse(host, out var direct)) return direct;
        // Only one host is cached at a time; querying two hosts in turn resolves each one every
        // time.
        lock (_dnsLock)
        {
            if (_cachedIp is not null && _cachedHost == host &&
                DateTime.UtcNow - _cachedAtUtc < DnsTtl)
                return _cachedIp;
        }
        // Runs outside the lock so a slow lookup does not block other callers. First throws when
        // the name has no IPv4 address, and Query turns that into null.
        var ip = Dns.GetHostAddresses(host).First(a => a.AddressFamily == AddressFamily.InterNetwork);
        lock (_dnsLock)
        {
            _cachedIp = ip;
            _cachedHost = host;
            _cachedAtUtc = DateTime.UtcNow;
        }
        return ip;
    }
}
