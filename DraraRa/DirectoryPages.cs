using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace DraraRa;

/// <summary>
/// Lists a directory that file_list may read, one page at a time. Each page hands back a
/// single-use cursor for the next one; a listing belongs to the paging scope and action id that
/// opened it, and its directory stays held by a PathGuard until its last page or its scope's
/// close.
/// </summary>
internal sealed class DirectoryPages(int? pageSize, bool typed) : IDisposable
{
    private const int DefaultPageSize = 100, MaxScopeLength = 4096;
    private readonly Dictionary<string, Listing> open = new(StringComparer.Ordinal);

    private sealed class Listing(string scope, string actionId, string path, Program.PathGuard guard, IEnumerator<FileSystemInfo> entries) : IDisposable
    {
        internal readonly string Scope = scope, ActionId = actionId, Path = path;
        internal readonly IEnumerator<FileSystemInfo> Entries = entries;
        public void Dispose() { Entries.Dispose(); guard.Dispose(); }
    }

    internal object Read(JsonObject args, JsonObject pagingScope, string pagingActionId, CancellationToken cancellation)
    {
        string scope = ScopeKey(pagingScope);
        if (!Regex.IsMatch(pagingActionId, Recovery.Uuid)) throw new GuardFault("paging_shape_invalid");
        string? cursor = args["cursor"]?.GetValue<string>();
        Listing? listing = null;
        if (cursor is not null)
        {
            // A cursor shown under another scope or action is refused and stays with its owner.
            if (!open.TryGetValue(cursor, out listing)) throw new GuardFault("paging_cursor_unknown");
            if (listing.Scope != scope || listing.ActionId != pagingActionId) throw new GuardFault("paging_scope_mismatch");
        }
        else if (open.Values.Any(item => item.Scope == scope && item.ActionId == pagingActionId))
            throw new GuardFault("paging_action_open");
        // Every page is authorized again, so a withdrawn grant ends the listing.
        string path;
        try { path = Program.AuthorizedFilePath(args, false); }
        catch when (listing is not null)
        {
            open.Remove(cursor!);
            listing.Dispose();
            throw;
        }
        if (listing is not null)
        {
            if (listing.Path != path) throw new GuardFault("paging_scope_mismatch");
            open.Remove(cursor!);
        }
        else
        {
            var guard = new Program.PathGuard(path, true);
            try { listing = new Listing(scope, pagingActionId, path, guard, new DirectoryInfo(path).EnumerateFileSystemInfos().GetEnumerator()); }
            catch { guard.Dispose(); throw; }
        }
        try
        {
            var entries = new List<object>();
            bool more = true;
            while (entries.Count < (pageSize ?? DefaultPageSize) && (more = listing.Entries.MoveNext()))
            {
                cancellation.ThrowIfCancellationRequested();
                entries.Add(Entry(listing.Entries.Current));
            }
            string? next = null;
            if (more)
            {
                next = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
                open.Add(next, listing);
            }
            else listing.Dispose();
            return new { path, entries, cursor = next, done = next is null };
        }
        catch { listing.Dispose(); throw; }
    }

    /// <summary>Ends the scope: every listing it holds is closed.</summary>
    internal void Close(JsonObject args, JsonObject pagingScope)
    {
        string scope = ScopeKey(pagingScope);
        foreach (var (cursor, listing) in open.Where(item => item.Value.Scope == scope).ToArray())
        {
            open.Remove(cursor);
            listing.Dispose();
        }
    }

    public void Dispose()
    {
        foreach (var listing in open.Values) listing.Dispose();
        open.Clear();
    }

    private static string ScopeKey(JsonObject pagingScope)
    {
        string key = pagingScope.ToJsonString();
        if (pagingScope.Count == 0 || key.Length > MaxScopeLength) throw new GuardFault("paging_shape_invalid");
        return key;
    }

    private object Entry(FileSystemInfo info)
    {
        bool reparse = (info.Attributes & FileAttributes.ReparsePoint) != 0, directory = info is DirectoryInfo;
        if (!typed) return new { name = info.Name, directory, reparse };
        return new
        {
            name = info.Name,
            type = reparse ? "reparse" : directory ? "directory" : "file",
            bytes = info is FileInfo file && !reparse ? file.Length : (long?)null,
            modifiedAt = new DateTimeOffset(info.LastWriteTimeUtc).ToUnixTimeMilliseconds(),
        };
    }
}
