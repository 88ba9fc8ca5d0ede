using System.Text.Json;
using ZenveMex.Services;

namespace ZenveMex.Settings;

/// <summary>
/// The launcher's settings, read from launcher.json beside the app. Every value defaults to empty,
/// so a config built in code carries only what it sets.
/// </summary>
public sealed record LauncherConfig
{
    public string TelbetecAgentUrl { get; init; } = "";
    public string AuthServerUrl { get; init; } = "";
    public string AgentCompanionPath { get; init; } = "";
    public string AgentCompanionSha256 { get; init; } = "";
    public string AgentCompanionConfigSha256 { get; init; } = "";
    public string AgentCompanionPackageUrl { get; init; } = "";
    public string AgentCompanionPackageSha256 { get; init; } = "";
    public bool AgentCompanionRunningOnly { get; init; }

    /// <summary>Reads the shipped settings, then applies this computer's companion override.</summary>
    public static LauncherConfig Load(string? settings = null, string? localOverride = null)
    {
        settings ??= Path.Combine(AppContext.BaseDirectory, "launcher.json");
        var config = JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllText(settings))
            ?? throw new InvalidDataException("The launcher settings are empty.");
        return AgentCompanionPackage.ApplyLocalOverride(config, localOverride);
    }
}
