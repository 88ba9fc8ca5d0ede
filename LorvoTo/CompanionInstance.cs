/*
 * Uses a named mutex to choose one primary instance per prefix. The primary creates two auto-reset
 * named events, and later instances signal one of them to wake it. Listen starts a background
 * thread that waits on both events plus a stop event, and calls reveal with true for attention and
 * false for show. Dispose sets the stop event, waits up to one second for that thread, then
 * releases the mutex held since construction.
 */
using System.Windows;

namespace LorvoTo;

/// <summary>Keeps a single primary companion that later launches can wake.</summary>
public sealed class CompanionInstance : IDisposable
{
    public const string Prefix = @"Local\RBDagent.Companion";
    private readonly Mutex mutex;
    private readonly string prefix;
    private readonly EventWaitHandle? show, attention;
    private readonly ManualResetEvent stopped = new(false);
    private Thread? listener;
    public bool IsPrimary { get; }
    public CompanionInstance(string prefix = Prefix)
    {
        this.prefix = prefix;
        mutex = new Mutex(true, prefix, out bool primary);
        IsPrimary = primary;
        if (primary)
        {
            show = new EventWaitHandle(false, EventResetMode.AutoReset, prefix + ".Show");
            attention = new EventWaitHandle(false, EventResetMode.AutoReset, prefix + ".Attention");
        }
    }

    public bool NotifyExisting(bool background, bool fromApp)
    {
        if (IsPrimary || (background && !fromApp)) return false;
        // Retries 20 times at 50 ms, about one second in all, in case the primary holds the mutex
        // but has not yet created its events.
        for (int i = 0; i < 20; i++)
        {
            try
            {
                using var wake = EventWaitHandle.OpenExisting(
                    prefix + (fromApp ? ".Attention" : ".Show"));
                wake.Set();
                return true;
            }
            catch (WaitHandleCannotBeOpenedException) { Thread.Sleep(50); }
        }
        return false;
    }

    public void Listen(Action<bool> reveal)
    {
        if (!IsPrimary || listener != null) throw new InvalidOperationException(
            "Only the primary companion may listen.");
        listener = new Thread(() => {
            var handles = new WaitHandle[] { show!, attention!, stopped };
            while (true)
            {
                int index = WaitHandle.WaitAny(handles);
                // Index 2 is the stop event, which Dispose sets.
                if (index == 2) break;
                reveal(index == 1);
            }
        }) { IsBackground = true, Name = "RBDagent connection window" };
        listener.Start();
    }

    public void Dispose()
    {
        stopped.Set();
        listener?.Join(1000);
        show?.Dispose(); attention?.Dispose(); stopped.Dispose();
        if (IsPrimary) mutex.ReleaseMutex();
        mutex.Dispose();
    }
}
