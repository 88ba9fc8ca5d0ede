/*
 * Tests three services: whether a setup journal in SQLite counts as never used, whether a game zip
 * matches its build manifest before and after extraction, and whether Uprising admission calls are
 * refused. The journal tests write the database themselves through native sqlite3 calls, at the
 * path under Folder that PendingSetupJournal.NeverUsed is given through Folder and Device. The
 * payload tests build each zip with its manifest and pass that manifest's SHA-256 to
 * GamePayloadIntegrity.InspectArchive. The result of InspectArchive is then used to check the
 * extracted files again.
 */
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using ZenveMex.Services;

namespace ZenveMex.Tests;

public class PendingSetupJournalTests : TemporaryFolder
{
	/// <summary>
	/// The fresh journal records these identifiers. Each test changes one at a time, which shows
	/// each must match exactly, letter case included.
	/// </summary>
	private const string Installation = "0f8fad5b-d9cb-469f-a165-70867728950e", Device = "6b29fc40-ca47-1067-b31d-00dd010662da";

	[DllImport("libsqlite3.so.0")] private static extern int sqlite3_open(string path, out IntPtr db);
	[DllImport("libsqlite3.so.0")] private static extern int sqlite3_exec(IntPtr db, string sql, IntPtr callback, IntPtr argument, IntPtr error);
	[DllImport("libsqlite3.so.0")] private static extern int sqlite3_close(IntPtr db);

	/// <summary>Here Debian's SQLite library answers for Windows' winsqlite3.</summary>
	static PendingSetupJournalTests()
	{
		// Only the name winsqlite3 is redirected, and only on Linux. Returning IntPtr.Zero for any
		// other name leaves the runtime's default loading in place.
		if (OperatingSystem.IsLinux())
			NativeLibrary.SetDllImportResolver(typeof(PendingSetupJournal).Assembly, (name, _, _) =>
				name == "winsqlite3" ? NativeLibrary.Load("libsqlite3.so.0") : IntPtr.Zero);
	}

	private void Execute(string sql)
	{
		// The database must sit at Folder/links/<Device>/actions.sqlite for NeverUsed to find it.
		var path = Path.Combine(Folder, "links", Device, "actions.sqlite");
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		// A result of 0 is SQLITE_OK. Closing in finally releases the handle even when the exec
		// assertion fails.
		Assert.Equal(0, sqlite3_open(path, out var db));
		try { Assert.Equal(0, sqlite3_exec(db, sql, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero)); }
		finally { sqlite3_close(db); }
	}

	/// <summary>
	/// The $$ raw string keeps the JSON braces literal and interpolates only the doubled ones. The
	/// baseline has one installation row, access in pending-confirm, owned_worker in none, and
	/// every activity table empty.
	/// </summary>
	private void FreshJournal() => Execute($$"""
		CREATE TABLE installation(id TEXT, device TEXT, owner TEXT);
		CREATE TABLE access(id INTEGER, document TEXT);
		CREATE TABLE owned_worker(id INTEGER, document TEXT);
		CREATE TABLE actions(id INTEGER); CREATE TABLE fences(id INTEGER); CREATE TABLE pending_stops(id INTEGER);
		CREATE TABLE read_reconciliations(id INTEGER); CREATE TABLE stop_reconciliations(id INTEGER);
		CREATE TABLE owned_worker_stops(id INTEGER); CREATE TABLE connection_recoveries(id INTEGER);
		INSERT INTO installation VALUES('{{Installation}}', '{{Device}}', 'owner-1');
		INSERT INTO access VALUES(1, '{"state":"pending-confirm","serverGrantVersion":1,"localRevision":1,"pending":null}');
		INSERT INTO owned_worker VALUES(1, '{"state":"none","workerId":null,"executorEpoch":null}');
		""");

	[Fact]
	public void Only_an_untouched_journal_of_this_installation_and_owner_counts_as_never_used()
	{
		FreshJournal();
		Assert.True(PendingSetupJournal.NeverUsed(Folder, Installation, Device, "owner-1"));
		Assert.False(PendingSetupJournal.NeverUsed(Folder, Installation, Device, "owner-2"));
		Assert.False(PendingSetupJournal.NeverUsed(Folder, Installation.ToUpperInvariant(), Device, "owner-1"));
		Assert.False(PendingSetupJournal.NeverUsed(Folder, Installation, Guid.NewGuid().ToString("D"), "owner-1"));

		// An extra empty table still counts as unused, while one row in it does not. So the check
		// looks at rows as well as tables.
		Execute("CREATE TABLE permission_changes(id INTEGER);");
		Assert.True(PendingSetupJournal.NeverUsed(Folder, Installation, Device, "owner-1"));
		Execute("INSERT INTO permission_changes VALUES(1);");
		Assert.False(PendingSetupJournal.NeverUsed(Folder, Installation, Device, "owner-1"));
	}

	[Fact]
	public void Any_action_or_a_moved_consent_state_means_the_journal_was_used()
	{
		FreshJournal();
		Execute("INSERT INTO actions VALUES(1);");
		Assert.False(PendingSetupJournal.NeverUsed(Folder, Installation, Device, "owner-1"));
		// With actions emptied again, moving access from pending-confirm to active alone marks the
		// journal used.
		Execute("DELETE FROM actions; UPDATE access SET document = replace(document, 'pending-confirm', 'active');");
		Assert.False(PendingSetupJournal.NeverUsed(Folder, Installation, Device, "owner-1"));
		// The access state is restored here, but a second installation row still counts as use.
		Execute("UPDATE access SET document = replace(document, 'active', 'pending-confirm'); INSERT INTO installation VALUES('x', 'y', 'z');");
		Assert.False(PendingSetupJournal.NeverUsed(Folder, Installation, Device, "owner-1"));
	}
}

