/*
 * Adds restart and exit events to a JSON array file and keeps the newest 64 entries. Each call
 * rereads and filters the file, adds the new entry, and replaces the file with a uniquely named
 * temporary file instead of writing it in place. Every error is swallowed, so logging never throws
 * to the caller.
 */
using System.IO;
using System.Text.Json;

namespace LorvoTo;

/// <summary>Keeps a bounded log of backend restart events.</summary>
public sealed class ConnectionLifecycleLog
{
    private readonly string path;
    public ConnectionLifecycleLog(string path) => this.path = path;

    public void Record(
        string kind,
        Guid correlationId,
        int? retrySeconds = null,
        int? exitCode = null)
    {
        // Other kinds are ignored and leave the file untouched.
        if (kind is not ("restart_scheduled" or "restart_exhausted"
            or "backend_exited" or "backend_started")) return;
        try
        {
            var entries = new List<Entry>();
            // A file over 128 KiB, or one that fails to parse, is dropped, and the log starts
            // again with only the new entry.
            if (File.Exists(path) && new FileInfo(path).Length <= 128 * 1024)
                try {
                    entries = (JsonSerializer.Deserialize<List<Entry>>(
                        File.ReadAllText(path)) ?? new())
                        .Where(x => x.Component == "computer_connection" && x.Event is
                            "restart_scheduled" or "restart_exhausted" or "backend_exited"
                            or "backend_started")
                                .TakeLast(63).ToList();
                } catch { }
            entries.Add(new Entry(DateTimeOffset.UtcNow, "computer_connection",
                kind, correlationId, retrySeconds, exitCode));
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var unique = path + "." + Guid.NewGuid().ToString("N") + ".pending";
            File.WriteAllText(unique, JsonSerializer.Serialize(entries));
            File.Move(unique, path, true);
        }
        catch { }
    }

    public sealed record Entry(
        DateTimeOffset Timestamp, string Component, string Event,
        Guid CorrelationId, int? RetrySeconds, int? ExitCode);
}
