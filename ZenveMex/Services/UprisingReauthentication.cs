namespace ZenveMex.Services;

/// <summary>In-memory re-authentication request for game's .uprising proxy.</summary>
public sealed record UprisingReauthentication(string NativeAccessToken, string TotpChallenge);
