/*
 * Exercises the launcher's file-backed and companion services against real temporary folders:
 * question alerts and their delivery log, companion setup states and replies, package address and
 * archive checks, the update receipt and the pending browser sign-out. Every test class derives
 * from TemporaryFolder, which creates a fresh temp directory when it is constructed and deletes it
 * recursively on Dispose. Because xUnit builds a new instance for each test and disposes it
 * afterwards, each test gets its own folder. Helpers write text files and zip archives inside that
 * folder, and Sha gives the lowercase hex SHA-256 that configs are compared against.
 */
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZenveMex.Services;
using ZenveMex.Settings;

namespace ZenveMex.Tests;

/// <summary>
/// Base for tests that need disk space; subclasses reach the folder through the protected members
/// only.
/// </summary>
public class TemporaryFolder : IDisposable
{
	/// <summary>
	/// Evaluated once per instance, so two tests never share a directory even when they run in
	/// parallel.
	/// </summary>
	protected readonly string Folder = Directory.CreateTempSubdirectory().FullName;
	/// <summary>
	/// Recursive delete removes everything a test wrote, including extracted archives and nested
	/// state folders.
	/// </summary>
	public void Dispose() => Directory.Delete(Folder, true);

	/// <summary>
	/// Lowercases Convert.ToHexString's uppercase output, giving the 64-character form the config
	/// digests use.
	/// </summary>
	protected static string Sha(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

	protected string Write(string relative, string text)
	{
		var path = Path.Combine(Folder, relative);
		// Creates missing parent folders so callers can pass nested relative paths such as
		// "app/companion.json".
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		File.WriteAllText(path, text);
		return path;
	}

	/// <summary>
	/// Entry names go into the archive exactly as given, so names like "../slip" or "a//b" reach
	/// the extractor unchanged.
	/// </summary>
	protected string Zip(string name, params (string Path, string Text)[] entries)
	{
		var zip = Path.Combine(Folder, name);
		using var archive = ZipFile.Open(zip, ZipArchiveMode.Create);
		foreach (var (path, text) in entries)
		{
			// Each entry stream is disposed before the next CreateEntry, because an archive in
			// Create mode can have only one entry open for writing.
			using var stream = archive.CreateEntry(path).Open();
			stream.Write(Encoding.UTF8.GetBytes(text));
		}
		// The using declaration disposes the archive when the method returns, so the file is
		// complete before the caller opens it.
		return zip;
	}
}

public class AgentQuestionAlertTests : TemporaryFolder
{
	private static readonly LauncherConfig Desk = new() { TelbetecAgentUrl = "https://desk.example/agent" };
	private const string Page = "https://desk.example/agent/apps/agent-next";
	/// <summary>
	/// Lowercase "D"-format GUIDs; the parser tests expect an uppercased id to be refused.
	/// </summary>
	private const string Task1 = "0f8fad5b-d9cb-469f-a165-70867728950e", Question = "6b29fc40-ca47-1067-b31d-00dd010662da";

	/// <summary>
	/// Builds the exact message JSON by hand; extra text goes just before the closing brace so
	/// tests can add an unexpected field.
	/// </summary>
	private static string Message(string profile = "alice", string question = Question, string extra = "") =>
		$"{{\"type\":\"rbdagent.question\",\"profile\":\"{profile}\",\"taskId\":\"{Task1}\",\"questionId\":\"{question}\"{extra}}}";

