/*
 * Passes AppUpdateProgress between writer and reader as a small JSON file at a caller-chosen path.
 * Both directions apply the same Valid rule. Every failure becomes a skipped write or a null read
 * instead of an exception. Writes go to a temp file in the same directory and then replace the
 * target with a move.
 */
using System.IO;
using System.Text.Json;

namespace ZenveMex.Services;

/// <summary>Owner-private, validated handoff between native updater and WPF UI.</summary>
internal sealed class AppUpdateReceipt(string path)
{
    /// <summary>
    /// Default per-user location; Read and Write use only the path given to the constructor.
    /// </summary>
    internal static string PublicPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ZenveMex", "update", "progress.json");

    /// <summary>
    /// For example, Version "1.2.3" passes and "v1" fails; Percent must lie in 0–100.
    /// </summary>
    internal static bool Valid(AppUpdateProgress value) =>
        value.Phase is "checking" or "downloading" or "staged" or "applying" or "retry" or "current" &&
        (value.Version is null || Version.TryParse(value.Version, out _)) &&
        value.Percent is >= 0 and <= 100;

    internal AppUpdateProgress? Read()
    {
        try
        {
            var info = new FileInfo(path);
            // Missing, empty, larger than 1024 bytes or reparse-point files are refused before any
            // bytes are read.
            if (!info.Exists || info.Length is <= 0 or > 1024 ||
                (info.Attributes & FileAttributes.ReparsePoint) != 0) return null;
            var value = JsonSerializer.Deserialize<AppUpdateProgress>(File.ReadAllBytes(path));
            // A JSON null or a value failing Valid both give null.
            return value is not null && Valid(value) ? value : null;
        }
        catch (Exception)
        {
            // A damaged receipt safely falls back to the neutral app state.
            return null;
        }
    }

    internal void Write(AppUpdateProgress value)
    {
        // Invalid or unavailable receipts fall back to a neutral app status.
        if (!Valid(value)) return;
        string? temporary = null;
        try
        {
            var directory = Path.GetDirectoryName(path)!;
            Directory.CreateDirectory(directory);
            // Skips writing when the directory is a reparse point such as a junction or symbolic
            // link.
            if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) return;
            // Created beside the target so the move stays within one directory.
            temporary = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp");
            File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(value));
            File.Move(temporary, path, overwrite: true);
        }
        catch (Exception)
        {
            // Never let a receipt failure disrupt a successful update.
        }
        finally
        {
            // Only an IOException during cleanup is ignored here.
            try { if (temporary is not null && File.Exists(temporary)) File.Delete(temporary); }
            catch (IOException) { }
        }
    }
}
