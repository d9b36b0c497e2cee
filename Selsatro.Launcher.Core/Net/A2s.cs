/*
 * Measures a game server's round trip with one A2S_INFO query and reads its name, map and player
 * counts from the reply. QueryAsync resolves the host to IPv4, sends Request and then loops: a
 * challenge reply, detected by Challenge, is answered with RequestWith, and any other reply goes
 * to Parse, which walks NUL-terminated fields with ReadString. The reported round trip is the
 * send-to-reply time of the last exchange only. Every failure returns null, except cancellation by
 * the caller's own token.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Selsatro.Launcher.Net;

/// <summary>
/// A2S_INFO — the query every Source server answers, and the same one Steam's
/// own server browser uses. Two things make this usable as a ping meter: the
/// reply is well under an Ethernet frame (the whole trip is one datagram each
/// way), and <c>S2A_INFO</c> carries nothing but the server's own report — no
/// player names, no tags — so asking costs the server almost nothing.
///
/// Plain <c>UdpClient</c>: a browser query targets the world's address and
/// leaves on the normal IP stack, which is what the ping chip is reporting on.
/// Binding explicitly to IPv4 is load-bearing — dual-stack resolves a name to
/// IPv6 first, the send fails fast, and the poll comes back LOST.
/// </summary>
public static class A2s
{
    /// <summary>
    /// Starts with the same four-byte Header that Challenge and Parse require of replies;
    /// RequestWith appends the challenge bytes after this whole request, trailing NUL included.
    /// </summary>
    static readonly byte[] Request = [0xFF, 0xFF, 0xFF, 0xFF, (byte)'T',
        .. "Source Engine Query\0"u8.ToArray()];

    /// <summary>
    /// CS2 wants a challenge number appended to the request, and answers a
    /// bare one with an <c>S2C_CHALLENGE</c>. This helper builds the appended
    /// request.
    /// </summary>
    internal static byte[] RequestWith(ReadOnlySpan<byte> challenge) =>
        [.. Request, .. challenge];

    /// <summary>
    /// The four challenge bytes if this datagram is an <c>S2C_CHALLENGE</c>
    /// (type <c>A</c>), else <c>null</c>. CS2 refuses a bare A2S_INFO with this
    /// instead of an answer.
    /// </summary>
    internal static byte[]? Challenge(ReadOnlySpan<byte> reply)
    {
        // Nine bytes are the minimum: four header bytes, one type byte and four challenge bytes. A
        // shorter datagram, or one of another type, is not a challenge.
        if (reply.Length < 9
            || !reply[..4].SequenceEqual(Header)
            || reply[4] != (byte)'A')
            return null;
        return reply.Slice(5, 4).ToArray();
    }

    static ReadOnlySpan<byte> Header => [0xFF, 0xFF, 0xFF, 0xFF];

    /// <summary>
    /// Parse an <c>S2A_INFO</c> datagram. Returns <c>null</c> rather than throw
    /// because internet datagrams are malformed, truncated, or someone
    /// else's: a ping that can't be read is a timeout, not an error.
    /// </summary>
    internal static (string name, string map, int players, int max, int bots)?
        Parse(ReadOnlySpan<byte> reply)
    {
        // Only the header and the type byte are checked. Byte 5 is never read because the walk
        // starts at 6, and six bytes is the least that can reach the first string.
        if (reply.Length < 6 || !reply[..4].SequenceEqual(Header)
                             || reply[4] != (byte)'I')
            return null;

        // Strings are NUL-terminated, not length-prefixed — there is no other
        // way to walk them.
        int pos = 6;
        string? name = ReadString(reply, ref pos);
        string? map = null;
        // Each read relies on the previous one having advanced pos, so the first unreadable string
        // ends the chain. Folder and game are read only to move pos past them.
        if (name != null)
            map = ReadString(reply, ref pos);
        if (name == null || map == null
            || ReadString(reply, ref pos) == null      // folder
            || ReadString(reply, ref pos) == null)     // game
            return null;

        // Two bytes of app id follow the game string, then the player count,
        // the maximum and the bot count.
        if (pos + 5 > reply.Length)
            return null;
        // The check pos + 5 covers the two app-id bytes plus three count bytes. For example, with
        // pos at 40 the counts are bytes 42, 43 and 44, so the datagram needs at least 45 bytes.
        // Each count is a single byte, so it is 0–255.
        pos += 2;
        return (name, map, reply[pos], reply[pos + 1], reply[pos + 2]);
    }

    static string? ReadString(ReadOnlySpan<byte> data, ref int pos)
    {
        // A string that starts at or past the end, or has no NUL before the end, makes this return
        // null and leaves pos unchanged.
        if (pos >= data.Length) return null;
        int end = data[pos..].IndexOf((byte)0);
        if (end < 0) return null;
        var s = System.Text.Encoding.UTF8.GetString(data.Slice(pos, end));
        // Moves pos one byte past the NUL, onto the next field.
        pos += end + 1;
        return s;
    }

    /// <summary>
    /// One datagram out, one back, timed. UDP is unreliable by design, so a
    /// lost or unreadable reply earns one more try on a fresh socket.
    /// </summary>
    public static async Task<A2sInfo?> QueryAsync(string host, int port,
        CancellationToken ct, int timeoutMs = 1000)
    {
        IPAddress? ip;
        // A literal address skips DNS. Lookups ask only for IPv4 so the address matches the
        // InterNetwork socket.
        if (!IPAddress.TryParse(host, out ip))
        {
            try
            {
                // A launcher can be configured with a DNS name.
                ip = (await Dns.GetHostAddressesAsync(host,
                        AddressFamily.InterNetwork, ct)).FirstOrDefault();
            }
            catch (SocketException) { return null; }
            // A name with no IPv4 record is treated like a failed lookup: no query is sent.
            if (ip == null) return null;
        }
        var target = new IPEndPoint(ip, port);

        // Two attempts at most. Within one, a challenge reply is answered by
        // resending the request with the challenge appended, up to three sends.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            // Each attempt gets a fresh socket, disposed at the end of its loop pass, so a late
            // reply to the first attempt cannot be read by the second.
            using var udp = new UdpClient(AddressFamily.InterNetwork);
            // Per-hop timeouts and socket errors are swallowed and count as one failed attempt.
            // Cancellation of ct itself is rethrown to the caller.
            try
            {
                var request = Request;
                // The request starts bare and is replaced once a challenge arrives. If all three
                // hops draw challenges, this attempt ends and the next one starts over with the
                // bare request.
                for (int hop = 0; hop < 3; hop++)
                {
                    // The clock restarts on every hop, so the challenge exchange adds nothing to
                    // the reported round trip.
                    var clock = Stopwatch.StartNew();
                    await udp.SendAsync(request, target, ct);
                    using var timeout = CancellationTokenSource
                        .CreateLinkedTokenSource(ct);
                    // The timeout applies to each hop and is linked to the caller's token, so
                    // either one ends the wait.
                    timeout.CancelAfter(timeoutMs);
                    var result = await udp.ReceiveAsync(timeout.Token);
                    // Time from this send to this reply.
                    double rtt = clock.Elapsed.TotalMilliseconds;
                    if (Challenge(result.Buffer) is { } nonce)
                    {
                        request = RequestWith(nonce);
                        continue;
                    }
                    var parsed = Parse(result.Buffer);
                    // An unreadable reply abandons this attempt and moves on to a new socket.
                    if (parsed is null) break;
                    return new A2sInfo(parsed.Value.name, parsed.Value.map,
                        parsed.Value.players, parsed.Value.max,
                        parsed.Value.bots, rtt);
                }
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
            catch (SocketException) { }
        }
        // Reached only after both attempts fail.
        return null;
    }
}
