/*
 * Restarts a backend through the supplied start callback after each exit, waiting 1, 2, 5, 10 and
 * then 30 seconds, and reports each wait through the waiting callback, or null when no attempts
 * remain. The running and scheduled flags allow only one start or pending timer at a time. A
 * generation counter makes a timer do nothing once Stop has run or a newer schedule has replaced
 * it.
 */
namespace LorvoTo;

/// <summary>Supervises the account-independent backend without closing the app.</summary>
public sealed class BackendRecovery
{
    private static readonly int[] Delays = { 1, 2, 5, 10, 30 };
    private readonly Action start;
    private readonly Action<TimeSpan?> waiting;
    private readonly Action<TimeSpan, Action> schedule;
    private readonly Func<long> clock;
    private bool stopped, running, scheduled;
    private int attempts, generation;
    private long startedAt;

    public bool Exhausted => !stopped && !running && !scheduled && attempts >= Delays.Length;

    public BackendRecovery(
        Action start,
        Action<TimeSpan?> waiting,
        Action<TimeSpan, Action> schedule,
        Func<long>? clock = null)
    {
        this.start = start;
        this.waiting = waiting;
        this.schedule = schedule;
        this.clock = clock ?? (() => Environment.TickCount64);
    }

    public void Start()
    {
        if (stopped || running || scheduled) return;
        running = true; startedAt = clock();
        // A start that throws is handled as an immediate exit, so it enters the retry schedule.
        try { start(); } catch { Exited(); }
    }

    /// <summary>Resets the attempt count when the process stayed up for 60 seconds.</summary>
    public void Exited()
    {
        if (stopped || !running) return;
        running = false;
        // A run of 60 seconds or more resets the sequence to its 1-second delay.
        if (clock() - startedAt >= 60_000) attempts = 0;
        if (attempts >= Delays.Length) { waiting(null); return; }

        var delay = TimeSpan.FromSeconds(Delays[attempts++]);
        scheduled = true; int current = ++generation;
        waiting(delay);
        schedule(delay, () => {
            if (stopped || current != generation || !scheduled) return;
            scheduled = false; Start();
        });
    }

    /// <summary>Available to an explicit recovery command after six attempts.</summary>
    public void RetryIfExhausted()
    {
        if (!Exhausted) return;
        attempts = 0; Start();
    }

    public void Stop()
    {
        stopped = true; scheduled = false; generation++;
    }
}
