/*
 * Lets one launcher per session act. Claim creates a named mutex and reports whether this process
 * created it. A later process uses Send to write its link to a named pipe with the same name, and
 * the first process's Listen loop reads each link and hands it to a callback. Both pipe ends are
 * limited to the current user, and Dispose stops the loop and releases the mutex.
 */
using System.IO.Pipes;
using System.Text;

namespace Selsatro.Launcher.Ui;

/// <summary>
/// One launcher at a time: the second launch hands its link to the live one instead of
/// opening a window that no one listens to, then leaves.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    private const string Name = "DalraZoLauncher";
    private readonly CancellationTokenSource _stop = new();
    private Mutex? _mutex;

    /// <summary>
    /// Claim
    /// </summary>
    public bool Claim()
    {
        // Asks to own the mutex at creation; first is true only when this call created it, and the
        // Local\ prefix scopes the name to the current session. Keeping the mutex in a field holds
        // it until Dispose.
        _mutex = new Mutex(true, @"Local\" + Name, out var first);
        return first;
    }

    /// <summary>
    /// Send
    /// </summary>
    public void Send(string link)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", Name, PipeDirection.Out,
                PipeOptions.CurrentUserOnly);
            // Waits at most 2000 ms for a listener. Timeouts and I/O or access failures are only
            // logged, so callers never see them.
            pipe.Connect(2000);
            // Links are cut to their first 200 characters before being encoded as UTF-8.
            var bytes = Encoding.UTF8.GetBytes(link.Length > 200 ? link[..200] : link);
            pipe.Write(bytes);
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
        {
            Log.Warn("couldn't reach the running launcher", ex);
        }
    }

    /// <summary>
    /// Listen
    /// </summary>
    public void Listen(Action<string> onLink) => Task.Run(async () =>
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                // Each pass creates one server instance, waits for a client, reads once, then
                // disposes the pipe and loops for the next sender.
                await using var pipe = new NamedPipeServerStream(Name, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync(_stop.Token);
                var buffer = new byte[256];
                // A single read of at most 256 bytes. The trimmed text goes to onLink on a
                // thread-pool thread, not the UI thread.
                var n = await pipe.ReadAsync(buffer, _stop.Token);
                onLink(Encoding.UTF8.GetString(buffer, 0, n).Trim());
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                           or ObjectDisposedException or InvalidOperationException)
            {
                Log.Warn("pipe", ex);
                // The 500 ms wait after a logged failure keeps a repeating error from spinning.
                await Task.Delay(500);
            }
        }
    });

    /// <summary>
    /// Dispose
    /// </summary>
    public void Dispose()
    {
        _stop.Cancel();
        // ReleaseMutex throws ApplicationException when this thread does not own the mutex, as in
        // an instance whose Claim returned false; that case is ignored.
        try { _mutex?.ReleaseMutex(); } catch (ApplicationException) { }
        _mutex?.Dispose();
    }
}
