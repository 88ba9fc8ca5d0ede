/*
 * Bundles the setup service's outside dependencies as init-only properties whose defaults forward
 * to static helpers, so an object initializer can swap any one of them; ReceiptTransport has no
 * default and stays null unless set.
 */
using System.Net.Http;
using ZenveMex.Settings;

namespace ZenveMex.Services;

/// <summary>External setup services owned by the new composition and by legacy mechanical wrappers.</summary>
internal sealed class ComputerSetupPlatform
{
    internal HttpClient? ReceiptTransport { get; init; }
    internal Func<LauncherConfig, LegacySetupWindow?> FindLegacy { get; init; } = LegacySetupWindow.Find;
    internal Func<string> StateRoot { get; init; } = () => PendingSetupReceipt.StateRoot;
    internal Func<LauncherConfig, CancellationToken, Action<long, long>, Task> Prepare { get; init; }
        = (c, t, p) => AgentCompanionPackage.PrestageAsync(c, t, p);
    /// <summary>
    /// Passes null as the progress callback, unlike Prepare.
    /// </summary>
    internal Func<LauncherConfig, CancellationToken, Task> Install { get; init; }
        = (c, t) => AgentCompanionPackage.EnsurePresentAsync(c, t, null);
    internal Func<LauncherConfig, string, bool> StartExpired { get; init; }
        = AgentCompanionLauncher.StartExpiredSetup;
}
