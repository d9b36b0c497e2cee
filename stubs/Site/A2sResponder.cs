/*
 * One game server's A2S_INFO answers on its loopback UDP port, as a CS2 server gives them: a bare
 * query draws an S2C_CHALLENGE ('A' + 4 bytes), the query repeated with those bytes draws S2A_INFO
 * ('I') with the name, map and player count the site's list shows for the same server.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace Selsatro.Stubs.Site;

public sealed class A2sResponder : IDisposable
{
    static readonly byte[] Query = [0xFF, 0xFF, 0xFF, 0xFF, (byte)'T', .. "Source Engine Query\0"u8];

    readonly World _world;
    readonly Server _server;
    readonly UdpClient _udp;
    /// <summary>The challenge last handed to each client address.</summary>
    readonly Dictionary<IPEndPoint, byte[]> _issued = [];

    /// <summary>Binds the port at once, so a port in use stops the stand-in at start.</summary>
    public A2sResponder(World world, Server server)
    {
        _world = world;
        _server = server;
        _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, server.Seed.Port));
    }

    public async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            UdpReceiveResult got;
            try { got = await _udp.ReceiveAsync(ct); }
            catch (OperationCanceledException) { return; }
            catch (SocketException) { continue; }

            var data = got.Buffer;
            if (data.Length < Query.Length || !data.AsSpan(0, Query.Length).SequenceEqual(Query)) continue;
            byte[] reply;
            if (_issued.TryGetValue(got.RemoteEndPoint, out var expected) && data.AsSpan(Query.Length).SequenceEqual(expected))
            {
                reply = Info();
            }
            else
            {
                if (_issued.Count > 1000) _issued.Clear();
                expected = RandomNumberGenerator.GetBytes(4);
                _issued[got.RemoteEndPoint] = expected;
                reply = [0xFF, 0xFF, 0xFF, 0xFF, (byte)'A', .. expected];
            }
            try { await _udp.SendAsync(reply, got.RemoteEndPoint, ct); }
            catch (SocketException) { }
        }
    }

    byte[] Info()
    {
        string name, map;
        int players, max;
        lock (_world.Gate)
        {
            (name, map, players, max) = (_server.Seed.Name, _server.Seed.Map, _server.Seats.Count, _server.Seed.MaxPlayers);
        }
        using var s = new MemoryStream();
        s.Write([0xFF, 0xFF, 0xFF, 0xFF, (byte)'I', 17]);
        foreach (var text in new[] { name, map, "csgo", "Counter-Strike 2" })
        {
            s.Write(Encoding.UTF8.GetBytes(text));
            s.WriteByte(0);
        }
        // App id 730 (little-endian), players, max, bots, dedicated, Linux, public, VAC, version.
        s.Write([0xDA, 0x02, (byte)Math.Min(players, 255), (byte)Math.Min(max, 255), 0, (byte)'d', (byte)'l', 0, 1]);
        s.Write("1.40.9.5\0"u8);
        return s.ToArray();
    }

    public void Dispose() => _udp.Dispose();
}
