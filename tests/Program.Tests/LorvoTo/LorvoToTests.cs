/*
 * Tests the desktop side's backend supervision and launch helpers with injected fakes instead of
 * real processes and timers. BackendRecovery takes a start action, a wait reporter, a scheduler
 * and a clock, so the harness counts starts, records each announced delay, queues retries and
 * moves time by hand. The other classes check strict parsing of the expired-setup argument, the
 * bounded lifecycle log file and the PATH capture's per-source and total limits.
 */
using System.Diagnostics;
using System.Text.Json;

namespace LorvoTo.Tests;

public class BackendRecoveryTests
{
	private sealed class Harness
	{
		public long Now;
		public int Starts;
		public readonly List<TimeSpan?> Waits = new();
		public readonly Queue<Action> Queued = new();
		public readonly BackendRecovery Recovery;

		/// <summary>
		/// Start is counted, each wait recorded, the scheduler only queues the retry for
		/// CrashAndRetry to run, and the clock returns Now as the test sets it.
		/// </summary>
		public Harness() => Recovery = new BackendRecovery(
			() => Starts++, Waits.Add, (_, retry) => Queued.Enqueue(retry), () => Now);

		// The window calls Exited when the backend process ends, then the timer fires the retry.
		public void CrashAndRetry()
		{
			Recovery.Exited();
			if (Queued.Count > 0) Queued.Dequeue()();
		}
	}

	[Fact]
	public void Restarts_with_growing_delays_until_exhausted_then_retries_on_request()
	{
		var h = new Harness();
		h.Recovery.Start();
		// Six crashes give five restarts waiting 1, 2, 5, 10 and 30 s, then a null wait marking
		// that nothing more is scheduled.
		for (var i = 0; i < 6; i++) h.CrashAndRetry();

		Assert.Equal(new TimeSpan?[] {
			TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5),
			TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30), null }, h.Waits);
		// The first start plus five scheduled restarts.
		Assert.Equal(6, h.Starts);
		Assert.True(h.Recovery.Exhausted);

		// Once exhausted, a request starts again and clears Exhausted; a second request while not
		// exhausted starts nothing.
		h.Recovery.RetryIfExhausted();
		Assert.Equal(7, h.Starts);
		Assert.False(h.Recovery.Exhausted);
		h.Recovery.RetryIfExhausted();
		Assert.Equal(7, h.Starts);
	}

	[Fact]
	public void A_long_healthy_run_resets_the_delay()
	{
		var h = new Harness();
		h.Recovery.Start();
		h.CrashAndRetry();
		h.CrashAndRetry();
		// After 60 000 of clock time with no crash, the next delay returns to 1 s instead of going
		// on to 5 s.
		h.Now += 60_000;
		h.CrashAndRetry();
		Assert.Equal(new TimeSpan?[] {
			TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(1) }, h.Waits);
	}

	[Fact]
	public void A_start_that_throws_counts_as_an_exit_and_Stop_drops_the_queued_retry()
	{
		var queued = new List<Action>();
		var starts = 0;
		// A start that throws counts as an exit, so Start alone queues one retry.
		var recovery = new BackendRecovery(
			() => { starts++; throw new InvalidOperationException(); },
			_ => { }, (_, retry) => queued.Add(retry), () => 0);
		recovery.Start();
		Assert.Single(queued);

		// After Stop the queued retry runs without starting anything, and a later Start also
		// starts nothing, so starts stays 1.
		recovery.Stop();
		queued[0]();
		Assert.Equal(1, starts);
		recovery.Start();
		Assert.Equal(1, starts);
	}
}

public class ExpiredSetupLaunchTests
{
	private const string Id = "0f8fad5b-d9cb-469f-a165-70867728950e";

	[Fact]
	public void Only_the_canonical_device_id_is_accepted()
	{
		// Only the exact flag followed by one lower-case, unbraced id and no more arguments
		// parses; anything else yields null.
		Assert.NotNull(ExpiredSetupLaunch.Parse(new[] { "--finish-expired-setup", Id }));
		Assert.Null(ExpiredSetupLaunch.Parse(new[] { "--finish-expired-setup", Id.ToUpperInvariant() }));
		Assert.Null(ExpiredSetupLaunch.Parse(new[] { "--finish-expired-setup", "{" + Id + "}" }));
		Assert.Null(ExpiredSetupLaunch.Parse(new[] { "--background", Id }));
		Assert.Null(ExpiredSetupLaunch.Parse(new[] { "--finish-expired-setup", Id, "--background" }));
	}

