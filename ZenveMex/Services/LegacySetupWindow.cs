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
        foreach (var (process, path) in AgentCompanionLauncher.InThisSession())
        {
            if (string.Equals(path, configured, StringComparison.OrdinalIgnoreCase)) continue;
            try
            {
                if (process.MainWindowHandle != 0) return new LegacySetupWindow(process.Id, process.MainWindowHandle, path);
            }
            catch (InvalidOperationException) { }
        }
        return null;
    }
}