	[Fact]
	public void A_new_question_is_noticed_once_per_identity_generation_and_each_step_is_logged()
	{
		// The log writes a JSON array to this file, which the end of the test reads back.
		var log = new AgentNotificationDiagnostics(Path.Combine(Folder, "delivery.json"));
		var alerts = new AgentQuestionAlerts();
		var json = Message("Alice");
		// DiagnosticId reads the question id from the raw message before any trust checks.
		Assert.Equal(Question, AgentQuestionAlerts.DiagnosticId(json));
		// A message naming "Alice" is accepted for the signed-in "alice", and the notice keeps the
		// message's spelling.
		var notice = AgentQuestionAlerts.Parse(Desk, Page, "https://desk.example/agent/go", json, "alice")!;
		Assert.Equal(new AgentQuestionNotice("Alice", Task1, Question), notice);
		Assert.True(alerts.IsNew(notice, 1));
		// The same notice in the same generation is not new again, but a new generation makes it
		// new once more.
		Assert.False(alerts.IsNew(notice, 1));
		Assert.True(alerts.IsNew(notice, 2));
		// After 101 other question ids in generation 2, the original notice counts as new again,
		// so the set of remembered ids is bounded.
		for (var i = 0; i < 101; i++)
			alerts.IsNew(notice with { QuestionId = Guid.NewGuid().ToString("D") }, 2);
		Assert.True(alerts.IsNew(notice, 2));

		// "spoken" adds no entry, and neither does the uppercased id on the last call, so the log
		// holds four stages in order.
		foreach (var stage in new[] { "received", "requested", "shown", "spoken", "clicked" }) log.Record(stage, Question);
		log.Record("clicked", Question.ToUpperInvariant());
		var entries = JsonSerializer.Deserialize<AgentNotificationDiagnostics.Entry[]>(File.ReadAllText(Path.Combine(Folder, "delivery.json")))!;
		Assert.Equal(new[] { "received", "requested", "shown", "clicked" }, entries.Select(e => e.Stage));
	}

	[Fact]
	public void Question_messages_past_their_limits_are_dropped()
	{
		// Each call breaks one rule and expects null: no signed-in profile, a different profile,
		// an extra field, an uppercased id, or 600 bytes of padding.
		Assert.Null(AgentQuestionAlerts.Parse(Desk, Page, Page, Message(), null));
		Assert.Null(AgentQuestionAlerts.Parse(Desk, Page, Page, Message("bob"), "alice"));
		Assert.Null(AgentQuestionAlerts.Parse(Desk, Page, Page, Message(extra: ",\"x\":1"), "alice"));
		Assert.Null(AgentQuestionAlerts.Parse(Desk, Page, Page, Message(question: Question.ToUpperInvariant()), "alice"));
		Assert.Null(AgentQuestionAlerts.Parse(Desk, Page, Page, Message() + new string(' ', 600), "alice"));
		// The second URL must be the agent app page and the third must use https; either mismatch
		// drops the message.
		Assert.Null(AgentQuestionAlerts.Parse(Desk, "https://desk.example/agent/apps/other", Page, Message(), "alice"));
		Assert.Null(AgentQuestionAlerts.Parse(Desk, Page, "http://desk.example/agent/apps/agent-next", Message(), "alice"));
		// A companion-type message yields no diagnostic id, so only question messages are logged.
		Assert.Null(AgentQuestionAlerts.DiagnosticId(Message().Replace("rbdagent.question", "rbdagent.companion")));
	}
}

public class AgentCompanionSetupTests : TemporaryFolder
{
	/// <summary>
	/// The shared repair text the setup shows and reports whenever the companion cannot be used.
	/// </summary>
	private const string Repair = "Computer access needs repair. Check your connection and choose Connect this computer to retry.";

	/// <summary>An installed companion at a path of its own, as a local override names one.</summary>
	private LauncherConfig Installed(bool runningOnly = false)
	{
		// The executable is a shell script that exits with code 0 at once.
		var exe = Write("app/RBDagentCompanion.exe", "#!/bin/sh\nexit 0\n");
		// Owner read, write and execute bits let it be launched on Unix.
		File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
		var settings = Write("app/companion.json", "{}");
		return new LauncherConfig
		{
			AgentCompanionPath = exe,
			AgentCompanionSha256 = Sha(File.ReadAllBytes(exe)),
			AgentCompanionConfigSha256 = Sha(File.ReadAllBytes(settings)),
			AgentCompanionRunningOnly = runningOnly,
		};
	}

