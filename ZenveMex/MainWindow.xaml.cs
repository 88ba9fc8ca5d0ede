using System.ComponentModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using ZenveMex.Services;
using ZenveMex.Settings;

namespace ZenveMex;

/// <summary>
/// One step of computer setup: Visible shows its message, CanContinue offers Connect this computer.
/// </summary>
public sealed record SetupProgress(string Stage, string Message, bool Visible, bool CanContinue);

public partial class MainWindow : Window
{
    private readonly LauncherConfig _config;
    private readonly AgentWebIdentity _webIdentity = new();
    private readonly DispatcherTimer _savedPcRecovery = new() { Interval = TimeSpan.FromSeconds(30) };
    private readonly CancellationTokenSource _companionCts = new();
    private readonly AuthService _auth;
    private readonly AppTray _tray;
    private readonly AgentCompanionSetup _companionSetup;
    private readonly AgentQuestionAlerts _questionAlerts = new();
    private readonly BrowserSessionReset _browserReset = new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenveMex", "browser-sign-out.pending"));
    private string? _token, _profile, _loginChallenge;
    private bool _closing, _exitRequested, _inTray;
    private bool _pcEnvHooksInstalled, _agentWebHasNavigation, _agentWebNavFailed, _checkingSavedPc, _openingPc;
    private bool _pcPromptShown, _revealPc;
    private Task? _agentWebInitialization;
    private DateTimeOffset _lastDeskReloadUtc = DateTimeOffset.MinValue;
    private LorvoTo.MainWindow? _pcWindow;
    private LorvoTo.CompanionInstance? _pcInstance;
    private DispatcherTimer? _pcRetry;
    private long _pcSession;
    private string? _pcOwner, _pcName;
    private Guid _setupAttempt;
    private Func<bool>? _retryComputerSetup;

    private sealed record SetupOwnerReading(string? Owner);

    /// <summary>The connection bundle this app ships, the one TelbetecCodeBundle verifies.</summary>
    private static string DeviceRoot => Path.Combine(AppContext.BaseDirectory, "TelbetecCode.Device");

    /// <summary>The sign-in form does not cover where This PC shows its approval.</summary>
    private bool CanShowPairingApproval => !_closing && LoginPanel.Visibility != Visibility.Visible;

    public MainWindow()
    {
        InitializeComponent();
        _config = LauncherConfig.Load();
        _auth = new AuthService(_config.AuthServerUrl);
        _tray = new AppTray(ShowFromTray, () => HideToTray(false), Quit);
        _companionSetup = AgentCompanionSetup.For(_config, text => Dispatcher.BeginInvoke(() => AgentStatus.Text = text), _companionCts.Token);
        AgentWebView.CoreWebView2InitializationCompleted += (_, e) =>
        {
            if (!e.IsSuccess) return;
            var core = AgentWebView.CoreWebView2;
            core.WebResourceResponseReceived += ObserveAgentWebIdentity;
            core.ProcessFailed += OnAgentWebProcessFailed;
            core.WebMessageReceived += OnAgentWebMessage;
            core.NavigationCompleted += (_, done) => _agentWebNavFailed = !done.IsSuccess;
        };
        // Raised once the window exists, whether it is shown or starts in the tray.
        SourceInitialized += async (_, _) =>
        {
            _ = _companionSetup.PrepareAtStartup();
            await ShowInitialDeskAsync();
        };
        Closing += OnClosing;
        UpdatePcTitleBarStatus(null);
        StartSavedPcRecovery();
    }

    /// <summary>Starts hidden in the tray; the window is created so the desk and This PC still run.</summary>
    internal void StartInTray()
    {
        _inTray = true;
        ShowInTaskbar = false;
        WindowState = WindowState.Minimized;
        Show();
        Hide();
    }

    internal void AllowExit() => _exitRequested = true;

    /// <summary>A second launch of the app brings this one forward.</summary>
    internal void OpenFromWindows() => ShowFromTray();

    private void ShowFromTray()
    {
        if (_closing) return;
        _inTray = false;
        ShowInTaskbar = true;
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    private void HideToTray(bool notify)
    {
        if (_closing) return;
        _inTray = true;
        Hide();
        if (notify) _tray.ShowNotice("RBDapp is still running", "Open it again from its icon in the tray.");
    }

    /// <summary>Quit from the tray: This PC's connection is stopped first, and RBDapp stays open until it confirms.</summary>
    private async void Quit()
    {
        if (_closing) return;
        if (_pcWindow is not null && !await _pcWindow.PrepareForDesktopExitAsync())
        {
            ShowFromTray();
            return;
        }
        AllowExit();
        Close();
    }

    /// <summary>Closing the window keeps the app in the tray; only an allowed exit really closes.</summary>
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (!_exitRequested)
        {
            e.Cancel = true;
            HideToTray(true);
            return;
        }
        _closing = true;
        StopSavedPcRecovery();
        _companionCts.Cancel();
        EndNativePc();
        _tray.Dispose();
        _auth.Dispose();
    }

