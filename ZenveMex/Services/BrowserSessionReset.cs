using System.IO;

namespace ZenveMex.Services;

/// <summary>
/// Applies a durable sign-out to a browser. The marker survives a failed wipe,
/// prevents the cached page from launching later, and makes the next start retry
/// before any stale session can be trusted.
/// </summary>
public sealed class BrowserSessionReset
{
    private readonly string markerPath;

    public BrowserSessionReset(string markerPath) => this.markerPath = markerPath;

    /// <summary>
    /// The marker file keeps a sign-out pending across restarts even when this instance never
    /// called Request.
    /// </summary>
    public bool Pending => pending || File.Exists(markerPath);

    public void Request()
    {
        // The in-memory flag is set first so the sign-out still applies in this session if writing
        // the marker throws.
        pending = true;
        Directory.CreateDirectory(Path.GetDirectoryName(markerPath)!);
        File.WriteAllText(markerPath, "Sign out before navigating.");
    }

    private bool pending;

    public bool TryApply(Action? clearCookies)
    {
        // With nothing pending, navigation may proceed at once.
        if (!Pending) return true;
        // Without a way to clear cookies the sign-out stays pending and the caller must not treat
        // the session as reset.
        if (clearCookies is null) return false;
        clearCookies();
        // The marker is deleted only after cookies are cleared, so an exception in clearCookies
        // leaves it for the next start.
        File.Delete(markerPath);
        pending = false;
        return true;
    }
}