	[Fact]
	public async Task The_app_s_setup_starts_an_installed_companion_quietly_and_opens_it_on_request()
	{
		var reports = new List<string>();
		// A setup built from a config: the installed, matching digests give the quiet starting
		// status and no reports.
		var setup = AgentCompanionSetup.For(Installed(), reports.Add, CancellationToken.None);
		await setup.PrepareAtStartup();
		Assert.Equal("Computer connection is starting.", setup.Status);
		Assert.Empty(reports);
		// RequestOpen's callback decides the outcome here: true opens setup, false gives the
		// closed reply.
		Assert.Equal((true, "Computer setup is opening. Review access and confirm your account there."), setup.RequestOpen(() => true));
		Assert.Equal((false, "Computer setup is closed."), setup.RequestOpen(() => false));

		// With AgentCompanionRunningOnly set, opening is refused with the repair text.
		var pending = AgentCompanionSetup.For(Installed(runningOnly: true), reports.Add, CancellationToken.None);
		Assert.Equal((false, Repair), pending.RequestOpen(() => true));
		File.AppendAllText(Path.Combine(Folder, "app", "companion.json"), " ");
		// Installed() rewrites companion.json, then the recorded config digest is replaced so it
		// no longer matches the file's SHA-256, and startup ends in repair.
		var changed = AgentCompanionSetup.For(Installed() with { AgentCompanionConfigSha256 = new string('0', 64) }, reports.Add, CancellationToken.None);
		await changed.PrepareAtStartup();
		Assert.Equal(Repair, changed.Status);

		// The shipped settings alone, with no override file, also give the repair reply.
		var shipped = AgentCompanionSetup.For(LauncherConfig.Load(localOverride: Path.Combine(Folder, "none.json")), reports.Add, CancellationToken.None);
		Assert.Equal((false, Repair), shipped.RequestOpen(() => true));
	}

	[Fact]
	public async Task Requests_during_a_preparation_join_it_and_open_when_it_finishes()
	{
		var download = new TaskCompletionSource<bool>();
		int installs = 0, opens = 0;
		var ready = false;
		var reports = new List<string>();
		// The constructor's delegates are driven by local flags: readiness, whether install may
		// run, the install task, the open action, the quiet status, the report sink and the stop
		// token.
		var setup = new AgentCompanionSetup(() => ready, () => true,
			_ => { installs++; return download.Task; },
			() => { opens++; return (true, "opened"); }, () => "quiet", reports.Add, CancellationToken.None);

		var startup = setup.PrepareAtStartup();
		// A second call while preparation runs returns the same task rather than starting another
		// install.
		Assert.Same(startup, setup.PrepareAtStartup());
		var reply = setup.RequestOpen(() => true);
		Assert.Equal((false, "Preparing computer access. Setup will open when the download finishes."), reply);
		// WaitForOpen takes the preparing reply and finishes once the pending download completes.
		var opened = setup.WaitForOpen(reply);
		ready = true;
		download.SetResult(true);
		Assert.Equal((true, "opened"), await opened);
		// One install and one open: the waiting request reuses the startup preparation.
		Assert.Equal((1, 1), (installs, opens));
		Assert.Equal("opened", setup.Status);
	}