    private string CodeHome() => AgentNavigation.FromCurrentDesk(_config, AgentWebView.CoreWebView2?.Source, "agent");

    /// <summary>Shows the desk, opening the web view and its home page the first time.</summary>
    private async Task ShowInitialDeskAsync()
    {
        LoginPanel.Visibility = Visibility.Collapsed;
        if (PcSettingsPanel.Visibility != Visibility.Visible) AgentWebView.Visibility = Visibility.Visible;
        if (_closing || _agentWebHasNavigation) return;
        _agentWebHasNavigation = true;
        AgentStatus.Text = BootText();
        try
        {
            _agentWebInitialization ??= InitializeAgentWebAsync();
            await _agentWebInitialization;
            if (_closing) return;
            _agentWebNavFailed = false;
            var core = AgentWebView.CoreWebView2;
            // A pending sign-out clears the desk's cookies before any page of it loads.
            _browserReset.TryApply(core.CookieManager.DeleteAllCookies);
            core.Navigate(CodeHome());
            AgentStatus.Text = TelbetecSayings.Pick(TelbetecSayings.Ready);
        }
        catch (Exception)
        {
            _agentWebInitialization = null;
            _agentWebHasNavigation = false;
            AgentStatus.Text = "RBDapp could not open your desk. Check that Microsoft Edge WebView2 Runtime is installed, then reopen RBDapp.";
        }
    }

    /// <summary>The opening text: the update receipt's state, with a boot or update saying.</summary>
    private static string BootText()
    {
        var progress = new AppUpdateReceipt(AppUpdateReceipt.PublicPath).Read() ?? new AppUpdateProgress("current", null, 0);
        var sayings = progress.Phase is "downloading" or "applying" ? TelbetecSayings.Updating : TelbetecSayings.Boot;
        return progress.Description + " · " + TelbetecSayings.Pick(sayings);
    }

    private async Task InitializeAgentWebAsync()
    {
        var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenveMex", "WebView2");
        await AgentWebView.EnsureCoreWebView2Async(await CoreWebView2Environment.CreateAsync(null, data));
    }

    /// <summary>The sign-in form, in front of the desk, whose native surface would otherwise cover it.</summary>
    private void ShowLogin()
    {
        AgentWebView.Visibility = Visibility.Hidden;
        PcSettingsPanel.Visibility = Visibility.Collapsed;
        LoginPanel.Visibility = Visibility.Visible;
        LoginCodeRow.Visibility = Visibility.Collapsed;
        _loginChallenge = null;
        LoginStatus.Text = "";
        if (_inTray || !IsVisible) ShowFromTray();
        LoginUser.Focus();
    }

    private async void LoginButton_Click(object sender, RoutedEventArgs e)
    {
        var user = LoginUser.Text.Trim();
        LoginButton.IsEnabled = false;
        LoginStatus.Text = "Signing in…";
        try
        {
            var result = _loginChallenge is null
                ? await _auth.LoginAsync(user, LoginPassword.Password, _companionCts.Token)
                : await _auth.VerifyTotpAsync(user, LoginCode.Text.Trim(), _loginChallenge, _companionCts.Token);
            if (result.TotpRequired && !string.IsNullOrEmpty(result.Challenge))
            {
                _loginChallenge = result.Challenge;
                LoginCodeRow.Visibility = Visibility.Visible;
                LoginStatus.Text = "Enter the code from your authenticator app.";
                LoginCode.Focus();
                return;
            }
            if (result.TotpSetupRequired)
            {
                LoginStatus.Text = "Set up two-factor sign-in for your account first, then sign in here.";
                return;
            }
            var profile = result.Success ? AuthenticatedProfile.FromLoginToken(result.Token) : null;
            if (profile is null)
            {
                LoginStatus.Text = string.IsNullOrEmpty(result.Message) ? "Sign in failed. Check your details and try again." : result.Message;
                return;
            }
            _token = result.Token;
            _profile = profile;
            _loginChallenge = null;
            LoginPassword.Clear();
            LoginCode.Clear();
            LoginStatus.Text = "";
            await ShowInitialDeskAsync();
        }
        catch (OperationCanceledException) { }
        finally { LoginButton.IsEnabled = true; }
    }

    private async void LoginBack_Click(object sender, RoutedEventArgs e) => await ShowInitialDeskAsync();

    private void ShowSetupProgress(Guid attempt, SetupProgress progress)
    {
        if (_closing || attempt != _setupAttempt) return;
        AgentStatus.Text = progress.Visible ? progress.Message : "";
        // A step that offers to continue opens the menu that holds Connect this computer; a
        // step that offers nothing more ends the attempt.
        if (progress.CanContinue)
        {
            if (IsVisible) AppMenu.IsOpen = true;
            else if (progress.Visible) _tray.ShowNotice("RBDapp", progress.Message);
            return;
        }
        _setupAttempt = Guid.Empty;
        _retryComputerSetup = null;
    }

