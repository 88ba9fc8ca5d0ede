using System.Security.Cryptography;
using System.Text;

namespace ZenveMex.Services;

/// <summary>
/// The device token the auth server gave this computer, kept under DPAPI for the current Windows
/// user, so only this user on this computer can send it.
/// </summary>
public sealed class TrustStore
{
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenveMex", "device-token.dpapi");

    /// <summary>The saved token, or null when none is saved or it cannot be read.</summary>
    public string? Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            var token = Encoding.UTF8.GetString(ProtectedData.Unprotect(
                File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser));
            return string.IsNullOrWhiteSpace(token) ? null : token;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return null;
        }
    }
}
