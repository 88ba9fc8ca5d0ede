/*
 * Maps the auth server's JSON reply onto properties by the camelCase names in each attribute.
 * Failed builds a local failure with only Success false and a message, leaving the token and TOTP
 * fields at their defaults.
 */
using System.Text.Json.Serialization;

namespace ZenveMex.Models;

/// <summary>The auth server's answer to login and verify-totp.</summary>
public sealed class LoginResponse
{
    [JsonPropertyName("success")] public bool Success { get; init; }
    [JsonPropertyName("message")] public string? Message { get; init; }
    /// <summary>The signed token of a completed sign-in.</summary>
    [JsonPropertyName("token")] public string? Token { get; init; }
    [JsonPropertyName("totpRequired")] public bool TotpRequired { get; init; }
    [JsonPropertyName("totpSetupRequired")] public bool TotpSetupRequired { get; init; }
    [JsonPropertyName("challenge")] public string? Challenge { get; init; }
    [JsonPropertyName("uprisingAccessToken")] public string? UprisingAccessToken { get; init; }

    public static LoginResponse Failed(string message) => new() { Success = false, Message = message };
}