    /// <summary>
    /// Has the desk ask for its question list with a fresh probe header; ObserveAgentWebIdentity
    /// takes the account owner from that answer.
    /// </summary>
    private async Task<SetupOwnerReading> ReadSetupOwnerAsync(CoreWebView2 core, Func<bool> stillCurrent, CancellationToken token)
    {
        var generation = _webIdentity.Generation;
        var probe = Guid.NewGuid().ToString("N");
        var after = DateTimeOffset.UtcNow;
        var surface = new Uri(core.Source).AbsolutePath.StartsWith("/agent2/", StringComparison.Ordinal) ? "agent2" : "agent";
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        var owner = _webIdentity.WaitForOwnerAsync(generation, probe, after, timeout.Token);
        await core.ExecuteScriptAsync("void fetch('/" + surface + "/api/v2/agent-next/questions',{credentials:'same-origin',cache:'no-store',headers:{'X-RBDapp-Setup-Probe':'" + probe + "'}}).catch(()=>{})");
        var value = await owner;
        return new SetupOwnerReading(stillCurrent() ? value : null);
    }

    private async void MenuConnectComputerButton_Click(object sender, RoutedEventArgs e)
    {
        AppMenu.IsOpen = false;
        await ConnectComputerAsync();
    }

    /// <summary>
    /// Connect this computer: the embedded This PC when there is one, otherwise the companion's
    /// controls, which setup holds back while an install runs.
    /// </summary>
    private async Task<(bool opened, string message)> ConnectComputerAsync()
    {
        if (_pcWindow is not null)
        {
            await OpenNativePc(true);
            return (_pcWindow is not null, AgentStatus.Text);
        }
        var currentSession = _retryComputerSetup ?? (() => !_closing && HasDesk(AgentWebView.CoreWebView2));
        var (opened, message) = await _companionSetup.WaitForOpen(_companionSetup.RequestOpen(currentSession));
        if (_closing) return (opened, message);
        AgentStatus.Text = message;
        if (_setupAttempt != Guid.Empty)
            ShowSetupProgress(_setupAttempt, new SetupProgress(opened ? "opened" : "preparing", message, true, !opened));
        return (opened, message);
    }

    /// <summary>The desk's messages: companion requests, and notices of new questions.</summary>
    private async void OnAgentWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        var core = AgentWebView.CoreWebView2;
        if (_closing || core is null) return;
        string json;
        try { json = e.TryGetWebMessageAsString(); }
        catch (ArgumentException) { json = e.WebMessageAsJson; }
        if (AgentCompanionBridge.Parse(_config, e.Source, core.Source, json, _closing) is { } request)
        {
            await AnswerCompanionRequest(core, request.Identity, request.Action);
            return;
        }
        NoticeQuestion(e.Source, core.Source, json);
    }

    /// <summary>
    /// Opens the way Connect this computer does; runs other companion requests off the UI thread.
    /// Answers the page with the result, or with the repair message when the request fails.
    /// </summary>
    private async Task AnswerCompanionRequest(CoreWebView2 core, string id, string action)
    {
        bool ok;
        string message;
        try
        {
            (ok, message) = action == "open" ? await ConnectComputerAsync() : await Task.Run(() => action == "ensure"
                ? (true, AgentCompanionLauncher.EnsureRunning(_config, showPausedControls: false))
                : (AgentCompanionLauncher.IsReady(_config), _companionSetup.Status));
        }
        catch (Exception) { (ok, message) = (false, AgentCompanionSetup.Repair); }
        if (_closing || core != AgentWebView.CoreWebView2) return;
        AgentStatus.Text = message;
        core.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "rbdagent.companion", id, action, ok, message }));
    }

    /// <summary>A new question for the signed-in profile becomes a tray notice; each step is logged.</summary>
    private void NoticeQuestion(string source, string? current, string json)
    {
        if (AgentQuestionAlerts.DiagnosticId(json) is not { } question) return;
        var diagnostics = AgentNotificationDiagnostics.Local;
        diagnostics.Record("received", question);
        var name = _webIdentity.Current(DateTimeOffset.UtcNow);
        if (name is null)
        {
            diagnostics.Record("session_unavailable", question);
            return;
        }
        if (AgentQuestionAlerts.Parse(_config, source, current, json, name) is not { } notice)
        {
            diagnostics.Record("rejected", question);
            return;
        }
        if (!_questionAlerts.IsNew(notice, _webIdentity.Generation)) return;
        diagnostics.Record("requested", question);
        try
        {
            _tray.ShowNotice("RBDagent has a question", "Open RBDapp to answer it.",
                clicked: () => { diagnostics.Record("clicked", question); ShowFromTray(); },
                closed: () => diagnostics.Record("closed", question));
            diagnostics.Record("shown", question);
        }
        catch (Exception) { diagnostics.Record("failed", question); }
    }
}