	[Fact]
	public async Task A_failed_install_asks_for_repair_and_a_running_companion_leaves_the_update_pending()
	{
		var reports = new List<string>();
		// Install is not allowed here, so startup goes straight to repair.
		var cannot = new AgentCompanionSetup(() => false, () => false, _ => Task.FromResult(true),
			() => (true, "opened"), () => "quiet", reports.Add, CancellationToken.None);
		await cannot.PrepareAtStartup();
		Assert.Equal(Repair, cannot.Status);

		var unready = new AgentCompanionSetup(() => false, () => true, _ => Task.FromResult(true),
			() => (true, "opened"), () => "quiet", reports.Add, CancellationToken.None);
		// Install succeeds but readiness stays false, so the awaited open resolves to the repair
		// reply.
		Assert.Equal((false, Repair), await unready.WaitForOpen(unready.RequestOpen(() => true)));

		var update = new CompanionUpdatePendingException();
		var busy = new AgentCompanionSetup(() => false, () => true, _ => Task.FromException<bool>(update),
			() => (true, "opened"), () => "quiet", reports.Add, CancellationToken.None);
		// The install task is already faulted, so RequestOpen returns the exception's message at
		// once, and it becomes the status.
		Assert.Equal((false, update.Message), busy.RequestOpen(() => true));
		Assert.Equal(update.Message, busy.Status);

		using var stopped = new CancellationTokenSource();
		stopped.Cancel();
		// The token is already cancelled, so the request gets the closed reply and reports
		// nothing.
		var closed = new AgentCompanionSetup(() => true, () => true, _ => Task.FromResult(true),
			() => (true, "opened"), () => "quiet", reports.Add, stopped.Token);
		Assert.Equal((false, "Computer setup is closed."), closed.RequestOpen(() => true));
		// Reports in order: repair from cannot, preparing then repair from unready, preparing then
		// the pending-update message from busy.
		Assert.Equal(new[] { Repair, "Preparing the computer connection. The first download can take a few minutes.", Repair,
			"Preparing the computer connection. The first download can take a few minutes.", update.Message }, reports);
	}
}

public class AgentCompanionPackageTests : TemporaryFolder
{
	[Fact]
	public void Only_the_exact_public_package_address_is_allowed()
	{
		var url = AgentCompanionPackage.PackageUrl.AbsoluteUri;
		Assert.True(AgentCompanionPackage.AllowedPackage(url));
		// Each variant changes one part of the address (scheme, user info, port, host, query,
		// fragment, file name) or is not a URL at all, and each must be refused.
		foreach (var other in new[] { url.Replace("https://", "http://"), url.Replace("https://", "https://user@"),
			url.Replace(".example/", ".example:444/"), url.Replace(".example/", ".example.evil/"), url + "?v=2", url + "#x",
			url.Replace(".zip", "-old.zip"), "not a url" })
			Assert.False(AgentCompanionPackage.AllowedPackage(other), other);
	}

	[Fact]
	public void Archive_names_that_leave_or_bend_the_root_are_refused()
	{
		// A doubled slash collapses, so "device//backend.mjs" maps under the root as
		// device/backend.mjs.
		Assert.Equal(Path.Combine(Folder, "device", "backend.mjs"), AgentCompanionPackage.SafeEntryTarget(Folder, "device//backend.mjs"));
		// Refused names: parent steps, rooted paths, a backslash, a colon, "." segments, a segment
		// ending in a dot, trailing space, empty, and a 241-character name.
		foreach (var name in new[] { "../x", "device/../../x", "/etc/x", "\\x", "a:b", "a/./b", "dir./x", "x ", "", new string('a', 241) })
			Assert.Throws<InvalidOperationException>(() => AgentCompanionPackage.SafeEntryTarget(Folder, name));
	}

	[Fact]
	public void Extraction_refuses_empty_oversized_escaping_and_colliding_archives()
	{
		AgentCompanionPackage.ExtractBounded(Zip("good.zip", ("device/backend.mjs", "ok"), ("companion.json", "{}")), Path.Combine(Folder, "good"));
		Assert.Equal("ok", File.ReadAllText(Path.Combine(Folder, "good", "device", "backend.mjs")));

		Assert.Throws<InvalidOperationException>(() => AgentCompanionPackage.ExtractBounded(Zip("empty.zip"), Path.Combine(Folder, "e")));
		// A 9-byte limit with two 5-byte entries totals 10, so extraction throws.
		Assert.Throws<InvalidOperationException>(() => AgentCompanionPackage.ExtractBounded(Zip("big.zip", ("a", "12345"), ("b", "12345")), Path.Combine(Folder, "b"), 9));
		Assert.Throws<InvalidOperationException>(() => AgentCompanionPackage.ExtractBounded(Zip("slip.zip", ("../slip", "x")), Path.Combine(Folder, "s")));
		// The escaping entry is refused before anything lands outside the target folder.
		Assert.False(File.Exists(Path.Combine(Folder, "slip")));
		// "a//b" resolves to the same file as "a/b"; the second write fails with IOException and
		// the first entry's "1" remains.
		Assert.Throws<IOException>(() => AgentCompanionPackage.ExtractBounded(Zip("twice.zip", ("a/b", "1"), ("a//b", "2")), Path.Combine(Folder, "t")));
		Assert.Equal("1", File.ReadAllText(Path.Combine(Folder, "t", "a", "b")));
	}

