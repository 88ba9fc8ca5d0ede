/*
 * Exercises two-way sync between a WorkspaceFileServer sharing one folder and a
 * WorkspaceSyncClient mirroring it, joined by a loopback data channel. SharedPair owns the temp
 * folders, both channel ends, the server and the client. It keeps every client event as JSON text
 * so tests can wait on sync passes by counting synced events. Connect wires the server end through
 * Program.Share or a given join, then waits for one new pass plus a pause before the test edits
 * files. The server tests call HandleMessage directly and read ok, error and result from each
 * reply.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SIPSorcery.Net;

namespace NorreBex.Tests;

/// <summary>A shared folder and its mirror, joined over the data channel as the start joins them.</summary>
internal sealed class SharedPair : IDisposable
{
	/// <summary>
	/// Holds shared, mirror and state.json; deleted recursively on Dispose.
	/// </summary>
	private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
	private readonly List<RTCDataChannel> _channels = new();
	private readonly bool _readOnly, _allowDelete;
	/// <summary>
	/// Filled from the client's event callback while the test thread reads it during waits.
	/// </summary>
	public readonly ConcurrentQueue<string> Events = new();
	public WorkspaceFileServer Server { get; }
	public WorkspaceSyncClient? Client { get; private set; }
	public string Shared => Path.Combine(_folder, "shared");
	public string Mirror => Path.Combine(_folder, "mirror");

	public SharedPair(bool readOnly = false, bool allowDelete = false)
	{
		_readOnly = readOnly;
		_allowDelete = allowDelete;
		Directory.CreateDirectory(Shared);
		File.WriteAllText(Path.Combine(Shared, "a.txt"), "shared\n");
		// The server is always writable; readOnly reaches only the client, so the read-only test
		// shows the client holding back on its own.
		Server = new WorkspaceFileServer(Shared, readOnly: false, allowDelete, "work");
	}

	/// <summary>
	/// Counts events whose JSON contains "synced"; the queue only grows, so the count never falls.
	/// </summary>
	public int Synced => Events.Count(e => e.Contains("\"synced\""));

	/// <summary>Starts the mirror and waits for its first pass; a join replaces Program.Share.</summary>
	public async Task Connect(Action<WorkspaceFileServer, RTCDataChannel>? join = null)
	{
		// Binding port 0 gets a free port from the OS, which is released again for the channel to
		// use.
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		var port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		// Accept starts before the connect so the connect has something to reach.
		var accept = RTCDataChannel.AcceptAsync(port);
		var clientSide = await RTCDataChannel.ConnectAsync(port);
		var serverSide = await accept;
		_channels.Add(clientSide);
		_channels.Add(serverSide);
		(join ?? Program.Share)(Server, serverSide);
		// Taken before the client exists, so the wait below needs one new synced event.
		var passes = Synced;
		Client = new WorkspaceSyncClient(Mirror, Path.Combine(_folder, "state.json"), _readOnly, _allowDelete,
			false, "laptop", e => Events.Enqueue(JsonSerializer.Serialize(e)));
		Client.AttachAndStart(clientSide);
		await Until(() => Synced > passes);
		// The mirror takes local changes within 1.6 s of its own pulls for their echoes.
		await Task.Delay(1700);
	}

	/// <summary>Connects so that the first request of this action runs before just ahead of its answer.</summary>
	public Task ConnectBefore(string action, Action before)
	{
		var done = 0;
		// The join answers each request synchronously with HandleMessage after running before on
		// the first one that contains the quoted action name.
		return Connect((server, channel) => channel.onmessage += (dc, _, data) =>
		{
			var request = Encoding.UTF8.GetString(data);
			// Exchange makes before run only once even if several matching requests arrive.
			if (request.Contains($"\"{action}\"") && Interlocked.Exchange(ref done, 1) == 0)
				before();
			dc.send(server.HandleMessage(request));
		});
	}

	public void Disconnect()
	{
		// The pair can Connect again afterwards with a new client and new channels, as the
		// conflict test does.
		Client?.Dispose();
		foreach (var channel in _channels) channel.close();
		_channels.Clear();
	}

	public static string Read(string path) => File.Exists(path) ? File.ReadAllText(path) : "";

	public static async Task Until(Func<bool> condition, int ms = 15_000)
	{
		// Polls every 50 ms and fails with timed out once ms has passed, 15 s by default.
		var deadline = Environment.TickCount64 + ms;
		while (!condition())
		{
			Assert.True(Environment.TickCount64 < deadline, "timed out");
			await Task.Delay(50);
		}
	}

	public void Dispose()
	{
		// Client and channels close before the server and folder go.
		Disconnect();
		Server.Dispose();
		Directory.Delete(_folder, true);
	}
}

public class WorkspaceSyncTests
{
	[Fact]
	public async Task Files_created_or_edited_on_either_side_reach_the_other()
	{
		using var pair = new SharedPair();
		await pair.Connect();
		var mirrored = Path.Combine(pair.Mirror, "a.txt");
		Assert.Equal("shared\n", SharedPair.Read(mirrored));

		// A new folder and file from the mirror, a shared edit, a mirror edit and a new shared
		// file are each waited for separately.
		Directory.CreateDirectory(Path.Combine(pair.Mirror, "notes"));
		File.WriteAllText(Path.Combine(pair.Mirror, "notes", "b.txt"), "local\n");
		await SharedPair.Until(() => SharedPair.Read(Path.Combine(pair.Shared, "notes", "b.txt")) == "local\n");

		File.WriteAllText(Path.Combine(pair.Shared, "a.txt"), "shared edit\n");
		await SharedPair.Until(() => SharedPair.Read(mirrored) == "shared edit\n");

		File.WriteAllText(Path.Combine(pair.Mirror, "notes", "b.txt"), "local edit\n");
		await SharedPair.Until(() => SharedPair.Read(Path.Combine(pair.Shared, "notes", "b.txt")) == "local edit\n");
		File.WriteAllText(Path.Combine(pair.Shared, "c.txt"), "new on shared\n");
		await SharedPair.Until(() => SharedPair.Read(Path.Combine(pair.Mirror, "c.txt")) == "new on shared\n");
	}

	[Fact]
	public async Task An_edit_on_both_sides_keeps_a_conflict_copy_and_takes_the_shared_version()
	{
		using var pair = new SharedPair();
		await pair.Connect();
		// With the channel closed both copies of a.txt change, so the next Connect sees an edit on
		// each side.
		pair.Disconnect();
		File.WriteAllText(Path.Combine(pair.Shared, "a.txt"), "shared side\n");
		File.WriteAllText(Path.Combine(pair.Mirror, "a.txt"), "mirror side\n");

		await pair.Connect();
		// The shared text wins on both sides and the mirror's text survives in
		// a.conflict-laptop-*.txt, laptop being the name handed to the client.
		Assert.Equal("shared side\n", SharedPair.Read(Path.Combine(pair.Mirror, "a.txt")));
		var copy = Assert.Single(Directory.GetFiles(pair.Mirror, "a.conflict-laptop-*.txt"));
		Assert.Equal("mirror side\n", File.ReadAllText(copy));
		Assert.Equal("shared side\n", SharedPair.Read(Path.Combine(pair.Shared, "a.txt")));
	}

	[Fact]
	public async Task A_local_delete_reaches_the_shared_folder_only_with_allow_delete()
	{
		using (var kept = new SharedPair())
		{
			await kept.Connect();
			// Without allowDelete the file comes back from the shared side rather than being
			// removed there.
			File.Delete(Path.Combine(kept.Mirror, "a.txt"));
			await SharedPair.Until(() => File.Exists(Path.Combine(kept.Mirror, "a.txt")));
			Assert.True(File.Exists(Path.Combine(kept.Shared, "a.txt")));
		}
		using var pair = new SharedPair(allowDelete: true);
		await pair.Connect();
		// Absence on the shared side counts only once a new pass has finished.
		var passes = pair.Synced;
		File.Delete(Path.Combine(pair.Mirror, "a.txt"));
		await SharedPair.Until(() => pair.Synced > passes && !File.Exists(Path.Combine(pair.Shared, "a.txt")));
		Assert.False(File.Exists(Path.Combine(pair.Mirror, "a.txt")));
	}

	[Fact]
	public async Task A_read_only_mirror_never_pushes()
	{
		// allowDelete is also set, to show it does not override readOnly.
		using var pair = new SharedPair(readOnly: true, allowDelete: true);
		await pair.Connect();
		var passes = pair.Synced;
		File.WriteAllText(Path.Combine(pair.Mirror, "new.txt"), "local\n");
		File.WriteAllText(Path.Combine(pair.Mirror, "a.txt"), "local edit\n");
		// The local edit is overwritten with shared content and new.txt never reaches the shared
		// folder.
		await SharedPair.Until(() => pair.Synced > passes && SharedPair.Read(Path.Combine(pair.Mirror, "a.txt")) == "shared\n");
		Assert.Equal(new[] { "a.txt" }, Directory.GetFiles(pair.Shared).Select(Path.GetFileName));
		Assert.Equal("shared\n", SharedPair.Read(Path.Combine(pair.Shared, "a.txt")));
	}

	[Fact]
	public async Task The_client_keeps_a_conflict_copy_when_the_server_answers_file_changed()
	{
		using var pair = new SharedPair();
		// Someone edits the shared file between the manifest and the upload that would replace it.
		await pair.ConnectBefore("upload_start", () => File.WriteAllText(Path.Combine(pair.Shared, "a.txt"), "concurrent\n"));
		File.WriteAllText(Path.Combine(pair.Mirror, "a.txt"), "mirror edit\n");

		// The mirror ends with the concurrent text and keeps its own edit as a conflict copy.
		await SharedPair.Until(() => SharedPair.Read(Path.Combine(pair.Mirror, "a.txt")) == "concurrent\n");
		var copy = Assert.Single(Directory.GetFiles(pair.Mirror, "a.conflict-laptop-*.txt"));
		Assert.Equal("mirror edit\n", File.ReadAllText(copy));
		Assert.Equal("concurrent\n", SharedPair.Read(Path.Combine(pair.Shared, "a.txt")));
	}

	[Fact]
	public async Task Files_a_cut_short_scan_or_manifest_leaves_out_are_not_deleted()
	{
		// Both folders hold 1999 files at the top and z/deep.txt below them.
		static async Task<SharedPair> Crowded(bool allowDelete)
		{
			var pair = new SharedPair(allowDelete: allowDelete);
			Directory.CreateDirectory(pair.Mirror);
			for (var i = 0; i < 1998; i++)
				foreach (var folder in new[] { pair.Shared, pair.Mirror })
					File.WriteAllText(Path.Combine(folder, $"f{i}.txt"), "");
			Directory.CreateDirectory(Path.Combine(pair.Shared, "z"));
			File.WriteAllText(Path.Combine(pair.Shared, "z", "deep.txt"), "deep\n");
			// Connect returns only after deep.txt is mirrored, so both sides sit just under the
			// limit before one more file is added.
			await pair.Connect();
			Assert.Equal("deep\n", SharedPair.Read(Path.Combine(pair.Mirror, "z", "deep.txt")));
			return pair;
		}
		// A 2000th file at the mirror's top stops its scan before z/.
		using (var pair = await Crowded(allowDelete: true))
		{
			File.WriteAllText(Path.Combine(pair.Mirror, "local.txt"), "local\n");
			// Waits until the client reports local.txt, then checks that the shared deep.txt
			// survived although allowDelete is on.
			await SharedPair.Until(() => pair.Events.Any(e => e.Contains("sync_change") && e.Contains("local.txt")));
			Assert.Equal("deep\n", SharedPair.Read(Path.Combine(pair.Shared, "z", "deep.txt")));
		}
		// A 2000th file at the shared folder's top cuts its manifest short before z/.
		using (var pair = await Crowded(allowDelete: false))
		{
			var passes = pair.Synced;
			File.WriteAllText(Path.Combine(pair.Shared, "extra.txt"), "extra\n");
			// Once extra.txt is mirrored after a new pass, the mirror's z/deep.txt must still
			// exist though the shortened manifest left it out.
			await SharedPair.Until(() => pair.Synced > passes && File.Exists(Path.Combine(pair.Mirror, "extra.txt")));
			Assert.Equal("deep\n", SharedPair.Read(Path.Combine(pair.Mirror, "z", "deep.txt")));
		}
	}

	[Fact]
	public async Task A_file_held_open_elsewhere_does_not_stop_the_pass()
	{
		using var pair = new SharedPair();
		await pair.Connect();
		// FileShare.None keeps every other opener, the sync client included, out of held.txt for
		// the whole test; b.txt must still sync.
		using var held = new FileStream(Path.Combine(pair.Mirror, "held.txt"), FileMode.Create, FileAccess.Write, FileShare.None);
		File.WriteAllText(Path.Combine(pair.Mirror, "b.txt"), "local\n");
		await SharedPair.Until(() => SharedPair.Read(Path.Combine(pair.Shared, "b.txt")) == "local\n");
	}

	[Fact]
	public async Task A_save_made_during_its_upload_is_pushed_after_it()
	{
		using var pair = new SharedPair();
		// The second save lands just before the first upload_commit is answered, after the first
		// content was read; the shared file must end with it.
		await pair.ConnectBefore("upload_commit", () => File.WriteAllText(Path.Combine(pair.Mirror, "a.txt"), "second save\n"));
		File.WriteAllText(Path.Combine(pair.Mirror, "a.txt"), "first save\n");
		await SharedPair.Until(() => SharedPair.Read(Path.Combine(pair.Shared, "a.txt")) == "second save\n");
	}
}

public class WorkspaceFileServerTests : IDisposable
{
	private readonly string _root = Directory.CreateTempSubdirectory().FullName;
	public void Dispose() => Directory.Delete(_root, true);

	/// <summary>
	/// Serialises an anonymous request and parses the reply as a JSON object.
	/// </summary>
	private static JsonObject Ask(WorkspaceFileServer server, object request) =>
		JsonNode.Parse(server.HandleMessage(JsonSerializer.Serialize(request)))!.AsObject();

	private static string? ErrorOf(WorkspaceFileServer server, object request)
	{
		var reply = Ask(server, request);
		// null when ok is true, otherwise the error code.
		return reply["ok"]!.GetValue<bool>() ? null : reply["error"]!.GetValue<string>();
	}

	private static string Sha(string text) =>
		Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

	[Fact]
	public void Paths_that_leave_the_root_are_refused()
	{
		File.WriteAllText(Path.Combine(_root, "a.txt"), "a");
		var outside = Directory.CreateTempSubdirectory().FullName;
		try
		{
			File.CreateSymbolicLink(Path.Combine(_root, "link"), outside);
			using var server = new WorkspaceFileServer(_root, false, true, "work");
			// Parent steps, an absolute path, a backslash, a drive-relative name and a path
			// through a link leading outside all give path_outside_grant, and nothing appears
			// outside.
			foreach (var path in new[] { "../a.txt", "/etc/passwd", "sub/../../a.txt", "a\\b", "c:x", "link/x" })
				Assert.Equal("path_outside_grant", ErrorOf(server, new { id = "1", action = "write", path, content = "x" }));
			// A leading ./ stays inside and reads normally.
			Assert.Null(ErrorOf(server, new { id = "2", action = "read", path = "./a.txt" }));
			Assert.False(File.Exists(Path.Combine(outside, "x")));
		}
		finally { Directory.Delete(outside, true); }
	}

	[Fact]
	public void Read_only_and_delete_gates_hold()
	{
		File.WriteAllText(Path.Combine(_root, "a.txt"), "a");
		using (var readOnly = new WorkspaceFileServer(_root, readOnly: true, allowDelete: true, "work"))
		{
			Assert.Equal("permission_denied", ErrorOf(readOnly, new { id = "1", action = "write", path = "a.txt", content = "x" }));
			Assert.Equal("permission_denied", ErrorOf(readOnly, new { id = "2", action = "upload_start", path = "b.txt" }));
			Assert.Equal("permission_denied", ErrorOf(readOnly, new { id = "3", action = "mkdir", path = "d" }));
			Assert.Equal("permission_denied", ErrorOf(readOnly, new { id = "4", action = "delete", path = "a.txt" }));
			// hello reports the server's read-only state.
			Assert.True(Ask(readOnly, new { id = "5", action = "hello" })["result"]!["readOnly"]!.GetValue<bool>());
		}
		using var noDelete = new WorkspaceFileServer(_root, readOnly: false, allowDelete: false, "work");
		Assert.Equal("permission_denied", ErrorOf(noDelete, new { id = "6", action = "delete", path = "a.txt" }));
		// Rename is refused like delete when allowDelete is false, and the file is untouched.
		Assert.Equal("permission_denied", ErrorOf(noDelete, new { id = "7", action = "rename", path = "a.txt", toPath = "b.txt" }));
		Assert.Equal("a", File.ReadAllText(Path.Combine(_root, "a.txt")));
	}

	[Fact]
	public void A_rename_into_a_folder_not_yet_made_creates_it()
	{
		Directory.CreateDirectory(Path.Combine(_root, "docs"));
		File.WriteAllText(Path.Combine(_root, "docs", "a.txt"), "a");
		using var server = new WorkspaceFileServer(_root, false, true, "work");
		// Docs does not exist yet and differs from docs only by case; the rename creates it and
		// moves the file.
		Assert.Null(ErrorOf(server, new { id = "1", action = "rename", path = "docs/a.txt", toPath = "Docs/a.txt" }));
		Assert.Equal("a", File.ReadAllText(Path.Combine(_root, "Docs", "a.txt")));
		Assert.False(File.Exists(Path.Combine(_root, "docs", "a.txt")));
	}

	[Fact]
	public void Uploads_and_writes_check_their_hashes()
	{
		File.WriteAllText(Path.Combine(_root, "a.txt"), "original");
		using var server = new WorkspaceFileServer(_root, false, false, "work");
		// A write or upload whose expectedSha256 differs from the file on disk gets file_changed
		// before anything changes.
		Assert.Equal("file_changed", ErrorOf(server, new { id = "1", action = "write", path = "a.txt", content = "x", expectedSha256 = Sha("other") }));
		Assert.Equal("file_changed", ErrorOf(server, new { id = "2", action = "upload_start", path = "a.txt", expectedSha256 = Sha("other") }));

		var uploadId = Ask(server, new { id = "3", action = "upload_start", path = "a.txt", expectedSha256 = Sha("original") })["result"]!["uploadId"]!.GetValue<string>();
		Ask(server, new { id = "4", action = "upload_chunk", uploadId, dataBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes("new")) });
		// A commit whose sha256 does not match the uploaded bytes gives conflict, keeps the
		// original and leaves no temporary file in the root.
		Assert.Equal("conflict", ErrorOf(server, new { id = "5", action = "upload_commit", uploadId, sha256 = Sha("tampered") }));
		Assert.Equal("original", File.ReadAllText(Path.Combine(_root, "a.txt")));
		Assert.Equal(new[] { "a.txt" }, Directory.GetFiles(_root).Select(Path.GetFileName));

		Assert.Null(ErrorOf(server, new { id = "6", action = "write", path = "a.txt", content = "saved", expectedSha256 = Sha("original") }));
		// The manifest then reports 5 bytes for saved, with its hash.
		var manifest = Ask(server, new { id = "7", action = "manifest" })["result"]!["files"]!.AsArray();
		var entry = Assert.Single(manifest)!;
		Assert.Equal(5, entry["bytes"]!.GetValue<long>());
		Assert.Equal(Sha("saved"), entry["sha256"]!.GetValue<string>());

		// The file is edited on disk while an upload that expects its hash is open.
		uploadId = Ask(server, new { id = "8", action = "upload_start", path = "a.txt", expectedSha256 = Sha("saved") })["result"]!["uploadId"]!.GetValue<string>();
		// The disk edit falls between upload_start and upload_commit, so the commit is refused
		// though the chunk's own hash is right, and the edit stays.
		File.WriteAllText(Path.Combine(_root, "a.txt"), "edited");
		Ask(server, new { id = "9", action = "upload_chunk", uploadId, dataBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes("new")) });
		Assert.Equal("file_changed", ErrorOf(server, new { id = "10", action = "upload_commit", uploadId, sha256 = Sha("new") }));
		Assert.Equal("edited", File.ReadAllText(Path.Combine(_root, "a.txt")));
	}
}
