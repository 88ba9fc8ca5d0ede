/*
 * Exercises sign-in and the agent web surface: AuthService against a live loopback HTTP server,
 * reading the profile from a login token, loading launcher settings with and without a local
 * override, resolving navigation targets, and accepting companion messages and identity answers
 * only from configured pages. Tokens builds JWT-shaped strings whose payload alone matters.
 * AuthServer records each request's last path segment and JSON body, then replies with whatever
 * status and body the test's callback returns. LauncherConfigTests creates and deletes its own
 * temp directory, while the other classes need no disk.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ZenveMex.Services;
using ZenveMex.Settings;

namespace ZenveMex.Tests;

internal static class Tokens
{
	/// <summary>
	/// Base64url without padding, as JWT segments use: for "{}" Base64 gives "e30=", which becomes
	/// "e30".
	/// </summary>
	private static string Segment(string json) =>
		Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

	/// <summary>A login token as the auth server signs it; only its payload is read here.</summary>
	public static string Login(string payload) => Segment("{\"alg\":\"HS256\"}") + "." + Segment(payload) + ".c2ln";

	/// <summary>
	/// The subject goes through JsonSerializer so quotes and control characters are escaped; exp is
	/// Unix seconds.
	/// </summary>
	public static string For(string subject, long expires) =>
		Login($"{{\"iss\":\"rbdhub\",\"sub\":{JsonSerializer.Serialize(subject)},\"exp\":{expires}}}");

	/// <summary>
	/// Read on each use, so every call is an hour past the current time.
	/// </summary>
	public static long InAnHour => DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds();
}

/// <summary>An auth server on 127.0.0.1 that answers each path with the reply the test gives it.</summary>
internal sealed class AuthServer : IDisposable
{
	/// <summary>
	/// HttpListener serves on a loopback prefix; Dispose closes it.
	/// </summary>
	private readonly HttpListener _listener = new();
	/// <summary>
	/// Filled from the listener task and read by the test, so additions are made under a lock on
	/// the list.
	/// </summary>
	public readonly List<(string Path, JsonObject Body)> Requests = new();
	public string Url { get; }

	public AuthServer(Func<string, JsonObject, (int Status, string Body)> answer)
	{
		// Prefixes must end with a slash; requests then arrive as the base URL plus a final
		// segment such as "login".
		Url = "http://127.0.0.1:" + FreePort() + "/wp-json/game/v1/";
		_listener.Prefixes.Add(Url);
		_listener.Start();
		// Runs in the background for the server's lifetime; awaiting GetContextAsync fails once
		// the listener is closed, and the loop then returns.
		_ = Task.Run(async () =>
		{
			while (_listener.IsListening)
			{
				HttpListenerContext context;
				try { context = await _listener.GetContextAsync(); } catch { return; }
				// Only the last segment is passed to the callback, so "…/game/v1/login" gives
				// "login".
				var path = context.Request.Url!.Segments[^1];
				// Every request body is expected to be a JSON object; AuthService posts JSON.
				var body = JsonNode.Parse(await new StreamReader(context.Request.InputStream).ReadToEndAsync())!.AsObject();
				lock (Requests) Requests.Add((path, body));
				var (status, reply) = answer(path, body);
				context.Response.StatusCode = status;
				context.Response.ContentType = "application/json";
				var bytes = Encoding.UTF8.GetBytes(reply);
				await context.Response.OutputStream.WriteAsync(bytes);
				// Closing the response sends it so the client's await completes.
				context.Response.Close();
			}
		});
	}

	/// <summary>
	/// Port 0 makes the OS choose a free loopback port; the probe is stopped so the port can be
	/// used by the listener or left empty.
	/// </summary>
	public static int FreePort()
	{
		var probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		var port = ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		return port;
	}

	public void Dispose() => _listener.Close();
}

public class AuthServiceTests
{
	[Fact]
	public async Task Signs_in_and_the_token_names_the_profile()
	{
		var token = Tokens.For("alice", Tokens.InAnHour);
		// Every path gets a success reply carrying the token.
		using var server = new AuthServer((_, _) => (200, JsonSerializer.Serialize(new { success = true, token })));
		using var auth = new AuthService(server.Url);

		var result = await auth.LoginAsync("alice", "secret");
		Assert.True(result.Success);
		Assert.Equal("alice", AuthenticatedProfile.FromLoginToken(result.Token));
		var (path, body) = Assert.Single(server.Requests);
		Assert.Equal("login", path);
		Assert.Equal("secret", body["password"]!.GetValue<string>());
		// The plain sign-in sends the password and no deviceToken field.
		Assert.False(body.ContainsKey("deviceToken"));
	}

	[Fact]
	public async Task A_totp_challenge_is_answered_with_the_code()
	{
		var token = Tokens.For("alice", Tokens.InAnHour);
		// "login" answers with a TOTP challenge; the verify call succeeds only for code 123456
		// with challenge ch-1, and anything else gets 401 with a message.
		using var server = new AuthServer((path, body) => path == "login"
			? (200, "{\"success\":true,\"totpRequired\":true,\"challenge\":\"ch-1\"}")
			: body["code"]!.GetValue<string>() == "123456" && body["challenge"]!.GetValue<string>() == "ch-1"
				? (200, JsonSerializer.Serialize(new { success = true, token }))
				: (401, "{\"success\":false,\"message\":\"Wrong code.\"}"));
		// A base URL without its trailing slash still reaches the right paths.
		using var auth = new AuthService(server.Url.TrimEnd('/'));

		var first = await auth.LoginAsync("alice", "secret");
		Assert.True(first.TotpRequired);
		// A challenge reply carries no token; the caller must answer with VerifyTotpAsync.
		Assert.Null(first.Token);
		Assert.Equal("Wrong code.", (await auth.VerifyTotpAsync("alice", "000000", first.Challenge!)).Message);
		Assert.Equal(token, (await auth.VerifyTotpAsync("alice", "123456", first.Challenge!)).Token);
	}

	[Fact]
	public async Task The_server_s_own_message_and_an_unreachable_server_reach_the_user()
	{
		// A 401 with a JSON message surfaces the server's own words.
		using (var server = new AuthServer((_, _) => (401, "{\"success\":false,\"message\":\"Wrong password.\"}")))
		using (var auth = new AuthService(server.Url))
		{
			var refused = await auth.LoginAsync("alice", "nope");
			Assert.False(refused.Success);
			Assert.Equal("Wrong password.", refused.Message);
		}
		// A 502 with an empty body gives the generic unexpected-response text.
		using (var server = new AuthServer((_, _) => (502, "")))
		using (var auth = new AuthService(server.Url))
			Assert.StartsWith("Unexpected response from the auth server", (await auth.LoginAsync("alice", "x")).Message);

		// A freshly probed port has no listener, so the connection fails and the unreachable text
		// is returned.
		using var nowhere = new AuthService("http://127.0.0.1:" + AuthServer.FreePort() + "/");
		var unreachable = await nowhere.LoginAsync("alice", "secret");
		Assert.False(unreachable.Success);
		Assert.StartsWith("Could not reach the auth server", unreachable.Message);
	}
}

public class AuthenticatedProfileTests
{
	[Fact]
	public void Only_a_current_rbdhub_token_with_a_clean_subject_names_a_profile()
	{
		// A subject with an inner space is allowed; what follows is refused: expired a minute ago,
		// another issuer, a numeric subject, a string exp, a leading space, a control character, a
		// malformed token and null.
		Assert.Equal("Alice Example", AuthenticatedProfile.FromLoginToken(Tokens.For("Alice Example", Tokens.InAnHour)));
		Assert.Null(AuthenticatedProfile.FromLoginToken(Tokens.For("alice", DateTimeOffset.UtcNow.AddMinutes(-1).ToUnixTimeSeconds())));
		Assert.Null(AuthenticatedProfile.FromLoginToken(Tokens.Login($"{{\"iss\":\"other\",\"sub\":\"alice\",\"exp\":{Tokens.InAnHour}}}")));
		Assert.Null(AuthenticatedProfile.FromLoginToken(Tokens.Login($"{{\"iss\":\"rbdhub\",\"sub\":7,\"exp\":{Tokens.InAnHour}}}")));
		Assert.Null(AuthenticatedProfile.FromLoginToken(Tokens.Login($"{{\"iss\":\"rbdhub\",\"sub\":\"alice\",\"exp\":\"{Tokens.InAnHour}\"}}")));
		Assert.Null(AuthenticatedProfile.FromLoginToken(Tokens.For(" alice", Tokens.InAnHour)));
		Assert.Null(AuthenticatedProfile.FromLoginToken(Tokens.For("al\u0007ice", Tokens.InAnHour)));
		Assert.Null(AuthenticatedProfile.FromLoginToken("not.a-token"));
		Assert.Null(AuthenticatedProfile.FromLoginToken(null));
	}

	[Fact]
	public void Profiles_match_exactly_and_never_when_invalid()
	{
		// Comparison is ordinal and case-sensitive.
		Assert.True(AuthenticatedProfile.Matches("alice", "alice"));
		Assert.False(AuthenticatedProfile.Matches("alice", "Alice"));
		// Names of 257 characters and empty names never match, even against themselves.
		Assert.False(AuthenticatedProfile.Matches(new string('a', 257), new string('a', 257)));
		Assert.False(AuthenticatedProfile.Matches("", ""));
	}
}

public class LauncherConfigTests : IDisposable
{
	private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
	public void Dispose() => Directory.Delete(_folder, true);

	/// <summary>
	/// Writes the object as JSON to the override path the config loader reads.
	/// </summary>
	private string Override(object value)
	{
		var file = Path.Combine(_folder, "companion-override.json");
		File.WriteAllText(file, JsonSerializer.Serialize(value));
		return file;
	}

	[Fact]
	public void The_shipped_settings_load_as_they_are_without_an_override()
	{
		// Pointing the override at a missing file loads the shipped settings unchanged.
		var config = LauncherConfig.Load(localOverride: Path.Combine(_folder, "none.json"));
		Assert.Equal("https://desk.example/agent", config.TelbetecAgentUrl);
		Assert.Equal("%LOCALAPPDATA%\\RBDagent\\app\\RBDagentCompanion.exe", config.AgentCompanionPath);
		Assert.Equal(AgentCompanionPackage.PackageUrl.AbsoluteUri, config.AgentCompanionPackageUrl);
		Assert.True(AgentCompanionPackage.AllowedPackage(config.AgentCompanionPackageUrl));
		// The "agent" destination joins the configured base with apps/agent-next.
		Assert.Equal("https://desk.example/agent/apps/agent-next", AgentNavigation.Target(config, "agent"));
	}

	[Fact]
	public void A_local_override_replaces_the_companion_only_with_both_digests()
	{
		var path = Path.Combine(_folder, "tools", "RBDagentCompanion.exe");
		var sha = new string('a', 64);
		// An override with a path and both digests replaces the companion and clears the package
		// URL, so no download is attempted.
		var config = LauncherConfig.Load(localOverride: Override(new { agentCompanionPath = path, agentCompanionSha256 = sha, agentCompanionConfigSha256 = sha }));
		Assert.Equal(path, config.AgentCompanionPath);
		Assert.Equal(sha, config.AgentCompanionSha256);
		Assert.Equal("", config.AgentCompanionPackageUrl);
		Assert.Equal("https://desk.example/agent", config.TelbetecAgentUrl);

		var shipped = LauncherConfig.Load(localOverride: Path.Combine(_folder, "none.json"));
		// Missing the config digest, naming an executable other than RBDagentCompanion.exe, or
		// broken JSON each leave the shipped settings in full.
		Assert.Equal(shipped, LauncherConfig.Load(localOverride: Override(new { agentCompanionPath = path, agentCompanionSha256 = sha })));
		Assert.Equal(shipped, LauncherConfig.Load(localOverride: Override(new { agentCompanionPath = Path.Combine(_folder, "other.exe"), agentCompanionSha256 = sha, agentCompanionConfigSha256 = sha })));
		File.WriteAllText(Path.Combine(_folder, "companion-override.json"), "{ broken");
		Assert.Equal(shipped, LauncherConfig.Load(localOverride: Path.Combine(_folder, "companion-override.json")));
	}
}

public class AgentNavigationTests
{
	private static readonly LauncherConfig Desk = new() { TelbetecAgentUrl = "https://desk.example/agent" };
	/// <summary>
	/// This base ends with a slash; targets built from it still have single slashes.
	/// </summary>
	private static readonly LauncherConfig Portal = new() { TelbetecAgentUrl = "https://portal.example/agent2/" };

	[Fact]
	public void Destinations_resolve_under_the_configured_secure_address()
	{
		// Known destinations map to fixed paths or fragments under the base; "admin" is not one of
		// them.
		Assert.Equal("https://desk.example/agent/apps/agent-next#computers", AgentNavigation.Target(Desk, "computers"));
		Assert.Equal("https://desk.example/agent/go", AgentNavigation.Target(Desk, "desktop"));
		Assert.Throws<ArgumentException>(() => AgentNavigation.Target(Desk, "admin"));
		// A base that is not https, or that carries a query, is refused.
		Assert.Throws<InvalidOperationException>(() => AgentNavigation.Target(Desk with { TelbetecAgentUrl = "http://desk.example/agent" }, "agent"));
		Assert.Throws<InvalidOperationException>(() => AgentNavigation.Target(Desk with { TelbetecAgentUrl = "https://desk.example/agent?x=1" }, "agent"));
	}

	[Fact]
	public void The_current_desk_keeps_its_surface_only_when_trusted()
	{
		// The current page under the configured base keeps the result on that base with the
		// requested fragment.
		Assert.Equal("https://portal.example/agent2/apps/agent-next#settings",
			AgentNavigation.FromCurrentDesk(Portal, "https://portal.example/agent2/go", "settings"));
		// A current page outside the configured base is ignored, and the target comes from the
		// config.
		Assert.Equal("https://portal.example/agent2/go",
			AgentNavigation.FromCurrentDesk(Portal, "https://portal.example/agent/apps/agent-next", "desktop"));
		// With no current page the config alone decides.
		Assert.Equal("https://desk.example/agent/apps/agent-next", AgentNavigation.FromCurrentDesk(Desk, null, "agent"));
	}
}

public class AgentCompanionBridgeTests
{
	private static readonly LauncherConfig Desk = new() { TelbetecAgentUrl = "https://desk.example/agent" };
	private static readonly LauncherConfig Hub = new() { TelbetecAgentUrl = "https://rbdhub.com/agent" };
	private const string Page = "https://desk.example/agent/apps/agent-next";
	private const string Id = "0f8fad5b-d9cb-469f-a165-70867728950e";

	[Fact]
	public void Only_the_configured_pages_on_the_same_surface_are_trusted()
	{
		// Both URLs must be https, free of user info, on the configured host and on the same
		// surface.
		Assert.True(AgentCompanionBridge.TrustedSurface(Desk, Page, "https://desk.example/agent/go"));
		Assert.False(AgentCompanionBridge.TrustedSurface(Desk, "http://desk.example/agent/apps/agent-next", Page));
		Assert.False(AgentCompanionBridge.TrustedSurface(Desk, "https://user@desk.example/agent/apps/agent-next", Page));
		Assert.False(AgentCompanionBridge.TrustedSurface(Desk, "https://other.example/agent/apps/agent-next", Page));
		// On desk.example the rbdcode path is not trusted, but on the rbdhub.com config it is, as
		// is agent2 when both pages sit there.
		Assert.False(AgentCompanionBridge.TrustedSurface(Desk, "https://desk.example/rbdcode/", "https://desk.example/rbdcode/"));
		Assert.True(AgentCompanionBridge.TrustedSurface(Hub, "https://rbdhub.com/rbdcode/", "https://rbdhub.com/rbdcode/"));
		Assert.True(AgentCompanionBridge.TrustedSurface(Hub, "https://rbdhub.com/agent2/go", "https://rbdhub.com/agent2/apps/agent-next"));
		// Pages on different surfaces are refused even when each would pass alone.
		Assert.False(AgentCompanionBridge.TrustedSurface(Hub, "https://rbdhub.com/rbdcode/", "https://rbdhub.com/agent/apps/agent-next"));
	}

	[Fact]
	public void Parse_takes_only_exact_companion_requests_from_a_trusted_open_page()
	{
		string Message(string action = "open", string id = Id, string extra = "") =>
			$"{{\"type\":\"rbdagent.companion\",\"action\":\"{action}\",\"id\":\"{id}\"{extra}}}";
		// Parse returns the id and action; "ensure" is one of the accepted actions and "delete" is
		// not.
		Assert.Equal((Id, "ensure"), AgentCompanionBridge.Parse(Desk, Page, Page, Message("ensure")));
		Assert.Null(AgentCompanionBridge.Parse(Desk, Page, Page, Message("delete")));
		// Refused: an uppercase id, an extra field, 300 trailing spaces, truncated JSON, another
		// host, or a page that is closing.
		Assert.Null(AgentCompanionBridge.Parse(Desk, Page, Page, Message(id: Id.ToUpperInvariant())));
		Assert.Null(AgentCompanionBridge.Parse(Desk, Page, Page, Message(extra: ",\"x\":1")));
		Assert.Null(AgentCompanionBridge.Parse(Desk, Page, Page, Message() + new string(' ', 300)));
		Assert.Null(AgentCompanionBridge.Parse(Desk, Page, Page, "{\"type\":"));
		Assert.Null(AgentCompanionBridge.Parse(Desk, "https://other.example/agent/apps/agent-next", Page, Message()));
		Assert.Null(AgentCompanionBridge.Parse(Desk, Page, Page, Message(), closing: true));
	}
}

public class AgentWebIdentityTests
{
	private static readonly LauncherConfig Desk = new() { TelbetecAgentUrl = "https://desk.example/agent" };
	private const string Page = "https://desk.example/agent/apps/agent-next";
	private const string Me = "https://desk.example/agent/api/me";
	private const string Questions = "https://desk.example/agent/api/v2/agent-next/questions";
	/// <summary>
	/// Captured once when the class loads and shared by its tests, so all times are relative to it.
	/// </summary>
	private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;

	[Fact]
	public async Task Observed_answers_bind_the_profile_and_owner_until_revoked_or_stale()
	{
		var identity = new AgentWebIdentity();
		// Observe calls must carry the current generation; Reset advances it and later answers
		// from an older one are ignored.
		var generation = identity.Generation;
		identity.Observe(generation, Desk, Me, Page, 200, "{\"signedIn\":true,\"profile\":\"alice\"}", Now);
		Assert.Equal("alice", identity.Current(Now));
		// A profile answer alone binds no owner; an owner comes from a questions answer.
		Assert.Null(identity.Owner(Now));
		// The binding is stale 91 seconds later.
		Assert.Null(identity.Current(Now.AddSeconds(91)));

		var probe = Guid.NewGuid().ToString("N");
		// The waiter is keyed by the probe; the questions answer carrying the same probe completes
		// it with the owner.
		var owner = identity.WaitForOwnerAsync(generation, probe, Now, CancellationToken.None);
		identity.Observe(generation, Desk, Questions, Page, 200, "{\"questions\":[],\"owner\":\"owner-1\",\"name\":\"alice\"}", Now, probe);
		Assert.Equal("owner-1", await owner.WaitAsync(TimeSpan.FromSeconds(5)));
		// A repeated answer with the same profile keeps the owner; a different profile clears it.
		identity.Observe(generation, Desk, Me, Page, 200, "{\"signedIn\":true,\"profile\":\"alice\"}", Now);
		Assert.Equal("owner-1", identity.Owner(Now));
		identity.Observe(generation, Desk, Me, Page, 200, "{\"signedIn\":true,\"profile\":\"bob\"}", Now);
		Assert.Null(identity.Owner(Now));

		// A 401 clears the bound profile.
		identity.Observe(generation, Desk, Me, Page, 401, "", Now);
		Assert.Null(identity.Current(Now));
	}

	[Fact]
	public void Answers_from_elsewhere_stale_generations_or_bad_bodies_bind_nothing()
	{
		var identity = new AgentWebIdentity();
		var stale = identity.Generation;
		identity.Reset();
		// Observed with the generation from before Reset, so nothing binds.
		identity.Observe(stale, Desk, Me, Page, 200, "{\"signedIn\":true,\"profile\":\"alice\"}", Now);
		Assert.Null(identity.Current(Now));
		var generation = identity.Generation;
		// A response from another host, a page on another host, or a query on the me URL each bind
		// nothing.
		identity.Observe(generation, Desk, "https://other.example/agent/api/me", Page, 200, "{\"signedIn\":true,\"profile\":\"alice\"}", Now);
		identity.Observe(generation, Desk, Me, "https://other.example/agent/apps/agent-next", 200, "{\"signedIn\":true,\"profile\":\"alice\"}", Now);
		identity.Observe(generation, Desk, Me + "?x=1", Page, 200, "{\"signedIn\":true,\"profile\":\"alice\"}", Now);
		Assert.Null(identity.Current(Now));

		identity.Observe(generation, Desk, Me, Page, 200, "{\"signedIn\":true,\"profile\":\"alice\"}", Now);
		// signedIn false clears the earlier binding; a questions object instead of an array and a
		// profile with a leading space bind nothing after it.
		identity.Observe(generation, Desk, Me, Page, 200, "{\"signedIn\":false}", Now);
		Assert.Null(identity.Current(Now));
		identity.Observe(generation, Desk, Questions, Page, 200, "{\"questions\":{},\"owner\":\"o\",\"name\":\"alice\"}", Now);
		identity.Observe(generation, Desk, Me, Page, 200, "{\"signedIn\":true,\"profile\":\" alice\"}", Now);
		Assert.Null(identity.Current(Now));
		// Only GET requests to the questions URL count as identity responses.
		Assert.True(AgentWebIdentity.IsIdentityResponse(Desk, Questions, "GET"));
		Assert.False(AgentWebIdentity.IsIdentityResponse(Desk, Questions, "POST"));
	}

	[Fact]
	public void Only_a_well_formed_owner_opens_this_pc()
	{
		// 59 hex characters follow the "telbetec1_" prefix in the valid owner.
		var hex = new string('a', 58) + "9";
		Assert.True(AgentWebIdentity.ValidPcOwner("telbetec1_" + hex));
		// Refused: another prefix, a non-hex "g" in the last place, and one extra character.
		Assert.False(AgentWebIdentity.ValidPcOwner("telbetec2_" + hex));
		Assert.False(AgentWebIdentity.ValidPcOwner("telbetec1_" + hex[..^1] + "g"));
		Assert.False(AgentWebIdentity.ValidPcOwner("telbetec1_" + hex + "0"));
	}
}
