/*
 * Holds an update phase, an optional version and a percentage, and turns them into the status text
 * shown to the user.
 */
namespace ZenveMex.Services;

/// <summary>User-visible state for the native RBDapp update lifecycle.</summary>
public sealed record AppUpdateProgress(string Phase, string? Version, int Percent)
{
    /// <summary>
    /// Any unlisted phase, including "current", shows the desktop-opening text; a null Version
    /// prints as empty.
    /// </summary>
    public string Description => Phase switch
    {
        "checking" => "Checking for RBDapp updates…",
        "downloading" => $"Downloading RBDapp {Version}… {Percent}%",
        "staged" => "RBDapp " + Version + " is ready for the next launch.",
        "applying" => "Updating RBDapp to " + Version + "…",
        "retry" => "Updates are temporarily unavailable. RBDapp will try again when you open it.",
        _ => "Opening your RBDhub desktop…",
    };
}
