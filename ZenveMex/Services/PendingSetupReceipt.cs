/*
 * Reads a per-user DPAPI-protected setup grant, checks its exact shape, owner, protocol and
 * consent digest, then asks a fixed status endpoint whether that device setup is still pending or
 * has expired. ReadAsync returns evidence only after the grant, the journal check, the server
 * reply and a final re-read of the file all agree. Shape, Sha, Hash and Canonical supply the
 * strict validation, and IsStillSame repeats the file and journal checks after the network round
 * trip. OwnedLocally is a lighter, offline owner check on the same file.
 */
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.IO.Compression;

namespace ZenveMex.Services;

internal static class PendingSetupReceipt
{
    private const string Protocol = "telbetec-device/1";
    /// <summary>
    /// Responses are accepted only when the request message still points at this exact URI.
    /// </summary>
    private static readonly Uri Status = new("https://hub.example/agent/api/v2/agent-next/device/confirm-status");
    /// <summary>
    /// Redirects are off, so any 3xx reply is not OK and gets rejected; cookies are never sent or
    /// stored.
    /// </summary>
    private static readonly HttpClient Transport = new(new HttpClientHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false
    })
    {
        Timeout = TimeSpan.FromSeconds(7)
    };
    /// <summary>
    /// The relaxed encoder writes non-ASCII and HTML-sensitive characters literally, so changing it
    /// changes the bytes hashed into every consent digest.
    /// </summary>
    private static readonly JsonSerializerOptions CanonicalJson = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// If LOCALAPPDATA is unset, ExpandEnvironmentVariables leaves the %LOCALAPPDATA% token in the
    /// path literally.
    /// </summary>
    internal static string StateRoot => Path.Combine(
        Environment.ExpandEnvironmentVariables("%LOCALAPPDATA%"),
        "RBDagent",
        "state");

    /// <summary>
    /// Emits object keys sorted ordinally with no whitespace, so {"b":true,"a":"x"} becomes
    /// {"a":"x","b":true}; numbers and null throw InvalidDataException, which makes ReadAsync
    /// return null.
    /// </summary>
    private static string Canonical(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.Object => "{" + string.Join(",", e.EnumerateObject()
        .OrderBy(p => p.Name, StringComparer.Ordinal)
        .Select(p => JsonSerializer.Serialize(p.Name, CanonicalJson) + ":" + Canonical(p.Value))) + "}",
        JsonValueKind.Array => "[" + string.Join(",", e.EnumerateArray().Select(Canonical)) + "]",
        JsonValueKind.String => JsonSerializer.Serialize(e.GetString(), CanonicalJson),
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        _ => throw new InvalidDataException()
    };

    /// <summary>
    /// Accepts exactly 64 lowercase hex characters; uppercase fails, which matches the lowercase
    /// output of Hash.
    /// </summary>
    private static bool Sha(string? value) => value?.Length == 64 && value.All(c =>
        c is >= '0' and <= '9' || c is >= 'a' and <= 'f');

    /// <summary>
    /// Requires the exact key set: a missing, extra or duplicated key makes the sorted sequences
    /// differ.
    /// </summary>
    private static bool Shape(JsonElement e, params string[] keys) =>
        e.ValueKind == JsonValueKind.Object && e.EnumerateObject()
            .Select(p => p.Name).Order(StringComparer.Ordinal)
            .SequenceEqual(keys.Order(StringComparer.Ordinal));

    private static string Hash(ReadOnlySpan<byte> data) => Convert.ToHexString(
        SHA256.HashData(data)).ToLowerInvariant();

    /// <summary>
    /// Returns null on every validation failure; only caller cancellation escapes as an exception.
    /// transport replaces the shared client, and diagnostic receives stage names.
    /// </summary>
    internal static async Task<PendingSetupEvidence?> ReadAsync(
        string root,
        string owner,
        string sessionFingerprint,
        CancellationToken token,
        HttpClient transport = null,
        Action<string> diagnostic = null)
    {
        // Stays the reported stage when an exception hits before any Report call.
        var stage = "grant_unreadable";
        void Report(string value)
        {
            stage = value;
            diagnostic?.Invoke(value);
        }

        // This check runs before the try, so diagnostic is never invoked when it fails.
        if (string.IsNullOrWhiteSpace(owner) || owner.Length > 200 || !Sha(sessionFingerprint))
        {
            return null;
        }

        var path = Path.Combine(root, "current-link.dpapi");
        byte[] decrypted = null;
        try
        {
            if (!File.Exists(path))
            {
                Report("grant_absent");
                return null;
            }

            // A file of zero bytes or over 50000 bytes is rejected without being read.
            if (!PendingSetupJournal.IsOrdinaryPath(root, path)
                || new FileInfo(path).Length is <= 0 or > 50000)
            {
                return null;
            }

            var content = await File.ReadAllBytesAsync(path, token);
            // Hashes the raw base64 text, not the decrypted JSON, so IsStillSame can detect any
            // byte-level replacement later.
            var envelopeHash = Hash(content);
            var encrypted = Convert.FromBase64String(Encoding.ASCII.GetString(content));
            // Only the same Windows user can decrypt; bad base64 or a foreign blob throws and ends
            // in null.
            decrypted = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            using var document = JsonDocument.Parse(decrypted);
            var receipt = document.RootElement;
            if (!(Shape(receipt, "version", "installationId", "grant")
                && receipt.GetProperty("version").GetInt32() == 1))
            {
                return null;
            }

            var installation = receipt.GetProperty("installationId").GetString();
            var grant = receipt.GetProperty("grant");
            // The owner is checked loosely first so a wrong owner gets its own stage before the
            // full shape test.
            if (grant.ValueKind != JsonValueKind.Object
                || !grant.TryGetProperty("owner", out var grantOwner)
                || grantOwner.ValueKind != JsonValueKind.Object
                || !grantOwner.TryGetProperty("id", out var grantOwnerId)
                || grantOwnerId.GetString() != owner)
            {
                Report("owner_mismatch");
                return null;
            }

            if (!(Shape(grant, "protocol", "deviceId", "owner", "serverGrantVersion",
                    "localRevision", "consent", "consentDigest", "deviceCredential")
                && Shape(grant.GetProperty("owner"), "id", "displayName")
                && grant.GetProperty("owner").GetProperty("id").GetString() == owner
                && grant.GetProperty("protocol").GetString() == Protocol
                && grant.GetProperty("serverGrantVersion").GetInt32() == 1
                && grant.GetProperty("localRevision").GetInt32() == 1))
            {
                return null;
            }

            var device = grant.GetProperty("deviceId").GetString();
            var digest = grant.GetProperty("consentDigest").GetString();
            var credential = grant.GetProperty("deviceCredential").GetString();
            var consent = grant.GetProperty("consent");
            // The digest must equal the SHA-256 of the canonical consent JSON, and the credential
            // must be 43 base64url characters.
            if (!Sha(digest) || !Shape(consent, "files", "desktop", "terminal")
                || Hash(Encoding.UTF8.GetBytes(Canonical(consent))) != digest
                || !Regex.IsMatch(credential, "\\A[A-Za-z0-9_-]{43}\\z"))
            {
                return null;
            }

            if (!PendingSetupJournal.NeverUsed(root, installation, device, owner))
            {
                Report("journal_ineligible");
                return null;
            }

            Report("checking_expiry");
            using var request = new HttpRequestMessage(HttpMethod.Post, Status);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credential);
            request.Headers.CacheControl = new CacheControlHeaderValue { NoStore = true };
            request.Content = JsonContent.Create(new
            {
                protocol = Protocol,
                deviceId = device,
                serverGrantVersion = 1,
                localRevision = 1,
                consentDigest = digest,
                requestId = Guid.NewGuid().ToString("D"),
                sessionFingerprint,
                ownerId = owner
            });
            // A timeout from HttpClient is not caller cancellation, so it falls to the general
            // catch and reports this stage.
            stage = "status_unavailable";
            using var response = await (transport ?? Transport).SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                token);
            // A declared length over 4096 fails here; a missing length is bounded by the read loop
            // below.
            if (response.StatusCode != HttpStatusCode.OK
                || response.RequestMessage?.RequestUri != Status
                || response.Content.Headers.ContentType?.MediaType != "application/json"
                || response.Content.Headers.ContentLength is > 4096)
            {
                Report("status_unavailable");
                return null;
            }

            stage = "status_invalid";
            await using var stream = await response.Content.ReadAsStreamAsync(token);
            // One byte over the 4096 limit: filling all 4097 bytes proves the body is too large.
            var bytes = new byte[4097];
            var size = 0;
            while (size < bytes.Length)
            {
                var read = await stream.ReadAsync(bytes.AsMemory(size), token);
                if (read == 0)
                {
                    break;
                }

                size += read;
            }

            // Reaching this check with size 4097 means the body exceeded 4096 bytes, so the reply
            // is rejected.
            if (size == bytes.Length)
            {
                return null;
            }

            using var result = JsonDocument.Parse(bytes.AsMemory(0, size));
            var e = result.RootElement;
            if (!(Shape(e, "protocol", "deviceId", "ownerId", "serverGrantVersion",
                    "localRevision", "consentDigest", "state", "serverTime", "confirmBefore")
                && e.GetProperty("protocol").GetString() == Protocol
                && e.GetProperty("deviceId").GetString() == device
                && e.GetProperty("ownerId").GetString() == owner
                && e.GetProperty("consentDigest").GetString() == digest
                && e.GetProperty("serverGrantVersion").GetInt32() == 1
                && e.GetProperty("localRevision").GetInt32() == 1))
            {
                return null;
            }

            var state = e.GetProperty("state").GetString();
            var now = e.GetProperty("serverTime").GetInt64();
            var confirmBefore = e.GetProperty("confirmBefore").GetInt64();
            // Parses as (state is "expired") != (confirmBefore <= now), so expired must coincide
            // with a passed deadline; with now 1000 and confirmBefore 1500, "pending" passes with
            // 500 remaining. A gap over 300000 is rejected.
            if ((state != "expired" && state != "pending")
                || now <= 0 || confirmBefore <= 0
                || state == "expired" != confirmBefore <= now
                || confirmBefore - now > 300000)
            {
                return null;
            }

            // For an expired state confirmBefore <= now, so Math.Max yields 0.
            var proof = new PendingSetupEvidence(
                installation!,
                device!,
                owner,
                digest!,
                envelopeHash,
                state!,
                Math.Max(0, confirmBefore - now));
            // Re-reads the file and journal after the request, because either may have changed
            // while awaiting the server.
            if (!IsStillSame(root, proof))
            {
                Report("grant_changed");
                return null;
            }

            Report(state!);
            return proof;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception)
        {
            return null;
        }
        finally
        {
            // Always emits the final stage, so on early returns after Report the same value is
            // delivered twice.
            diagnostic?.Invoke(stage);
            if (decrypted is not null)
            {
                // Clears the plaintext grant, including its credential, on every exit path.
                CryptographicOperations.ZeroMemory(decrypted);
            }
        }
    }

    /// <summary>
    /// Checks only the version and owner id, with no shape, consent or server check; a missing file
    /// or property throws and yields false.
    /// </summary>
    internal static bool OwnedLocally(string root, string owner)
    {
        byte[] decrypted = null;
        try
        {
            var path = Path.Combine(root, "current-link.dpapi");
            if (!PendingSetupJournal.IsOrdinaryPath(root, path)
                || new FileInfo(path).Length is <= 0 or > 50000)
            {
                return false;
            }

            decrypted = ProtectedData.Unprotect(
                Convert.FromBase64String(File.ReadAllText(path)),
                null,
                DataProtectionScope.CurrentUser);
            using var document = JsonDocument.Parse(decrypted);
            return document.RootElement
                             .GetProperty("version").GetInt32() == 1
                && document.RootElement.GetProperty("grant")
                    .GetProperty("owner")
                    .GetProperty("id").GetString() == owner;
        }
        catch (Exception)
        {
            return false;
        }
        finally
        {
            if (decrypted is not null)
            {
                CryptographicOperations.ZeroMemory(decrypted);
            }
        }
    }

    /// <summary>
    /// Confirms the file bytes still hash to the envelope digest captured by ReadAsync and that the
    /// journal still calls the grant unused.
    /// </summary>
    internal static bool IsStillSame(string root, PendingSetupEvidence proof)
    {
        try
        {
            var path = Path.Combine(root, "current-link.dpapi");
            return PendingSetupJournal.IsOrdinaryPath(root, path)
                && new FileInfo(path).Length is > 0 and <= 50000
                && Hash(File.ReadAllBytes(path)) == proof.EnvelopeDigest
                && PendingSetupJournal.NeverUsed(
                    root,
                    proof.Installation,
                    proof.Device,
                    proof.Owner);
        }
        catch (Exception)
        {
            return false;
        }
    }
}
