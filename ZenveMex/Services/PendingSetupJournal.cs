/*
 * Decides, without writing anything, whether a device's local action database under a root folder
 * is still in its untouched initial setup state. NeverUsed first checks the identifiers. It then
 * confirms that the database and any sidecar files sit under the root with no reparse point along
 * the way, and opens the file through the system SQLite library. Finally it requires empty history
 * tables and single seed rows whose JSON documents hold fixed values. Any failure or exception
 * yields false, and the finally block releases both native handles.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace ZenveMex.Services;

internal sealed record PendingSetupEvidence(
    string Installation,
    string Device,
    string Owner,
    string Consent,
    string EnvelopeDigest,
    string State,
    long RemainingMs);

internal static class PendingSetupJournal
{
    /// <summary>
    /// Carries the connection and the main statement so the helpers can share them by ref and the
    /// finally block can release whichever one was opened.
    /// </summary>
    [StructLayout(LayoutKind.Auto)] private struct SqliteHandles { public IntPtr db; public IntPtr statement; }
    [DllImport("winsqlite3", CallingConvention = CallingConvention.Cdecl)] private static extern int sqlite3_open_v2([MarshalAs(UnmanagedType.LPUTF8Str)] string name, out IntPtr db, int flags, IntPtr vfs);
    [DllImport("winsqlite3", CallingConvention = CallingConvention.Cdecl)] private static extern int sqlite3_close(IntPtr db);
    [DllImport("winsqlite3", CallingConvention = CallingConvention.Cdecl)] private static extern int sqlite3_prepare_v2(IntPtr db, [MarshalAs(UnmanagedType.LPUTF8Str)] string sql, int count, out IntPtr stmt, IntPtr tail);
    [DllImport("winsqlite3", CallingConvention = CallingConvention.Cdecl)] private static extern int sqlite3_step(IntPtr statement);
    [DllImport("winsqlite3", CallingConvention = CallingConvention.Cdecl)] private static extern int sqlite3_finalize(IntPtr statement);
    [DllImport("winsqlite3", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr sqlite3_column_text(IntPtr statement, int index);
    [DllImport("winsqlite3", CallingConvention = CallingConvention.Cdecl)] private static extern int sqlite3_column_bytes(IntPtr statement, int index);

    public static bool IsOrdinaryPath(string root, string path)
    {
        root = Path.GetFullPath(root); path = Path.GetFullPath(path);
        // The appended separator stops a sibling such as C:\data2 from passing as inside C:\data.
        if (!path.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return false;
        // Walks from the path up through each parent and returns true on reaching root. A reparse
        // point at any step, root included, ends the loop with false. For root C:\data and
        // C:\data\links\x\actions.sqlite, it checks the file, then x, then links, then root.
        // File.GetAttributes throws for a path that doesn't exist.
        for (var current = path; !string.IsNullOrEmpty(current) && File.GetAttributes(current).HasFlag(FileAttributes.ReparsePoint) is false; current = Path.GetDirectoryName(current))
            if (string.Equals(root, current, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    public static bool NeverUsed(string root, string installation, string device, string owner)
    {
        if (!CanonicalId(installation) || !CanonicalId(device) || string.IsNullOrWhiteSpace(owner)) return false;
        var handles = new SqliteHandles();
        // device has passed CanonicalId, so it is a bare GUID with no separators or dot segments.
        var database = Path.Combine(root, "links", device, "actions.sqlite");
        try
        {
            if (!IsOrdinaryPath(root, database)) return false;
            // These SQLite sidecar files are checked only when they exist.
            foreach (var suffix in new[] { "-wal", "-shm", "-journal" })
                if (File.Exists(database + suffix) && !IsOrdinaryPath(root, database + suffix)) return false;
            // Flag 1 is SQLITE_OPEN_READONLY, and any nonzero result is an error.
            if (sqlite3_open_v2(database, out handles.db, 1, IntPtr.Zero) != 0) return false;
            // 101 is SQLITE_DONE. The deferred transaction makes the later reads share one
            // snapshot, and it ends when the connection closes.
            if (Scalar("BEGIN", ref handles) != 101) return false;
            foreach (var table in new[] { "permission_changes", "permission_commit_bindings" })
            {
                var tableState = Scalar($"SELECT 1 FROM sqlite_master WHERE type='table' AND name='{table}'", ref handles);
                // A missing table gives 101 and is accepted. A present one must have no rows,
                // where 100 is SQLITE_ROW.
                if (tableState == 101) continue;
                if (tableState != 100 || Scalar($"SELECT 1 FROM {table} LIMIT 1", ref handles) != 101) return false;
            }
            const string query = """
SELECT installation.id, installation.device, installation.owner, access.document, owned_worker.document
FROM installation, access, owned_worker
WHERE access.id=1 AND owned_worker.id=1 AND (SELECT count(*) FROM installation)=1
AND (SELECT count(*) FROM access)=1 AND (SELECT count(*) FROM owned_worker)=1
AND NOT EXISTS(SELECT 1 FROM actions) AND NOT EXISTS(SELECT 1 FROM fences)
AND NOT EXISTS(SELECT 1 FROM pending_stops) AND NOT EXISTS(SELECT 1 FROM read_reconciliations)
AND NOT EXISTS(SELECT 1 FROM stop_reconciliations) AND NOT EXISTS(SELECT 1 FROM owned_worker_stops)
AND NOT EXISTS(SELECT 1 FROM connection_recoveries)
""";
            // The first step must yield a row, and the count subqueries pin each seed table to
            // exactly one row.
            if (sqlite3_prepare_v2(handles.db, query, -1, out handles.statement, IntPtr.Zero) != 0 || sqlite3_step(handles.statement) != 100) return false;
            // Text returns null for an empty or oversized column, and null never equals the
            // checked arguments.
            if (Text(0, ref handles) != installation || Text(1, ref handles) != device || Text(2, ref handles) != owner) return false;
            // A null column becomes an empty string, which JsonDocument.Parse rejects by throwing,
            // so the catch returns false.
            using var consent = JsonDocument.Parse(Text(3, ref handles) ?? "");
            using var worker = JsonDocument.Parse(Text(4, ref handles) ?? "");
            var consentRoot = consent.RootElement; var workerRoot = worker.RootElement;
            // GetProperty throws on a missing key, so the property counts together with the
            // lookups demand exactly these keys. The last step must return 101, proving the join
            // produced only one row.
            return consentRoot.EnumerateObject().Count() == 4 && consentRoot.GetProperty("state").GetString() == "pending-confirm"
                && consentRoot.GetProperty("serverGrantVersion").GetInt32() == 1 && consentRoot.GetProperty("localRevision").GetInt32() == 1
                && consentRoot.GetProperty("pending").ValueKind == JsonValueKind.Null
                && workerRoot.EnumerateObject().Count() == 3 && workerRoot.GetProperty("state").GetString() == "none"
                && workerRoot.GetProperty("workerId").ValueKind == JsonValueKind.Null
                && workerRoot.GetProperty("executorEpoch").ValueKind == JsonValueKind.Null
                && sqlite3_step(handles.statement) == 101;
        }
        catch (Exception) { return false; }
        finally { if (handles.statement != IntPtr.Zero) sqlite3_finalize(handles.statement); if (handles.db != IntPtr.Zero) sqlite3_close(handles.db); }
    }

    /// <summary>
    /// Accepts only the lowercase hyphenated form: an uppercase GUID parses but round-trips to
    /// lowercase and fails the comparison. Guid.Empty is refused.
    /// </summary>
    public static bool CanonicalId(string value) => Guid.TryParseExact(value, "D", out var parsed) && parsed != Guid.Empty && parsed.ToString("D") == value;
    /// <summary>
    /// Prepares, steps once and finalizes. It returns the step code, or -1 when prepare fails, so
    /// callers comparing with 100 or 101 treat that case as failure.
    /// </summary>
    private static int Scalar(string query, ref SqliteHandles handles) { IntPtr statement = IntPtr.Zero; try { return sqlite3_prepare_v2(handles.db, query, -1, out statement, IntPtr.Zero) == 0 ? sqlite3_step(statement) : -1; } finally { if (statement != IntPtr.Zero) sqlite3_finalize(statement); } }
    /// <summary>
    /// A byte length of zero or above 4096 gives null. Otherwise the column text is decoded as
    /// UTF-8 using that byte count.
    /// </summary>
    private static string? Text(int i, ref SqliteHandles handles) { var bytes = sqlite3_column_bytes(handles.statement, i); return bytes is <= 0 or > 4096 ? null : Marshal.PtrToStringUTF8(sqlite3_column_text(handles.statement, i), bytes); }
}
