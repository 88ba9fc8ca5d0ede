/*
 * Finds, starts or brings forward a companion executable after checking it against configured
 * SHA-256 hashes. Open, OpenControls and EnsureRunning all go through StartOrReveal. It resolves
 * the path, checks the package location and both hashes, then signals or focuses a copy already
 * running from that same file in this session. If no such copy is running, it starts a new process
 * whose arguments follow the flags. IsReady runs the same checks but returns false instead of
 * throwing, and StartExpiredSetup uses it before starting a separate run for one device id.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using ZenveMex.Settings;

namespace ZenveMex.Services;

public static class AgentCompanionLauncher
{
    [DllImport("user32.dll")]
    private static extern bool ShowWindowAsync(IntPtr window, int command);
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr window);

    /// <summary>
    /// Processes are matched by name, then by full module path ignoring case, in every session. A
    /// process whose module can't be read, for example because access is denied or it has exited,
    /// is ignored.
    /// </summary>
    public static bool IsRunningAt(string path)
    {
        foreach (var process in Process.GetProcessesByName("RBDagentCompanion"))
        using (process)
        {
            try { if (string.Equals(process.MainModule?.FileName, path, StringComparison.OrdinalIgnoreCase)) return true; }
            catch (System.ComponentModel.Win32Exception) { }
            catch (InvalidOperationException) { }
        }
        return false;
    }

    /// <summary>
    /// The companions running in this Windows session, each with the file it runs from. Processes
    /// whose module can't be read are skipped; each is disposed once the caller moves past it.
    /// </summary>
    internal static IEnumerable<(Process Process, string Path)> InThisSession()
    {
        using var current = Process.GetCurrentProcess();
        foreach (var process in Process.GetProcessesByName("RBDagentCompanion"))
        using (process)
        {
            string? path;
            // A process from another session gets a null path, so its module is never read and it
            // is skipped.
            try { path = process.SessionId == current.SessionId ? process.MainModule?.FileName : null; }
            catch (System.ComponentModel.Win32Exception) { continue; }
            catch (InvalidOperationException) { continue; }
            if (path is not null) yield return (process, path);
        }
    }

    public static string Open(LauncherConfig config) => OpenControls(config).Message;

    public static (bool Controls, string Message) OpenControls(LauncherConfig config) => StartOrReveal(config, false, false);

    /// <summary>
    /// Setting revealSetup turns background off, so an existing copy is signalled or focused
    /// instead of only reported.
    /// </summary>
    public static string EnsureRunning(LauncherConfig config, bool showPausedControls, bool revealSetup = false) =>
        StartOrReveal(config, !revealSetup, showPausedControls).Message;

    public static string ResolvePath(LauncherConfig config)
    {
        var raw = Environment.ExpandEnvironmentVariables(config.AgentCompanionPath);
        // After environment variables are expanded, the path must be absolute and name
        // RBDagentCompanion.exe; a relative path or another file name throws.
        if (!Path.IsPathFullyQualified(raw) || !string.Equals(Path.GetFileName(raw), "RBDagentCompanion.exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The computer companion location is invalid.");
        return Path.GetFullPath(raw);
    }

    public static bool IsReady(LauncherConfig config)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(config.AgentCompanionPath)) return false;
            var path = ResolvePath(config);
            if (!AgentCompanionPackage.MatchesPublicRelease(
                config,
                Path.GetDirectoryName(path)))
            {
                return false;
            }
            // Both the executable and the companion.json beside it must match their configured
            // hashes. Verify throws InvalidOperationException on any mismatch, and the catch below
            // turns it into false.
            Verify(path, config.AgentCompanionSha256);
            Verify(Path.Combine(Path.GetDirectoryName(path)!, "companion.json"), config.AgentCompanionConfigSha256);
            return true;
        }
        catch (InvalidOperationException) { return false; }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    private static (bool Controls, string Message) StartOrReveal(LauncherConfig config, bool background, bool showPausedControls)
    {
        // An empty path returns a message, while every later failure throws.
        if (string.IsNullOrWhiteSpace(config.AgentCompanionPath))
            return (false, "Choose a computer in RBDagent to view connection setup.");
        var path = ResolvePath(config);
        if (!AgentCompanionPackage.MatchesPublicRelease(config, Path.GetDirectoryName(path)))
            throw new InvalidOperationException("Open Connect this computer to repair the installed connection.");
        Verify(path, config.AgentCompanionSha256);
        Verify(Path.Combine(Path.GetDirectoryName(path)!, "companion.json"), config.AgentCompanionConfigSha256);
        using var current = Process.GetCurrentProcess();
        foreach (var process in Process.GetProcessesByName("RBDagentCompanion"))
        using (process)
        {
            string? existing;
            try
            {
                // The whole check is inside the try, so a process whose session or module can't be
                // read is skipped.
                if (process.SessionId != current.SessionId) continue;
                existing = process.MainModule?.FileName;
            }
            catch { continue; }
            if (!string.Equals(existing, path, StringComparison.OrdinalIgnoreCase)) continue;
            // In background mode without paused controls, a copy that is already running is only
            // reported, not shown.
            if (background && !showPausedControls) return (false, "Computer connection is running.");
            try
            {
                // The running copy is asked first through a session-local named event: "Attention"
                // when paused controls should show, otherwise "Show". If the event doesn't exist
                // or Set fails, the code falls back to the window handle.
                using var request = EventWaitHandle.OpenExisting("Local\\RBDagent.Companion." + (showPausedControls ? "Attention" : "Show"));
                if (request.Set()) return (true, "Opening computer access controls. Review access there.");
            }
            catch (WaitHandleCannotBeOpenedException)
            {
            }
            var handle = process.MainWindowHandle;
            // A zero handle means the process has no main window yet, so the user is asked to
            // retry.
            if (handle == IntPtr.Zero)
                return (false, "Computer access is starting. Choose Connect this computer again in a moment.");
            // Command 9 restores a minimized window before focusing it. Windows may refuse
            // SetForegroundWindow, and that case gives the taskbar message.
            ShowWindowAsync(handle, 9);
            return SetForegroundWindow(handle)
                ? (true, "Computer setup is open. Review access and confirm your account there.")
                : (false, "Computer setup is running. Select its window from the taskbar to continue.");
        }
        // This point is reached only when no matching copy is running; with RunningOnly set,
        // starting a new one is not allowed.
        if (config.AgentCompanionRunningOnly)
            throw new CompanionUpdatePendingException();
        // showPausedControls wins over background, so "--from-app" is chosen first, then
        // "--background", then no argument. For example, EnsureRunning(config, false) starts the
        // process with "--background".
        using var started = Process.Start(new ProcessStartInfo(path)
        {
            WorkingDirectory = Path.GetDirectoryName(path)!,
            UseShellExecute = false,
            Arguments = showPausedControls ? "--from-app" : background ? "--background" : ""
        }) ?? throw new InvalidOperationException("The computer companion could not start.");
        return background && !showPausedControls
            ? (false, "Computer connection is starting.")
            : (true, "Computer setup is opening. Review access and confirm your account there.");
    }

    internal static bool StartExpiredSetup(LauncherConfig config, string device)
    {
        // Besides the id format, this requires a public location, an allowed package URL and all
        // the IsReady checks. Any failure returns false without throwing, and the ResolvePath call
        // below reuses a path that IsReady has already accepted.
        if (!PendingSetupJournal.CanonicalId(device)
            || !AgentCompanionPackage.IsPublicLocation(config)
            || !AgentCompanionPackage.AllowedPackage(config.AgentCompanionPackageUrl)
            || !IsReady(config)) return false;
        var path = ResolvePath(config);
        // A copy already running from this path in any session stops a second start.
        if (IsRunningAt(path)) return false;
        var startInfo = new ProcessStartInfo(path)
        {
            WorkingDirectory = Path.GetDirectoryName(path)!,
            UseShellExecute = false
        };
        // ArgumentList passes each item as its own argument, so the device id reaches the
        // companion as a single argument.
        startInfo.ArgumentList.Add("--finish-expired-setup");
        startInfo.ArgumentList.Add(device);
        using var process = Process.Start(startInfo);
        return process is not null;
    }

    private static void Verify(string path, string expected)
    {
        // The expected value must be 64 hex characters, which is a 32-byte SHA-256 digest written
        // in hex.
        if (expected.Length != 64 || !expected.All(Uri.IsHexDigit) || !File.Exists(path)) throw new InvalidOperationException("The computer companion needs to be installed or repaired.");
        var info = new FileInfo(path);
        // Reparse points, empty files and files over 262,144,000 bytes (250 MiB) are refused
        // before any hashing.
        if ((info.Attributes & FileAttributes.ReparsePoint) != 0 || info.Length is <= 0 or > 262_144_000)
            throw new InvalidOperationException("The computer companion needs to be installed or repaired.");
        using var stream = File.OpenRead(path);
        // Convert.ToHexString returns uppercase, so the comparison ignores case and accepts
        // configured hashes in lowercase.
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(stream)), expected, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The computer companion changed. Repair it before connecting.");
    }
}
