/*
 * Stand-ins the core tests talk to: FakeSite answers ApiClient in memory and logs every request,
 * and FakeGameServer answers A2S_INFO on a loopback UDP port, with CS2's challenge first.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Selsatro.Launcher;
using Selsatro.Launcher.Api;

namespace Selsatro.Tests.Core;

/// <summary>One request as the site saw it.</summary>
public sealed record SiteCall(string Method, string Path, string Body, string? Bearer, bool Marked, string Agent, TimeSpan At);

/// <summary>The site's API in memory; <see cref="Answer"/> gives status and JSON body, or throws for "offline".</summary>
public sealed class FakeSite : HttpMessageHandler
{
    readonly Stopwatch _clock = Stopwatch.StartNew();
    readonly List<SiteCall> _calls = new();

    public Func<SiteCall, (int Status, string? Json)> Answer { get; set; } = _ => (404, null);

    public List<SiteCall> Calls { get { lock (_calls) return _calls.ToList(); } }

    /// <summary>An ApiClient on this site, the way the launcher builds one.</summary>
    public ApiClient Client() => new(new Uri("http://127.0.0.1:5000/"), "1.2.3", this);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        await Task.Yield();
        var call = new SiteCall(request.Method.Method, request.RequestUri!.PathAndQuery,
            request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct),
            request.Headers.Authorization?.Parameter, request.Headers.Contains("X-SELSATRO-Request"),
            request.Headers.UserAgent.ToString(), _clock.Elapsed);
        lock (_calls) _calls.Add(call);
        var (status, json) = Answer(call);
        var response = new HttpResponseMessage((HttpStatusCode)status);
        if (json is not null) response.Content = new StringContent(json, Encoding.UTF8, "application/json");
        return response;
    }

    /// <summary>What "the network is down" looks like to ApiClient.</summary>
    public static (int, string?) Offline() => throw new HttpRequestException("offline");
}

/// <summary>A game server on loopback: a bare A2S_INFO gets a challenge, the challenged one the info.</summary>
public sealed class FakeGameServer : IDisposable
{
    static readonly byte[] Nonce = [0x11, 0x22, 0x33, 0x44];
    readonly UdpClient _udp = new(new IPEndPoint(IPAddress.Loopback, 0));
    bool _gone;

    /// <summary>The player count of each answer in turn, the last one repeating.</summary>
    public int[] Fill = [5];
    public int Max = 10;
    /// <summary>Answers with a datagram nobody can read.</summary>
    public bool Garbage;
    public int Challenged;

    public FakeGameServer() => _ = ServeAsync();

    public int Port => ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;
    public string Address => "127.0.0.1:" + Port;

    public static byte[] Info(string name, string map, int players, int max, int bots) =>
        [0xFF, 0xFF, 0xFF, 0xFF, (byte)'I', 17, .. Encoding.UTF8.GetBytes($"{name}\0{map}\0csgo\0Counter-Strike 2\0"),
         0xDA, 0x02, (byte)players, (byte)max, (byte)bots];

    async Task ServeAsync()
    {
        while (!_gone)
        {
            try
            {
                var r = await _udp.ReceiveAsync();
                bool withNonce = r.Buffer.AsSpan().EndsWith(Nonce);
                int n = withNonce ? Interlocked.Increment(ref Challenged) : 0;
                byte[] reply = Garbage ? [0xFF, 0xFF, 0xFF, 0xFF, (byte)'I']
                    : withNonce ? Info("Test", "de_mirage", Fill[Math.Min(n, Fill.Length) - 1], Max, 1)
                    : [0xFF, 0xFF, 0xFF, 0xFF, (byte)'A', .. Nonce];
                await _udp.SendAsync(reply, r.RemoteEndPoint);
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { return; }
        }
    }

    public void Dispose() { _gone = true; _udp.Dispose(); }
}
