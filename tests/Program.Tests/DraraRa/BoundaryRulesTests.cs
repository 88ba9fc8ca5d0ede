/*
 * Pins the DraraRa guard rules through their public entry points: path validation, consent-based
 * file authorization, the shape and lifetime checks of write permits and recovery sessions, and
 * directory paging. Every refusal is asserted by the GuardFault code it raises, so those codes
 * form a contract with callers. Request objects are round-tripped through JSON text first, so the
 * checks see numbers as they would arrive from outside.
 */
using System.Text.Json.Nodes;

namespace DraraRa.Tests;

public class ValidPathTests
{
	/// <summary>
	/// Each path could resolve to something other than its text: a UNC share, an alternate data
	/// stream, a parent step, a trailing dot or space, a reserved device name, wildcards and a tab
	/// character; all must give invalid_path.
	/// </summary>
	[Theory]
	[InlineData("\\\\server\\share\\file.txt")]
	[InlineData("C:\\data\\file.txt:stream")]
	[InlineData("C:\\data\\..\\windows")]
	[InlineData("C:\\data\\file.")]
	[InlineData("C:\\data\\file ")]
	[InlineData("C:\\data\\lpt1.txt")]
	[InlineData("C:\\data\\*.txt")]
	[InlineData("C:\\data\\file?.txt")]
	[InlineData("C:\\data\\a\tb")]
	public void Refuses_what_could_change_meaning(string path) =>
		Assert.Equal("invalid_path", Assert.Throws<GuardFault>(() => Program.ValidPath(path)).Code);

	[Fact]
	public void Refuses_overlong_paths_and_takes_either_separator()
	{
		// C:\ plus 1022 characters is 1025 characters, past the accepted length.
		Assert.Equal("invalid_path", Assert.Throws<GuardFault>(() => Program.ValidPath("C:\\" + new string('a', 1022))).Code);
		// Forward and back slashes validate to the same path.
		Assert.Equal(Program.ValidPath("C:\\data\\console.txt"), Program.ValidPath("C:/data/console.txt"));
	}
}

public class AuthorizedFilePathTests
{
	/// <summary>
	/// Builds args from raw JSON text so any mode, roots and flag fragment can be injected; path is
	/// serialised so its backslashes are escaped, while roots and deny must already be JSON
	/// literals.
	/// </summary>
	private static JsonObject Args(string path, string mode, string roots, string flags, string deny = "") =>
		JsonNode.Parse($$"""
			{ "path": {{System.Text.Json.JsonSerializer.Serialize(path)}},
			  "consent": { "files": { "mode": "{{mode}}", "roots": [{{roots}}] {{flags}} } },
			  "denyRoots": [{{deny}}] }
			""")!.AsObject();

	private static string Fault(JsonObject args, bool writing) =>
		Assert.Throws<GuardFault>(() => Program.AuthorizedFilePath(args, writing)).Code;

	[Fact]
	public void Folders_mode_admits_only_paths_inside_a_granted_root()
	{
		// Parsed, the root is C:\data and the flags fragment adds read: true.
		const string roots = "\"C:\\\\data\"", flags = ", \"read\": true";
		Assert.Equal(Program.ValidPath("C:\\data\\notes\\a.txt"),
			Program.AuthorizedFilePath(Args("C:\\data\\notes\\a.txt", "folders", roots, flags), false));
		Assert.Equal(Program.ValidPath("C:\\data"), Program.AuthorizedFilePath(Args("C:\\data", "folders", roots, flags), false));
		// C:\data2 shares the text prefix of C:\data but is another folder, so a bare prefix match
		// would wrongly admit it.
		Assert.Equal("path_outside_grant", Fault(Args("C:\\data2\\a.txt", "folders", roots, flags), false));
		Assert.Equal("path_outside_grant", Fault(Args("D:\\a.txt", "folders", roots, flags), false));
		// An unknown mode grants nothing even for a path under a listed root.
		Assert.Equal("path_outside_grant", Fault(Args("C:\\data\\a.txt", "everything", roots, flags), false));
		Assert.Equal(Program.ValidPath("D:\\a.txt"), Program.AuthorizedFilePath(Args("D:\\a.txt", "all-drives", "", flags), false));
	}

	[Fact]
	public void Reading_and_writing_each_need_their_own_flag()
	{
		// Only write does not allow reading, only read does not allow writing, and an explicit
		// false is refused like a missing flag.
		Assert.Equal("file_permission_denied", Fault(Args("C:\\a.txt", "all-drives", "", ", \"write\": true"), false));
		Assert.Equal("file_permission_denied", Fault(Args("C:\\a.txt", "all-drives", "", ", \"read\": true"), true));
		Assert.Equal("file_permission_denied", Fault(Args("C:\\a.txt", "all-drives", "", ", \"write\": false"), true));
		// Passing means no fault was thrown.
		Program.AuthorizedFilePath(Args("C:\\a.txt", "all-drives", "", ", \"write\": true"), true);
	}