public class GamePayloadIntegrityTests : TemporaryFolder
{
	private const string Inner = "Game/Binaries/Win64/Game-Win64-Shipping.exe";

	/// <summary>
	/// Extra members are appended after the manifest, so they are in the zip but not listed in it.
	/// Each listed size is the string length, which equals the UTF-8 byte count only because every
	/// text is ASCII.
	/// </summary>
	private (string Zip, string ManifestSha) Archive(string name, string buildId = "b1", params (string Path, string Text)[] extra)
	{
		var files = new[] { ("Game.exe", "root"), (Inner, "inner"), ("Content/a.pak", "pak") };
		var manifest = JsonSerializer.Serialize(new
		{
			schema = 1, productId = "uprising-rebuild", role = "Client", platform = "Win64", buildId,
			rootExecutable = "Game.exe", innerExecutable = Inner,
			files = files.Select(f => new { path = f.Item1, bytes = f.Item2.Length, sha256 = Sha(Encoding.UTF8.GetBytes(f.Item2)) }),
		});
		return (Zip(name, files.Append(("build-manifest.json", manifest)).Concat(extra).ToArray()), Sha(Encoding.UTF8.GetBytes(manifest)));
	}

	private string Install => Path.Combine(Folder, "install");

	[Fact]
	public async Task A_listed_archive_passes_and_its_extracted_files_are_checked_again()
	{
		var (zip, sha) = Archive("game.zip");
		// The arguments are the archive, the install folder, require, the expected build id and
		// the expected manifest hash. The non-null result is kept to verify the extracted files.
		var integrity = GamePayloadIntegrity.InspectArchive(zip, Install, true, "b1", sha, CancellationToken.None)!;
		ZipFile.ExtractToDirectory(zip, Install);
		await integrity.VerifyExtractedAsync(Install, CancellationToken.None);

		// "PAK" has the same length as "pak", so only the hash can catch the change.
		File.WriteAllText(Path.Combine(Install, "Content", "a.pak"), "PAK");
		await Assert.ThrowsAsync<InvalidDataException>(() => integrity.VerifyExtractedAsync(Install, CancellationToken.None));
		// With require false and no expected build or hash, a zip without a manifest gives null
		// instead of an exception.
		Assert.Null(GamePayloadIntegrity.InspectArchive(Zip("bare.zip", ("Game.exe", "root")), Install, false, "", "", CancellationToken.None));
	}

	[Fact]
	public void Archives_with_other_builds_unlisted_or_unsafe_members_are_refused()
	{
		var (zip, sha) = Archive("game.zip");
		// By default Refused expects build b1, passes an empty hash and requires a manifest.
		void Refused(string archive, string build = "b1", string hash = "", bool require = true) =>
			Assert.Throws<InvalidDataException>(() => GamePayloadIntegrity.InspectArchive(archive, Install, require, build, hash, CancellationToken.None));
		Refused(zip, build: "b2");
		Refused(zip, hash: new string('0', 64));
		Refused(Zip("bare.zip", ("Game.exe", "root")));
		// A zip without a manifest is refused even with require false, here while build b1 is
		// still expected.
		Refused(Zip("bare2.zip", ("Game.exe", "root")), require: false);
		Refused(Archive("extra.zip", extra: ("Content/b.pak", "b")).Zip);
		// This member differs from Game.exe only in letter case.
		Refused(Archive("case.zip", extra: ("game.exe", "again")).Zip);
		Refused(Archive("nested.zip", extra: ("Game.exe/x", "x")).Zip);
		// Each path goes into its own uniquely named archive, so one refusal cannot hide another.
		foreach (var unsafePath in new[] { "Saved/profile.sav", "con.txt", "a\\b.txt", "../escape.txt", "installed_version.txt", ".cache/x" })
			Refused(Archive(Guid.NewGuid().ToString("N") + ".zip", extra: (unsafePath, "x")).Zip);
	}
}

public class UprisingAdmissionTests
{
	[Fact]
	public async Task Uprising_access_is_refused_before_any_request_outside_the_protected_rebuild()
	{
		// The port comes from AuthServer.FreePort, and this test starts no server on it.
		using var auth = new AuthService("http://127.0.0.1:" + AuthServer.FreePort() + "/");
		async Task<string> Code(Func<Task> call) => (await Assert.ThrowsAsync<UprisingAdmissionException>(call)).Code;
		// The inputs run from an empty secret through a non-digit code and a 4097-character
		// challenge to well-formed values. All of them must yield fresh_sign_in_required.
		Assert.Equal("fresh_sign_in_required", await Code(() => auth.RefreshUprisingAccessAsync("alice", "", CancellationToken.None)));
		Assert.Equal("fresh_sign_in_required", await Code(() => auth.RefreshUprisingAccessAsync("alice", "secret", CancellationToken.None)));
		Assert.Equal("fresh_sign_in_required", await Code(() => auth.VerifyUprisingTotpAsync("alice", "12345a", "ch", CancellationToken.None)));
		Assert.Equal("fresh_sign_in_required", await Code(() => auth.VerifyUprisingTotpAsync("alice", "123456", new string('c', 4097), CancellationToken.None)));
		Assert.Equal("fresh_sign_in_required", await Code(() => auth.VerifyUprisingTotpAsync("alice", "123456", "ch", CancellationToken.None)));
	}
}
