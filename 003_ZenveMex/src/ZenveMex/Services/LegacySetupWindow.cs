using System.ComponentModel;
using System.Diagnostics;
using ZenveMex.Settings;

namespace ZenveMex.Services;

/// <summary>
/// The window of an older companion in this Windows session that runs from somewhere other than
/// the configured location.
/// </summary>
internal sealed record LegacySetupWindow(int ProcessId, nint Handle, string ExecutablePath)
{
    internal static LegacySetupWindow? Find(LauncherConfig config)
    {
        string configured;
        try { configured = AgentCompanionLauncher.ResolvePath(config); }
        catch (InvalidOperationException) { configured = ""; }
        using var current = Process.GetCurrentProcess();
        foreach (var process in Process.GetProcessesByName("RBDagentCompanion"))
        using (process)
        {
            try
            {
                if (process.SessionId != current.SessionId || process.MainWindowHandle == 0) continue;
                var path = process.MainModule?.FileName;
                if (path is null || string.Equals(path, configured, StringComparison.OrdinalIgnoreCase)) continue;
                return new LegacySetupWindow(process.Id, process.MainWindowHandle, path);
            }
            catch (Win32Exception) { }
            catch (InvalidOperationException) { }
        }
        return null;
    }
}
