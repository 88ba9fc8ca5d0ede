/*
 * Keeps a local folder in step with a folder that a peer shares over a data channel, or serves a
 * folder to such a peer. The sync client sends JSON requests, each tagged with a fresh id, and
 * matches replies to them by that id. A file watcher, a 25-second timer and the peer's change
 * notices all start sync passes, and a one-slot semaphore keeps passes from overlapping. Each pass
 * compares the peer's manifest, a local scan and the saved baseline of last-agreed versions, and
 * decides for each path whether to pull, push, delete or keep a conflict copy. It then saves the
 * baseline to the state file. Program parses the arguments, opens the channel in serve or mirror
 * mode and runs until standard input closes or Ctrl+C is pressed.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SIPSorcery.Net;
using Timer = System.Threading.Timer;

namespace NorreBex;

/// <summary>
/// P2P filesystem mirror client — syncs file versions over the WebRTC DataChannel
/// through request/response RPC messages.
/// </summary>
internal sealed class WorkspaceSyncClient : IDisposable
{
    /// <summary>
    /// Chunk size for both downloads and uploads; a 100,000-byte file goes in three chunks of
    /// 40960, 40960 and 18080 bytes.
    /// </summary>
    private const int ChunkBytes = 40960;
    /// <summary>
    /// 50 MiB cap: larger files are left out of the local scan and the manifest, and are never
    /// uploaded.
    /// </summary>
    private const long MaxSyncFileBytes = 50L * 1024 * 1024;
    private const int MaxSyncFiles = 2000;
    /// <summary>
    /// Directory names skipped at any depth, compared ignoring case; ".git" is decided separately
    /// in ShouldSkipDir.
    /// </summary>
    private static readonly HashSet<string> SkipDirs = new(StringComparer.OrdinalIgnoreCase)
    {
        "node_modules", "bin", "obj", ".vs", ".next", "__pycache__", ".venv", "dist", "target"
    };

    /// <summary>
    /// Version record for one relative path, used both in the baseline and in scan results;
    /// ModifiedAt is Unix milliseconds. Sha256 is null for files over 8 MiB. LineCount is 0 for
    /// files over 512 KiB and for files with a zero byte in their first 4096 bytes.
    /// </summary>
    private sealed class FileStamp
    {
        public string? Sha256 { get; set; }
        public long Bytes { get; set; }
        public long ModifiedAt { get; set; }
        public int LineCount { get; set; }
    }

    /// <summary>
    /// One manifest entry, kept only after the skip rules and the size cap have been applied.
    /// </summary>
    private sealed class RemoteEntry
    {
        public required string Path { get; init; }
        public long Bytes { get; init; }
        public long ModifiedAt { get; init; }
        public string? Sha256 { get; init; }
    }

    /// <summary>
    /// Carries the peer's error code, so the push path can catch only "file_changed" and
    /// "conflict".
    /// </summary>
    private sealed class SyncRpcException : Exception
    {
        public SyncRpcException(string code, string message) : base(message) => Code = code;
        public string Code { get; }
    }

    private readonly string _mirrorRoot;
    /// <summary>
    /// Root plus a separator, used for prefix checks so that a sibling such as "root2" never passes
    /// as being inside "root".
    /// </summary>
    private readonly string _mirrorWithSep;
    private readonly string _stateFile;
    private readonly bool _readOnly;
    private readonly bool _allowDelete;
    private readonly bool _syncGit;
    private readonly string _actorSafe;
    /// <summary>
    /// Requests awaiting a reply, keyed by request id; an entry goes away on reply, on timeout or
    /// failure, or on Dispose.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonObject>> _pending = new();
    /// <summary>
    /// Relative path mapped to the TickCount64 at which this client wrote, copied or deleted that
    /// file; watcher events within 1600 ms of that time are ignored, so the client's own writes do
    /// not start another pass.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _recentPulls = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Admits one sync pass at a time; a pass that cannot enter at once returns instead of waiting.
    /// </summary>
    private readonly SemaphoreSlim _syncGate = new(1, 1);
    private readonly CancellationTokenSource _cts = new();
    private readonly Action<object> _emit;

    private RTCDataChannel? _dc;
    private FileSystemWatcher? _watcher;
    private Timer? _debounceTimer;
    private Timer? _periodicTimer;
    /// <summary>
    /// Baseline: the last version both sides agreed on, per path, ignoring case; it is loaded from
    /// and saved to the state file.
    /// </summary>
    private Dictionary<string, FileStamp> _known = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Number of conflict copies made in this process; it is reported in status events but never
    /// saved.
    /// </summary>
    private int _conflicts;
    private bool _disposed;

    /// <summary>
    /// Rejects roots that are two characters or fewer once trimmed (for example "C:" from "C:\")
    /// and roots starting with two backslashes, then creates the folder and loads the baseline.
    /// allowDelete is forced off in read-only mode.
    /// </summary>
    public WorkspaceSyncClient(string mirrorRoot, string stateFile, bool readOnly, bool allowDelete, bool syncGit, string actorName, Action<object> emit)
    {
        var safeRoot = Path.GetFullPath(mirrorRoot.Trim()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (string.IsNullOrWhiteSpace(safeRoot) || safeRoot.Length <= 2 || safeRoot.StartsWith(@"\\", StringComparison.Ordinal))
            throw new InvalidOperationException("Invalid mirror directory.");
        Directory.CreateDirectory(safeRoot);
        _mirrorRoot = safeRoot;
        _mirrorWithSep = safeRoot + Path.DirectorySeparatorChar;
        _stateFile = Path.GetFullPath(stateFile);
        _readOnly = readOnly;
        _allowDelete = allowDelete && !readOnly;
        _syncGit = syncGit;
        _actorSafe = SanitizeActor(actorName);
        _emit = emit;
        LoadState();
    }

    /// <summary>
    /// Keeps letters and digits in lowercase, plus '-' and '_', and stops at 16 kept characters.
    /// For example, "Ann Lee!" becomes "annlee". A null name or an empty result gives "peer". The
    /// result is used in conflict copy names.
    /// </summary>
    private static string SanitizeActor(string name)
    {
        var sb = new StringBuilder();
        foreach (var ch in (name ?? "peer"))
        {
            if (char.IsLetterOrDigit(ch)) sb.Append(char.ToLowerInvariant(ch));
            else if (ch is '-' or '_') sb.Append(ch);
            if (sb.Length >= 16) break;
        }
        return sb.Length > 0 ? sb.ToString() : "peer";
    }

    /// <summary>
    /// A missing state file leaves the baseline empty, and unreadable or malformed JSON resets it
    /// to empty, so every path then counts as new. The copy reapplies the case-insensitive
    /// comparer, which the deserialized dictionary lacks.
    /// </summary>
    private void LoadState()
    {
        try
        {
            if (!File.Exists(_stateFile)) return;
            var doc = JsonSerializer.Deserialize<Dictionary<string, FileStamp>>(File.ReadAllText(_stateFile, Encoding.UTF8));
            if (doc is not null) _known = new Dictionary<string, FileStamp>(doc, StringComparer.OrdinalIgnoreCase);
        }
        catch { _known = new Dictionary<string, FileStamp>(StringComparer.OrdinalIgnoreCase); }
    }

    /// <summary>
    /// Writes a ".tmp" sibling and then moves it over the state file, so an interrupted write
    /// leaves the previous state intact; all errors are swallowed.
    /// </summary>
    private void SaveState()
    {
        try
        {
            var dir = Path.GetDirectoryName(_stateFile);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var tmp = _stateFile + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_known), Encoding.UTF8);
            File.Move(tmp, _stateFile, overwrite: true);
        }
        catch { }
    }

    /// <summary>
    /// Call once after construction: it hooks up replies, starts the watcher, sets the periodic
    /// timer (first tick after 25 s) and runs a first pass at once.
    /// </summary>
    public void AttachAndStart(RTCDataChannel dc)
    {
        _dc = dc;
        dc.onmessage += (_, _, data) => HandleIncoming(Encoding.UTF8.GetString(data));
        StartWatcher();
        _periodicTimer = new Timer(_ => TriggerSync(), null, TimeSpan.FromSeconds(25), TimeSpan.FromSeconds(25));
        _ = Task.Run(() => SyncPassAsync(), _cts.Token);
    }

    /// <summary>
    /// An "fs_changed" notice from the peer starts a pass. Any other message is treated as a reply
    /// and completes the pending request with the same id. Replies with unknown ids and unparsable
    /// text are dropped.
    /// </summary>
    private void HandleIncoming(string text)
    {
        try
        {
            var node = JsonNode.Parse(text)?.AsObject();
            if (node is null) return;
            var evt = node["t"]?.GetValue<string>();
            if (evt == "fs_changed")
            {
                TriggerSync();
                return;
            }
            var id = node["id"]?.GetValue<string>();
            if (!string.IsNullOrEmpty(id) && _pending.TryRemove(id, out var tcs))
                tcs.TrySetResult(node);
        }
        catch { }
    }

    /// <summary>
    /// Adds a fresh id, sends the request and waits up to timeoutMs (20 s by default) or until
    /// disposal; a timeout surfaces as OperationCanceledException, which SyncPassAsync ends quietly
    /// on. A reply without "ok": true throws SyncRpcException with the peer's code, which defaults
    /// to "tool_failed". Otherwise the call returns "result", or an empty object if there is none.
    /// </summary>
    private async Task<JsonObject> SendRequestAsync(object payload, int timeoutMs = 20000)
    {
        var dc = _dc;
        if (dc is null || dc.readyState != RTCDataChannelState.open) throw new InvalidOperationException("P2P channel closed.");
        var node = JsonSerializer.SerializeToNode(payload)!.AsObject();
        var id = Guid.NewGuid().ToString("N");
        node["id"] = id;
        // Continuations run asynchronously, so the awaiting pass does not resume inline on the
        // channel's message callback.
        var tcs = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before sending, so that even an immediate reply finds its entry.
        _pending[id] = tcs;
        try
        {
            dc.send(node.ToJsonString());
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
            timeoutCts.CancelAfter(timeoutMs);
            var response = await tcs.Task.WaitAsync(timeoutCts.Token);
            if (response["ok"]?.GetValue<bool>() != true)
            {
                var code = response["error"]?.GetValue<string>() ?? "tool_failed";
                var msg = response["message"]?.GetValue<string>() ?? code;
                throw new SyncRpcException(code, msg);
            }
            return response["result"]?.AsObject() ?? new JsonObject();
        }
        finally
        {
            // Removed in every outcome, so a reply that arrives after a timeout finds no entry and
            // is dropped.
            _pending.TryRemove(id, out _);
        }
    }

    /// <summary>
    /// Watches the whole tree and routes every event through OnLocalFsEvent; a rename reports both
    /// its old and new paths. The debounce timer starts unarmed. If the watcher cannot start, only
    /// the periodic timer and peer notices drive passes.
    /// </summary>
    private void StartWatcher()
    {
        try
        {
            _watcher = new FileSystemWatcher(_mirrorRoot)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite,
                InternalBufferSize = 32 * 1024
            };
            FileSystemEventHandler handler = (_, e) => OnLocalFsEvent(e.FullPath);
            RenamedEventHandler renameHandler = (_, e) =>
            {
                OnLocalFsEvent(e.OldFullPath);
                OnLocalFsEvent(e.FullPath);
            };
            _watcher.Created += handler;
            _watcher.Changed += handler;
            _watcher.Deleted += handler;
            _watcher.Renamed += renameHandler;
            _watcher.EnableRaisingEvents = true;
            _debounceTimer = new Timer(_ => TriggerSync(), null, Timeout.Infinite, Timeout.Infinite);
        }
        catch { }
    }

    /// <summary>
    /// Drops paths outside the root, skipped paths and paths this client touched within the last
    /// 1600 ms, then re-arms the debounce timer for 400 ms. A burst of saves therefore yields one
    /// pass, 400 ms after the last event.
    /// </summary>
    private void OnLocalFsEvent(string fullPath)
    {
        try
        {
            if (!fullPath.StartsWith(_mirrorWithSep, StringComparison.OrdinalIgnoreCase)) return;
            var rel = Path.GetRelativePath(_mirrorRoot, fullPath).Replace('\\', '/');
            if (ShouldSkipRelativePath(rel)) return;
            if (_recentPulls.TryGetValue(rel, out var at) && Environment.TickCount64 - at < 1600) return;
            _debounceTimer?.Change(400, Timeout.Infinite);
        }
        catch { }
    }

    /// <summary>
    /// Fire-and-forget: a trigger that arrives while a pass is running is dropped by _syncGate, not
    /// queued.
    /// </summary>
    private void TriggerSync()
    {
        if (_disposed || _cts.IsCancellationRequested) return;
        _ = Task.Run(() => SyncPassAsync(), _cts.Token);
    }

    private bool ShouldSkipDir(string name)
    {
        // ".git" is synced only when syncGit is set.
        if (string.Equals(name, ".git", StringComparison.OrdinalIgnoreCase)) return !_syncGit;
        return SkipDirs.Contains(name);
    }

    /// <summary>
    /// A path is skipped if any segment starts with one of the two temp prefixes or "~$", or names
    /// a skipped directory, or if its last segment ends in ".tmp" or ".lock". For example,
    /// "src/bin/app.dll" is skipped because of "bin", and "docs/~$a.docx" because of "~$". Blank
    /// paths are skipped too.
    /// </summary>
    private bool ShouldSkipRelativePath(string rel)
    {
        if (string.IsNullOrWhiteSpace(rel)) return true;
        var posix = rel.Replace('\\', '/');
        var segments = posix.Split('/', StringSplitOptions.RemoveEmptyEntries);
        foreach (var seg in segments)
        {
            if (seg.StartsWith(".telbetec-sync-", StringComparison.Ordinal)) return true;
            if (seg.StartsWith(".telbetec-upload-", StringComparison.Ordinal)) return true;
            if (seg.StartsWith("~$", StringComparison.Ordinal)) return true;
            if (ShouldSkipDir(seg)) return true;
        }
        var file = segments.Length > 0 ? segments[^1] : posix;
        if (file.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) return true;
        if (file.EndsWith(".lock", StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    private Dictionary<string, FileStamp> ScanLocal(out bool complete)
    {
        var map = new Dictionary<string, FileStamp>(StringComparer.OrdinalIgnoreCase);
        // Directories are walked breadth-first. The walk stops once 2000 files are collected, so
        // deeper files beyond that are left out of the scan; complete is then false, as it is
        // when a directory cannot be listed.
        complete = true;
        var pending = new Queue<DirectoryInfo>();
        pending.Enqueue(new DirectoryInfo(_mirrorRoot));
        while (pending.Count > 0 && map.Count < MaxSyncFiles)
        {
            var d = pending.Dequeue();
            IEnumerable<FileSystemInfo> entries;
            try { entries = d.EnumerateFileSystemInfos(); } catch { complete = false; continue; }
            foreach (var entry in entries)
            {
                // Reparse points are skipped, both files and directories, so a linked directory is
                // never queued.
                if ((entry.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                if (entry is DirectoryInfo sub)
                {
                    if (!ShouldSkipDir(sub.Name)) pending.Enqueue(sub);
                    continue;
                }
                if (entry is not FileInfo f) continue;
                var rel = Path.GetRelativePath(_mirrorRoot, f.FullName).Replace('\\', '/');
                if (ShouldSkipRelativePath(rel)) continue;
                if (f.Length > MaxSyncFileBytes) continue;
                var lw = new DateTimeOffset(f.LastWriteTimeUtc).ToUnixTimeMilliseconds();
                // Reuses the baseline hash and line count without reading the file when the size
                // matches, the time is within 2 ms and a hash is known. For example, with a
                // baseline of 1200 bytes at time T, a file of 1200 bytes at T+2 is reused, while
                // one at T+3 is hashed again.
                if (_known.TryGetValue(rel, out var priorLocal) &&
                    priorLocal.Bytes == f.Length &&
                    Math.Abs(priorLocal.ModifiedAt - lw) <= 2 &&
                    !string.IsNullOrEmpty(priorLocal.Sha256))
                {
                    map[rel] = new FileStamp
                    {
                        Sha256 = priorLocal.Sha256,
                        Bytes = f.Length,
                        ModifiedAt = lw,
                        LineCount = priorLocal.LineCount
                    };
                }
                else
                {
                    // A file that cannot be read now is left out of this scan.
                    string? sha;
                    // Only files up to 8 MiB are hashed; larger ones get a null hash and are
                    // compared by size and time.
                    try { sha = f.Length <= 8 * 1024 * 1024 ? Sha256File(f.FullName) : null; } catch { continue; }
                    var lines = f.Length <= 512 * 1024 ? CountLinesSafe(f.FullName) : 0;
                    map[rel] = new FileStamp { Sha256 = sha, Bytes = f.Length, ModifiedAt = lw, LineCount = lines };
                }
                // Leaves the inner loop at the cap; the outer loop condition then stops the walk.
                if (map.Count >= MaxSyncFiles) { complete = false; break; }
            }
        }
        return map;
    }

    /// <summary>
    /// Merges three views per path: the peer's manifest, the local scan and the baseline. "Changed"
    /// means different from the baseline, and a path with no baseline entry counts as changed on
    /// any side where it exists. Baseline updates made during the pass are saved only when the loop
    /// finishes or breaks. If an exception ends the pass, those updates stay in memory until a
    /// later pass saves them.
    /// </summary>
    private async Task SyncPassAsync()
    {
        if (!await _syncGate.WaitAsync(0)) return;
        try
        {
            if (_dc is null || _dc.readyState != RTCDataChannelState.open || _cts.IsCancellationRequested) return;
            _emit(new { @event = "sync_status", status = "syncing", filesTracked = _known.Count, conflicts = _conflicts });

            // The manifest request gets a longer 30-second timeout.
            var manifest = await SendRequestAsync(new { action = "manifest" }, 30000);
            var remote = new Dictionary<string, RemoteEntry>(StringComparer.OrdinalIgnoreCase);
            if (manifest["files"] is JsonArray arr)
            {
                foreach (var item in arr)
                {
                    if (item is not JsonObject o) continue;
                    var path = o["path"]?.GetValue<string>();
                    // Manifest paths go through the same skip rules as local paths, so a skipped
                    // path is never synced in either direction.
                    if (string.IsNullOrWhiteSpace(path) || ShouldSkipRelativePath(path)) continue;
                    // A missing "bytes" counts as 0.
                    var bytes = o["bytes"]?.GetValue<long>() ?? 0;
                    if (bytes > MaxSyncFileBytes) continue;
                    remote[path] = new RemoteEntry
                    {
                        Path = path,
                        Bytes = bytes,
                        ModifiedAt = o["modifiedAt"]?.GetValue<long>() ?? 0,
                        Sha256 = o["sha256"]?.GetValue<string>()
                    };
                }
            }

            // A manifest flagged "truncated" is incomplete, and it is then never used to infer a
            // remote deletion.
            var remoteComplete = manifest["truncated"]?.GetValue<bool>() != true;
            var local = ScanLocal(out var localComplete);
            // Union of all three sources, so a path gone from both disk and manifest is still seen
            // through the baseline.
            var all = new HashSet<string>(remote.Keys, StringComparer.OrdinalIgnoreCase);
            foreach (var k in local.Keys) all.Add(k);
            foreach (var k in _known.Keys) all.Add(k);

            var events = new List<object>();
            foreach (var rel in all.OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
            {
                // Stopping here leaves the remaining paths for a later pass; the baseline gathered
                // so far is still saved below.
                if (_cts.IsCancellationRequested) break;
                if (_dc is null || _dc.readyState != RTCDataChannelState.open) break;

                var hasRemote = remote.TryGetValue(rel, out var r);
                var hasLocal = local.TryGetValue(rel, out var l);
                var inBaseline = _known.TryGetValue(rel, out var baseStamp);
                // A path present on both sides but absent from the baseline counts as changed on
                // both, so if its contents differ it reaches the conflict branch.
                var remoteChanged = hasRemote && (!inBaseline || !SameVersion(r!.Sha256, r.Bytes, r.ModifiedAt, baseStamp!));
                var localChanged = hasLocal && (!inBaseline || !SameVersion(l!.Sha256, l.Bytes, l.ModifiedAt, baseStamp!));

                // Both copies already agree, for example a file created identically on both sides,
                // so only the baseline is updated; the remote hash is preferred when present.
                if (hasRemote && hasLocal && SameVersion(r!.Sha256, r.Bytes, r.ModifiedAt, l!))
                {
                    _known[rel] = new FileStamp { Sha256 = r.Sha256 ?? l!.Sha256, Bytes = l.Bytes, ModifiedAt = l.ModifiedAt, LineCount = l.LineCount };
                    continue;
                }

                if (hasRemote && !hasLocal)
                {
                    // A file still on disk, or a tracked one that a cut-short scan may have missed,
                    // was not scanned rather than deleted, so it is left for a later pass.
                    if (File.Exists(FullMirrorPath(rel)) || (inBaseline && !localComplete)) continue;
                    // Remote unchanged but local copy gone means the local copy was deleted here.
                    // The deletion is sent to the peer when allowed; otherwise, or if the request
                    // fails, the file is pulled back. A remote change, or read-only mode, goes to
                    // the pull below.
                    if (inBaseline && !remoteChanged && !_readOnly)
                    {
                        if (_allowDelete)
                        {
                            try
                            {
                                // Only on success is the baseline entry dropped and a "deleted"
                                // event recorded, with the old line count as lines removed.
                                await SendRequestAsync(new { action = "delete", path = rel });
                                _known.Remove(rel);
                                events.Add(new { path = rel, kind = "deleted", bytes = 0, linesAdded = 0, linesRemoved = baseStamp!.LineCount });
                            }
                            catch { await PullFileAsync(r!); }
                        }
                        else await PullFileAsync(r!);
                        continue;
                    }
                    await PullFileAsync(r!);
                    continue;
                }

                if (!hasRemote && hasLocal)
                {
                    // Local copy unchanged since the baseline but missing remotely means the peer
                    // deleted it, so it is removed here too. This runs even in read-only mode. A
                    // manifest cut short at its cap shows no delete, so the copy then stays.
                    if (inBaseline && !localChanged)
                    {
                        if (remoteComplete)
                        {
                            DeleteLocalSafe(rel);
                            _known.Remove(rel);
                        }
                        continue;
                    }
                    // Read-only mode never uploads new local files.
                    if (_readOnly) continue;
                    // A null expected hash marks the upload as a new file.
                    var pushed = await PushFileAsync(rel, l!, expectedSha: null);
                    // Null means the file vanished, was unreadable or was too large; the path
                    // stays out of the baseline and is tried again on a later pass.
                    if (pushed is null) continue;
                    _known[rel] = pushed;
                    events.Add(new { path = rel, kind = "created", bytes = pushed.Bytes, linesAdded = pushed.LineCount, linesRemoved = 0 });
                    continue;
                }

                if (hasRemote && hasLocal)
                {
                    if (remoteChanged && !localChanged)
                    {
                        await PullFileAsync(r!);
                        continue;
                    }
                    // The baseline hash is sent as expectedSha256, so the peer can reject the
                    // upload with "file_changed" or "conflict" if its copy has moved on.
                    if (localChanged && !remoteChanged && !_readOnly)
                    {
                        var oldLines = baseStamp?.LineCount ?? 0;
                        try
                        {
                            var pushed = await PushFileAsync(rel, l!, expectedSha: baseStamp?.Sha256);
                            if (pushed is not null)
                            {
                                _known[rel] = pushed;
                                // Example: with 120 lines in the baseline and 118 pushed, added is
                                // 0 and removed is 2. An equal non-zero count is reported as 1
                                // added so the edit still shows. A LineCount of 0 (binary or large
                                // files) gives 0 and 0.
                                var added = Math.Max(0, pushed.LineCount - oldLines);
                                var removed = Math.Max(0, oldLines - pushed.LineCount);
                                if (added == 0 && removed == 0 && pushed.LineCount > 0) added = 1;
                                events.Add(new { path = rel, kind = "modified", bytes = pushed.Bytes, linesAdded = added, linesRemoved = removed });
                            }
                        }
                        catch (SyncRpcException ex) when (ex.Code is "file_changed" or "conflict")
                        {
                            PreserveConflictCopy(rel);
                            await PullFileAsync(r!);
                        }
                        continue;
                    }
                    // Both sides changed: the local copy is saved aside and the remote version
                    // wins.
                    if (remoteChanged && localChanged)
                    {
                        PreserveConflictCopy(rel);
                        await PullFileAsync(r!);
                        continue;
                    }
                    // Reached when the copies differ and no branch above acted, mainly a
                    // local-only edit in read-only mode; the peer's copy overwrites it.
                    if (_readOnly)
                    {
                        await PullFileAsync(r!);
                        continue;
                    }
                }

                // Gone on both sides, so the baseline entry is dropped.
                if (!hasRemote && !hasLocal && inBaseline)
                    _known.Remove(rel);
            }

            SaveState();
            // All recorded events are changes sent to the peer (created, modified or deleted
            // there); pulls record no events.
            if (events.Count > 0) _emit(new { @event = "sync_change", direction = "push", events });
            _emit(new
            {
                @event = "sync_status",
                status = "synced",
                filesTracked = _known.Count,
                lastSyncEpochMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                conflicts = _conflicts
            });
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _emit(new { @event = "sync_status", status = "error", message = ex.Message, filesTracked = _known.Count, conflicts = _conflicts });
        }
        finally
        {
            _syncGate.Release();
        }
    }

    private static bool SameVersion(string? shaA, long bytesA, long modA, FileStamp b)
    {
        if (!string.IsNullOrEmpty(shaA) && !string.IsNullOrEmpty(b.Sha256))
            return string.Equals(shaA, b.Sha256, StringComparison.OrdinalIgnoreCase);
        return bytesA == b.Bytes && Math.Abs(modA - b.ModifiedAt) <= 1500;
    }

    /// <summary>
    /// Resolves a relative path, including one taken from the manifest, and throws unless the
    /// result lies under the root. "../x" is rejected, and so is an empty path, which resolves to
    /// the root itself without a trailing separator.
    /// </summary>
    private string FullMirrorPath(string rel)
    {
        var full = Path.GetFullPath(Path.Combine(_mirrorRoot, rel.Replace('/', Path.DirectorySeparatorChar)));
        if (!full.StartsWith(_mirrorWithSep, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Path outside mirror root.");
        return full;
    }

    /// <summary>
    /// Downloads 40 KiB chunks into a temp file in the target's folder, stopping on "done", "eof"
    /// or an empty chunk, then moves it over the target. The temp name has the skipped prefix and a
    /// ".tmp" ending. On any failure the temp file is removed and the error rethrown.
    /// </summary>
    private async Task PullFileAsync(RemoteEntry r)
    {
        var target = FullMirrorPath(r.Path);
        var dir = Path.GetDirectoryName(target);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        var tmp = Path.Combine(dir!, ".telbetec-sync-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            long offset = 0;
            // CreateNew makes an existing file with the same name an error rather than overwriting
            // it.
            using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                while (true)
                {
                    var res = await SendRequestAsync(new { action = "download_chunk", path = r.Path, offset, length = ChunkBytes });
                    var b64 = res["dataBase64"]?.GetValue<string>() ?? "";
                    var data = b64.Length > 0 ? Convert.FromBase64String(b64) : Array.Empty<byte>();
                    if (data.Length > 0)
                    {
                        await fs.WriteAsync(data, _cts.Token);
                        offset += data.Length;
                    }
                    var done = res["done"]?.GetValue<bool>() ?? false;
                    var eof = res["eof"]?.GetValue<bool>() ?? false;
                    if (done || eof || data.Length == 0) break;
                }
            }

            // Marked before the move, so the watcher event the move raises is ignored.
            _recentPulls[r.Path] = Environment.TickCount64;
            File.Move(tmp, target, overwrite: true);
            var fi = new FileInfo(target);
            // The manifest hash is used when given, otherwise the file is hashed if it is 8 MiB or
            // less. ModifiedAt is the new local file's time, so the next scan can reuse this
            // stamp.
            var sha = r.Sha256 ?? (fi.Length <= 8 * 1024 * 1024 ? Sha256File(target) : null);
            var lines = fi.Length <= 512 * 1024 ? CountLinesSafe(target) : 0;
            _known[r.Path] = new FileStamp
            {
                Sha256 = sha,
                Bytes = fi.Length,
                ModifiedAt = new DateTimeOffset(fi.LastWriteTimeUtc).ToUnixTimeMilliseconds(),
                LineCount = lines
            };
        }
        catch
        {
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Reads the whole file, hashes it, opens an upload carrying the expected hash, sends base64
    /// chunks and commits with the hash; an empty file sends only start and commit. It returns null
    /// without contacting the peer if the file is gone, unreadable or over 50 MiB. After the upload
    /// has started, any failure sends an abort, whose own errors are ignored, and then rethrows.
    /// </summary>
    private async Task<FileStamp?> PushFileAsync(string rel, FileStamp localStamp, string? expectedSha)
    {
        var full = FullMirrorPath(rel);
        if (!File.Exists(full)) return null;
        byte[] bytes;
        try { bytes = await File.ReadAllBytesAsync(full, _cts.Token); }
        catch { return null; }
        if (bytes.Length > MaxSyncFileBytes) return null;
        var sha = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();
        var start = await SendRequestAsync(new { action = "upload_start", path = rel, expectedSha256 = expectedSha });
        // The peer's reply must carry "uploadId"; if it is absent this line throws before any
        // chunk is sent.
        var uploadId = start["uploadId"]!.GetValue<string>();
        try
        {
            for (var off = 0; off < bytes.Length; off += ChunkBytes)
            {
                var len = Math.Min(ChunkBytes, bytes.Length - off);
                var b64 = Convert.ToBase64String(bytes, off, len);
                await SendRequestAsync(new { action = "upload_chunk", uploadId, dataBase64 = b64 });
            }
            await SendRequestAsync(new { action = "upload_commit", uploadId, sha256 = sha });
            // The stamp describes the bytes uploaded, with the time the scan read before them, so a
            // save made after the scan leaves the stamp behind.
            var lines = bytes.Length <= 512 * 1024 ? CountLinesBytes(bytes) : 0;
            return new FileStamp
            {
                Sha256 = sha,
                Bytes = bytes.Length,
                ModifiedAt = localStamp.ModifiedAt,
                LineCount = lines
            };
        }
        catch
        {
            try { await SendRequestAsync(new { action = "upload_abort", uploadId }); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Copies the local file beside itself as "&lt;name&gt;.conflict-&lt;actor&gt;-&lt;UTC
    /// yyyyMMdd-HHmmss&gt;&lt;ext&gt;", for example "notes.conflict-ann-&lt;stamp&gt;.md". Two
    /// conflicts on the same file in the same second write to the same copy. The copy is an
    /// ordinary file, so a later pass uploads it as new unless read-only. Failures are swallowed
    /// and not counted.
    /// </summary>
    private void PreserveConflictCopy(string rel)
    {
        try
        {
            var full = FullMirrorPath(rel);
            if (!File.Exists(full)) return;
            var dir = Path.GetDirectoryName(full)!;
            var baseName = Path.GetFileNameWithoutExtension(full);
            var ext = Path.GetExtension(full);
            var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
            var conflictName = $"{baseName}.conflict-{_actorSafe}-{stamp}{ext}";
            var conflictPath = Path.Combine(dir, conflictName);
            // Marked as recent so that creating the copy does not start a pass by itself.
            _recentPulls[Path.GetRelativePath(_mirrorRoot, conflictPath).Replace('\\', '/')] = Environment.TickCount64;
            File.Copy(full, conflictPath, overwrite: true);
            _conflicts++;
        }
        catch { }
    }

    private void DeleteLocalSafe(string rel)
    {
        try
        {
            var full = FullMirrorPath(rel);
            if (!File.Exists(full)) return;
            // Marked before deleting, so the watcher's delete event is ignored.
            _recentPulls[rel] = Environment.TickCount64;
            File.Delete(full);
        }
        catch { }
    }

    private static string? Sha256File(string path)
    {
        // FileShare.ReadWrite lets a file that another program still has open be hashed; the
        // lowercase hex output matches the format PushFileAsync uses.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(fs)).ToLowerInvariant();
    }

    private static int CountLinesSafe(string path)
    {
        try { return CountLinesBytes(File.ReadAllBytes(path)); }
        catch { return 0; }
    }

    /// <summary>
    /// A zero byte in the first 4096 bytes marks the file as binary and gives 0. Otherwise the
    /// result is the newline count plus one: "a\nb" gives 2 and "a\nb\n" gives 3. Empty input gives
    /// 0.
    /// </summary>
    private static int CountLinesBytes(byte[] bytes)
    {
        var sample = Math.Min(bytes.Length, 4096);
        for (var i = 0; i < sample; i++) if (bytes[i] == 0) return 0;
        if (bytes.Length == 0) return 0;
        var lines = 1;
        for (var i = 0; i < bytes.Length; i++) if (bytes[i] == 0x0a) lines++;
        return lines;
    }

    /// <summary>
    /// Cancels first so running passes and waits stop, then disposes the timers and watcher and
    /// cancels every pending request. The channel is left open; Main closes it afterwards.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        try { _cts.Cancel(); } catch { }
        try { _debounceTimer?.Dispose(); } catch { }
        try { _periodicTimer?.Dispose(); } catch { }
        try { _watcher?.Dispose(); } catch { }
        foreach (var kv in _pending)
            if (_pending.TryRemove(kv.Key, out var tcs)) tcs.TrySetCanceled();
        try { _syncGate.Dispose(); } catch { }
        try { _cts.Dispose(); } catch { }
    }
}

/// <summary>
/// The start: shares a folder to one peer on this machine, or mirrors a shared folder into a
/// local one, until standard input closes or Ctrl+C.
/// </summary>
internal static class Program
{
    private const string Usage =
        "usage: NorreBex serve <folder> <port> [--read-only] [--allow-delete] [--git] [--name NAME]\n" +
        "       NorreBex mirror <folder> <state-file> <port> [--read-only] [--allow-delete] [--git] [--actor NAME]";

    /// <summary>
    /// The mode sets where the port sits: "serve folder port" or "mirror folder state-file port".
    /// An unknown mode, a missing or non-numeric port, or a port outside 1–65535 prints usage and
    /// returns 2. Options follow the port. An unknown option, "--name" outside serve mode,
    /// "--actor" outside mirror mode, or either one without a value also fails.
    /// </summary>
    private static async Task<int> Main(string[] args)
    {
        var mode = args.Length > 0 ? args[0] : "";
        var portAt = mode switch { "serve" => 2, "mirror" => 3, _ => 0 };
        if (portAt == 0 || args.Length <= portAt || !int.TryParse(args[portAt], out var port) || port is < 1 or > 65535)
            return Fail(null);
        bool readOnly = false, allowDelete = false, syncGit = false;
        var name = "";
        for (var i = portAt + 1; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--read-only": readOnly = true; break;
                case "--allow-delete": allowDelete = true; break;
                case "--git": syncGit = true; break;
                // The two guarded labels share one body, which consumes the next argument as the
                // name.
                case "--name" when mode == "serve" && i + 1 < args.Length:
                case "--actor" when mode == "mirror" && i + 1 < args.Length:
                    name = args[++i]; break;
                default: return Fail(null);
            }
        }

        var stop = new TaskCompletionSource();
        // Setting e.Cancel keeps the process running so the shutdown code below still runs.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
        // A background reader ends the run when standard input reaches end-of-stream; being a
        // background thread, it does not keep the process alive.
        new Thread(() => { while (Console.In.ReadLine() is not null) { } stop.TrySetResult(); }) { IsBackground = true }.Start();
        try
        {
            if (mode == "serve")
            {
                using var server = new WorkspaceFileServer(args[1], readOnly, allowDelete, name, syncGit);
                server.OnRpcMutation += (path, action) => Print(new { path, action });
                using var cancel = new CancellationTokenSource();
                var accept = RTCDataChannel.AcceptAsync(port, cancel.Token);
                // If stop comes before any peer connects, the accept is cancelled and the program
                // exits with 0.
                if (await Task.WhenAny(accept, stop.Task) != accept) { cancel.Cancel(); return 0; }
                var channel = await accept;
                Share(server, channel);
                await stop.Task;
                channel.close();
            }
            else
            {
                var channel = await RTCDataChannel.ConnectAsync(port);
                // The client is disposed, stopping its timers and watcher, before the channel is
                // closed.
                using (var client = new WorkspaceSyncClient(args[1], args[2], readOnly, allowDelete, syncGit, name, Print))
                {
                    client.AttachAndStart(channel);
                    await stop.Task;
                }
                channel.close();
            }
            return 0;
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or System.Net.Sockets.SocketException)
        {
            return Fail(ex.Message);
        }
    }

    /// <summary>Answers each of the peer's requests and passes the folder's change notices on to it.</summary>
    internal static void Share(WorkspaceFileServer server, RTCDataChannel channel)
    {
        // Each incoming message is answered on the same channel with the reply string from
        // HandleMessage.
        channel.onmessage += (dc, _, data) => dc.send(server.HandleMessage(Encoding.UTF8.GetString(data)));
        server.OnFsChanged += notice =>
        {
            // Change notices are forwarded only while the channel is open.
            if (channel.readyState == RTCDataChannelState.open) channel.send(notice);
        };
    }

    /// <summary>
    /// Writes each status or event object as one JSON line on standard output.
    /// </summary>
    private static void Print(object value) => Console.WriteLine(JsonSerializer.Serialize(value));

    /// <summary>
    /// Prints the message, if any, then the usage text to standard error, and returns exit code 2.
    /// </summary>
    private static int Fail(string? message)
    {
        if (message is not null) Console.Error.WriteLine(message);
        Console.Error.WriteLine(Usage);
        return 2;
    }
}
