/*
 * Reads a profile identifier from the middle segment of a dot-separated login token and applies
 * shape rules to it. FromLoginToken requires a fixed issuer, a string subject and a future expiry,
 * and any parse failure gives null.
 */
using System.Text;
using System.Text.Json;

namespace ZenveMex.Services;

public static class AuthenticatedProfile
{
    public static string? FromLoginToken(string? token)
    {
        // Tokens longer than 32768 characters are refused before splitting.
        if (string.IsNullOrWhiteSpace(token) || token.Length > 32768) return null;
        try
        {
            var parts = token.Split('.');
            if (parts.Length != 3) return null;
            // Turns base64url into standard base64.
            var raw = parts[1].Replace('-', '+').Replace('_', '/');
            // Pads to a multiple of four; for example, length 10 gives (13 / 4) * 4 = 12, adding
            // two '='.
            raw = raw.PadRight((raw.Length + 3) / 4 * 4, '=');
            using var payload = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(raw)));
            var root = payload.RootElement;
            // exp must be whole Unix seconds strictly after now; a fractional or string exp fails
            // TryGetInt64.
            if (!root.TryGetProperty("iss", out var issuer) || issuer.GetString() != "rbdhub" ||
                !root.TryGetProperty("sub", out var subject) || subject.ValueKind != JsonValueKind.String ||
                !root.TryGetProperty("exp", out var expiry) || !expiry.TryGetInt64(out var seconds) ||
                seconds <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return null;
            var profile = subject.GetString();
            return IsValid(profile) ? profile : null;
        }
        catch { return null; } // Any malformed signed state is an unauthenticated cache.
    }
    /// <summary>
    /// Accepts 1–256 characters with no surrounding whitespace and no control characters.
    /// </summary>
    public static bool IsValid(string? profile) =>
        !string.IsNullOrWhiteSpace(profile) && profile.Length <= 256 && profile == profile.Trim() &&
        !profile.Any(char.IsControl);
    /// <summary>
    /// Case-sensitive ordinal comparison; an invalid expected value never matches, even when actual
    /// is identical.
    /// </summary>
    public static bool Matches(string? expected, string? actual) =>
        IsValid(expected) && string.Equals(expected, actual, StringComparison.Ordinal);
}