	[Fact]
	public void The_id_is_carried_to_the_backend_only_once()
	{
		var launch = ExpiredSetupLaunch.Parse(new[] { "--finish-expired-setup", Id })!;
		var first = new ProcessStartInfo("node");
		var second = new ProcessStartInfo("node");
		// Only the first call appends the flag and id; the second leaves its arguments empty.
		launch.AppendOnce(first);
		launch.AppendOnce(second);
		Assert.Equal(new[] { "--finish-expired-setup", Id }, first.ArgumentList);
		Assert.Empty(second.ArgumentList);
	}
}

public class ConnectionLifecycleLogTests : IDisposable
{
	/// <summary>
	/// Each test gets its own temp folder, removed with its contents on Dispose.
	/// </summary>
	private readonly string folder = Directory.CreateTempSubdirectory().FullName;
	private string LogPath => Path.Combine(folder, "logs", "connection-lifecycle.json");
	public void Dispose() => Directory.Delete(folder, true);

	private List<ConnectionLifecycleLog.Entry> Read() =>
		JsonSerializer.Deserialize<List<ConnectionLifecycleLog.Entry>>(File.ReadAllText(LogPath))!;

	[Fact]
	public void Unknown_kinds_are_dropped_and_the_log_keeps_the_last_64()
	{
		var log = new ConnectionLifecycleLog(LogPath);
		var cycle = Guid.NewGuid();
		// backend_crashed is not an accepted kind, so no file is created.
		log.Record("backend_crashed", cycle);
		Assert.False(File.Exists(LogPath));

		// 70 records keep the last 64, so the oldest kept has i = 6 and the newest i = 69, and no
		// .pending file is left behind.
		for (var i = 0; i < 70; i++) log.Record("restart_scheduled", cycle, retrySeconds: i);
		var entries = Read();
		Assert.Equal(64, entries.Count);
		Assert.Equal(6, entries[0].RetrySeconds);
		Assert.Equal(69, entries[^1].RetrySeconds);
		Assert.All(entries, e => Assert.Equal(cycle, e.CorrelationId));
		Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(LogPath)!, "*.pending"));
	}

	[Fact]
	public void A_damaged_or_oversized_file_restarts_the_log()
	{
		var log = new ConnectionLifecycleLog(LogPath);
		Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
		// Content that is not JSON is replaced by a log holding only the new entry.
		File.WriteAllText(LogPath, "{ not json");
		log.Record("backend_exited", Guid.NewGuid(), exitCode: 3);
		Assert.Equal(3, Assert.Single(Read()).ExitCode);

		// About 129 KiB is more than the log will read, so it also restarts with one entry.
		File.WriteAllText(LogPath, "[" + new string(' ', 129 * 1024) + "]");
		log.Record("backend_started", Guid.NewGuid());
		Assert.Equal("backend_started", Assert.Single(Read()).Event);
	}
}

public class CommandPathSourcesTests
{
	private static JsonElement Capture(Func<EnvironmentVariableTarget, string?> read) =>
		JsonDocument.Parse(CommandPathSources.Capture(read)).RootElement;

	[Fact]
	public void Lists_each_source_and_marks_the_unreadable_ones()
	{
		// Process gives a value, User throws UnauthorizedAccessException and Machine gives null;
		// all three sources are still listed, with empty values where nothing was read, and only
		// user is named unavailable.
		var json = Capture(target => target switch
		{
			EnvironmentVariableTarget.Process => "C:\\bin",
			EnvironmentVariableTarget.User => throw new UnauthorizedAccessException(),
			_ => null
		});
		var sources = json.GetProperty("sources").EnumerateArray()
			.Select(s => s.GetProperty("source").GetString() + "=" + s.GetProperty("value").GetString());
		Assert.Equal(new[] { "process=C:\\bin", "user=", "machine=" }, sources);
		Assert.Equal("user", Assert.Single(json.GetProperty("unavailable").EnumerateArray()).GetString());
		// Other exception types are not absorbed and reach the caller.
		Assert.Throws<InvalidOperationException>(() =>
			CommandPathSources.Capture(_ => throw new InvalidOperationException()));
	}

	[Fact]
	public void An_oversized_source_or_payload_is_replaced_by_its_limit_marker()
	{
		// 32 767 characters or an embedded NUL break a single source's limit; 12 000 in each of
		// three sources passes each source but exceeds the total, while 9 000 each still fits.
		Assert.Equal("source_limit", Capture(_ => new string('a', 32_767)).GetProperty("reason").GetString());
		Assert.Equal("source_limit", Capture(_ => "a\0b").GetProperty("reason").GetString());
		Assert.Equal("carrier_limit", Capture(_ => new string('a', 12_000)).GetProperty("reason").GetString());
		Assert.Equal(3, Capture(_ => new string('a', 9_000)).GetProperty("sources").GetArrayLength());
	}
}
