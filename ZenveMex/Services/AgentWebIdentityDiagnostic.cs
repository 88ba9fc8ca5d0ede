/*
 * Keeps only the latest stage of the agent web identity flow as one small JSON entry at a fixed
 * path, replacing the previous entry instead of appending. Record drops unknown stage names and
 * out-of-range statuses, skips an exact repeat of the last written stage, status and HResult, and
 * writes a uniquely named temp file that is then moved over the target. The repeat check is per
 * instance, so every caller of the shared Local instance shares one fingerprint.
 */
using System.IO;
using System.Text.Json;

namespace ZenveMex.Services;

public sealed class AgentWebIdentityDiagnostic
{
    /// <summary>
    /// Stage names outside this set are ignored without writing anything.
    /// </summary>
    private static readonly HashSet<string> Stages =
    [
        "bound",
        "invalid",
        "content_type",
        "empty",
        "read_failed",
        "timeout",
        "revoked",
        "http_error",
    ];
    private readonly string path;
    /// <summary>
    /// Set only after the move succeeds, so a failed write is attempted again on the next identical
    /// call.
    /// </summary>
    private string? last;

    public static AgentWebIdentityDiagnostic Local { get; } = new(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZenveMex", "agent-web-identity-diagnostic.json"));

    public AgentWebIdentityDiagnostic(string path) => this.path = path;

    public void Record(string stage, int status, int? hResult = null)
    {
        // Status must be 100–599; for example, 0 or 600 is dropped.
        if (!Stages.Contains(stage) || status is < 100 or > 599) return;
        var fingerprint = $"{stage}:{status}:{hResult}";
        // For example, recording "timeout" with 504 twice in a row writes once, because both calls
        // build "timeout:504:".
        if (fingerprint == last) return;
        try
        {
            var full = Path.GetFullPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            var tmp = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(tmp,
                    JsonSerializer.Serialize(new Entry(DateTimeOffset.UtcNow, stage, status, hResult)));
                // The target only ever receives a fully written temp file, replacing any earlier
                // entry.
                File.Move(tmp, full, true);
                last = fingerprint;
            }
            finally
            {
                // Removes the temp file left behind when serialization or the move threw; after a
                // successful move it is already gone.
                if (File.Exists(tmp)) File.Delete(tmp);
            }
        }
        catch
        {
            // Diagnostics must never affect login or the browser-launch guarantee.
        }
    }

    public sealed record Entry(DateTimeOffset At, string Stage, int Status, int? HResult);
}