	[Fact]
	public void A_companion_outside_the_public_location_keeps_its_config_without_asking_what_runs()
	{
		var config = LauncherConfig.Load(localOverride: Path.Combine(Folder, "none.json"));
		var asked = new List<string>();
		// For both configs the same instance is returned and the callback is never invoked.
		Assert.Same(config, AgentCompanionPackage.RunningConfiguration(config, path => { asked.Add(path); return false; }));
		var elsewhere = config with { AgentCompanionPath = Path.Combine(Folder, "RBDagentCompanion.exe") };
		Assert.Same(elsewhere, AgentCompanionPackage.RunningConfiguration(elsewhere, path => { asked.Add(path); return true; }));
		Assert.Empty(asked);
	}
}

public class AppStateRoundTripTests : TemporaryFolder
{
	[Fact]
	public void The_update_receipt_round_trips_valid_progress_only()
	{
		var path = Path.Combine(Folder, "update", "progress.json");
		var receipt = new AppUpdateReceipt(path);
		// No file yet, so Read returns null instead of throwing.
		Assert.Null(receipt.Read());
		receipt.Write(new AppUpdateProgress("downloading", "1.4.2", 40));
		Assert.Equal("Downloading RBDapp 1.4.2… 40%", receipt.Read()!.Description);
		// A percent over 100, an unknown phase and the "staged" entry with version "next" are all
		// refused, leaving the 40% receipt in place.
		receipt.Write(new AppUpdateProgress("downloading", "1.4.2", 101));
		receipt.Write(new AppUpdateProgress("exploding", null, 0));
		receipt.Write(new AppUpdateProgress("staged", "next", 100));
		Assert.Equal(new AppUpdateProgress("downloading", "1.4.2", 40), receipt.Read());
		// One file remains in the folder, so writing leaves no extra files behind.
		Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!));

		// Written directly to bypass Write's checks; Read refuses a percent of -1 and damaged JSON
		// alike.
		File.WriteAllText(path, "{\"Phase\":\"applying\",\"Version\":\"2.0\",\"Percent\":-1}");
		Assert.Null(receipt.Read());
		File.WriteAllText(path, "{ damaged");
		Assert.Null(receipt.Read());
		// The "current" phase describes opening the desktop and shows no version.
		Assert.Equal("Opening your RBDhub desktop…", new AppUpdateProgress("current", "2.0", 100).Description);
	}

	[Fact]
	public void A_sign_out_stays_pending_until_the_cookies_are_cleared()
	{
		var marker = Path.Combine(Folder, "state", "browser-sign-out.pending");
		// Request persists a marker file, so a later instance built on the same path sees the
		// sign-out as pending.
		new BrowserSessionReset(marker).Request();
		var later = new BrowserSessionReset(marker);
		Assert.True(later.Pending);
		// With no way to clear cookies, TryApply returns false and the sign-out stays pending.
		Assert.False(later.TryApply(null));
		// An exception from the clearing action propagates and the marker survives for a fresh
		// instance.
		Assert.Throws<InvalidOperationException>(() => later.TryApply(() => throw new InvalidOperationException()));
		Assert.True(new BrowserSessionReset(marker).Pending);

		var cleared = 0;
		Assert.True(later.TryApply(() => cleared++));
		Assert.False(later.Pending);
		// Once applied, the marker is gone: TryApply returns true without calling the action
		// again, so cleared stays 1.
		Assert.True(later.TryApply(() => cleared++));
		Assert.Equal(1, cleared);
	}
}
