/*
 * Counts injected mouse and keyboard events while the game is in the foreground, using global
 * low-level hooks on a dedicated background thread. That thread installs both hooks, signals
 * _ready, and then pumps messages until Dispose posts WM_QUIT. After that it unhooks. Drain hands
 * the counts to InputScanner and sets which pid counts as the game. Start must run before Running
 * can become true.
 */
using System.Runtime.InteropServices;
using Selsatro.AntiCheat.Layer2;

namespace Selsatro.AntiCheat.Service.Windows;
public sealed class InputWatcher : IDisposable
{
    private const uint WmQuit = 0x0012;

    // Offsets of the flags field in the low-level hook structs.
    private const int MouseFlagsOffset = 12;  // MSLLHOOKSTRUCT.flags
    private const int KeyFlagsOffset = 8;     // KBDLLHOOKSTRUCT.flags
    private const int MouseInjected = 0x01 | 0x02;  // LLMHF_INJECTED | LLMHF_LOWER_IL_INJECTED
    private const int KeyInjected = 0x10 | 0x02;    // LLKHF_INJECTED | LLKHF_LOWER_IL_INJECTED

    /// <summary>
    /// The hook delegates are kept in fields so they stay alive while native code holds pointers to
    /// them.
    /// </summary>
    private readonly Win32.HookProc _mouse;
    private readonly Win32.HookProc _keyboard;
    private readonly ManualResetEventSlim _ready = new();

    private Thread? _thread;
    private uint _threadId;
    private int _gamePid;
    /// <summary>
    /// These are incremented on the hook thread and swapped out by Drain, so every access goes
    /// through Interlocked.
    /// </summary>
    private int _mouseEvents, _keyEvents;

    public InputWatcher()
    {
        _mouse = (code, w, l) =>
        {
            // A negative code must be passed on untouched. An event counts only when either
            // injected bit is set in its flags, for example keyboard flags 0x10. Every event is
            // still passed on to the next hook, so input is never blocked.
            if (code >= 0 && (Marshal.ReadInt32(l, MouseFlagsOffset) & MouseInjected) != 0 && InGame())
                Interlocked.Increment(ref _mouseEvents);
            return Win32.CallNextHookEx(IntPtr.Zero, code, w, l);
        };
        _keyboard = (code, w, l) =>
        {
            if (code >= 0 && (Marshal.ReadInt32(l, KeyFlagsOffset) & KeyInjected) != 0 && InGame())
                Interlocked.Increment(ref _keyEvents);
            return Win32.CallNextHookEx(IntPtr.Zero, code, w, l);
        };
    }

    /// <summary>True only once both hooks are installed. While it is false, <see cref="InputScanner"/> reports nothing
    /// rather than read that as 'nothing was sent'.</summary>
    public bool Running { get; private set; }

    /// <summary>
    /// While _gamePid is 0, which holds before the first Drain and after Dispose, nothing is
    /// counted.
    /// </summary>
    private bool InGame() => _gamePid != 0 && Win32.ForegroundPid() == _gamePid;

    public void Start()
    {
        // A second Start call does nothing.
        if (_thread != null) return;

        _thread = new Thread(Loop) { IsBackground = true, Name = "selsatro-input-watch" };
        _thread.Start();

        // A hook with no message loop behind it is dead from the start, and that has to be visible before a scan is trusted.
        _ready.Wait(TimeSpan.FromSeconds(3));
    }

    private void Loop()
    {
        // The thread's own id is what WM_QUIT is posted to; PostThreadMessage needs it from the dispose path.
        _threadId = Win32.GetCurrentThreadId();

        var module = Win32.GetModuleHandleW(null);
        // With the process module handle and a thread id of 0, these are global low-level hooks.
        // Their callbacks run on this thread, which is why it has to pump messages below.
        var mouse = Win32.SetWindowsHookExW(Win32.WhMouseLl, _mouse, module, 0);
        var keyboard = Win32.SetWindowsHookExW(Win32.WhKeyboardLl, _keyboard, module, 0);

        // Either hook can fail to install. Running therefore has to look at both handles,
        // or a keyboard that never arms reads as "nothing was typed".
        Running = mouse != IntPtr.Zero && keyboard != IntPtr.Zero;

        _ready.Set();
        // If either hook failed, no loop runs; any installed hook is removed at once and Running
        // stays false.
        if (Running)
            while (Win32.GetMessageW(out _, IntPtr.Zero, 0, 0) > 0) { }   // a return value <= 0 is WM_QUIT or an error

        if (mouse != IntPtr.Zero) Win32.UnhookWindowsHookEx(mouse);
        if (keyboard != IntPtr.Zero) Win32.UnhookWindowsHookEx(keyboard);
        Running = false;
    }

    /// <summary>Returns and zeroes the counts accumulated since the last call, and records which process counted as the game.</summary>
    public (int Mouse, int Keyboard) Drain(int gamePid)
    {
        // The pid set here takes effect for the next interval; the counts returned were gathered
        // under the previous value.
        _gamePid = gamePid;
        return (Interlocked.Exchange(ref _mouseEvents, 0), Interlocked.Exchange(ref _keyEvents, 0));
    }

    public void Dispose()
    {
        _gamePid = 0;
        if (_thread is null) return;

        // WM_QUIT makes GetMessageW return 0, which ends the pump so the hooks are removed on
        // their own thread.
        Win32.PostThreadMessageW(_threadId, WmQuit, IntPtr.Zero, IntPtr.Zero);
        // The wait is bounded to 2 seconds so disposal cannot hang on a stuck hook thread.
        _thread.Join(TimeSpan.FromSeconds(2));
        _thread = null;
        _ready.Dispose();
    }
}