	[Fact]
	public void Denied_roots_win_over_the_grant_whatever_their_case()
	{
		// The deny root is lower case and the path mixed case; the deny still wins over the
		// all-drives grant.
		var args = Args("C:\\Data\\Companion\\state.json", "all-drives", "", ", \"read\": true", "\"C:\\\\data\\\\companion\"");
		Assert.Equal("companion_state_protected", Fault(args, false));
		// CompanionX only shares a prefix with the denied folder, so it is admitted.
		Program.AuthorizedFilePath(Args("C:\\Data\\CompanionX\\a", "all-drives", "", ", \"read\": true", "\"C:\\\\data\\\\companion\""), false);
		// A deny root that is not a full path fails the whole request with invalid_path instead of
		// being skipped.
		Assert.Equal("invalid_path", Fault(Args("C:\\a.txt", "all-drives", "", ", \"read\": true", "\"data\""), false));
	}
}

public class RecoveryRulesTests
{
	private const string Id = "0f8fad5b-d9cb-469f-a165-70867728950e";
	private static readonly string Sha = new('a', 64);
	private static readonly string Target = Program.ValidPath("C:\\work\\a.txt");

	/// <summary>
	/// A permit holding every field the check expects: ids, 64-character digests, counters of 1 and
	/// the target on both path fields; only deadlineTick varies.
	/// </summary>
	private static JsonObject Execution(long deadlineTick)
	{
		var execution = new JsonObject { ["version"] = 1, ["ownerId"] = "owner-1" };
		foreach (var key in new[] { "installationId", "deviceId", "workspaceId", "taskId", "taskLeaseId", "executorEpoch", "actionId", "reservationId" })
			execution[key] = Id;
		foreach (var key in new[] { "interactiveSession", "consentDigest", "payloadDigest", "argsDigest" })
			execution[key] = Sha;
		foreach (var key in new[] { "serverGrantVersion", "localRevision", "deadlineAt", "dispatchBeforeTick" })
			execution[key] = 1;
		execution["originalPath"] = "C:\\work\\a.txt";
		execution["resolvedPath"] = "C:\\work\\a.txt";
		execution["deadlineTick"] = deadlineTick;
		return execution;
	}

	private static string Fault(Func<object> call) => Assert.Throws<GuardFault>(() => call()).Code;

	/// <summary>Numbers as they arrive in a request, read from its text.</summary>
	private static JsonObject Parsed(JsonObject value) => JsonNode.Parse(value.ToJsonString())!.AsObject();

	[Fact]
	public void A_write_needs_a_well_formed_unexpired_permit_for_its_own_path()
	{
		// 20 s past Recovery.Tick is inside the accepted horizon; 60 s past it, tried below, is
		// refused.
		var valid = Parsed(Execution(Recovery.Tick + 20_000));
		Assert.Equal(valid.ToJsonString(), Recovery.Execution(new JsonObject { ["execution"] = valid }, Target).ToJsonString());

		// Applies one change to an otherwise valid permit and returns the fault; an empty path
		// means the permit's own target.
		string Refused(Action<JsonObject> change, string path = "")
		{
			var execution = Execution(Recovery.Tick + 20_000);
			change(execution);
			return Fault(() => Recovery.Execution(new JsonObject { ["execution"] = Parsed(execution) }, path == "" ? Target : path));
		}
		// Missing or extra keys, another version, an upper-case id, a number sent as text, a
		// control character, a different target, a dispatch tick after the deadline and a deadline
		// too far ahead all share the one write_authority_invalid code.
		Assert.Equal("write_authority_invalid", Refused(e => e.Remove("argsDigest")));
		Assert.Equal("write_authority_invalid", Refused(e => e["extra"] = 1));
		Assert.Equal("write_authority_invalid", Refused(e => e["version"] = 2));
		Assert.Equal("write_authority_invalid", Refused(e => e["taskId"] = Id.ToUpperInvariant()));
		Assert.Equal("write_authority_invalid", Refused(e => e["localRevision"] = "1"));
		Assert.Equal("write_authority_invalid", Refused(e => e["ownerId"] = "a\nb"));
		Assert.Equal("write_authority_invalid", Refused(_ => { }, Program.ValidPath("C:\\work\\b.txt")));
		Assert.Equal("write_authority_invalid", Refused(e => e["dispatchBeforeTick"] = (long)e["deadlineTick"]! + 1));
		Assert.Equal("write_authority_invalid", Refused(e => e["deadlineTick"] = Recovery.Tick + 60_000));
		Assert.Equal("write_authority_invalid", Fault(() => Recovery.Execution(new JsonObject(), Target)));
		// A deadline already past, tick 2, is the only case reported as expired, both through
		// Execution and through Permit directly.
		Assert.Equal("write_permit_expired", Refused(e => e["deadlineTick"] = 2));
		Assert.Equal("write_permit_expired", Fault(() => { Recovery.Permit(Parsed(Execution(1))); return 0; }));
	}

