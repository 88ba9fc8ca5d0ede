/*
 * Decides when to install, start or show a local companion, builds links into the hosted agent
 * app, and keeps a small local trail of question-notice stages. It also filters and de-duplicates
 * question notices, reads response bodies under a size and concurrency cap, words setup status
 * messages, and tracks an identity taken from observed identity responses. AgentCompanionSetup
 * shares one in-flight preparation task between startup and user requests. AgentWebIdentity's
 * Generation is the shared counter that AgentQuestionAlerts.IsNew and the identity methods compare
 * against, so work captured before a Reset is dropped.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using ZenveMex.Settings;

namespace ZenveMex.Services;

/// <summary>
/// PrepareAsync catches this type on its own, so its message becomes the status and reply instead
/// of the generic repair text.
/// </summary>
public sealed class CompanionUpdatePendingException : InvalidOperationException
{
    public CompanionUpdatePendingException() : base("Computer access is still running. Finish its active work, then reopen RBDapp to finish the update.")
    {
    }
}

/// <summary>
/// Every outside effect comes in as a callback, so the flow below only decides the order: check
/// readiness, install if allowed, then either show the controls or start in the background.
/// </summary>
public sealed class AgentCompanionSetup
{
    private readonly Func<bool> isReady;
    private readonly Func<bool> canInstall;
    private readonly Func<CancellationToken, Task<bool>> install;
    private readonly Func<(bool opened, string message)> openControls;
    private readonly Func<string> startInBackground;
    private readonly Action<string> report;
    private readonly CancellationToken stopping;
    private const string Preparing = "Preparing computer access. Setup will open when the download finishes.";
    internal const string Repair = "Computer access needs repair. Check your connection and choose Connect this computer to retry.";
    /// <summary>
    /// The last preparation started; it counts as running only while not completed, and PrepareOnce
    /// replaces a finished one.
    /// </summary>
    private Task<(bool opened, string message)>? preparation;
    /// <summary>
    /// Set only by RequestOpen before a preparation starts; when present, its answer after the
    /// install decides whether the controls open. The finally in PrepareAsync clears it.
    /// </summary>
    private Func<bool>? showForCurrentSession;
    public AgentCompanionSetup(Func<bool> isReady, Func<bool> canInstall, Func<CancellationToken, Task<bool>> install, Func<(bool opened, string message)> openControls, Func<string> startInBackground, Action<string> report, CancellationToken stopping)
    {
        this.isReady = isReady;
        this.canInstall = canInstall;
        this.install = install;
        this.openControls = openControls;
        this.startInBackground = startInBackground;
        this.report = report;
        this.stopping = stopping;
        Status = "Choose Connect this computer to prepare computer access.";
    }

    /// <summary>
    /// The setup the app runs: the companion launcher, and the public package installed behind it.
    /// </summary>
    public static AgentCompanionSetup For(LauncherConfig config, Action<string> report, CancellationToken stopping) => new(
        () => AgentCompanionLauncher.IsReady(config),
        () => AgentCompanionPackage.IsPublicLocation(config) && AgentCompanionPackage.AllowedPackage(config.AgentCompanionPackageUrl),
        token => Task.Run(() => AgentCompanionPackage.EnsurePresentAsync(config, token), token),
        () => AgentCompanionLauncher.OpenControls(config),
        () => AgentCompanionLauncher.EnsureRunning(config, showPausedControls: false),
        report,
        stopping);

    /// <summary>
    /// A reply that already opened, or one given with no preparation running, comes back as is;
    /// otherwise the caller gets the running preparation, so a (false, Preparing) reply can be
    /// awaited until its final outcome.
    /// </summary>
    internal Task<(bool opened, string message)> WaitForOpen((bool opened, string message) reply)
    {
        return reply.opened || preparation is not { IsCompleted: false }
            ? Task.FromResult(reply)
            : preparation;
    }
    public string Status { get; private set; }

    /// <summary>
    /// Checks run in order: stopping means nothing to do, a running preparation is joined, a ready
    /// companion is only started quietly, an installable one is prepared, and anything else is
    /// marked for repair.
    /// </summary>
    public Task PrepareAtStartup()
    {
        if (stopping.IsCancellationRequested) return Task.CompletedTask;
        if (preparation is { IsCompleted: false }) return preparation;
        if (isReady())
        {
            StartQuietly();
            return Task.CompletedTask;
        }
        if (canInstall()) return PrepareOnce();
        SetStatus(Repair);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Answers at once. The session callback is checked first, so a closed session never triggers
    /// an install.
    /// </summary>
    public (bool opened, string message) RequestOpen(Func<bool> currentSession)
    {
        if (stopping.IsCancellationRequested || !currentSession())
            return (false, "Computer setup is closed.");
        Task<(bool opened, string message)>? pending = preparation;
        // Controls open directly only when ready and nothing is running; a running preparation is
        // joined even if the companion already reports ready.
        if (pending is not { IsCompleted: false } && isReady()) return ShowControls();
        if (!canInstall())
        {
            SetStatus(Repair);
            return (false, Repair);
        }
        // Stored before PrepareOnce so PrepareAsync reads it after its await; when a preparation
        // is already running, this replaces the callback that run will consult.
        showForCurrentSession = currentSession;
        var started = PrepareOnce();
        // The task is already finished only when install returned a completed task; otherwise the
        // caller gets the Preparing text and can pass it to WaitForOpen.
        return started.IsCompletedSuccessfully ? started.Result : (false, Preparing);
    }

    /// <summary>
    /// Reuses the running task so concurrent callers share one install. The field is assigned only
    /// after PrepareAsync returns, which may be after it already finished.
    /// </summary>
    private Task<(bool opened, string message)> PrepareOnce()
    {
        Task<(bool opened, string message)>? pending = preparation;
        return pending is { IsCompleted: false }
            ? pending
            : preparation = PrepareAsync();
    }

    private async Task<(bool opened, string message)> PrepareAsync()
    {
        try
        {
            SetStatus("Preparing the computer connection. The first download can take a few minutes.");
            var installed = await install(stopping);
            if (stopping.IsCancellationRequested) return (false, "Computer setup is closed.");
            // An install that ends without readiness falls through to the catch-all and reports
            // Repair.
            if (!isReady()) throw new InvalidOperationException();
            // With a session callback, its current answer decides, so a session closed during the
            // download leads to a quiet start. Without one, as at startup, a true install result
            // opens the controls and false starts quietly.
            if (showForCurrentSession?.Invoke() ?? installed) return ShowControls();
            StartQuietly();
            // StartQuietly has just set Status to the launcher's message or to Repair.
            return (false, Status);
        }
        catch (OperationCanceledException) when (stopping.IsCancellationRequested)
        {
            return (false, "Computer setup is closed.");
        }
        catch (CompanionUpdatePendingException update)
        {
            SetStatus(update.Message);
            return (false, update.Message);
        }
        catch
        {
            SetStatus(Repair);
            return (false, Repair);
        }
        finally
        {
            showForCurrentSession = null;
        }
    }

    /// <summary>
    /// Any exception from the controls callback becomes the Repair status and reply.
    /// </summary>
    private (bool opened, string message) ShowControls()
    {
        try
        {
            var result = openControls();
            SetStatus(result.message);
            return result;
        }
        catch
        {
            SetStatus(Repair);
            return (false, Repair);
        }
    }

    private void StartQuietly()
    {
        try
        {
            // The launcher's message is stored without being reported; only a failure reaches
            // report, through SetStatus.
            Status = startInBackground();
        }
        catch
        {
            SetStatus(Repair);
        }
    }

    /// <summary>
    /// Status is updated even after stopping; only the report callback is suppressed then.
    /// </summary>
    private void SetStatus(string text)
    {
        Status = text;
        if (!stopping.IsCancellationRequested)
        {
            report(text);
        }
    }
}

public static class AgentNavigation
{
    /// <summary>
    /// Keeps the first path segment of the current page when it and the target share the portal
    /// host. Example: current page /agent2/x and target /agent/apps/agent-next#connect give
    /// targetPath "/agent/apps/agent-next", next = 6, and the result
    /// /agent2/apps/agent-next#connect.
    /// </summary>
    public static string FromCurrentDesk(LauncherConfig config, string? current, string destination)
    {
        var target = Target(config, destination);
        // A missing current page, or one the bridge check rejects, gets the plain target.
        if (current is null || !AgentCompanionBridge.TrustedSurface(config, current, current)) return target;
        var from = new Uri(current);
        var to = new Uri(target);
        if (from.Authority != "portal.example" || to.Authority != from.Authority) return target;
        // AbsolutePath starts with '/', so index 1 is the first segment, or "" for the root path.
        var firstSegment = from.AbsolutePath.Split('/')[1];
        if (firstSegment is not ("agent" or "agent2")) return target;
        var targetPath = to.PathAndQuery;
        var next = targetPath.IndexOf('/', 1);
        // next is positive only when the target path has a second segment to carry over.
        return next > 0
            ? new Uri(from, "/" + firstSegment + targetPath[next..] + to.Fragment).AbsoluteUri
            : target;
    }

    public static string Target(LauncherConfig config, string destination)
    {
        // A single trailing slash is forced so relative paths append beneath the configured path;
        // for example …/agent becomes …/agent/, and "go" resolves to …/agent/go.
        var agent = new Uri(config.TelbetecAgentUrl.TrimEnd('/') + "/", UriKind.Absolute);
        // Non-HTTPS addresses, embedded credentials, queries and fragments are refused.
        if (agent.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(agent.UserInfo)
            || !string.IsNullOrEmpty(agent.Query) || !string.IsNullOrEmpty(agent.Fragment))
            throw new InvalidOperationException("RBDagent requires a secure application address.");
        // "cloud" and "desktop" both map to "go"; fragments pick a section of the same page; any
        // other name throws.
        var path = destination switch
        {
            "agent" => "apps/agent-next",
            "computers" => "apps/agent-next#computers",
            "connect" => "apps/agent-next#connect",
            "cloud" => "go",
            "settings" => "apps/agent-next#settings",
            "desktop" => "go",
            _ => throw new ArgumentException("Unknown RBDagent destination.", nameof(destination))
        };
        return new Uri(agent, path).AbsoluteUri;
    }
}

/// <summary>
/// Small, non-sensitive operator trail for question delivery.
/// </summary>
public sealed class AgentNotificationDiagnostics
{
    private readonly string filePath;
    private readonly object _sync = new();
    /// <summary>
    /// Only these stage names are ever recorded; Record drops anything else.
    /// </summary>
    private static readonly HashSet<string> Stages = ["received", "session_unavailable", "rejected", "requested", "shown", "clicked", "closed", "failed"];
    public static AgentNotificationDiagnostics Local { get; } = new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenveMex", "agent-notification-delivery.json"));
    public AgentNotificationDiagnostics(string path) => filePath = path;

    public void Record(string stage, string questionId)
    {
        // Ids must be canonical lowercase D-form GUIDs; an uppercase GUID parses but fails the
        // round-trip compare, so it is dropped.
        if (!Stages.Contains(stage) || !Guid.TryParseExact(questionId, "D", out var id) || id.ToString("D") != questionId) return;
        try
        {
            // The lock serializes writes only within one instance; Local is the shared one.
            lock (_sync)
            {
                var now = DateTimeOffset.UtcNow;
                var history = Array.Empty<Entry>();
                // A file over 64,000 bytes, or one that fails to parse, is treated as empty
                // history.
                if (File.Exists(filePath) && new FileInfo(filePath).Length <= 64_000)
                {
                    try { history = JsonSerializer.Deserialize<Entry[]>(File.ReadAllText(filePath)) ?? []; } catch { }
                }
                // Keeps well-formed entries from the last seven days that are not in the future,
                // at most 63 of them, so the file never holds more than 64 after the new entry.
                var next = history
                    .Where(item => item is not null && Stages.Contains(item.Stage) && Guid.TryParseExact(item.QuestionId, "D", out _) && item.Timestamp >= now.AddDays(-7) && item.Timestamp <= now)
                    .TakeLast(63)
                    .Append(new Entry(now, stage, questionId))
                    .ToArray();
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath))!);
                var text = JsonSerializer.Serialize(next);
                // The text goes to a uniquely named file that then overwrites the target, so the
                // target is replaced whole rather than written in place; the finally removes the
                // temporary file if the move did not happen.
                var temporary = filePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try { File.WriteAllText(temporary, text); File.Move(temporary, filePath, true); }
                finally { if (File.Exists(temporary)) File.Delete(temporary); }
            }
        }
        catch
        {
            // Diagnostics must never influence delivery.
        }
    }

    public sealed record Entry(DateTimeOffset Timestamp, string Stage, string QuestionId);
}

public sealed record AgentQuestionNotice(string Profile, string TaskId, string QuestionId);

public sealed class AgentQuestionAlerts
{
    /// <summary>
    /// Starts at -1, which differs from any AgentWebIdentity generation, since those start at zero
    /// and only increase; the first IsNew call therefore adopts the caller's generation.
    /// </summary>
    private long _generation = -1;
    private readonly HashSet<string> _seen = new(StringComparer.Ordinal);
    /// <summary>
    /// Arrival order of the ids in _seen, used to evict the oldest.
    /// </summary>
    private readonly Queue<string> _order = new();

    /// <summary>
    /// Accepts only HTTPS addresses without credentials on the agent target's host, at the agent
    /// path or at "/agent/go".
    /// </summary>
    public static bool Allowed(LauncherConfig config, string? source)
    {
        return Uri.TryCreate(source, UriKind.Absolute, out var uri)
            && uri.Scheme == Uri.UriSchemeHttps && uri.UserInfo.Length == 0
            && uri.Authority == new Uri(AgentNavigation.Target(config, "agent")).Authority
            && (uri.AbsolutePath == new Uri(AgentNavigation.Target(config, "agent")).AbsolutePath
                || uri.AbsolutePath == "/agent/go");
    }

    /// <summary>
    /// The payload must be at most 600 characters and have exactly four properties: type, profile,
    /// taskId and questionId. A missing property throws and yields null. The profile is matched to
    /// the signed-in name without regard to case, and the payload's own spelling is returned.
    /// </summary>
    public static AgentQuestionNotice? Parse(LauncherConfig config, string? source, string? current, string json, string? signedInName)
    {
        if (json.Length > 600 || string.IsNullOrWhiteSpace(signedInName)
            || !Allowed(config, source) || !Allowed(config, current)) return null;
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object || root.EnumerateObject().Count() != 4
                || root.GetProperty("type").GetString() != "rbdagent.question") return null;
            var profile = root.GetProperty("profile").GetString();
            var task = root.GetProperty("taskId").GetString();
            var question = root.GetProperty("questionId").GetString();
            return string.Equals(profile, signedInName, StringComparison.OrdinalIgnoreCase)
                && CanonicalId(task) && CanonicalId(question)
                ? new AgentQuestionNotice(profile!, task!, question!) : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Looser than Parse: only type and questionId are checked, with no source, profile or
    /// property-count checks, so even rejected notices can still be traced.
    /// </summary>
    public static string? DiagnosticId(string json)
    {
        if (json.Length > 600) return null;
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            return root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("type", out var type) && type.GetString() == "rbdagent.question"
                && root.TryGetProperty("questionId", out var id) && CanonicalId(id.GetString())
                ? id.GetString()
                : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// A new generation wipes the history. Only the last 100 ids are remembered, so the 101st
    /// evicts the oldest, which would then count as new again.
    /// </summary>
    public bool IsNew(AgentQuestionNotice notice, long generation)
    {
        if (_generation != generation) { _generation = generation; _seen.Clear(); _order.Clear(); }
        if (!_seen.Add(notice.QuestionId)) return false;
        _order.Enqueue(notice.QuestionId);
        while (_order.Count > 100) _seen.Remove(_order.Dequeue());
        return true;
    }

    private static bool CanonicalId(string? value)
        => Guid.TryParseExact(value, "D", out var id) && id.ToString("D") == value;
}

/// <summary>
/// Web-resource adapter with two-request and 32 KiB ceilings.
/// </summary>
public static class AgentResponseContent
{
    /// <summary>
    /// At most two reads run at once across the process.
    /// </summary>
    private static readonly SemaphoreSlim Readers = new(2, 2);

    public static Task<string> ReadAsync(Stream stream, CancellationToken cancellation)
    {
        // Does not wait for a slot: when both are taken, the stream is disposed and the exception
        // is thrown directly rather than as a faulted task.
        if (!Readers.Wait(0))
        {
            stream.Dispose();
            throw new InvalidOperationException("Response readers are busy.");
        }
        return Task.Run(() =>
        {
            try
            {
                using (stream)
                {
                    // One byte beyond 32 KiB is read so an oversized body can be detected. A
                    // 40,000-byte body stops at 32,769 bytes and yields "" rather than truncated
                    // text.
                    var buffer = new byte[32 * 1024 + 1];
                    var chunk = new byte[8192];
                    var offset = 0;
                    while (offset < buffer.Length)
                    {
                        cancellation.ThrowIfCancellationRequested();
                        var read = stream.Read(chunk, 0, Math.Min(chunk.Length, buffer.Length - offset));
                        if (read == 0) break;
                        Buffer.BlockCopy(chunk, 0, buffer, offset, read);
                        offset += read;
                    }
                    cancellation.ThrowIfCancellationRequested();
                    // The strict decoder throws on invalid UTF-8 instead of substituting
                    // characters.
                    return offset <= 32 * 1024 ? new UTF8Encoding(false, true).GetString(buffer, 0, offset) : "";
                }
            }
            finally
            {
                // The slot is released when the read itself ends; a cancelled WaitAsync returns
                // earlier, while the read still holds its slot.
                Readers.Release();
            }
        }).WaitAsync(cancellation);
    }
}

/// <summary>
/// Computer health and agent readiness are independent facts.
/// </summary>
public static class AgentSetupStatus
{
    /// <summary>
    /// The default arm covers Eligible and any other value.
    /// </summary>
    public static string AccessMessage(AgentAccessState state) => state switch
    {
        AgentAccessState.Checking => "Checking your account's assistant access…",
        AgentAccessState.Unavailable => "Your computer can be linked, but the hosted assistant needs RBDpassport or Special access. Linking alone does not start an agent.",
        AgentAccessState.Error => "We couldn't check your assistant access. Check your connection, then retry. Your permissions have not changed.",
        _ => "Assistant access is active for this account."
    };

    /// <summary>
    /// Access state outranks setup state; among setup flags, failed outranks starting, which
    /// outranks started.
    /// </summary>
    public static string LinkedMessage(AgentAccessState state, bool starting, bool started, bool failed)
    {
        return state != AgentAccessState.Eligible
            ? $"Linked. {AccessMessage(state)}"
            : failed
                ? "Linked, but agent setup failed. Use Install engine to retry."
                : starting
                    ? "Linked. Setting up the local agent…"
                    : started
                        ? "Local agent started. Check Ready in My computers before sending work."
                        : "Linked. Agent is not running. Open RBDcode and retry setup.";
    }
}

/// <summary>
/// Transport-only identity tied to an observed authenticated configured-Agent document.
/// This deliberately contains no phase policy: each path receives configuration at its call site.
/// </summary>
public sealed class AgentWebIdentity
{
    private string? profile;
    private string? owner;
    private DateTimeOffset ownerAt;
    private string? lastOwnerProbe;
    private DateTimeOffset observedAt;
    private TaskCompletionSource<bool> changed = NewSignal();
    /// <summary>
    /// Increased only by Reset; callers pass the value they captured, and calls with an older value
    /// are ignored.
    /// </summary>
    public long Generation { get; private set; }

    /// <summary>
    /// Continuations run asynchronously, so waiters do not resume inline inside SignalChanged on
    /// the caller's thread.
    /// </summary>
    private static TaskCompletionSource<bool> NewSignal() => new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// The signal is swapped before completing the old one, so woken waiters loop back and await
    /// the fresh signal.
    /// </summary>
    private void SignalChanged() { var previous = changed; changed = NewSignal(); previous.TrySetResult(true); }

    public void Reset()
    {
        Generation++;
        profile = null;
        owner = null;
        lastOwnerProbe = null;
        observedAt = default;
        SignalChanged();
    }

    /// <summary>
    /// Loops until a fresh profile appears, the generation changes or the time runs out, and
    /// returns null in the last two cases.
    /// </summary>
    public async Task<string?> WaitForCurrentAsync(long generation, TimeSpan maximum)
    {
        using var timeout = new CancellationTokenSource(maximum);
        try
        {
            while (generation == Generation)
            {
                var value = Current(DateTimeOffset.UtcNow);
                if (value is not null) return value;
                await changed.Task.WaitAsync(timeout.Token);
            }
        }
        catch (OperationCanceledException) { }
        return null;
    }

    /// <summary>
    /// The two /agent endpoints are accepted on the agent host; the /agent2 variants only when that
    /// host is the portal host.
    /// </summary>
    public static bool IsIdentityResponse(LauncherConfig config, string uri, string method)
    {
        return method == "GET" && Uri.TryCreate(uri, UriKind.Absolute, out var parsed)
            && parsed.Scheme == Uri.UriSchemeHttps && parsed.UserInfo.Length == 0
            && parsed.Query.Length == 0 && parsed.Fragment.Length == 0
            && parsed.Authority == new Uri(AgentNavigation.Target(config, "agent")).Authority
            && (parsed.AbsolutePath is "/agent/api/me" or "/agent/api/v2/agent-next/questions"
                || (parsed.IdnHost == "portal.example" && parsed.AbsolutePath is "/agent2/api/me" or "/agent2/api/v2/agent-next/questions"));
    }

    /// <summary>
    /// Ignored for an old generation, an invalid name, or an owner that is blank, over 200
    /// characters or contains control characters; otherwise both timestamps restart.
    /// </summary>
    internal void BindSetupIdentity(long generation, string? name, string? immutableOwner, DateTimeOffset now)
    {
        if (generation != Generation || !AuthenticatedProfile.IsValid(name)
            || string.IsNullOrWhiteSpace(immutableOwner) || immutableOwner.Length > 200
            || immutableOwner.Any(char.IsControl)) return;
        profile = name;
        owner = immutableOwner;
        observedAt = now;
        ownerAt = now;
        SignalChanged();
    }

    /// <summary>
    /// A profile observed at time t is returned through t + 90 s; a clock earlier than t also gives
    /// null.
    /// </summary>
    public string? Current(DateTimeOffset now) => now >= observedAt && now - observedAt <= TimeSpan.FromSeconds(90) ? profile : null;
    /// <summary>
    /// An owner is returned only while a profile is also held.
    /// </summary>
    public string? Owner(DateTimeOffset now) => now >= ownerAt && now - ownerAt <= TimeSpan.FromSeconds(90) && profile is not null ? owner : null;

    /// <summary>
    /// Owner ids are exactly 69 characters: the "telbetec1_" prefix plus hex.
    /// </summary>
    internal static bool ValidPcOwner(string value) => value.Length is 69 &&
        value.StartsWith("telbetec1_", StringComparison.Ordinal) &&
        value.AsSpan(10).IndexOfAnyExcept("0123456789abcdef") < 0;

    /// <summary>
    /// Returns only an owner seen by a questions response for this probe at or after the given
    /// time. Cancelling the token while waiting throws rather than returning null.
    /// </summary>
    internal async Task<string?> WaitForOwnerAsync(long generation, string probe, DateTimeOffset after, CancellationToken token)
    {
        while (generation == Generation && !token.IsCancellationRequested)
        {
            if (lastOwnerProbe == probe && ownerAt >= after
                && Owner(DateTimeOffset.UtcNow) is { } value) return value;
            await changed.Task.WaitAsync(token);
        }
        return null;
    }

    /// <summary>
    /// The response's first path segment must match the current page's, where a page at "/rbdcode/"
    /// counts as "agent"; stale generations, non-identity URLs and untrusted pages are ignored.
    /// </summary>
    public void Observe(long generation, LauncherConfig config, string uri, string? current, int status, string? body, DateTimeOffset now, string? probe = null)
    {
        if (generation != Generation || !IsIdentityResponse(config, uri, "GET")
            || !AgentCompanionBridge.TrustedSurface(config, current, current)
            || new Uri(uri).AbsolutePath.Split('/')[1] != (new Uri(current!).AbsolutePath == "/rbdcode/" ? "agent" : new Uri(current!).AbsolutePath.Split('/')[1])) return;
        // A 401 or 403 drops the identity at once; other non-200 statuses leave it unchanged.
        if (status is 401 or 403)
        {
            profile = null;
            owner = null;
            SignalChanged();
            return;
        }
        if (status != 200) return;
        var previousProfile = profile;
        var previousOwner = owner;
        // Both values are cleared before parsing, so an oversize, null or malformed body, a
        // missing property or an invalid name leaves no identity; the finally still signals
        // waiters.
        profile = null;
        owner = null;
        try
        {
            if (body!.Length > 32_768) return;
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            string? name;
            string? credentialOwner = null;
            if (new Uri(uri).AbsolutePath.EndsWith("/api/me", StringComparison.Ordinal))
            {
                if (root.GetProperty("signedIn").ValueKind != JsonValueKind.True) return;
                name = root.GetProperty("profile").GetString();
                // The /api/me response carries no owner, so the previous owner is kept only for
                // the same profile name.
                if (name == previousProfile) credentialOwner = previousOwner;
            }
            else
            {
                if (root.GetProperty("questions").ValueKind != JsonValueKind.Array
                    || string.IsNullOrWhiteSpace(root.GetProperty("owner").GetString())) return;
                name = root.GetProperty("name").GetString();
                credentialOwner = root.GetProperty("owner").GetString();
                if (credentialOwner!.Length > 200 || credentialOwner.Any(char.IsControl)) return;
                // ownerAt advances before the name is validated, but Owner stays null unless a
                // profile is kept. A probe is recorded only as a 32-character N-form GUID.
                ownerAt = now;
                if (probe?.Length == 32 && Guid.TryParseExact(probe, "N", out _)) lastOwnerProbe = probe;
            }
            if (!AuthenticatedProfile.IsValid(name)) return;
            profile = name;
            owner = credentialOwner;
            observedAt = now;
        }
        catch { }
        finally
        {
            SignalChanged();
        }
    }
}
