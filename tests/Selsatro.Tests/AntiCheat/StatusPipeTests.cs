/*
 * Runs StatusPipe end to end. ServeAsync answers each question with whatever the supplied function
 * returns at that moment, and AskAsync sends the asker's time and reads back one StatusMessage. A
 * missing status, or one older than MaxAge before the asker's time, reads as null. LaunchTests
 * checks that Launch.Arguments and TryParse round-trip a pid and a start time.
 */
using System.Diagnostics;
using Selsatro.AntiCheat;

namespace Selsatro.Tests.AntiCheat;

/// <summary>The pipe name is fixed, so every test that serves or asks on it belongs to this collection.</summary>
[Collection(nameof(StatusPipe))]
public class StatusPipeTests
{
    static readonly DateTimeOffset Now = new(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Questions are asked one after another, so each answer matches one call of current in order.
    /// Cancelling and awaiting the server frees the pipe for the next test, and the 20-second token
    /// bounds a hung server.
    /// </summary>
    static async Task<StatusMessage?[]> AskServed(Func<StatusMessage?> current, int questions)
    {
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var serving = StatusPipe.ServeAsync(current, stop.Token);
        var answers = new StatusMessage?[questions];
        for (var i = 0; i < questions; i++) answers[i] = await StatusPipe.AskAsync(Now, CancellationToken.None, 5000);
        stop.Cancel();
        await serving;
        return answers;
    }

    [Fact]
    public async Task A_status_question_gets_the_served_status_back()
    {
        var status = new StatusMessage("1.4.0",
            [new Finding("hvci_off", CheckResult.Bad), new Finding("iommu_off", CheckResult.Unknown)], "ab12", Now);

        var answer = (await AskServed(() => status, 1))[0];

        Assert.NotNull(answer);
        Assert.Equal(("1.4.0", "ab12", Now), (answer.Version, answer.Hwid, answer.At));
        Assert.Equal(status.Findings, answer.Findings);
    }

    [Fact]
    public async Task No_status_yet_or_a_stale_one_reads_as_no_answer()
    {
        // The first question gets null and the second a message one second past MaxAge; both must
        // read as null, and the empty queue proves current ran once per question.
        var served = new Queue<StatusMessage?>([null, new StatusMessage("1.4.0", [], null, Now - StatusPipe.MaxAge - TimeSpan.FromSeconds(1))]);

        Assert.Equal(new StatusMessage?[] { null, null }, await AskServed(served.Dequeue, 2));
        Assert.Empty(served);
    }

    [Fact]
    public async Task With_nobody_serving_AskAsync_returns_null_after_its_timeout_and_throws_when_cancelled()
    {
        var watch = Stopwatch.StartNew();
        Assert.Null(await StatusPipe.AskAsync(Now, CancellationToken.None, 300));
        // The lower bound shows that AskAsync waited out its 300 ms timeout instead of returning
        // at once.
        Assert.InRange(watch.ElapsedMilliseconds, 250, 5000);

        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => StatusPipe.AskAsync(Now, new CancellationToken(true), 5000));
    }
}

public class LaunchTests
{
    [Fact]
    public void The_checker_reads_back_the_arguments_the_launcher_starts_it_with()
    {
        // Added ticks below a second prove the start time survives at full tick precision and
        // keeps its Utc kind.
        var start = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc).AddTicks(1234567);

        Assert.True(Launch.TryParse(Launch.Arguments(4242, start), out var pid, out var parsed));
        Assert.Equal((4242, start, DateTimeKind.Utc), (pid, parsed, parsed.Kind));
    }

    /// <summary>
    /// The rejected cases are a missing start time, another switch, a negative pid, a non-numeric
    /// tick count, one tick past DateTime.MaxValue (3155378975999999999 ticks) and an extra
    /// argument.
    /// </summary>
    [Theory]
    [InlineData("--anticheat", "12")]
    [InlineData("--update", "12", "5")]
    [InlineData("--anticheat", "-12", "5")]
    [InlineData("--anticheat", "12", "5x")]
    [InlineData("--anticheat", "12", "3155378976000000000")] // past DateTime.MaxValue
    [InlineData("--anticheat", "12", "5", "extra")]
    public void Other_arguments_do_not_start_the_checker(params string[] args) =>
        Assert.False(Launch.TryParse(args, out _, out _));
}
