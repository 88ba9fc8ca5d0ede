using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using System.Media;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using ZenveMex.Services;

namespace ZenveMex;

public partial class MainWindow : Window
{
    private bool RequireNativeGameSession()
    {
        if (!string.IsNullOrEmpty(_token) && AuthenticatedProfile.IsValid(_profile)) return true;
        ShowLogin();
        LoginStatus.Text = "Sign in to use Uprising. You can return to RBDagent below.";
        return false;
    }

    private async void ObserveAgentWebIdentity(object? sender, CoreWebView2WebResourceResponseReceivedEventArgs e)
    {
        var core = AgentWebView.CoreWebView2;
        if (_closing || core is null || !AgentWebIdentity.IsIdentityResponse(_config, e.Request.Uri, e.Request.Method)) return;
        // The generation is captured before the body is read, so Observe can discard an answer
        // that arrives after a browser reset or an identity change.
        var generation = _webIdentity.Generation;
        var requestUri = e.Request.Uri;
        var status = e.Response.StatusCode;
        try
        {
            if (status is 401 or 403)
            {
                _webIdentity.Observe(generation, _config, requestUri, core.Source, status, "", DateTimeOffset.UtcNow);
                // The PC is torn down only when no newer response has moved the generation and no
                // identity is left.
                if (generation == _webIdentity.Generation && _webIdentity.Current(DateTimeOffset.UtcNow) is null) EndNativePc();
                AgentWebIdentityDiagnostic.Local.Record("revoked", status);
                return;
            }
            if (status != 200)
            {
                AgentWebIdentityDiagnostic.Local.Record("http_error", status);
                return;
            }
            if (!e.Response.Headers.GetHeader("Content-Type").StartsWith("application/json", StringComparison.OrdinalIgnoreCase))
            {
                AgentWebIdentityDiagnostic.Local.Record("content_type", status);
                return;
            }
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var contentTask = e.Response.GetContentAsync();
            var content = await contentTask.WaitAsync(timeout.Token);
            if (content is null)
            {
                AgentWebIdentityDiagnostic.Local.Record("empty", status);
                return;
            }
            var text = await AgentResponseContent.ReadAsync(content, timeout.Token);
            // After awaiting the body, the window may be closing or the web view may have been
            // recreated. A response from an old CoreWebView2 must not update identity.
            if (_closing || core != AgentWebView.CoreWebView2) return;
            var probe = e.Request.Headers.Contains("X-RBDapp-Setup-Probe") ? e.Request.Headers.GetHeader("X-RBDapp-Setup-Probe") : null;
            _webIdentity.Observe(generation, _config, requestUri, core.Source, status, text, DateTimeOffset.UtcNow, probe);
            if (_webIdentity.Current(DateTimeOffset.UtcNow) is not null)
            {
                ObservePcAccount();
            }
            else if (generation == _webIdentity.Generation && requestUri.EndsWith("/api/me", StringComparison.Ordinal) && HasDesk(core))
            {
                using var json = JsonDocument.Parse(text);
                if (json.RootElement.TryGetProperty("signedIn", out var signedIn) &&
                    signedIn.ValueKind == JsonValueKind.False)
                    EndNativePc();
            }
            AgentWebIdentityDiagnostic.Local.Record(
                _webIdentity.Current(DateTimeOffset.UtcNow) is null ? "invalid" : "bound",
                status
            );
        }
        catch (OperationCanceledException)
        {
            AgentWebIdentityDiagnostic.Local.Record("timeout", status);
        }
        catch (Exception exception)
        {
            AgentWebIdentityDiagnostic.Local.Record("read_failed", status, exception.HResult);
        }
    }

    private void StartSavedPcRecovery()
    {
        // The tick handler is attached on every start, while the environment hooks are guarded by
        // a flag so they are added only once.
        _savedPcRecovery.Tick += RecoverSavedPc;
        _savedPcRecovery.Start();
        if (_pcEnvHooksInstalled) return;
        SystemEvents.PowerModeChanged += OnHostPowerModeChanged;
        NetworkChange.NetworkAvailabilityChanged += OnHostNetworkAvailabilityChanged;
        _pcEnvHooksInstalled = true;
    }

