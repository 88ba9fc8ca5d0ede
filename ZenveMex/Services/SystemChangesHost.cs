using ZenveMex.Settings;

namespace ZenveMex.Services;

/// <summary>
/// The --telbetec-system-changes run: applies a companion package that an earlier run prepared
/// (the verified app.prepared-&lt;sha256&gt; folder beside the public install) to this computer,
/// in a process of its own. The exit code tells the result: 0 applied, 1 refused or failed,
/// 2 pending because the companion is still running.
/// </summary>
internal static class SystemChangesHost
{
    internal static async Task<int> RunAsync(string folder)
    {
        try
        {
            var config = LauncherConfig.Load();
            var prepared = AgentCompanionPackage.PreparedStage(config);
            // Only the stage of the configured package may be applied, never another folder.
            if (!string.Equals(Path.GetFullPath(folder), prepared, StringComparison.OrdinalIgnoreCase) ||
                !Directory.Exists(prepared)) return 1;
            await AgentCompanionPackage.EnsurePresentAsync(config, CancellationToken.None);
            return AgentCompanionLauncher.IsReady(config) ? 0 : 1;
        }
        catch (CompanionUpdatePendingException) { return 2; }
        catch (Exception) { return 1; }
    }
}