	/// <summary>
	/// authority is the deadline tick handed to Begin; write sets the consent's write flag.
	/// </summary>
	private static JsonObject BeginArgs(long authority, bool write = true) => new()
	{
		["sessionId"] = Id, ["ownerId"] = "owner-1",
		["binding"] = new JsonObject { ["installationId"] = Id, ["deviceId"] = Id, ["serverGrantVersion"] = 1, ["localRevision"] = 1, ["consentDigest"] = Sha },
		["interactiveSession"] = Sha,
		["consent"] = new JsonObject { ["files"] = new JsonObject { ["write"] = write } },
		["denyRoots"] = new JsonArray(), ["authorityDeadlineTick"] = authority,
	};

	[Fact]
	public void A_recovery_session_checks_its_shape_authority_and_write_consent_first()
	{
		var extra = BeginArgs(Recovery.Tick + 3_000);
		extra["more"] = true;
		Assert.Equal("recovery_shape_invalid", Fault(() => Recovery.Begin(Parsed(extra))));
		var badSession = BeginArgs(Recovery.Tick + 3_000);
		badSession["sessionId"] = "session";
		Assert.Equal("recovery_shape_invalid", Fault(() => Recovery.Begin(Parsed(badSession))));
		var badBinding = BeginArgs(Recovery.Tick + 3_000);
		badBinding["binding"]!["localRevision"] = 0;
		Assert.Equal("recovery_shape_invalid", Fault(() => Recovery.Begin(Parsed(badBinding))));
		// One tick in the past and 10 s ahead are both expired, while 3 s ahead passes the
		// authority check.
		Assert.Equal("recovery_authority_expired", Fault(() => Recovery.Begin(Parsed(BeginArgs(Recovery.Tick - 1)))));
		Assert.Equal("recovery_authority_expired", Fault(() => Recovery.Begin(Parsed(BeginArgs(Recovery.Tick + 10_000)))));
		// Shape and authority pass here, so the missing write consent is what gets reported.
		Assert.Equal("recovery_write_not_approved", Fault(() => Recovery.Begin(Parsed(BeginArgs(Recovery.Tick + 3_000, write: false)))));
		// End refuses an unknown key just as Begin does.
		Assert.Equal("recovery_shape_invalid", Fault(() => Recovery.End(new JsonObject { ["sessionId"] = Id, ["x"] = 1 })));
	}
}

public class DirectoryPagesTests
{
	private const string Action = "0f8fad5b-d9cb-469f-a165-70867728950e";

	private static JsonObject Args(string path = "C:\\data", string? cursor = null)
	{
		var args = new JsonObject
		{
			["path"] = path,
			["consent"] = new JsonObject { ["files"] = new JsonObject { ["mode"] = "folders", ["roots"] = new JsonArray("C:\\data"), ["read"] = true } },
			["denyRoots"] = new JsonArray(),
		};
		if (cursor is not null) args["cursor"] = cursor;
		return args;
	}

	[Fact]
	public void Refuses_a_bad_scope_action_cursor_or_path_before_touching_the_disk()
	{
		// Every call below must fail before any directory is listed.
		using var pages = new DirectoryPages(null, true);
		var scope = new JsonObject { ["taskId"] = Action };
		string Fault(JsonObject args, JsonObject pagingScope, string action) =>
			Assert.Throws<GuardFault>(() => pages.Read(args, pagingScope, action, default)).Code;

		// An empty scope, a 5000-character scope value and an upper-case action id are all shape
		// faults.
		Assert.Equal("paging_shape_invalid", Fault(Args(), new JsonObject(), Action));
		Assert.Equal("paging_shape_invalid", Fault(Args(), new JsonObject { ["id"] = new string('x', 5000) }, Action));
		Assert.Equal("paging_shape_invalid", Fault(Args(), scope, Action.ToUpperInvariant()));
		// A cursor the pager never issued is reported as unknown, not malformed.
		Assert.Equal("paging_cursor_unknown", Fault(Args(cursor: "00"), scope, Action));
		Assert.Equal("path_outside_grant", Fault(Args("C:\\other"), scope, Action));
		Assert.Equal("invalid_path", Fault(Args("C:\\data\\..\\other"), scope, Action));
		// Closing a scope with nothing open does not throw.
		pages.Close(Args(), scope);
	}
}