    private void StopSavedPcRecovery()
    {
        _savedPcRecovery.Stop();
        if (!_pcEnvHooksInstalled) return;
        // The flag is cleared before unsubscribing, so a second Stop never detaches the same
        // handlers twice.
        _pcEnvHooksInstalled = false;
        SystemEvents.PowerModeChanged -= OnHostPowerModeChanged;
        NetworkChange.NetworkAvailabilityChanged -= OnHostNetworkAvailabilityChanged;
    }

    private void OnHostPowerModeChanged(object? sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode == PowerModes.Resume) NotifyPcEnvironmentRestored();
    }

    private void OnHostNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
    {
        if (e.IsAvailable) NotifyPcEnvironmentRestored();
    }

    /// <summary>
    /// Power and network events arrive off the UI thread, so the work is marshalled to the
    /// dispatcher. The closing checks are repeated there because closing can start in between.
    /// </summary>
    private void NotifyPcEnvironmentRestored()
    {
        if (_closing || _exitRequested || Dispatcher.HasShutdownStarted) return;
        Dispatcher.BeginInvoke(() =>
        {
            if (_closing || _exitRequested) return;
            _pcWindow?.NotifyEnvironmentChanged();
            // Setting the last reload time to MinValue clears the reload throttle, so the next
            // recovery can navigate at once.
            _lastDeskReloadUtc = DateTimeOffset.MinValue;
            if (_pcWindow is null && HasSavedPc) RecoverSavedPc(this, EventArgs.Empty);
        });
    }

    private void OnAgentWebProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
    {
        if (_closing || _exitRequested) return;
        if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
        {
            // If the browser process exits, the whole environment has to be recreated. Dropping
            // the cached initialization and the identity forces a full re-setup instead of reusing
            // dead objects.
            _agentWebInitialization = null;
            _agentWebHasNavigation = false;
            _agentWebNavFailed = true;
            _webIdentity.Reset();
            AgentStatus.Text = "Reconnecting your desk…";
            // Restarts are limited to one every 5 seconds. The 1.5 s delay gives the browser a
            // moment before ShowInitialDeskAsync runs, and that call is skipped if some other path
            // has already navigated.
            if (DateTimeOffset.UtcNow - _lastDeskReloadUtc >= TimeSpan.FromSeconds(5))
            {
                _lastDeskReloadUtc = DateTimeOffset.UtcNow;
                _ = Task.Delay(1500).ContinueWith(
                    _ => Dispatcher.BeginInvoke(async () =>
                    {
                        if (!_closing && !_exitRequested && !_agentWebHasNavigation) await ShowInitialDeskAsync();
                    })
                );
            }
        }
        else if (e.ProcessFailedKind is CoreWebView2ProcessFailedKind.RenderProcessExited or
            CoreWebView2ProcessFailedKind.RenderProcessUnresponsive or
            CoreWebView2ProcessFailedKind.FrameRenderProcessExited)
        {
            // Renderer failures share the same 5 second throttle, so a page that crashes over and
            // over doesn't cause a reload loop.
            if (DateTimeOffset.UtcNow - _lastDeskReloadUtc < TimeSpan.FromSeconds(5)) return;
            _lastDeskReloadUtc = DateTimeOffset.UtcNow;
            AgentStatus.Text = "Reloading your desk…";
            try
            {
                var core = AgentWebView.CoreWebView2;
                if (core is not null)
                {
                    if (HasDesk(core)) core.Reload();
                    else core.Navigate(CodeHome());
                }
            }
            catch (System.Runtime.InteropServices.COMException) { }
            catch (InvalidOperationException) { }
        }
    }

    private async void RecoverSavedPc(object? sender, EventArgs args)
    {
        // Recovery runs only when nothing else is opening or holding the PC and a saved link
        // exists. _checkingSavedPc stops timer ticks from overlapping across the awaits below.
        if (_closing || _exitRequested || _checkingSavedPc || _openingPc || _pcWindow is not null || _pcRetry is not null || !HasSavedPc || !CanShowPairingApproval) return;
        _checkingSavedPc = true;
        try
        {
            var core = AgentWebView.CoreWebView2;
            if (!_agentWebHasNavigation || core is null)
            {
                _agentWebHasNavigation = false;
                await ShowInitialDeskAsync();
                return;
            }
            var source = core.Source ?? string.Empty;
            if (_agentWebNavFailed ||
                string.IsNullOrEmpty(source) ||
                source.Equals("about:blank", StringComparison.OrdinalIgnoreCase) ||
                source.StartsWith("chrome-error://", StringComparison.OrdinalIgnoreCase))
            {
                // Blank or error pages are renavigated at most once every 15 seconds. The failure
                // flag is cleared only when a navigation is actually issued.
                if (DateTimeOffset.UtcNow - _lastDeskReloadUtc >= TimeSpan.FromSeconds(15))
                {
                    _lastDeskReloadUtc = DateTimeOffset.UtcNow;
                    _agentWebNavFailed = false;
                    core.Navigate(CodeHome());
                }
                return;
            }
            if (!HasDesk(core)) return;
            if (_webIdentity.Current(DateTimeOffset.UtcNow) is not null)
            {
                await OpenNativePc(false);
            }
            else
            {
                // When no identity is known yet, this fires an /api/me request inside the page.
                // Its response comes back through ObserveAgentWebIdentity, which then fills in the
                // identity.
                await core.ExecuteScriptAsync("void fetch('/agent/api/me',{credentials:'same-origin',cache:'no-store'}).catch(()=>{})");
            }
        }
        catch (System.Runtime.InteropServices.COMException) { }
        catch (InvalidOperationException) { }
        finally
        {
            _checkingSavedPc = false;
        }
    }

    /// <summary>
    /// The saved link counts as present only if the file exists. Its contents are not read here.
    /// </summary>
    private static bool HasSavedPc => File.Exists(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RBDagent", "state", "current-link.dpapi"));

    private bool HasDesk(CoreWebView2? core) => !_closing && core is not null && core == AgentWebView.CoreWebView2 &&
        AgentCompanionBridge.TrustedSurface(_config, core.Source, core.Source) && Uri.TryCreate(core.Source, UriKind.Absolute, out var uri) && uri.Authority == "desk.example";

    private async Task<LorvoTo.SignedInConnection?> SignedInPcAccount()
    {
        var core = AgentWebView.CoreWebView2;
        if (!HasDesk(core)) return null;
        var session = _pcSession;
        var generation = _webIdentity.Generation;
        // A result is returned only if, across the await, the web view, the PC session and the
        // identity generation are all unchanged. Any sign-out, browser restart or EndNativePc call
        // in between turns the answer into null.
        bool StillCurrent() => !_closing && core == AgentWebView.CoreWebView2 && session == _pcSession && generation == _webIdentity.Generation;
        try
        {
            var setup = await ReadSetupOwnerAsync(core!, StillCurrent, _companionCts.Token);
            var name = _webIdentity.Current(DateTimeOffset.UtcNow);
            if (StillCurrent() && setup.Owner is { } owner && name is not null && AgentWebIdentity.ValidPcOwner(owner))
                return new LorvoTo.SignedInConnection(owner, name, session);
        }
        catch (OperationCanceledException) { }
        catch (System.Runtime.InteropServices.COMException) { }
        return null;
    }

    /// <summary>
    /// A connection stays usable only while its session number, owner, current web owner and desk
    /// page all still match. Any mismatch means it is stale.
    /// </summary>
    private bool SamePcAccount(LorvoTo.SignedInConnection account) =>
        account.Generation == _pcSession && account.Owner == _pcOwner && _webIdentity.Owner(DateTimeOffset.UtcNow) == account.Owner &&
        HasDesk(AgentWebView.CoreWebView2);

    private async Task<JsonElement> PcRequest(LorvoTo.SignedInConnection account, string path, object? body = null)
    {
        // The check runs before the cookie read, after it, and after the send. Each await can
        // outlive a sign-out, so a response is never used for a different account.
        if (!SamePcAccount(account)) throw new InvalidOperationException();
        var core = AgentWebView.CoreWebView2!;
        var current = new Uri(core.Source!);
        // The API is addressed under the same surface prefix as the current page, either /agent2/
        // or /agent/.
        var surface = current.AbsolutePath.StartsWith("/agent2/", StringComparison.Ordinal) ? "agent2" : "agent";
        var uri = new Uri("https://desk.example/" + surface + "/api/v2/agent-next/" + path);
        var jar = new CookieContainer();
        foreach (var cookie in await core.CookieManager.GetCookiesAsync(uri.AbsoluteUri))
            jar.Add(uri, new Cookie(cookie.Name, cookie.Value, cookie.Path) { Secure = cookie.IsSecure, HttpOnly = cookie.IsHttpOnly });
        if (!SamePcAccount(account)) throw new InvalidOperationException();
        // Redirects are turned off and the body is capped at 64 KB, so the request with the desk
        // cookies stays on this host and has a bounded size.
        using var handler = new HttpClientHandler { CookieContainer = jar, AllowAutoRedirect = false };
        using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10), MaxResponseContentBufferSize = 64 * 1024 };
        using var request = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, uri);
        request.Headers.Add("Origin", "https://desk.example");
        request.Headers.Add("Sec-Fetch-Site", "same-origin");
        request.Headers.Add("X-TELBETEC-Agent-Owner", account.Owner);
        if (body is not null) request.Content = JsonContent.Create(body);
        using var response = await client.SendAsync(request, _companionCts.Token);
        if (!SamePcAccount(account) || response.Content.Headers.ContentType?.MediaType != "application/json") throw new InvalidOperationException();
        var result = await response.Content.ReadFromJsonAsync<JsonElement>(_companionCts.Token);
        // computer_limit is turned into its own exception, but only for approve. This check runs
        // before EnsureSuccessStatusCode so the error code can still be read from the body.
        if (!response.IsSuccessStatusCode && path == "pair/approve" &&
            result.TryGetProperty("code", out var code) && code.GetString() == "computer_limit")
            throw new LorvoTo.ComputerLimitException();
        response.EnsureSuccessStatusCode();
        return result;
    }

    private async Task<bool> ApprovePc(LorvoTo.SignedInConnection account, string pair, string code, JsonElement selection)
    {
        // The pair id must be a hyphenated GUID and the code 1–40 characters; anything else is
        // refused without a request.
        if (!Guid.TryParseExact(pair, "D", out _) || code.Length is < 1 or > 40 || !SamePcAccount(account)) return false;
        var pending = await PcRequest(account, "pair?pairId=" + pair + "&userCode=" + Uri.EscapeDataString(code));
        // Approval goes ahead only if the server's pending record matches this pair, the Windows
        // platform, the pending state and exactly the consent the user selected.
        if (pending.GetProperty("pairId").GetString() != pair || pending.GetProperty("platform").GetString() != "win32" ||
            pending.GetProperty("state").GetString() != "pending" || !JsonElement.DeepEquals(selection, pending.GetProperty("consent")))
            return false;
        // If the server reports zero remaining slots, the request fails early with the limit
        // exception and the approve call is never made.
        if (pending.TryGetProperty("capacity", out var capacity) &&
            capacity.TryGetProperty("remaining", out var remaining) &&
            remaining.ValueKind == JsonValueKind.Number && remaining.TryGetInt32(out var remainingValue) &&
            remainingValue == 0)
            throw new LorvoTo.ComputerLimitException();
        var approved = await PcRequest(account, "pair/approve", new { pairId = pair, userCode = code });
        return SamePcAccount(account) && approved.GetProperty("approved").GetBoolean() && approved.GetProperty("pairId").GetString() == pair;
    }

    private async Task<bool> CheckIdlePc(LorvoTo.SignedInConnection account, string device)
    {
        if (!Guid.TryParseExact(device, "D", out _)) return false;
        var response = await PcRequest(account, "computers/" + device + "/control", new { intent = "reconnect" });
        return SamePcAccount(account) && response.GetProperty("action").GetString() == "reconnect" && response.GetProperty("state").GetString() == "pending";
    }

    private void EndNativePc()
    {
        // Raising the session number invalidates every connection and in-flight open that captured
        // the old value.
        _pcSession++;
        _pcOwner = null;
        _pcName = null;
        _pcPromptShown = false;
        _revealPc = false;
        _pcRetry?.Stop();
        _pcRetry = null;
        HidePcSettings();
        PcSettingsContent.Content = null;
        _pcWindow?.CloseFromApp();
        _pcWindow = null;
        _pcInstance?.Dispose();
        _pcInstance = null;
        UpdatePcTitleBarStatus(null);
    }

    private void UpdatePcTitleBarStatus(string? state, string? message = null)
    {
        if (_closing || Dispatcher.HasShutdownStarted) return;
        _tray?.UpdatePcState(state);
        if (MenuConnectComputerButton is not null)
            MenuConnectComputerButton.Content = state is "active" or "working" or "paused" or "blocked" or "connecting"
                ? "This PC"
                : "Connect this computer";
        if (PcStatusButton is null || PcStatusDot is null || PcStatusText is null || PcQuickResumeButton is null) return;
        if (string.IsNullOrEmpty(state))
        {
            PcStatusButton.Visibility = HasSavedPc ? Visibility.Visible : Visibility.Collapsed;
            PcStatusDot.Fill = new SolidColorBrush(Color.FromRgb(0x8C, 0x95, 0xA6));
            PcStatusText.Text = "This PC";
            PcStatusButton.ToolTip = "Open This PC settings";
            PcQuickResumeButton.Visibility = Visibility.Collapsed;
            return;
        }
        PcStatusButton.Visibility = Visibility.Visible;
        var (r, g, b, text) = state switch
        {
            "active" => ((byte)0x3B, (byte)0xD1, (byte)0x6F, "This PC · Connected"),
            "working" => ((byte)0x3B, (byte)0xD1, (byte)0x6F, "This PC · Working"),
            "paused" => ((byte)0xF0, (byte)0xB4, (byte)0x29, "This PC · Paused"),
            "blocked" => ((byte)0xE2, (byte)0x54, (byte)0x65, "This PC · Needs attention"),
            "confirm-owner" => ((byte)0xF0, (byte)0xB4, (byte)0x29, "This PC · Confirm"),
            "revoked" => ((byte)0xE2, (byte)0x54, (byte)0x65, "This PC · Disconnected"),
            "setup" => ((byte)0x8C, (byte)0x95, (byte)0xA6, "Connect PC"),
            _ => ((byte)0x8C, (byte)0x95, (byte)0xA6, "This PC · Connecting…")
        };
        PcStatusDot.Fill = new SolidColorBrush(Color.FromRgb(r, g, b));
        PcStatusText.Text = text;
        PcStatusButton.ToolTip = string.IsNullOrWhiteSpace(message) ? "Open This PC settings" : message + "\nClick to open This PC settings.";
        PcQuickResumeButton.Visibility = state == "paused" ? Visibility.Visible : Visibility.Collapsed;
        PcQuickResumeButton.IsEnabled = state == "paused";
        PcQuickResumeButton.Content = "Resume PC";
    }

    private async void PcStatusButton_Click(object sender, RoutedEventArgs e)
    {
        if (PcSettingsPanel.Visibility == Visibility.Visible)
        {
            HidePcSettings();
            return;
        }
        if (_pcWindow is not null && PcSettingsContent.Content is not null)
        {
            ShowPcSettings();
            return;
        }
        await OpenNativePc(true);
    }

    private async void PcQuickResumeButton_Click(object sender, RoutedEventArgs e)
    {
        if (_pcWindow is null) return;
        PcQuickResumeButton.IsEnabled = false;
        PcQuickResumeButton.Content = "Resuming…";
        try { await _pcWindow.QuickResumeAsync(); }
        catch { PcQuickResumeButton.IsEnabled = true; PcQuickResumeButton.Content = "Resume PC"; }
    }

    private void ShowPcSettings()
    {
        if (_closing || PcSettingsContent.Content is null) return;
        AppMenu.IsOpen = false;
        AgentWebView.Visibility = Visibility.Hidden;
        PcSettingsPanel.Visibility = Visibility.Visible;
        if (_inTray || !IsVisible) ShowFromTray();
        PcSettingsBack.Focus();
    }

    private void HidePcSettings()
    {
        if (PcSettingsPanel.Visibility != Visibility.Visible) return;
        PcSettingsPanel.Visibility = Visibility.Collapsed;
        AgentWebView.Visibility = Visibility.Visible;
    }

    private void PcSettingsBack_Click(object sender, RoutedEventArgs e) => HidePcSettings();

    private void KeepInTray_Click(object sender, RoutedEventArgs e)
    {
        AppMenu.IsOpen = false;
        HideToTray(true);
    }

    private void ObservePcAccount()
    {
        var now = DateTimeOffset.UtcNow;
        var owner = _webIdentity.Owner(now);
        var name = _webIdentity.Current(now);
        // A different owner or display name from the web means another account has signed in, so
        // the current PC session is ended before going on.
        if (_pcOwner is not null && ((owner is not null && owner != _pcOwner) || (name is not null && !string.Equals(name, _pcName, StringComparison.OrdinalIgnoreCase))))
            EndNativePc();
        if (_pcWindow is not null || _pcRetry is not null || name is null) return;
        if (HasSavedPc)
        {
            _ = OpenNativePc(false);
            return;
        }
        // The first-run prompt is shown only once per setup attempt. A non-empty _setupAttempt
        // marks a prompt that is already active.
        if (_pcPromptShown || _setupAttempt != Guid.Empty) return;
        _pcPromptShown = true;
        _setupAttempt = Guid.NewGuid();
        _retryComputerSetup = () => !_closing && HasDesk(AgentWebView.CoreWebView2);
        ShowSetupProgress(_setupAttempt, new SetupProgress("first_run", "Connect this Windows PC to " + name + " to use it from TELBETEC Code.", true, true));
    }

    private void RetryExistingPc()
    {
        if (_pcRetry is not null) return;
        _pcRetry = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        _pcRetry.Tick += (_, _) =>
        {
            if (_closing) { _pcRetry?.Stop(); return; }
            // While another process holds the companion mutex, this just keeps waiting. It tries
            // to open the PC only after that mutex is gone.
            if (Mutex.TryOpenExisting("Local\\RBDagent.Companion", out var mutex))
            {
                mutex.Dispose();
                return;
            }
            _ = OpenNativePc(false);
        };
        _pcRetry.Start();
    }

    private async Task OpenNativePc(bool reveal)
    {
        if (_closing) return;
        // A reveal request is kept even if an open is already running, and the running open
        // handles it.
        _revealPc |= reveal;
        if (_openingPc) return;
        _openingPc = true;
        var session = _pcSession;
        LorvoTo.CompanionInstance? instance = null;
        try
        {
            var signed = await SignedInPcAccount();
            if (session != _pcSession || _closing) return;
            if (signed is null) { AgentStatus.Text = "Sign in to TELBETEC Code in this app to connect this PC."; return; }
            // If the signed-in owner has changed, the old PC is torn down and the open is run
            // again on a later dispatcher turn, with the reveal request carried over.
            if (_pcOwner is not null && _pcOwner != signed.Owner)
            {
                var requested = _revealPc;
                EndNativePc();
                _ = Dispatcher.BeginInvoke(() => _ = OpenNativePc(requested));
                return;
            }
            _pcOwner = signed.Owner;
            _pcName = signed.Name;
            if (_pcWindow is null)
            {
                if (!await TelbetecCodeBundle.Verified() || !SamePcAccount(signed))
                {
                    AgentStatus.Text = "RBDapp could not verify its computer connection. Check for an RBDapp update and try again.";
                    return;
                }
                instance = new LorvoTo.CompanionInstance("Local\\RBDagent.Companion");
                // A second instance means another companion is running. It is replaced only when
                // it sits in the public location, is ready, needs an update and the user asked to
                // see it. Otherwise this side hands off and keeps retrying.
                if (!instance.IsPrimary)
                {
                    var previous = AgentCompanionPackage.RunningConfiguration(_config);
                    var trusted = AgentCompanionPackage.IsPublicLocation(previous) && AgentCompanionLauncher.IsReady(previous);
                    if (trusted && _revealPc && AgentCompanionPackage.NeedsUpdate())
                    {
                        var path = AgentCompanionPackage.PublicInstallPath();
                        await Task.Run(() => AgentCompanionPackage.Replace(path));
                        instance.Dispose();
                        instance = null;
                        instance = new LorvoTo.CompanionInstance("Local\\RBDagent.Companion");
                    }
                    if (!instance.IsPrimary)
                    {
                        if (trusted && _revealPc) instance.NotifyExisting(false, true);
                        instance.Dispose();
                        RetryExistingPc();
                        return;
                    }
                    // Replacing the companion involved awaits, so the account is checked again
                    // before taking ownership.
                    if (!SamePcAccount(signed)) { instance.Dispose(); return; }
                }
                _pcRetry?.Stop();
                _pcRetry = null;
                _pcInstance = instance;
                var host = new LorvoTo.NativeConnectionHost(
                    DeviceRoot, signed.Owner, SignedInPcAccount, SamePcAccount, ApprovePc, CheckIdlePc);
                var window = new LorvoTo.MainWindow(true, bringToFront: ShowPcSettings, returnToAgent: HidePcSettings, nativeHost: host);
                _pcWindow = window;
                window.ConnectionStateChanged += (state, message) => UpdatePcTitleBarStatus(state, message);
                instance.Listen(revealRequested => Dispatcher.BeginInvoke(() => OpenNativePc(revealRequested)));
                window.Closed += (_, _) =>
                {
                    // Only the window that is current clears state. A window closed late, after
                    // being replaced, must not wipe its successor.
                    if (_pcWindow != window) return;
                    _pcInstance?.Dispose();
                    _pcInstance = null;
                    _pcWindow = null;
                    _tray?.ClearPcState();
                    _tray?.RefreshThemeIcon();
                };
                PcSettingsContent.Content = window.EmbedIn(this);
                UpdatePcTitleBarStatus(window.CurrentConnectionState);
            }
            if (_revealPc)
            {
                _pcWindow.RevealConnection(false);
                _revealPc = false;
            }
            if (_setupAttempt != Guid.Empty)
                ShowSetupProgress(_setupAttempt, new SetupProgress("opened", "This PC is open in RBDapp.", true, false));
        }
        catch (Exception)
        {
            // If opening fails before a window exists, the instance is released so the companion
            // name isn't held with nothing using it, also one not stored yet.
            if (instance != _pcInstance) instance?.Dispose();
            if (_pcWindow is null) { _pcInstance?.Dispose(); _pcInstance = null; }
            AgentStatus.Text = "RBDapp could not open this PC. Check your sign-in and choose Try again.";
        }
        finally { _openingPc = false; }
    }
}
