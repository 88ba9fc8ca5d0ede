/*
 * Sends sign-in requests to an auth server and turns its JSON replies into results the caller can
 * act on. LoginAsync and VerifyTotpAsync share one HttpClient built in the constructor and go
 * through PostAsync, which reports failures as LoginResponse.Failed values instead of throwing.
 * The Uprising methods build a fresh client for each call against a fixed origin, cap the reply
 * size, and throw UprisingAdmissionException for any reply they do not accept. A two-factor
 * Uprising sign-in takes two calls: RefreshUprisingAccessAsync returns either the token or a
 * challenge, and VerifyUprisingTotpAsync exchanges the six-digit code and that challenge for the
 * token.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZenveMex.Models;

namespace ZenveMex.Services;

/// <summary>
/// Calls the auth server: /login sends username, password and (if saved) the
/// device token; /verify-totp completes a two-factor challenge.
/// </summary>
public sealed class AuthService : IDisposable
{
    /// <summary>
    /// Used only by PostAsync; it lives as long as this service and is released by Dispose.
    /// </summary>
    private readonly HttpClient _http;
    private readonly TrustStore _trust = new();
    /// <summary>
    /// When true, the fixed origin is used, redirects and cookies are off, and PostAsync shows only
    /// generic messages; when false, every Uprising call ends in UprisingAdmissionException.
    /// </summary>
    private readonly bool _protectedRebuildAuth;
    private const string UprisingAuthOrigin = "https://auth-server.example/wp-json/game/v1/";

    public AuthService(string authBaseUrl, bool protectedRebuild = false)
    {
        _protectedRebuildAuth = protectedRebuild;
        // authBaseUrl is ignored in protected mode. The trailing slash matters for relative
        // endpoints: with a base ending in /api, "login" resolves to /login, but with /api/ it
        // resolves to /api/login.
        var baseUrl = protectedRebuild
            ? UprisingAuthOrigin
            : authBaseUrl.EndsWith('/') ? authBaseUrl : authBaseUrl + "/";
        _http = protectedRebuild
            ? new HttpClient(new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false,
                UseDefaultCredentials = false
            })
            : new HttpClient();
        _http.BaseAddress = new Uri(baseUrl);
        // This 30-second limit is what raises the TaskCanceledException that PostAsync reports as
        // a timeout.
        _http.Timeout = TimeSpan.FromSeconds(30);
    }

    public Task<LoginResponse> LoginAsync(string username, string password,
        CancellationToken ct = default)
    {
        // The token is read again on every call and sent only when non-empty, so the payload then
        // has two fields instead of three.
        var deviceToken = _trust.Load();
        object payload = string.IsNullOrEmpty(deviceToken)
            ? new { username, password }
            : new { username, password, deviceToken };
        return PostAsync("login", payload, ct);
    }

    public Task<LoginResponse> VerifyTotpAsync(string username, string code,
        string challenge, CancellationToken ct = default)
    {
        return PostAsync("verify-totp", new { username, code, challenge }, ct);
    }

    public Task<UprisingReauthentication> RefreshUprisingAccessAsync(
        string username, string password, CancellationToken ct)
    {
        // Empty credentials are rejected before any request is made.
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            throw new UprisingAdmissionException("fresh_sign_in_required");

        var deviceToken = _trust.Load();
        object payload = string.IsNullOrEmpty(deviceToken)
            ? new { username, password }
            : new { username, password, deviceToken };
        return PostUprisingReauthenticationAsync("login", payload, true, ct);
    }

    public async Task<string> VerifyUprisingTotpAsync(
        string username, string code, string challenge, CancellationToken ct)
    {
        // The code must be exactly six ASCII digits and the challenge must be 1 to 4096
        // characters, so "12a456" or a five-digit code fails without a request.
        if (string.IsNullOrEmpty(username) || code.Length != 6
            || code.Any(c => c < '0' || c > '9')
            || string.IsNullOrEmpty(challenge) || challenge.Length > 4096)
        {
            throw new UprisingAdmissionException("fresh_sign_in_required");
        }

        var result = await PostUprisingReauthenticationAsync(
            "verify-totp", new { username, code, challenge }, false, ct)
            .ConfigureAwait(false);
        // allowChallenge is false, so the helper returns only after its token checks pass, which
        // keeps this value non-null.
        return result.NativeAccessToken!;
    }

    private async Task<UprisingReauthentication> PostUprisingReauthenticationAsync(
        string endpoint, object payload, bool allowChallenge, CancellationToken ct)
    {
        try
        {
            ct.ThrowIfCancellationRequested();
            if (!_protectedRebuildAuth)
                throw new UprisingAdmissionException("fresh_sign_in_required");

            using var handler = new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false,
                UseDefaultCredentials = false
            };
            using var http = new HttpClient(handler);
            http.Timeout = TimeSpan.FromSeconds(10);
            // This ends on the caller's cancellation or after 10 seconds, whichever comes first.
            // Only the caller's cancellation leaves as OperationCanceledException; the timeout
            // turns into an admission failure at the catch below.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(10));
            using var request = new HttpRequestMessage(
                HttpMethod.Post, UprisingAuthOrigin + endpoint)
            {
                Content = JsonContent.Create(payload)
            };
            request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue
            {
                NoStore = true
            };
            // Reading headers first lets the status, media type and declared length be rejected
            // before any body is read.
            using var response = await http.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, timeout.Token)
                .ConfigureAwait(false);
            // A missing ContentLength compares as false here, so such replies fall through to the
            // stream limit below.
            if (!response.IsSuccessStatusCode
                || response.Content.Headers.ContentType?.MediaType
                != "application/json"
                || response.Content.Headers.ContentLength > 65536)
            {
                throw new UprisingAdmissionException("fresh_sign_in_required");
            }
            // Bound the actual stream: ContentLength is not trusted by itself.
            await using var body = await response.Content
                .ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
            // The buffer is one byte over the limit. If the loop fills all 65537 bytes, length
            // exceeds 65536 and the reply is rejected.
            var responseBytes = new byte[65537];
            try
            {
                int length = 0, read;
                while (length < responseBytes.Length
                    && (read = await body.ReadAsync(
                        responseBytes.AsMemory(length), timeout.Token)
                        .ConfigureAwait(false)) > 0)
                {
                    length += read;
                }
                if (length == 0 || length > 65536)
                    throw new UprisingAdmissionException("fresh_sign_in_required");
                var login = JsonSerializer.Deserialize<LoginResponse>(
                    responseBytes.AsSpan(0, length));
                // Cancellation is checked again after parsing, so a request cancelled during the
                // read does not return a result.
                ct.ThrowIfCancellationRequested();
                if (login is null || !login.Success || login.TotpSetupRequired)
                    throw new UprisingAdmissionException("fresh_sign_in_required");
                if (login.TotpRequired)
                {
                    // A challenge is accepted only on the first step, and a reply that asks for
                    // TOTP while also carrying a token is refused.
                    if (!allowChallenge
                        || !string.IsNullOrEmpty(login.UprisingAccessToken)
                        || string.IsNullOrEmpty(login.Challenge)
                        || login.Challenge.Length > 4096)
                    {
                        throw new UprisingAdmissionException("fresh_sign_in_required");
                    }
                    return new UprisingReauthentication(null, login.Challenge);
                }
                // A token must be 1 to 16384 characters.
                if (string.IsNullOrEmpty(login.UprisingAccessToken)
                    || login.UprisingAccessToken.Length > 16384)
                {
                    throw new UprisingAdmissionException("fresh_sign_in_required");
                }
                return new UprisingReauthentication(login.UprisingAccessToken, null);
            }
            finally
            {
                // Runs on both return and throw, so the raw reply bytes do not stay in memory.
                CryptographicOperations.ZeroMemory(responseBytes);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (UprisingAdmissionException) { throw; }
        catch
        {
            throw new UprisingAdmissionException("fresh_sign_in_required");
        }
    }

    private async Task<LoginResponse> PostAsync(string endpoint, object payload, CancellationToken ct)
    {
        try
        {
            using var response = await _http.PostAsJsonAsync(endpoint, payload, ct).ConfigureAwait(false);
            // In protected mode, an error status fails before the body is read. Otherwise the body
            // is parsed even on an error status, so the server's own LoginResponse reaches the
            // caller.
            if (_protectedRebuildAuth && !response.IsSuccessStatusCode)
            {
                return LoginResponse.Failed(
                    "Sign in could not be completed. Please try again.");
            }
            var result = await response.Content.ReadFromJsonAsync<LoginResponse>(ct).ConfigureAwait(false);
            // Reached when the body parses to null, for example the JSON literal null.
            if (result is null)
            {
                return LoginResponse.Failed(_protectedRebuildAuth
                    ? "Sign in could not be completed. Please try again."
                    : $"Empty response from server ({(int)response.StatusCode}).");
            }
            if (_protectedRebuildAuth && !result.Success)
            {
                return LoginResponse.Failed(
                    "Sign in failed. Check your details and try again.");
            }
            return result;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (HttpRequestException ex)
        {
            return LoginResponse.Failed(
                _protectedRebuildAuth
                    ? "Could not reach sign-in. Please try again."
                    : "Could not reach the auth server: " + ex.Message);
        }
        catch (TaskCanceledException)
        {
            // Because of the filter above, this runs only when the caller did not cancel, which in
            // practice means the client's 30-second timeout fired.
            return LoginResponse.Failed("The request to the auth server timed out.");
        }
        catch (JsonException ex)
        {
            return LoginResponse.Failed(
                _protectedRebuildAuth
                    ? "Sign in could not be completed. Please try again."
                    : "Unexpected response from the auth server: " + ex.Message);
        }
        catch (Exception) when (_protectedRebuildAuth)
        {
            // Only protected mode absorbs other exceptions; in normal mode they propagate to the
            // caller.
            return LoginResponse.Failed(
                "Sign in could not be completed. Please try again.");
        }
    }

    /// <summary>
    /// Only the shared client needs releasing here; the Uprising clients are disposed at the end of
    /// each call.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
