/*
 * Defines the serializable shapes of a linked computer's record and its consent settings. Fixed
 * JSON property names keep the stored format independent of the C# member names.
 */
using System.Text.Json.Serialization;

namespace ZenveMex.Services;

/// <summary>
/// Defaults mean remote access off, scope "workspace" and no named workspace.
/// </summary>
public sealed class DeviceConsentState
{
    [JsonPropertyName("remoteEnabled")] public bool RemoteEnabled { get; set; }
    [JsonPropertyName("scope")] public string Scope { get; set; } = "workspace";
    [JsonPropertyName("workspace")] public string Workspace { get; set; } = "";
}

/// <summary>Owner-scoped, non-secret identity for one approval. The handle nonce lives in a separate record.</summary>
public sealed class ComputerLinkRecord
{
    /// <summary>
    /// Owner is nullable.
    /// </summary>
    [JsonPropertyName("owner")] public string? Owner { get; set; }
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("token")] public string Token { get; set; } = "";
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    /// <summary>
    /// These endpoint defaults apply whenever the JSON omits the properties.
    /// </summary>
    [JsonPropertyName("endpoint")] public string Endpoint { get; set; } = "https://rbdhub.com/agent2/api/auth/computer";
    [JsonPropertyName("tasksEndpoint")] public string TasksEndpoint { get; set; } = "https://rbdhub.com/agent2/api/auth/computer/tasks";
    [JsonPropertyName("consent")] public DeviceConsentState Consent { get; set; } = new();
    /// <summary>
    /// GrantVersion is 1 when the property is absent.
    /// </summary>
    [JsonPropertyName("grantVersion")] public int GrantVersion { get; set; } = 1;
}
