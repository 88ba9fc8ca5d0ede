/*
 * Exposes one directory tree to a remote peer through a JSON request/response protocol.
 * HandleMessage parses each message, dispatches on its "action" field to a handler, and serializes
 * either an ok result or an error code. Every handler sends client paths through ResolveContained
 * before touching disk, and that method rejects traversal, reparse points and escapes from the
 * root. Writes, renames and deletes stamp the path in _recentRpcWrites and raise OnRpcMutation, so
 * watcher callbacks can drop their own echoes. Other disk changes are batched and published
 * through OnFsChanged after a quiet period. Large files move through chunked downloads and a
 * start/chunk/commit upload sequence backed by a hidden temp file.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorreBex;

/// <summary>
/// Owns a FileSystemWatcher, a debounce timer and any open upload streams; Dispose releases all
/// three.
/// </summary>
internal sealed class WorkspaceFileServer : IDisposable
{
    private const int MaxTextBytes = 512 * 1024;
    private const long MaxTransferBytes = 100 * 1024 * 1024;
    /// <summary>
    /// Caps both a download chunk and each decoded upload chunk; download requests are clamped into
    /// 1024..49152 bytes.
    /// </summary>
    private const int MaxChunkBytes = 48 * 1024;
    private const int MaxListEntries = 500;
    private const int MaxManifestFiles = 2000;
    /// <summary>
    /// The flush timer is re-armed on every queued change, so a batch is sent only after 350 ms
    /// pass with no new event.
    /// </summary>
    private const int WatchDebounceMs = 350;

    /// <summary>
    /// Matched against the lowercased root as an exact match or with a backslash after it. So
    /// "c:\\windows\\system32" is refused, while "c:\\windowsapps" passes because it neither equals
    /// "c:\\windows" nor starts with "c:\\windows\\".
    /// </summary>
    private static readonly string[] SystemDenyPrefixes =
    [
        "c:\\windows",
        "c:\\program files",
        "c:\\program files (x86)",
        "c:\\programdata",
    ];

    /// <summary>
    /// Directory names left out of the manifest walk and out of watcher notifications, compared
    /// case-insensitively; ".git" is decided separately in ShouldSkipDir.
    /// </summary>
    private static readonly HashSet<string> ManifestSkipDirs = new(StringComparer.OrdinalIgnoreCase)
    {
        "node_modules", "bin", "obj", ".vs", ".next", "__pycache__", ".venv", "dist", "target"
    };

    private readonly string _root;
    /// <summary>
    /// Prefix checks use the root plus a separator, so a sibling such as "D:\\work2" is not
    /// mistaken for a child of "D:\\work".
    /// </summary>
    private readonly string _rootWithSep;
    /// <summary>
    /// Only the final folder name is reported to clients in "hello", never the full local path.
    /// </summary>
    private readonly string _rootLabel;
    private readonly string _workspaceName;
    private readonly bool _readOnly;
    private readonly bool _allowDelete;
    private readonly bool _syncGit;
    private FileSystemWatcher? _watcher;
    private System.Threading.Timer? _flushTimer;
    /// <summary>
    /// Keyed by the 32-hex-digit upload id returned from upload_start; HandleUploadStart refuses a
    /// new session once four are held.
    /// </summary>
    private readonly ConcurrentDictionary<string, UploadSession> _uploads = [];
    /// <summary>RPC-initiated writes; suppress watcher echoes for the same path briefly.</summary>
    private readonly ConcurrentDictionary<string, long> _recentRpcWrites = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards _dirtyPaths and the timer re-arm, because watcher events and the timer callback
    /// arrive on pool threads.
    /// </summary>
    private readonly object _watchLock = new();
    private readonly HashSet<string> _dirtyPaths = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Receives a serialized "fs_changed" JSON object carrying the batched relative paths and a
    /// Unix-millisecond timestamp.
    /// </summary>
    public event Action<string>? OnFsChanged;
    /// <summary>
    /// Arguments are the forward-slash relative path and one of "created", "modified" or "deleted".
    /// </summary>
    public event Action<string, string>? OnRpcMutation;

    public WorkspaceFileServer(string rootPath, bool readOnly, bool allowDelete, string workspaceName, bool syncGit = false)
    {
        // Trailing separators are trimmed so "D:\\data\\" and "D:\\data" give the same root. A
        // drive root "C:\\" becomes "C:", which the length test below refuses, and a leading
        // double backslash refuses UNC shares.
        var full = Path.GetFullPath(rootPath.Trim()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (string.IsNullOrWhiteSpace(full) || full.Length <= 2 || full.StartsWith(@"\\", StringComparison.Ordinal))
            throw new InvalidOperationException("Invalid workspace root.");
        var lower = full.ToLowerInvariant();
        if (SystemDenyPrefixes.Any(p => lower == p || lower.StartsWith(p + "\\", StringComparison.Ordinal)))
            throw new InvalidOperationException("System directories cannot be shared.");
        if (!Directory.Exists(full))
            throw new DirectoryNotFoundException("Workspace root directory does not exist.");
        // Only the root itself is checked here; descendants are checked per request in
        // ResolveContained.
        var rootAttr = File.GetAttributes(full);
        if ((rootAttr & FileAttributes.ReparsePoint) != 0)
            throw new InvalidOperationException("Reparse-point roots are not supported.");

        _root = full;
        _rootWithSep = _root + Path.DirectorySeparatorChar;
        _rootLabel = Path.GetFileName(_root);
        _workspaceName = string.IsNullOrWhiteSpace(workspaceName) ? _rootLabel : workspaceName;
        _readOnly = readOnly;
        // Delete permission, which also gates rename, is forced off in a read-only session.
        _allowDelete = allowDelete && !readOnly;
        _syncGit = syncGit;
        StartWatcher();
    }

    /// <summary>
    /// Returns true when a directory name must be left out: ".git" unless Git syncing was
    /// requested, otherwise any name in ManifestSkipDirs.
    /// </summary>
    private bool ShouldSkipDir(string name)
    {
        if (string.Equals(name, ".git", StringComparison.OrdinalIgnoreCase))
            return !_syncGit;
        return ManifestSkipDirs.Contains(name);
    }

    /// <summary>
    /// Used by both the watcher and the manifest. Returns true when the path is blank, when any
    /// segment carries an upload or sync temp prefix, starts with "~$" or names a skipped
    /// directory, or when the leaf ends in ".tmp" or ".lock". For example, "src/obj/a.cs" is
    /// skipped because of "obj", and "notes/x.lock" is skipped because of its leaf.
    /// </summary>
    private bool ShouldSkipRelativePath(string rel)
    {
        if (string.IsNullOrWhiteSpace(rel)) return true;
        var normalized = rel.Replace('\\', '/');
        var segments = normalized.Split('/', StringSplitOptions.RemoveEmptyEntries);
        foreach (var seg in segments)
        {
            if (seg.StartsWith(".telbetec-upload-", StringComparison.Ordinal)) return true;
            if (seg.StartsWith(".telbetec-sync-", StringComparison.Ordinal)) return true;
            if (seg.StartsWith("~$", StringComparison.Ordinal)) return true;
            if (ShouldSkipDir(seg)) return true;
        }
        // A path made only of slashes yields no segments, so the leaf falls back to the whole
        // string.
        var leaf = segments.Length > 0 ? segments[^1] : normalized;
        if (leaf.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) return true;
        if (leaf.EndsWith(".lock", StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Stamps the path with a monotonic millisecond tick that QueueWatchPath compares against.
    /// Subscriber exceptions are swallowed because the disk change has already happened and the
    /// request should still report success.
    /// </summary>
    private void NoteRpcMutation(string rel, string action)
    {
        var key = rel.Replace('\\', '/');
        _recentRpcWrites[key] = Environment.TickCount64;
        try { OnRpcMutation?.Invoke(key, action); } catch { /* best effort */ }
    }

    /// <summary>
    /// If any step throws, the fields stay null: no fs_changed events are produced, but RPC
    /// handling still works. The timer is created disarmed and only QueueWatchPath starts it.
    /// </summary>
    private void StartWatcher()
    {
        try
        {
            _watcher = new FileSystemWatcher(_root)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName
                    | NotifyFilters.Size | NotifyFilters.LastWrite,
                InternalBufferSize = 32 * 1024,
            };
            FileSystemEventHandler handler = (_, e) => QueueWatchPath(e.FullPath);
            // A rename queues both the old and the new path, so clients learn of the disappearance
            // and of the new name.
            RenamedEventHandler renamed = (_, e) =>
            {
                QueueWatchPath(e.OldFullPath);
                QueueWatchPath(e.FullPath);
            };
            _watcher.Created += handler;
            _watcher.Changed += handler;
            _watcher.Deleted += handler;
            _watcher.Renamed += renamed;
            _watcher.EnableRaisingEvents = true;
            _flushTimer = new System.Threading.Timer(_ => FlushDirtyPaths(), null, Timeout.Infinite, Timeout.Infinite);
        }
        catch { /* best effort */ }
    }

    /// <summary>
    /// Paths equal to the root fail the prefix test and are ignored. Suppose an RPC write stamps
    /// "a.txt" at tick 10000: a watcher event at 10200 is dropped because 200 &lt; 1500, while one
    /// at 11600 is queued.
    /// </summary>
    private void QueueWatchPath(string fullPath)
    {
        try
        {
            if (!fullPath.StartsWith(_rootWithSep, StringComparison.OrdinalIgnoreCase))
                return;
            var rel = Path.GetRelativePath(_root, fullPath).Replace('\\', '/');
            if (ShouldSkipRelativePath(rel)) return;
            if (_recentRpcWrites.TryGetValue(rel, out var at) &&
                Environment.TickCount64 - at < 1500)
                return;
            lock (_watchLock)
            {
                // At most 100 distinct paths are held per batch; later new paths are dropped until
                // the next flush, but the timer is still pushed back.
                if (_dirtyPaths.Count < 100) _dirtyPaths.Add(rel);
                _flushTimer?.Change(WatchDebounceMs, Timeout.Infinite);
            }
        }
        catch { /* best effort */ }
    }

    /// <summary>
    /// Snapshots and clears the set under the lock, so events arriving during serialization land in
    /// the next batch. Serialization and the event call run outside the lock.
    /// </summary>
    private void FlushDirtyPaths()
    {
        string[] paths;
        lock (_watchLock)
        {
            if (_dirtyPaths.Count == 0) return;
            paths = [.. _dirtyPaths];
            _dirtyPaths.Clear();
        }
        var evt = JsonSerializer.Serialize(new
        {
            t = "fs_changed",
            paths,
            ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        });
        try { OnFsChanged?.Invoke(evt); } catch { /* best effort */ }
    }

    /// <summary>
    /// Always returns a JSON string and never throws. Parse errors, a non-object message or an "id"
    /// that is not a string become "tool_failed"; in the last case the response id is null. A
    /// FileOpException keeps its own code.
    /// </summary>
    public string HandleMessage(string rawJson)
    {
        string? id = null;
        try
        {
            var node = JsonNode.Parse(rawJson)?.AsObject();
            if (node is null) return Error(null, "invalid_tool", "Invalid JSON message.");
            id = node["id"]?.GetValue<string>();
            var op = node["action"]?.GetValue<string>() ?? "";
            return op switch
            {
                "hello" => Ok(id, new
                {
                    protocol = "telbetec-files/1",
                    name = _workspaceName,
                    root = _rootLabel,
                    readOnly = _readOnly,
                    allowDelete = _allowDelete,
                    maxTextBytes = MaxTextBytes,
                    maxTransferBytes = MaxTransferBytes,
                }),
                "ping" => Ok(id, new { ts = node["ts"]?.GetValue<long>() ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }),
                "list" => HandleList(id, node["path"]?.GetValue<string>()),
                "read" => HandleRead(id, node["path"]?.GetValue<string>()),
                "write" => HandleWrite(id, node, createOnly: false),
                "create" => HandleWrite(id, node, createOnly: true),
                "mkdir" => HandleMkdir(id, node["path"]?.GetValue<string>()),
                "rename" => HandleRename(id, node["path"]?.GetValue<string>(), node["toPath"]?.GetValue<string>()),
                "delete" => HandleDelete(id, node["path"]?.GetValue<string>()),
                "download_chunk" => HandleDownloadChunk(id, node),
                "upload_start" => HandleUploadStart(id, node),
                "upload_chunk" => HandleUploadChunk(id, node),
                "upload_commit" => HandleUploadCommit(id, node),
                "upload_abort" => HandleUploadAbort(id, node),
                "manifest" => HandleManifest(id),
                _ => Error(id, "invalid_tool", "Unsupported file operation."),
            };
        }
        catch (FileOpException fx)
        {
            return Error(id, fx.Code, fx.Message);
        }
        catch (Exception ex)
        {
            return Error(id, "tool_failed", ex.Message);
        }
    }

    /// <summary>
    /// Only forward slashes separate segments. Backslash, colon, NUL and other control characters
    /// are refused, which rules out drive-qualified names. A null or empty path means the root. "."
    /// segments are dropped and ".." is refused rather than resolved, so "a/./b//c.txt" becomes
    /// "a/b/c.txt".
    /// </summary>
    private (string full, string rel) ResolveContained(string? rawRel, bool allowRoot, bool mustExist)
    {
        var rel = string.IsNullOrEmpty(rawRel) ? "." : rawRel;
        if (rel.Length > MaxManifestFiles || rel.StartsWith('/') || rel.StartsWith('\\'))
            throw new FileOpException("path_outside_grant", "Invalid relative path.");
        if (rel.IndexOfAny(['\\', ':', '\0']) >= 0 || rel.Any(ch => ch < 0x20))
            throw new FileOpException("path_outside_grant", "Invalid relative path.");
        var segments = rel.Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Where(p => p != ".")
            .ToArray();
        if (segments.Any(p => p == ".." || p.Length > 255))
            throw new FileOpException("path_outside_grant", "Path traversal is not permitted.");
        if (!allowRoot && segments.Length == 0)
            throw new FileOpException("invalid_tool", "A file or folder path is required.");

        // Walks one segment at a time so every existing ancestor, not just the final entry, is
        // checked for the reparse-point attribute. The prefix check after each GetFullPath catches
        // any segment that normalization resolves outside the root.
        var cur = _root;
        foreach (var seg in segments)
        {
            cur = Path.GetFullPath(Path.Combine(cur, seg));
            if (!cur.StartsWith(_rootWithSep, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(cur, _root, StringComparison.OrdinalIgnoreCase))
                throw new FileOpException("path_outside_grant", "Path escapes workspace.");
            if (File.Exists(cur) || Directory.Exists(cur))
            {
                var attr = File.GetAttributes(cur);
                if ((attr & FileAttributes.ReparsePoint) != 0)
                    throw new FileOpException("path_outside_grant", "Symlinks and junctions are not permitted.");
            }
            else if (mustExist)
            {
                throw new FileOpException("invalid_tool", "Path does not exist.");
            }
        }

        // The normalized form is what responses and mutation keys use, so clients always see
        // forward slashes.
        var normalized = segments.Length == 0 ? "." : string.Join('/', segments);
        return (cur, normalized);
    }

    private static string Sha256Hex(byte[] bytes)
    {
        var hash = SHA256.HashData(bytes);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Hashes by streaming the file, so large files are never loaded whole; the output is lowercase
    /// hex, like Sha256Hex.
    /// </summary>
    private static string Sha256File(string path)
    {
        using var fs = File.OpenRead(path);
        var hash = SHA256.HashData(fs);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Only the first 8192 bytes are scanned for a zero byte. UTF-16 text is therefore reported as
    /// binary, and a NUL beyond 8 KiB goes unnoticed.
    /// </summary>
    private static bool LooksBinary(byte[] bytes)
    {
        var n = Math.Min(bytes.Length, 8192);
        for (var i = 0; i < n; i++)
        {
            if (bytes[i] == 0) return true;
        }
        return false;
    }

    /// <summary>
    /// Non-recursive listing. Only upload temp entries are hidden; other skip rules do not apply
    /// here. Truncation at 500 follows enumeration order, so the kept entries are the first 500
    /// enumerated, not the first 500 alphabetically.
    /// </summary>
    private string HandleList(string? id, string? path)
    {
        var (full, rel) = ResolveContained(path, allowRoot: true, mustExist: true);
        if (!Directory.Exists(full))
            throw new FileOpException("invalid_tool", "Target is not a directory.");

        var di = new DirectoryInfo(full);
        var items = new List<object>();
        var truncated = false;
        foreach (var e in di.EnumerateFileSystemInfos())
        {
            if (e.Name.StartsWith(".telbetec-upload-", StringComparison.Ordinal)) continue;
            if (items.Count >= MaxListEntries)
            {
                truncated = true;
                break;
            }
            // Reparse entries are reported as symlinks, never as directories, with size 0.
            var reparse = (e.Attributes & FileAttributes.ReparsePoint) != 0;
            var isDir = !reparse && e is DirectoryInfo;
            var size = !reparse && e is FileInfo fi ? fi.Length : 0L;
            var mtime = new DateTimeOffset(e.LastWriteTimeUtc).ToUnixTimeMilliseconds();
            items.Add(new
            {
                name = e.Name,
                directory = isDir,
                symlink = reparse,
                size,
                mtime,
            });
        }

        // Sorts directories first, then by name ignoring case. The anonymous objects are read
        // through dynamic because their type has no name.
        items.Sort((a, b) =>
        {
            var ad = (bool)((dynamic)a).directory;
            var bd = (bool)((dynamic)b).directory;
            if (ad != bd) return ad ? -1 : 1;
            return StringComparer.OrdinalIgnoreCase.Compare(
                (string)((dynamic)a).name,
                (string)((dynamic)b).name);
        });

        return Ok(id, new { path = rel, entries = items, truncated });
    }

    /// <summary>
    /// The size check comes before any read, so a file over 512 KiB is never loaded and gets no
    /// hash. Otherwise the hash covers the raw bytes, so a client can send it back as
    /// expectedSha256 on write. Invalid UTF-8 is decoded with replacement characters.
    /// </summary>
    private string HandleRead(string? id, string? path)
    {
        var (full, rel) = ResolveContained(path, allowRoot: false, mustExist: true);
        if (!File.Exists(full))
            throw new FileOpException("invalid_tool", "Target is not a regular file.");

        var fi = new FileInfo(full);
        if (fi.Length > MaxTextBytes)
            return Ok(id, new { path = rel, size = fi.Length, binary = false, tooLarge = true, content = "", sha256 = (string?)null });

        var bytes = File.ReadAllBytes(full);
        var sha = Sha256Hex(bytes);
        if (LooksBinary(bytes))
            return Ok(id, new { path = rel, size = bytes.Length, binary = true, tooLarge = false, content = "", sha256 = sha });

        var text = Encoding.UTF8.GetString(bytes);
        return Ok(id, new { path = rel, size = bytes.Length, binary = false, tooLarge = false, content = text, sha256 = sha });
    }

    /// <summary>
    /// Also serves "create", which refuses an existing file. The limit applies to UTF-8 bytes, not
    /// characters: 200,000 three-byte characters encode to 600,000 bytes and are refused.
    /// expectedSha256 acts as an optimistic lock; it is ignored for a new file, and leaving it out
    /// overwrites unconditionally.
    /// </summary>
    private string HandleWrite(string? id, JsonObject msg, bool createOnly)
    {
        if (_readOnly) throw new FileOpException("permission_denied", "Workspace session is read-only.");

        var (full, rel) = ResolveContained(msg["path"]?.GetValue<string>(), allowRoot: false, mustExist: false);
        var content = msg["content"]?.GetValue<string>() ?? "";
        var utf8 = Encoding.UTF8.GetBytes(content);
        if (utf8.Length > MaxTextBytes)
            throw new FileOpException("invalid_tool", "Text file exceeds 512 KiB editor limit.");

        var exists = File.Exists(full);
        if (createOnly && exists)
            throw new FileOpException("conflict", "File already exists.");
        if (Directory.Exists(full))
            throw new FileOpException("invalid_tool", "Target is a directory.");

        var expected = msg["expectedSha256"]?.GetValue<string>();
        if (exists && !string.IsNullOrEmpty(expected))
        {
            var actual = Sha256File(full);
            if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
                throw new FileOpException("file_changed", "File changed on disk since last read.");
        }

        // Missing parent folders are created so a write can target a new subpath in one request.
        var dir = Path.GetDirectoryName(full);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);

        File.WriteAllBytes(full, utf8);
        // Recorded before re-hashing, so the watcher echo of this write falls inside the
        // suppression window.
        NoteRpcMutation(rel, exists ? "modified" : "created");
        var sha = Sha256File(full);
        return Ok(id, new { path = rel, saved = true, size = utf8.Length, sha256 = sha });
    }

    /// <summary>
    /// CreateDirectory also creates missing parents; anything already at the path, file or folder,
    /// is a conflict.
    /// </summary>
    private string HandleMkdir(string? id, string? path)
    {
        if (_readOnly) throw new FileOpException("permission_denied", "Workspace session is read-only.");
        var (full, rel) = ResolveContained(path, allowRoot: false, mustExist: false);
        if (Directory.Exists(full) || File.Exists(full))
            throw new FileOpException("conflict", "Folder already exists.");
        Directory.CreateDirectory(full);
        NoteRpcMutation(rel, "created");
        return Ok(id, new { path = rel, created = true });
    }

    /// <summary>
    /// Gated by the delete permission because a rename removes the source name. Both ends are
    /// resolved and contained separately, and missing destination parents are created.
    /// </summary>
    private string HandleRename(string? id, string? path, string? toPath)
    {
        if (!_allowDelete)
            throw new FileOpException("permission_denied", "Rename/delete is disabled for this session.");
        var (fromFull, fromRel) = ResolveContained(path, allowRoot: false, mustExist: true);
        var (toFull, toRel) = ResolveContained(toPath, allowRoot: false, mustExist: false);
        // Renaming never overwrites; an existing destination of either kind is a conflict, unless
        // it is the source itself under another letter case.
        var caseOnly = !string.Equals(fromFull, toFull, StringComparison.Ordinal) &&
            string.Equals(fromFull, toFull, StringComparison.OrdinalIgnoreCase) &&
            Directory.Exists(Path.GetDirectoryName(toFull)) &&
            !Directory.EnumerateFileSystemEntries(Path.GetDirectoryName(toFull)!).Contains(toFull, StringComparer.Ordinal);
        if (!caseOnly && (File.Exists(toFull) || Directory.Exists(toFull)))
            throw new FileOpException("conflict", "Destination already exists.");

        var parent = Path.GetDirectoryName(toFull);
        if (!string.IsNullOrEmpty(parent) && !Directory.Exists(parent))
            Directory.CreateDirectory(parent);

        if (Directory.Exists(fromFull))
            Directory.Move(fromFull, toFull);
        else
            File.Move(fromFull, toFull);
        // Clients and the echo filter see a rename as a delete of the old path plus a create of
        // the new one.
        NoteRpcMutation(fromRel, "deleted");
        NoteRpcMutation(toRel, "created");
        return Ok(id, new { path = fromRel, toPath = toRel, renamed = true });
    }

    /// <summary>
    /// Removes a file, or a folder only when it is empty; there is no recursive delete.
    /// </summary>
    private string HandleDelete(string? id, string? path)
    {
        if (!_allowDelete)
            throw new FileOpException("permission_denied", "Delete is disabled for this session.");
        var (full, rel) = ResolveContained(path, allowRoot: false, mustExist: true);
        if (Directory.Exists(full))
        {
            if (Directory.EnumerateFileSystemEntries(full).Any())
                throw new FileOpException("conflict", "Directory is not empty.");
            Directory.Delete(full, recursive: false);
        }
        else
        {
            File.Delete(full);
        }
        NoteRpcMutation(rel, "deleted");
        return Ok(id, new { path = rel, deleted = true });
    }

    /// <summary>
    /// The 100 MiB limit is checked on every chunk. A negative offset becomes 0 and an offset past
    /// the end becomes the length. The length defaults to 32 KiB and is clamped into 1024..49152,
    /// so a request for 100 bytes gets 1024.
    /// </summary>
    private string HandleDownloadChunk(string? id, JsonObject msg)
    {
        var (full, rel) = ResolveContained(msg["path"]?.GetValue<string>(), allowRoot: false, mustExist: true);
        if (!File.Exists(full))
            throw new FileOpException("invalid_tool", "Target is not a regular file.");

        var fi = new FileInfo(full);
        if (fi.Length > MaxTransferBytes)
            throw new FileOpException("invalid_tool", "File exceeds 100 MiB transfer limit.");

        var offset = Math.Max(0, msg["offset"]?.GetValue<long>() ?? 0);
        var requested = Math.Clamp(msg["length"]?.GetValue<int>() ?? 32 * 1024, 1024, MaxChunkBytes);

        byte[] chunk;
        var read = 0;
        using (var fs = File.OpenRead(full))
        {
            if (offset > fs.Length) offset = fs.Length;
            fs.Seek(offset, SeekOrigin.Begin);
            // For a 70,000-byte file at offset 49152, toRead is 20848. A single Read may return
            // fewer bytes than that, so the reply and eof use the bytes actually read.
            var toRead = (int)Math.Min(requested, fs.Length - offset);
            chunk = new byte[toRead];
            if (toRead > 0)
                read = fs.Read(chunk, 0, toRead);
        }

        var eof = offset + read >= fi.Length;
        // The hash is computed only on the final chunk, from the file as it is now, so the client
        // can check the assembled bytes.
        var sha = eof ? Sha256File(full) : null;
        return Ok(id, new
        {
            path = rel,
            offset,
            length = read,
            totalSize = fi.Length,
            eof,
            complete = eof,
            sha256 = sha,
            dataBase64 = Convert.ToBase64String(chunk, 0, read),
        });
    }

    /// <summary>
    /// expectedSha256 is checked here and again at commit. The temp file sits beside the target, so
    /// the commit is a move within one folder. Its name carries the upload prefix and a ".tmp"
    /// suffix, so listings, the manifest and the watcher ignore it.
    /// </summary>
    private string HandleUploadStart(string? id, JsonObject msg)
    {
        if (_readOnly) throw new FileOpException("permission_denied", "Workspace session is read-only.");
        if (_uploads.Count >= 4)
            throw new FileOpException("limit_reached", "Too many concurrent uploads.");

        var (full, rel) = ResolveContained(msg["path"]?.GetValue<string>(), allowRoot: false, mustExist: false);
        if (Directory.Exists(full))
            throw new FileOpException("invalid_tool", "Target is a directory.");

        var expected = msg["expectedSha256"]?.GetValue<string>();
        var exists = File.Exists(full);
        if (exists && !string.IsNullOrEmpty(expected))
        {
            var actual = Sha256File(full);
            if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
                throw new FileOpException("file_changed", "File changed on disk since last read.");
        }

        var parent = Path.GetDirectoryName(full) ?? _root;
        if (!Directory.Exists(parent))
            Directory.CreateDirectory(parent);

        var uploadId = Guid.NewGuid().ToString("N");
        var tmp = Path.Combine(parent, ".telbetec-upload-" + uploadId + ".tmp");
        // CreateNew fails if the name is taken, and FileShare.None keeps other openers out while
        // chunks arrive.
        var stream = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        _uploads[uploadId] = new UploadSession
        {
            TargetPath = full,
            RelativePath = rel,
            TempPath = tmp,
            Stream = stream,
            WrittenBytes = 0,
            ExpectedSha256 = expected,
        };

        return Ok(id, new { uploadId, path = rel });
    }

    /// <summary>
    /// Chunks have no offset and are appended in arrival order, so the client must send them
    /// sequentially. Invalid Base64 surfaces as "tool_failed". A rejected chunk leaves the session
    /// open until commit, abort or Dispose.
    /// </summary>
    private string HandleUploadChunk(string? id, JsonObject msg)
    {
        var uploadId = msg["uploadId"]?.GetValue<string>() ?? "";
        if (!_uploads.TryGetValue(uploadId, out var session))
            throw new FileOpException("invalid_tool", "Unknown upload session.");

        var data = Convert.FromBase64String(msg["dataBase64"]?.GetValue<string>() ?? "");
        // Both the single-chunk size (decoded) and the running total are limited before anything
        // is written.
        if (data.Length > MaxChunkBytes ||
            session.WrittenBytes + data.Length > MaxTransferBytes)
            throw new FileOpException("invalid_tool", "Upload exceeds transfer limit.");

        session.Stream.Write(data, 0, data.Length);
        session.WrittenBytes += data.Length;
        return Ok(id, new { uploadId, written = session.WrittenBytes });
    }

    /// <summary>
    /// The session is removed first, so it cannot be committed twice or aborted mid-commit; any
    /// failure here means starting a new upload.
    /// </summary>
    private string HandleUploadCommit(string? id, JsonObject msg)
    {
        var uploadId = msg["uploadId"]?.GetValue<string>() ?? "";
        if (!_uploads.TryRemove(uploadId, out var session))
            throw new FileOpException("invalid_tool", "Unknown upload session.");

        try
        {
            // The stream must be closed before hashing, and before the move so the file can be
            // renamed.
            session.Stream.Flush();
            session.Stream.Dispose();

            var actualSha = Sha256File(session.TempPath);
            var expected = msg["sha256"]?.GetValue<string>();
            if (!string.IsNullOrEmpty(expected) &&
                !string.Equals(actualSha, expected, StringComparison.OrdinalIgnoreCase))
            {
                try { File.Delete(session.TempPath); } catch { /* best effort */ }
                throw new FileOpException("conflict", "Uploaded checksum mismatch.");
            }

            // The target must still hold the hash the upload started from, so an edit made on disk
            // meanwhile is not overwritten silently.
            var exists = File.Exists(session.TargetPath);
            // The target may be a file the upload created or replaced; overwrite: true below
            // covers both cases.
            if (exists && !string.IsNullOrEmpty(session.ExpectedSha256) &&
                !string.Equals(Sha256File(session.TargetPath), session.ExpectedSha256, StringComparison.OrdinalIgnoreCase))
                throw new FileOpException("file_changed", "File changed on disk since last read.");

            File.Move(session.TempPath, session.TargetPath, overwrite: true);
            NoteRpcMutation(session.RelativePath, exists ? "modified" : "created");
            return Ok(id, new
            {
                path = session.RelativePath,
                saved = true,
                size = session.WrittenBytes,
                sha256 = actualSha,
            });
        }
        catch
        {
            try { session.Stream.Dispose(); } catch { /* best effort */ }
            try { if (File.Exists(session.TempPath)) File.Delete(session.TempPath); } catch { /* best effort */ }
            throw;
        }
    }

    /// <summary>
    /// Idempotent: an unknown or already finished id still answers aborted = true.
    /// </summary>
    private string HandleUploadAbort(string? id, JsonObject msg)
    {
        var uploadId = msg["uploadId"]?.GetValue<string>() ?? "";
        if (_uploads.TryRemove(uploadId, out var session))
        {
            try { session.Stream.Dispose(); } catch { /* best effort */ }
            try { if (File.Exists(session.TempPath)) File.Delete(session.TempPath); } catch { /* best effort */ }
        }
        return Ok(id, new { uploadId, aborted = true });
    }

    /// <summary>
    /// Breadth-first walk from the root. Reparse entries are neither listed nor followed, and
    /// unreadable folders are skipped silently. Folders are filtered when enqueued and files by
    /// their full relative path.
    /// </summary>
    private string HandleManifest(string? id)
    {
        var files = new List<object>();
        var truncated = false;
        var pending = new Queue<DirectoryInfo>();
        pending.Enqueue(new DirectoryInfo(_root));
        while (pending.Count > 0 && !truncated)
        {
            var dir = pending.Dequeue();
            IEnumerable<FileSystemInfo> entries;
            try { entries = dir.EnumerateFileSystemInfos(); }
            catch { continue; }
            foreach (var e in entries)
            {
                if ((e.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                if (e.Name.StartsWith(".telbetec-upload-", StringComparison.Ordinal)) continue;
                if (e is DirectoryInfo di)
                {
                    if (!ShouldSkipDir(di.Name)) pending.Enqueue(di);
                }
                else if (e is FileInfo fi)
                {
                    var rel = Path.GetRelativePath(_root, fi.FullName).Replace('\\', '/');
                    if (ShouldSkipRelativePath(rel)) continue;
                    // Reaching 2000 files sets truncated, which ends both the inner and the outer
                    // loop.
                    if (files.Count >= MaxManifestFiles)
                    {
                        truncated = true;
                        break;
                    }
                    var size = fi.Length;
                    var mtime = new DateTimeOffset(fi.LastWriteTimeUtc).ToUnixTimeMilliseconds();
                    string? sha = null;
                    // Files over 8 MiB are listed with a null hash to keep the walk from reading
                    // large files.
                    if (size <= 8 * 1024 * 1024)
                        sha = Sha256File(fi.FullName);
                    files.Add(new { path = rel, bytes = size, modifiedAt = mtime, sha256 = sha });
                }
            }
        }

        return Ok(id, new { files, truncated });
    }

    /// <summary>
    /// Success envelope {id, ok: true, result}; property names are emitted as written because
    /// default serializer options are used.
    /// </summary>
    private static string Ok(string? id, object result) =>
        JsonSerializer.Serialize(new { id, ok = true, result });

    /// <summary>
    /// Failure envelope {id, ok: false, error, message}, where error is a machine code such as
    /// "conflict" or "file_changed".
    /// </summary>
    private static string Error(string? id, string code, string message) =>
        JsonSerializer.Serialize(new { id, ok = false, error = code, message });

    /// <summary>
    /// The timer is disposed first so no flush runs afterwards. Each pending upload is taken with
    /// TryRemove, so a concurrent commit and this loop never clean up the same session twice.
    /// </summary>
    public void Dispose()
    {
        try { _flushTimer?.Dispose(); } catch { /* best effort */ }
        try { _watcher?.Dispose(); } catch { /* best effort */ }
        foreach (var key in _uploads.Keys)
        {
            if (!_uploads.TryRemove(key, out var s)) continue;
            try { s.Stream.Dispose(); } catch { /* best effort */ }
            try { if (File.Exists(s.TempPath)) File.Delete(s.TempPath); } catch { /* best effort */ }
        }
    }

    /// <summary>
    /// Per-upload state shared by the start, chunk, commit and abort handlers; only WrittenBytes
    /// changes after creation.
    /// </summary>
    private sealed class UploadSession
    {
        public required string TargetPath { get; init; }
        public required string RelativePath { get; init; }
        public required string TempPath { get; init; }
        public required FileStream Stream { get; init; }
        public long WrittenBytes { get; set; }
        public string? ExpectedSha256 { get; init; }
    }

    /// <summary>
    /// Carries the protocol error code that HandleMessage puts in the "error" field, with the
    /// message text beside it.
    /// </summary>
    private sealed class FileOpException(string code, string message) : Exception(message)
    {
        public string Code { get; } = code;
    }
}
