/*
 * Turns a host name into an IPv4 address string. Resolve hands back an IPv4 literal in normalized
 * form, then tries the system resolver, and only if that gives no IPv4 address and LanDnsServer is
 * non-empty does it send its own UDP A query through QueryA. QueryA builds the request by hand and
 * walks the reply with SkipName. Each stage's failure is logged and passed over, and only the last
 * step throws.
 */
using System.Net;
using System.Net.Sockets;

namespace Rentatra.Client.Shared;

public static class DnsResolver
{
    /// <summary>
    /// Server that QueryA sends its hand-built query to; Resolve uses it only when it is non-empty.
    /// </summary>
    public const string LanDnsServer = "";

    /// <summary>
    /// A literal IPv6 address is not returned here; it goes through the system resolver like a
    /// name, and only an IPv4 result from there counts.
    /// </summary>
    public static string Resolve(string host, Action<string>? log = null)
    {
        if (string.IsNullOrWhiteSpace(host)) throw new ArgumentException("域名为空");

        // 字面 IP 直接返回
        if (IPAddress.TryParse(host, out var lit) && lit.AddressFamily == AddressFamily.InterNetwork)
            return lit.ToString();

        // 1. 系统 DNS
        try
        {
            var addrs = Dns.GetHostAddresses(host);
            // Takes the first IPv4 entry in resolver order; an IPv6-only result leaves v4 null and
            // falls through to the next stage.
            var v4 = Array.Find(addrs, a => a.AddressFamily == AddressFamily.InterNetwork);
            if (v4 != null) { log?.Invoke($"解析 {host} -> {v4}（系统 DNS）"); return v4.ToString(); }
        }
        catch (Exception ex) { log?.Invoke($"系统 DNS 解析 {host} 失败: {ex.Message}"); }

        // 2. 内网 DNS 兜底
        if (!string.IsNullOrEmpty(LanDnsServer))
        {
            try
            {
                var v4 = QueryA(LanDnsServer, host);
                if (v4 != null) { log?.Invoke($"解析 {host} -> {v4}（内网 DNS {LanDnsServer}）"); return v4; }
            }
            catch (Exception ex) { log?.Invoke($"内网 DNS 查询失败: {ex.Message}"); }
        }

        // Reached on every failure path, including a LAN reply with no usable A record, so callers
        // see one exception type whatever the cause.
        throw new Exception($"域名 {host} 解析失败（系统 DNS 无结果）");
    }

    /// <summary>
    /// Returns false for 10/8, 172.16/12, 192.168/16, 127/8 and 100.64/10, judging only by the
    /// first two address bytes.
    /// </summary>
    private static bool IsPublic(IPAddress a)
    {
        var b = a.GetAddressBytes();
        if (b[0] == 10) return false;
        if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return false;
        if (b[0] == 192 && b[1] == 168) return false;
        if (b[0] == 127) return false;
        if (b[0] == 100 && b[1] >= 64 && b[1] <= 127) return false; // tailscale
        return true;
    }

    private static string? QueryA(string dnsServer, string host)
    {
        ushort id = (ushort)new Random().Next(1, 65535);
        var q = new List<byte>();
        // The ID must go out big-endian; BitConverter gives host order, which the reversal flips
        // on little-endian machines.
        q.AddRange(BitConverter.GetBytes(id).ReverseArray());
        q.AddRange(new byte[] { 1, 0, 0, 1, 0, 0, 0, 0, 0, 0 }); // RD=1, QDCOUNT=1
        // Each dot-separated label is written as a length byte followed by its ASCII text, so
        // "a.bc" becomes 01 61 02 62 63, and the 0 added after the loop ends the name.
        foreach (var label in host.Split('.'))
        {
            q.Add((byte)label.Length);
            q.AddRange(System.Text.Encoding.ASCII.GetBytes(label));
        }
        q.Add(0);
        q.AddRange(new byte[] { 0, 1, 0, 1 }); // A / IN

        using var udp = new UdpClient();
        // A silent server makes Receive throw after two seconds; Resolve catches that and logs it.
        udp.Client.ReceiveTimeout = 2000;
        udp.Send(q.ToArray(), q.Count, dnsServer, 53);
        var ep = new IPEndPoint(IPAddress.Any, 0);
        var resp = udp.Receive(ref ep);

        int ancount = (resp[6] << 8) | resp[7];
        int pos = 12;
        pos = SkipName(resp, pos);
        pos += 4; // QTYPE + QCLASS
        for (int i = 0; i < ancount; i++)
        {
            pos = SkipName(resp, pos);
            // After its name, each answer holds TYPE(2), CLASS(2), TTL(4) and RDLENGTH(2), so the
            // length sits at pos+8 and the data starts at pos+10.
            int type = (resp[pos] << 8) | resp[pos + 1];
            int rdlen = (resp[pos + 8] << 8) | resp[pos + 9];
            int rdpos = pos + 10;
            // Other records, such as a CNAME ahead of the address, are stepped over by their
            // RDLENGTH, so the first 4-byte A record wins.
            if (type == 1 && rdlen == 4)
                return $"{resp[rdpos]}.{resp[rdpos + 1]}.{resp[rdpos + 2]}.{resp[rdpos + 3]}";
            pos = rdpos + rdlen;
        }
        return null;
    }

    /// <summary>
    /// Returns the offset just past a name. A zero byte ends the name, and a byte with both top
    /// bits set is a two-byte pointer that also ends it. Any other byte is a label length to skip,
    /// so 01 'a' 00 advances by 3.
    /// </summary>
    private static int SkipName(byte[] b, int pos)
    {
        while (pos < b.Length)
        {
            byte len = b[pos];
            if (len == 0) return pos + 1;
            if ((len & 0xC0) == 0xC0) return pos + 2; // 压缩指针
            pos += 1 + len;
        }
        return pos;
    }
}

/// <summary>
/// Returns a reversed copy and leaves the source array as it was.
/// </summary>
internal static class ByteExt
{
    public static byte[] ReverseArray(this byte[] src)
    {
        var r = (byte[])src.Clone();
        Array.Reverse(r);
        return r;
    }
}
