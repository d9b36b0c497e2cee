/*
 * Queueing for a full server through QueueService, asking a loopback A2S responder and joining
 * through an injected connect (no Steam). Its intervals are fixed (3 s between looks, 20 misses
 * before Unreachable, 30 minutes before GaveUp), so the Unreachable and GaveUp ends cannot be
 * reached in bounded time here; the join, a refused join, cancelling and HasRoom are tested.
 */
using Selsatro.Launcher.Api;
using Selsatro.Launcher.Game;
using Selsatro.Launcher.Net;

namespace Selsatro.Tests.Core;

public sealed class QueueServiceTests
{
    static PublicServer Server(string address) =>
        new(Guid.NewGuid(), "Public 1", ServerKind.Public, "de_mirage", 10, 10, true, false, address);

    static async Task<List<QueueState>> RunAsync(QueueService queue, Func<List<QueueState>, bool> done)
    {
        var states = new List<QueueState>();
        var end = new TaskCompletionSource();
        queue.Changed += (_, _) =>
        {
            lock (states)
            {
                if (states.Count == 0 || states[^1] != queue.State) states.Add(queue.State);
                if (done(states)) end.TrySetResult();
            }
        };
        await end.Task.WaitAsync(TimeSpan.FromSeconds(10));
        return states;
    }

    [Fact]
    public async Task FullServer_IsWatchedUntilASlotStaysFree_ThenJoined()
    {
        // A slot opens and is taken again before the re-check; the next one stays open.
        using var game = new FakeGameServer { Fill = [9, 10, 9, 9] };
        var server = Server(game.Address);
        var queue = new QueueService();
        int joins = 0;
        var run = RunAsync(queue, s => s[^1] == QueueState.Connected);

        queue.Start(server, connect: s => s == server && ++joins > 0);
        var states = await run;

        Assert.Equal([QueueState.Waiting, QueueState.Connecting, QueueState.Connected], states);
        Assert.Equal((1, 4), (joins, game.Challenged));
        Assert.Equal((9, 10, false), (queue.LastPlayers, queue.LastMax, queue.Active));
    }

    [Fact]
    public async Task JoinRefusedBySteam_EndsCancelled()
    {
        var queue = new QueueService();
        var run = RunAsync(queue, s => s.Count == 3);

        queue.Start(Server("127.0.0.1:27015"), connect: _ => false,
            query: (_, _, _) => Task.FromResult<A2sInfo?>(new("s", "m", 9, 10, 0, 5)));

        Assert.Equal([QueueState.Waiting, QueueState.Connecting, QueueState.Cancelled], await run);
    }

    [Fact]
    public async Task Cancel_StopsTheWatch_AndABadAddressStartsNone()
    {
        var queue = new QueueService();
        int asked = 0;
        queue.Start(Server("127.0.0.1:27015"), connect: _ => throw new InvalidOperationException(),
            query: (_, _, _) => { asked++; return Task.FromResult<A2sInfo?>(null); });

        queue.Cancel();
        await Task.Delay(100);

        Assert.Equal((QueueState.Cancelled, false, 1), (queue.State, queue.Active, asked));
        queue.Start(Server("no port"));
        Assert.Equal((QueueState.Cancelled, false), (queue.State, queue.Active));
    }

    [Theory]
    [InlineData(9, 10, true)]
    [InlineData(10, 10, false)]
    [InlineData(11, 10, false)]
    [InlineData(0, 0, false)]
    public void HasRoom_NeedsAKnownCapacityAboveThePlayers(int players, int max, bool room)
    {
        Assert.Equal(room, QueueService.HasRoom(new A2sInfo("s", "m", players, max, 0, 1)));
        Assert.False(QueueService.HasRoom(null));
    }
}
