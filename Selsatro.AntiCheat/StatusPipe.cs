/*
 * The status question between launcher and checker: a current-user named pipe, one UTF-8 JSON
 * line each way. The launcher sends the time it asks at; the checker answers with its latest
 * StatusMessage, or closes the pipe while it has none yet. An answer older than MaxAge counts as
 * none, since the checker's rounds have stopped.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Selsatro.AntiCheat;

public static class StatusPipe
{
    public const string Name = "DalraZoAntiCheat";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>A status whose At is further behind the question than this is stale.</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromSeconds(30);

    private sealed record Question(string Ask, DateTimeOffset At);

    /// <summary>
    /// The checker's status, or null when nobody answers within the timeout, or the answer is
    /// unreadable or stale. Throws only when <paramref name="ct"/> is cancelled.
    /// </summary>
    public static async Task<StatusMessage?> AskAsync(DateTimeOffset now, CancellationToken ct, int timeoutMs)
    {
        using var time = CancellationTokenSource.CreateLinkedTokenSource(ct);
        time.CancelAfter(timeoutMs);
        try
        {
            await using var pipe = new NamedPipeClientStream(".", Name, PipeDirection.InOut,
                PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
            await pipe.ConnectAsync(time.Token);
            await WriteLineAsync(pipe, JsonSerializer.Serialize(new Question("status", now), Json), time.Token);
            var line = await ReadLineAsync(pipe, time.Token);
            var status = line is null ? null : JsonSerializer.Deserialize<StatusMessage>(line, Json);
            return status is not null && now - status.At <= MaxAge ? status : null;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or TimeoutException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Answers every question with <paramref name="current"/>'s status until cancelled.</summary>
    public static async Task ServeAsync(Func<StatusMessage?> current, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await using var pipe = new NamedPipeServerStream(Name, PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte,
                    PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync(ct);
                if (await ReadLineAsync(pipe, ct) is null) continue;
                if (current() is { } status)
                    await WriteLineAsync(pipe, JsonSerializer.Serialize(status, Json), ct);
            }
            catch (OperationCanceledException) { break; }
            catch (IOException)
            {
                // The asker left early; the next question gets a fresh pipe.
            }
        }
    }

    private static async Task WriteLineAsync(Stream pipe, string line, CancellationToken ct)
    {
        await pipe.WriteAsync(Encoding.UTF8.GetBytes(line + "\n"), ct);
        await pipe.FlushAsync(ct);
    }

    private static async Task<string?> ReadLineAsync(Stream pipe, CancellationToken ct)
    {
        var bytes = new List<byte>();
        var one = new byte[1];
        while (await pipe.ReadAsync(one, ct) == 1)
        {
            if (one[0] == (byte)'\n') return Encoding.UTF8.GetString(bytes.ToArray());
            bytes.Add(one[0]);
        }
        return bytes.Count > 0 ? Encoding.UTF8.GetString(bytes.ToArray()) : null;
    }
}
