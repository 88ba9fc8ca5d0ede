/*
 * Read starts the listener on its first call and then returns the shared counter that the hook
 * callback bumps from the listener thread. Start waits on a ready signal until the listener has
 * tried both hooks, then either keeps the thread or joins it and throws. Close posts Quit to that
 * thread, whose loop then ends and unhooks.
 */
using System.Runtime.InteropServices;

namespace DraraRa;

/// <summary>
/// Counts keyboard and mouse input on the desktop through low-level hooks, so the epoch that
/// inspect reports changes whenever the user gives input between two observations. The hooks are
/// set on first use, on a thread of their own that pumps their messages, and removed by Close.
/// </summary>
internal static class DesktopInputEpoch
{
    private const int KeyboardLowLevel = 13, MouseLowLevel = 14;
    private const uint Quit = 0x12;

    /// <summary>
    /// Matches the message record that GetMessageW and PeekMessageW fill; only its size and layout
    /// matter, since no field is read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Message
    {
        internal nint Window;
        internal uint Id;
        internal nint WParam, LParam;
        internal uint Time;
        internal int X, Y;
        internal uint Private;
    }

    private delegate nint HookProc(int code, nint wParam, nint lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookExW(int type, HookProc callback, nint module, uint thread);
    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);
    [DllImport("user32.dll")]
    private static extern int GetMessageW(out Message message, nint window, uint first, uint last);
    [DllImport("user32.dll")]
    private static extern bool PeekMessageW(out Message message, nint window, uint first, uint last, uint remove);
    [DllImport("user32.dll")]
    private static extern bool PostThreadMessageW(uint thread, uint message, nint wParam, nint lParam);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandleW(string? name);

    /// <summary>
    /// Held in a static field so the delegate stays reachable for as long as native code may call
    /// it.
    /// </summary>
    private static readonly HookProc Count = (code, wParam, lParam) =>
    {
        if (code >= 0) Interlocked.Increment(ref epoch);
        return CallNextHookEx(0, code, wParam, lParam);
    };
    /// <summary>
    /// Only grows; Interlocked is used because the callback runs on the listener thread while Read
    /// runs elsewhere.
    /// </summary>
    private static long epoch;
    private static Thread? listener;
    private static uint listenerThread;

    internal static long Read()
    {
        if (listener is null) Start();
        return Interlocked.Read(ref epoch);
    }

    private static void Start()
    {
        using var ready = new ManualResetEventSlim();
        bool hooked = false;
        var thread = new Thread(() =>
        {
            listenerThread = Native.GetCurrentThreadId();
            nint module = GetModuleHandleW(null);
            nint keyboard = SetWindowsHookExW(KeyboardLowLevel, Count, module, 0);
            nint mouse = SetWindowsHookExW(MouseLowLevel, Count, module, 0);
            // If either hook failed, the loop is skipped and any hook that did succeed is removed
            // before the thread exits.
            hooked = keyboard != 0 && mouse != 0;
            // Peeking creates the thread's queue, so Close can post to it once Start returns.
            PeekMessageW(out _, 0, 0, 0, 0);
            ready.Set();
            if (hooked)
                while (GetMessageW(out _, 0, 0, 0) > 0) { }
            if (keyboard != 0) UnhookWindowsHookEx(keyboard);
            if (mouse != 0) UnhookWindowsHookEx(mouse);
        }) { IsBackground = true, Name = "input epoch" };
        thread.Start();
        ready.Wait();
        if (!hooked)
        {
            thread.Join();
            throw new GuardFault("input_epoch_unavailable");
        }
        // Set only on success, so a failed start is retried on the next Read.
        listener = thread;
    }

    internal static void Close()
    {
        if (listener is null) return;
        PostThreadMessageW(listenerThread, Quit, 0, 0);
        // Joining ensures both hooks are removed before Close returns.
        listener.Join();
        listener = null;
    }
}
