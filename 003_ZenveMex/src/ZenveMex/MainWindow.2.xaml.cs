using System.ComponentModel;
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

    /// <summary>The window is up and the sign-in form does not cover where This PC shows its approval.</summary>
    private bool CanShowPairingApproval => IsLoaded && LoginPanel.Visibility != Visibility.Visible;

    public MainWindow()
    {
        InitializeComponent();
        _config = LauncherConfig.Load();
        _auth = new AuthService(_config.AuthServerUrl);
        _tray = new AppTray(ShowFromTray, () => HideToTray(false), Quit);
        AgentWebView.CoreWebView2InitializationCompleted += (_, e) =>
        {
            if (!e.IsSuccess) return;
            var core = AgentWebView.CoreWebView2;
            core.WebResourceResponseReceived += ObserveAgentWebIdentity;
            core.ProcessFailed += OnAgentWebProcessFailed;
            core.NavigationCompleted += (_, done) => _agentWebNavFailed = !done.IsSuccess;
        };
        Loaded += async (_, _) => await ShowInitialDeskAsync();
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
        _ = ShowInitialDeskAsync();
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
        AgentStatus.Text = "Opening your RBDhub desktop…";
        try
        {
            _agentWebInitialization ??= InitializeAgentWebAsync();
            await _agentWebInitialization;
            if (_closing) return;
            _agentWebNavFailed = false;
            AgentWebView.CoreWebView2.Navigate(CodeHome());
            AgentStatus.Text = "";
        }
        catch (Exception)
        {
            _agentWebInitialization = null;
            _agentWebHasNavigation = false;
            AgentStatus.Text = "RBDapp could not open your desk. Check that Microsoft Edge WebView2 Runtime is installed, then reopen RBDapp.";
        }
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
}
