/*
 * Runs the desktop side of a PC-access connection. The window takes the owner through choosing
 * permissions, approving in a browser or in the host app, confirming the owner, and then the
 * connected, paused or blocked states, while a bundled child process does the connection work.
 * Commands leave through Send, either as one JSON line on the child's standard input or through an
 * injected command sink. Each line the child writes to standard output comes back as a JSON event,
 * and ApplyEvent turns it into panel visibility, status text and tray state. A BackendRecovery
 * instance receives StartBackend, BackendWaiting and a timer-based scheduler, and BackendExited
 * reports each child exit to it. An approval generation counter is incremented on every approval
 * reset, so delayed async work can tell whether its attempt is still current.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using Velopack;

namespace LorvoTo;

public partial class MainWindow : Window
{
	/// <summary>
	/// The running child process. It is replaced on each restart, so the exit and output handlers
	/// compare against it by reference and ignore any process that is no longer current.
	/// </summary>
	private Process? backend;
	private readonly BackendRecovery backendRecovery;
	/// <summary>
	/// Fixed for the lifetime of this window and passed with every lifecycle log record, so records
	/// from one window can be grouped together.
	/// </summary>
	private readonly Guid connectionCycle = Guid.NewGuid();
	private readonly ConnectionLifecycleLog connectionLog = new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RBDagentPreview", "logs", "connection-lifecycle.json"));
	private string? approvalUrl;
	/// <summary>
	/// Pending means the current attempt still accepts approval events. In-flight stays true from
	/// the Connect click until the attempt ends, and keeps the setup controls and Connect disabled
	/// for that whole time.
	/// </summary>
	private bool approvalAttemptPending, approvalAttemptInFlight;
	/// <summary>
	/// The deadline is an approvalClock value in milliseconds. Every ClearApproval increments the
	/// generation, so an async continuation that captured an older value can detect that its
	/// attempt was replaced.
	/// </summary>
	private long approvalDeadline, approvalGeneration;
	/// <summary>
	/// Set only for a pending owner confirmation that carries a server-supplied remaining time.
	/// Null stops the countdown.
	/// </summary>
	private long? confirmationDeadline;
	private string? confirmationState;
	private readonly DispatcherTimer confirmationTimer = new() { Interval = TimeSpan.FromSeconds(1) };
	private readonly DispatcherTimer approvalTimer = new() { Interval = TimeSpan.FromSeconds(1) };
	/// <summary>
	/// Runs only after restarts are exhausted. It gives one automatic retry after 60 seconds unless
	/// a power or network event retries first.
	/// </summary>
	private readonly DispatcherTimer exhaustedRetryTimer = new() { Interval = TimeSpan.FromSeconds(60) };
	private bool environmentHooksInstalled;
	/// <summary>
	/// Injected seams. The constructor fills each one with live behaviour when none is passed.
	/// </summary>
	private readonly Action<string> copyApprovalText;
	private readonly Action<string> openApprovalBrowser;
	private readonly Func<long> approvalClock;
	/// <summary>
	/// When set, commands go here instead of to a child process, and PrepareForDesktopExitAsync
	/// waits for a receipt even though no child exists.
	/// </summary>
	private readonly Func<string, object?, Task>? commandSink;
	private readonly Action<RecoveryWindow> showRecovery;
	private readonly Action bringToFront;
	private readonly Action returnToAgent;
	private System.Windows.Forms.NotifyIcon? tray;
	/// <summary>
	/// Becomes true once a confirm-owner or state event has been seen. From then on, closing a
	/// standalone window with a tray icon hides it instead of ending the connection.
	/// </summary>
	private bool connectedLifecycle;
	/// <summary>
	/// quitting lets the window really close. quitRequested only records that a quit command was
	/// sent; the window then waits for the child's quit-ready event.
	/// </summary>
	private bool quitting;
	private bool quitRequested;
	private bool hideNoticeShown;
	/// <summary>
	/// Set when an attention-only reveal arrives before any state is known, so the next state event
	/// repeats the reveal.
	/// </summary>
	private bool revealWhenReady;
	private bool revealedRecoveredPairing;
	private string? connectionState;
	/// <summary>
	/// Device id from a blocked state whose saved connection can be replaced. It is cleared before
	/// use so the replace command is sent only once.
	/// </summary>
	private string? expiredDeviceId;
	private System.Windows.Forms.ToolStripItem? trayPause;
	public event Action<string, string>? ConnectionStateChanged;
	public string? CurrentConnectionState => connectionState;
	/// <summary>
	/// Does nothing unless the last reported state is paused.
	/// </summary>
	public Task QuickResumeAsync() => connectionState == "paused" ? Send("resume") : Task.CompletedTask;
	private const string RecoveryOpenMessage = "Saved originals is open. Use that window to export a new copy.";
	private bool updating;
	private RecoveryWindow? recovery;
	private readonly bool startBackend;
	private readonly ExpiredSetupLaunch? expiredSetup;
	private readonly NativeConnectionHost? nativeHost;
	private SignedInConnection? localOwner;
	/// <summary>
	/// The permission selection captured at Connect time in embedded mode, reused when the host
	/// approves the pair. It holds the default value until a selection is captured.
	/// </summary>
	private JsonElement selectedConsent;
	private string? approvedPair, pausedDevice, pausedOwner;
	/// <summary>
	/// approvalReturned marks that the host approved the pair, so confirmation may finish without a
	/// click. finishingLocalApproval blocks a second FinishInApp while one is running.
	/// </summary>
	private bool approvalReturned, finishingLocalApproval;
	private Window? embeddedOwner;
	private FrameworkElement? embeddedView;
	/// <summary>
	/// Completed with true by quit-ready and with false by a backend exit. Repeated
	/// PrepareForDesktopExitAsync calls share it, so only one quit command is sent.
	/// </summary>
	private TaskCompletionSource<bool>? desktopExitReceipt;

	/// <summary>
	/// Win32 calls for flashing the taskbar button, setting a window frame attribute, and restoring
	/// and focusing another process's window.
	/// </summary>
	[DllImport("user32.dll")]
	private static extern bool FlashWindow(IntPtr window, bool invert);
	[DllImport("dwmapi.dll")]
	private static extern int DwmSetWindowAttribute(
		IntPtr window,
		int attribute,
		ref int value,
		int size);
	[DllImport("user32.dll")]
	private static extern bool ShowWindowAsync(IntPtr window, int command);
	[DllImport("user32.dll")]
	private static extern bool SetForegroundWindow(IntPtr window);

	/// <summary>
	/// Default construction starts a live child process and uses every live delegate.
	/// </summary>
	public MainWindow() : this(true) { }

	public MainWindow(
		bool startBackend,
		Action<string>? copyApprovalText = null,
		Action<string>? openApprovalBrowser = null,
		Func<long>? approvalClock = null,
		Func<string, object?, Task>? commandSink = null,
		Action<RecoveryWindow>? showRecovery = null,
		Action? bringToFront = null,
		Action? returnToAgent = null,
		bool startHidden = false,
		ExpiredSetupLaunch? expiredSetup = null,
		NativeConnectionHost? nativeHost = null)
	{
		this.startBackend = startBackend;
		this.nativeHost = nativeHost;
		this.expiredSetup = expiredSetup;
		// Each null delegate falls back to live behaviour: the clipboard, the shell's default
		// browser, the system tick count in milliseconds, and recovery windows owned by the host
		// window or by this one.
		this.copyApprovalText = copyApprovalText ?? System.Windows.Clipboard.SetText;
		this.openApprovalBrowser = openApprovalBrowser ?? (url =>
			Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }));
		this.approvalClock = approvalClock ?? (() => Environment.TickCount64);
		this.commandSink = commandSink;
		this.showRecovery = showRecovery ?? (window =>
		{
			window.Owner = embeddedOwner ?? this;
			window.Show();
		});
		// The default reveal does nothing for a window without a child process. Otherwise it
		// undoes a hidden start and flashes the taskbar button if Windows refuses activation.
		this.bringToFront = bringToFront ?? (() =>
		{
			if (!this.startBackend)
				return;
			Opacity = 1;
			ShowInTaskbar = true;
			Show();
			if (WindowState == WindowState.Minimized)
				WindowState = WindowState.Normal;
			if (!Activate())
				FlashWindow(new WindowInteropHelper(this).Handle, invert: true);
		});
		this.returnToAgent = returnToAgent ?? ReturnToAgentWindow;
		InitializeComponent();
		if (nativeHost is not null)
		{
			// This surface is embedded in RBDapp; never add a second
			// standalone product identity, footer, or native chrome.
			Title = "TELBETEC Code · This PC"; AppHeading.Text = "TELBETEC Code";
			FooterNote.Text = "Open This PC in RBDapp to change or pause access.";
			ConnectButton.Content = "Connect this PC";
			OpenApprovalButton.Visibility = CopyApprovalButton.Visibility = Visibility.Collapsed;
		}
		// BackendRecovery receives the start callback, the waiting callback and a scheduler that
		// runs each retry once on a one-shot dispatcher timer, so every retry runs on the UI
		// thread.
		backendRecovery = new BackendRecovery(
			StartBackend,
			BackendWaiting,
			(delay, retry) =>
			{
				var timer = new DispatcherTimer { Interval = delay };
				timer.Tick += (_, _) => { timer.Stop(); retry(); };
				timer.Start();
			});
		confirmationTimer.Tick += (_, _) => UpdateConfirmationTime();
		approvalTimer.Tick += (_, _) => ExpireApproval();
		// Stopping first makes the guard fire only once. The retry is skipped once the window is
		// quitting.
		exhaustedRetryTimer.Tick += (_, _) =>
		{
			exhaustedRetryTimer.Stop();
			if (startBackend && !quitting)
				backendRecovery.RetryIfExhausted();
		};
		// Power and network notifications are hooked only for a window that runs the child. They
		// are unhooked in Closed, because these are static events and would otherwise keep the
		// window reachable.
		if (startBackend)
		{
			Microsoft.Win32.SystemEvents.PowerModeChanged += OnPowerModeChanged;
			NetworkChange.NetworkAvailabilityChanged +=
				OnNetworkAvailabilityChanged;
			environmentHooksInstalled = true;
		}
		// Caps the window at the work-area size read at construction.
		MaxHeight = SystemParameters.WorkArea.Height;
		MaxWidth = SystemParameters.WorkArea.Width;
		if (startHidden)
		{
			// Avoid the native-chrome first paint, then hide it.
			Opacity = 0;
			ShowInTaskbar = false;
		}
		// Loaded can be raised more than once, so this captured flag limits the hidden start and
		// the first child launch to the first load.
		var firstLoad = true;
		Loaded += (_, _) =>
		{
			if (!firstLoad)
				return;
			firstLoad = false;
			if (startHidden)
				Hide();
			if (this.startBackend)
				backendRecovery.Start();
		};
		// The window handle exists only from SourceInitialized onward, so the frame attribute is
		// set here, with the value 1.
		SourceInitialized += (_, _) =>
		{
			var dark = 1;
			DwmSetWindowAttribute(
				new WindowInteropHelper(this).Handle,
				attribute: 20,
				ref dark,
				Marshal.SizeOf<int>());
		};
		Closing += (_, e) =>
		{
			// Closing is cancelled only while the child runs, the window is not quitting, and
			// either a host app embeds it or a connected state has been seen and a tray icon
			// exists. CloseFromApp and quit-ready set quitting first so they get past this check.
			if (startBackend && !quitting &&
				(nativeHost is not null || (connectedLifecycle && tray is not null)))
			{
				// Established access keeps running after the window goes away.
				// Setup and other pre-connection states still close normally.
				e.Cancel = true;
				Hide();
				if (nativeHost is null && !hideNoticeShown)
				{
					hideNoticeShown = true;
					tray!.ShowBalloonTip(3500, "RBDagent stays connected",
						"Open the RBDagent tray icon to pause access or quit.",
						System.Windows.Forms.ToolTipIcon.Info);
				}
			}
		};
		// Teardown stops restart handling and the timers first. It then detaches the current
		// process from the field, so BackendExited ignores that process's exit.
		Closed += (_, _) =>
		{
			backendRecovery.Stop();
			exhaustedRetryTimer.Stop();
			if (environmentHooksInstalled)
			{
				environmentHooksInstalled = false;
				Microsoft.Win32.SystemEvents.PowerModeChanged -=
					OnPowerModeChanged;
				NetworkChange.NetworkAvailabilityChanged -=
					OnNetworkAvailabilityChanged;
			}
			tray?.Dispose();
			confirmationTimer.Stop();
			EndApprovalAttempt();
			var process = backend;
			backend = null;
			if (process is null)
				return;
			try
			{
				// Each step is guarded separately, so a broken pipe still lets the close and the
				// two-second wait run. The process object is disposed whatever happens.
				if (!process.HasExited)
				{
					// Ask the backend to quit so it revokes the active grant
					// before this window lets the process go.
					try { process.StandardInput.WriteLine("{\"command\":\"quit\",\"args\":{}}"); process.StandardInput.Flush(); }
					catch { }
					try { process.StandardInput.Close(); }
					catch { }
					try { process.WaitForExit(2000); }
					catch { }
				}
			}
			catch { }
			process.Dispose();
		};
	}

	/// <summary>
	/// Only the resume-from-sleep transition counts as an environment change.
	/// </summary>
	private void OnPowerModeChanged(object sender,
		Microsoft.Win32.PowerModeChangedEventArgs e)
	{
		if (e.Mode == Microsoft.Win32.PowerModes.Resume)
			NotifyEnvironmentChanged();
	}

	private void OnNetworkAvailabilityChanged(object? sender,
		NetworkAvailabilityEventArgs e)
	{
		// React here as well so a laptop waiting through the long network
		// rediscovery backoff does not spend up to two more minutes idle.
		if (e.IsAvailable)
			NotifyEnvironmentChanged();
	}

	/// <summary>
	/// Public, so the host can also report changes. It returns early for a window without a child,
	/// while quitting, or once the dispatcher is shutting down. It posts the work to the UI thread
	/// because these notifications can arrive on other threads.
	/// </summary>
	public void NotifyEnvironmentChanged()
	{
		if (!startBackend || quitting || Dispatcher.HasShutdownStarted)
			return;
		Dispatcher.BeginInvoke(() =>
		{
			if (quitting)
				return;
			// An exhausted pipeline is waiting only for this event or its 60
			// second guard timer. Consume the timer before recreating the
			// backend so sleep/wake cannot create overlapping auto-restarts.
			if (backendRecovery.Exhausted)
			{
				exhaustedRetryTimer.Stop();
				backendRecovery.RetryIfExhausted();
			}
		});
	}

	/// <summary>
	/// First retries an exhausted restart. With onlyIfAttention false it always brings the window
	/// forward and cancels any deferred reveal. With true it reveals only for paused, blocked,
	/// revoked or confirm-owner, and when no state is known yet it defers until the next state
	/// event. For example, a call while the state is active does nothing.
	/// </summary>
	public void RevealConnection(bool onlyIfAttention = false)
	{
		if (startBackend)
			backendRecovery.RetryIfExhausted();
		if (!onlyIfAttention)
		{
			revealWhenReady = false;
			bringToFront();
			return;
		}
		if (connectionState is null)
			revealWhenReady = true;
		else if (connectionState is "paused" or "blocked" or "revoked" or "confirm-owner")
			bringToFront();
	}

	/// <summary>
	/// Looks for a running agent process in this session that has a main window, restores and
	/// focuses it, then hides this window. A process that throws on access is skipped. If no
	/// process qualifies, it opens the agent page through openApprovalBrowser.
	/// </summary>
	private void ReturnToAgentWindow()
	{
		// The agent is already alive after its short startup grace. Bring that
		// instance forward so returning from Connect feels instant instead of
		// spawning another application and preloading WebView2 again.
		foreach (var process in Process.GetProcessesByName("ZenveMex"))
		{
			// Each process handle returned by the lookup is disposed, including the ones that are
			// skipped.
			using (process)
			{
				try
				{
					if (process.SessionId != Process.GetCurrentProcess().SessionId ||
						process.MainWindowHandle == 0)
						continue;
					ShowWindowAsync(process.MainWindowHandle, 9 /* SW_RESTORE */);
					SetForegroundWindow(process.MainWindowHandle);
					Hide();
					return;
				}
				catch { }
			}
		}
		openApprovalBrowser("https://approvals.example/agent/apps/agent-next");
	}

	private void OpenAgent(object sender, RoutedEventArgs e) => returnToAgent();

	/// <summary>
	/// Creates the tray icon on first use, only for a standalone window that runs the child, then
	/// refreshes the pause item and the tooltip for the given state. Menu and icon handlers run on
	/// the tray's message loop, so each one goes through Dispatcher.Invoke.
	/// </summary>
	private void KeepTray(string state)
	{
		if (!startBackend || nativeHost is not null) return;
		if (tray is null)
		{
			tray = new System.Windows.Forms.NotifyIcon
			{
				Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!)
					?? System.Drawing.SystemIcons.Application,
				Visible = true
			};
			var menu = new System.Windows.Forms.ContextMenuStrip();
			menu.Items.Add("Open RBDagent connection", null, (_, _) => Dispatcher.Invoke(bringToFront));
			trayPause = menu.Items.Add("Pause access", null, (_, _) =>
				Dispatcher.Invoke(() => PauseAccess(this, new())));
			menu.Items.Add("Quit connection", null, (_, _) =>
				Dispatcher.Invoke(() => QuitAndPause(this, new())));
			// Clicking a balloon opens the connection like the tray icon does.
			tray.BalloonTipClicked += (_, _) => Dispatcher.Invoke(bringToFront);
			tray.ContextMenuStrip = menu;
			tray.DoubleClick += (_, _) => Dispatcher.Invoke(bringToFront);
		}

		// Pause is meaningful only after this PC has been approved. Disable it
		// while offline/preconnection so the tray never sends guaranteed-to-fail
		// commands to RBDapp (Quit remains available and is the stronger action).
		if (trayPause is not null)
			trayPause.Enabled = state is "active" or "connecting" or "working";

		// NotifyIcon.Text is limited to 127 characters. Keep it intentionally
		// short; tooltip truncation must never hide the product or keep stale
		// connection state visible during a wake/sleep transition.
		tray.Text = "RBDagent · " + (state == "active"
			? "Connected"
			: state == "working" ? "Working"
			: state == "paused" ? "Paused"
			: state == "blocked" ? "Needs attention"
			: state == "confirm-owner" ? "Finish connecting"
			: "Connecting");
	}

	/// <summary>
	/// Reads the radio choice. Control wins over view, and when neither is checked the mode is off.
	/// </summary>
	private string SelectedRemoteDesktopMode()
		=> RemoteDesktopControl?.IsChecked == true ? "control"
			: RemoteDesktopView?.IsChecked == true ? "view" : "off";
	private string RemoteDesktopLabel(string mode) => mode == "control"
		? "Remote Desktop: View & control"
		: mode == "view" ? "Remote Desktop: View only" : "Remote Desktop: Off";
	private async void SetRemoteDesktopOff(object sender, RoutedEventArgs e)
		=> await UpdateRemoteDesktop("off");
	private async void SetRemoteDesktopView(object sender, RoutedEventArgs e)
		=> await UpdateRemoteDesktop("view");
	private async void SetRemoteDesktopControl(object sender, RoutedEventArgs e)
		=> await UpdateRemoteDesktop("control");
	/// <summary>
	/// Shows progress text, then sends the mode with enabled always set to true. The remote desktop
	/// buttons are refreshed from the next state event.
	/// </summary>
	private async Task UpdateRemoteDesktop(string mode)
	{
		StatusText.Text = mode == "off" ? "Turning Remote Desktop off…"
			: mode == "view" ? "Enabling Remote Desktop (View only)…"
			: "Enabling Remote Desktop (View & control)…";
		await Send("set-remote-desktop", new { mode, enabled = true });
	}

	private void PermissionChanged(object sender, RoutedEventArgs e)
	{
		// WPF raises checkbox events while InitializeComponent is populating the
		// window, before every named control exists. Ignore that construction phase.
		if (OwnerConsent is null || updating) return;
		ClearApproval();
		// Any permission change cancels a pending approval and withdraws consent, so the owner
		// must agree again to the new scope. The updating flag stops the checkbox writes below
		// from re-entering this handler.
		updating = true;
		// If one folder is chosen and full commands are on, command checks are switched on,
		// because full commands need All drives.
		if (SelectedFolder.IsChecked == true && FullCommands.IsChecked == true)
			RecipeAccess.IsChecked = true;
		CommandAskLabel.Text = AllDrives.IsChecked == true
			? "Ask in chat before running PowerShell"
			: "Allow approved file and system checks";
		CommandAskHint.Text = AllDrives.IsChecked == true
			 ? "System and file checks can run automatically. In chat, choose Allow for this run, Always allow, or Don’t allow."
			 : "Checks use the selected folder. PowerShell requires All drives.";
		FullCommands.IsEnabled = AllDrives.IsChecked == true;
		// Example: All drives, desktop off, full commands on and remote desktop set to view gives
		// the line All drives · Files only · Always allow PowerShell · Remote Desktop: View only.
		var alwaysAllowed = AllDrives.IsChecked == true && FullCommands.IsChecked == true;
		AccessOverview.Text = string.Join(" · ", new[] {
			SelectedFolder.IsChecked == true ? "One folder" : "All drives",
			DesktopAccess.IsChecked == true ? "Screen and app control" : "Files only",
			alwaysAllowed ? "Always allow PowerShell"
				: RecipeAccess.IsChecked == true
					? AllDrives.IsChecked == true ? "Ask in chat for PowerShell" : "File and system checks"
					: "Command tools off",
			RemoteDesktopLabel(SelectedRemoteDesktopMode())
		});
		OwnerConsent.IsChecked = false;
		ConnectButton.IsEnabled = false;
		updating = false;
	}

	/// <summary>
	/// Connect becomes available only when consent is checked, no attempt is in flight, and either
	/// All drives is chosen or the folder path currently exists. Unchecking consent also cancels
	/// any pending approval.
	/// </summary>
	private void ConsentChanged(object sender, RoutedEventArgs e)
	{
		if (OwnerConsent?.IsChecked != true) ClearApproval();
		if (ConnectButton is not null)
			ConnectButton.IsEnabled = !approvalAttemptInFlight
				&& OwnerConsent?.IsChecked == true
				&& (AllDrives.IsChecked == true || Directory.Exists(FolderPath.Text));
	}

	private void BrowseFolder(object sender, RoutedEventArgs e)
	{
		// The scope cannot change while an approval attempt runs.
		if (approvalAttemptInFlight) return;
		var dialog = new Microsoft.Win32.OpenFolderDialog
		{
			Title = "Choose a folder for RBDagent",
			Multiselect = false
		};
		// When embedded, the dialog is owned by the host window.
		if (dialog.ShowDialog(embeddedOwner ?? this) != true) return;
		FolderPath.Text = dialog.FolderName;
		SelectedFolder.IsChecked = true;
		// A changed permission scope requires a new explicit owner consent.
		OwnerConsent.IsChecked = false;
		ConnectButton.IsEnabled = false;
	}

	/// <summary>
	/// Rechecks consent, folder existence and the in-flight flag at click time. It then clears
	/// older approval data and opens a five-minute attempt whose expiry ExpireApproval enforces.
	/// </summary>
	private async void BeginPair(object sender, RoutedEventArgs e)
	{
		if (approvalAttemptInFlight ||
			OwnerConsent.IsChecked != true ||
			(SelectedFolder.IsChecked == true && !Directory.Exists(FolderPath.Text)))
			return;
		ClearApproval();
		approvalAttemptInFlight = true;
		approvalAttemptPending = true;
		SetupPanel.IsEnabled = SetupConsentPanel.IsEnabled = false;
		// The deadline is now plus 300000 ms. Checked arithmetic throws instead of wrapping on
		// overflow.
		approvalDeadline = checked(approvalClock() + 300_000);
		approvalTimer.Start();
		// Keep this disabled during the whole approval attempt so two clicks
		// cannot pair twice.
		ConnectButton.IsEnabled = false;
		StatusText.Text = "Preparing your browser approval…";
		var fullDevice = AllDrives.IsChecked == true && FullCommands.IsChecked == true;
		// Full mode needs All drives plus full commands. Otherwise the mode is recipes when
		// command checks are on, and none when they are off. Full and recipes carry the same three
		// capability names and differ only in mode.
		var commandMode = fullDevice ? "full" : RecipeAccess.IsChecked == true ? "recipes" : "none";
		var capabilities = fullDevice
			 ? new[] { "system-info", "list-files", "sha256-file" }
			 : RecipeAccess.IsChecked == true
				 ? new[] { "system-info", "list-files", "sha256-file" }
					: Array.Empty<string>();
		// Serialized once to a JsonElement, so the same selection is sent with begin and, when
		// embedded, reused for the in-app approval.
		var selection = JsonSerializer.SerializeToElement(new
		{
			scope = new
			{
				mode = AllDrives.IsChecked == true ? "all-drives" : "folders",
				entries = AllDrives.IsChecked == true ? Array.Empty<string>() : new[] { FolderPath.Text },
				pathAccess = true,
				executableAccess = true
			},
			desktop = new { enabled = DesktopAccess.IsChecked == true },
			commands = new { mode = commandMode, capabilities },
			remoteDesktop = new { mode = SelectedRemoteDesktopMode() }
		});
		ResetLocalApproval();
		if (nativeHost is not null)
		{
			// Identifying the signed-in account can fail; treat any failure
			// as not signed in.
			var attemptGeneration = approvalGeneration;
			SignedInConnection? identity = null;
			try { identity = await nativeHost.Identify(); }
			catch { }
			if (attemptGeneration != approvalGeneration || !approvalAttemptPending)
				return;
			// A missing or no-longer-current account ends the attempt and recomputes Connect
			// through ConsentChanged.
			if (identity is null || !nativeHost.Current(identity))
			{
				EndApprovalAttempt();
				ConsentChanged(this, new());
				StatusText.Text = "Sign in to TELBETEC Code in this app, then connect this PC.";
				return;
			}
			localOwner = identity; selectedConsent = selection;
			StatusText.Text = "Connecting this PC to " + identity.Name + "…";
		}
		// urlOpen is sent as true in both modes. In embedded mode the approval event goes to
		// ApproveInApp instead of opening a browser.
		await Send("begin", new { selection, urlOpen = true });
	}

	/// <summary>
	/// Acts only while the confirm panel shows an owner and the button is enabled. In embedded mode
	/// the signed-in account must still match the displayed owner after the await. An expired
	/// confirmation sends restart_confirmation; pending, confirmed or unavailable sends confirm.
	/// The button is disabled first, so a double click sends one command.
	/// </summary>
	private async void ConfirmPair(object sender, RoutedEventArgs e)
	{
		if (ConfirmPanel.Visibility != Visibility.Visible || !ConfirmButton.IsEnabled ||
			string.IsNullOrEmpty(OwnerId.Text))
			return;
		if (nativeHost is not null)
		{
			// The signed-in account may change while this window waits. Verify
			// the captured owner at this final consent boundary before confirming.
			var expected = OwnerId.Text;
			SignedInConnection? current;
			try { current = await nativeHost.Identify(); }
			catch { current = null; }
			if (current is null || current.Owner != expected || OwnerId.Text != expected || !nativeHost.Current(current))
			{
				StatusText.Text = "Sign in to the account shown for this PC before confirming.";
				return;
			}
			if (!ConfirmButton.IsEnabled) return;  // state changed while verifying
		}
		ConfirmButton.IsEnabled = false;
		if (confirmationState == "expired")
			await Send("restart_confirmation", new { ownerId = OwnerId.Text });
		else if (confirmationState is "pending" or "confirmed" or "unavailable")
			await Send("confirm", new { ownerId = OwnerId.Text, accepted = true });
	}

	private async void CheckConfirmation(object sender, RoutedEventArgs e)
	{
		// Asks the child to check a confirmation that is currently shown.
		if (ConfirmPanel.Visibility == Visibility.Visible && !string.IsNullOrEmpty(OwnerId.Text))
		{
			await Send("check_confirmation", new { ownerId = OwnerId.Text });
		}
	}

	private async void RetryBrowser(object sender, RoutedEventArgs e)
	{
		if (ApprovalPanel.Visibility == Visibility.Visible &&
			RetryBrowserButton.Visibility == Visibility.Visible)
			await Send("retry_browser");
	}

	/// <summary>
	/// Remaining seconds round up. With 61500 ms left, (61500 + 999) / 1000 = 62, shown as 1:02.
	/// With 1 ms left it still shows 0:01, and it reaches zero only at or past the deadline.
	/// </summary>
	private void UpdateConfirmationTime()
	{
		if (confirmationDeadline is not { } deadline || ConfirmPanel.Visibility != Visibility.Visible)
			return;
		var remaining = Math.Max(0, (deadline - approvalClock() + 999) / 1000);
		ConfirmationTime.Text = remaining > 0
			? $"Finish connecting within {remaining / 60}:{remaining % 60:00}."
			: "Checking whether this approval has expired…";
		// At zero it stops counting, disables Confirm and asks the child to check the confirmation
		// instead of deciding expiry locally.
		if (remaining == 0)
		{
			// Keep the approval visible for confirmation or restart recovery.
			// The core emits an expired state and disables accidental consent.
			confirmationTimer.Stop();
			confirmationDeadline = null;
			ConfirmButton.IsEnabled = false;
			CheckConfirmation(this, new());
		}
	}

	/// <summary>
	/// Also reached from the tray menu. It cancels a pending approval and keeps Stop disabled until
	/// the next state event re-enables it.
	/// </summary>
	private async void PauseAccess(object sender, RoutedEventArgs e)
	{
		ClearApproval();
		StopButton.IsEnabled = false;
		StatusText.Text = "Stopping activity…";
		await Send("pause");
	}

	/// <summary>
	/// quitRequested turns a second click or tray quit into a no-op. The window stays open until
	/// the child answers with quit-ready.
	/// </summary>
	private async void QuitAndPause(object sender, RoutedEventArgs e)
	{
		if (quitRequested) return;
		quitRequested = true;
		ClearApproval();
		StatusText.Text = "Stopping activity before closing. Reopen RBDapp to reconnect.";
		await Send("quit");
	}

	private async void ResumeAccess(object sender, RoutedEventArgs e)
	{
		ResumeButton.IsEnabled = false;
		await Send("resume");
	}

	private async void RevokeAccess(object sender, RoutedEventArgs e)
	{
		ClearApproval();
		RevokeButton.IsEnabled = false;
		StatusText.Text = "Revoking access and stopping activity…";
		await Send("revoke");
	}

	private async void ResetSetup(object sender, RoutedEventArgs e)
	{
		ClearApproval();
		await Send("reset");
	}

	private async void ReplaceExpiredConnection(object sender, RoutedEventArgs e)
	{
		if (expiredDeviceId is not { } id)
			return;
		// The id is cleared before the send, so a repeated click returns at the check above.
		expiredDeviceId = null;
		ReplaceExpiredButton.IsEnabled = false;
		StatusText.Text = "Ending the expired connection before new setup opens…";
		await Send("replace_expired_connection", new { deviceId = id });
	}

	/// <summary>
	/// A second request while a recovery window is open only activates that window. Otherwise the
	/// button stays disabled until a recovery error, a recovery-closed event, or closing the opened
	/// window re-enables it.
	/// </summary>
	private async void OpenRecovery(object sender, RoutedEventArgs e)
	{
		if (recovery is not null)
		{
			recovery.Activate();
			return;
		}
		// The core must confirm that activity has stopped before saved
		// originals open.
		RecoveryButton.IsEnabled = false;
		StatusText.Text = "Checking that activity has stopped before opening saved originals…";
		await Send("recovery_begin");
	}

	private void OpenApproval(object sender, RoutedEventArgs e) => OpenApprovalUrl();

	/// <summary>
	/// Invalidates the current approval. Incrementing the generation makes every captured
	/// generation stale, and the stored URL, deadline and link buttons are cleared. It leaves
	/// approvalAttemptInFlight unchanged, so setup stays locked until EndApprovalAttempt runs.
	/// </summary>
	private void ClearApproval()
	{
		approvalGeneration++;
		approvalAttemptPending = false;
		approvalUrl = null;
		approvalDeadline = 0;
		approvalTimer.Stop();
		// The null checks cover calls from checkbox handlers made before InitializeComponent has
		// created these buttons.
		if (OpenApprovalButton is not null) OpenApprovalButton.IsEnabled = false;
		if (CopyApprovalButton is not null) CopyApprovalButton.IsEnabled = false;
	}

	/// <summary>
	/// Ends the whole attempt: it clears the approval, releases the in-flight guard on Connect, and
	/// unlocks both setup panels.
	/// </summary>
	private void EndApprovalAttempt()
	{
		ClearApproval();
		approvalAttemptInFlight = false;
		if (SetupPanel is not null) SetupPanel.IsEnabled = true;
		if (SetupConsentPanel is not null) SetupConsentPanel.IsEnabled = true;
	}

	/// <summary>
	/// Runs every second from approvalTimer and again each time the URL is used. It acts only when
	/// an attempt is pending and the clock has reached the deadline, and then offers a browser
	/// retry.
	/// </summary>
	private void ExpireApproval()
	{
		if (!approvalAttemptPending || approvalClock() < approvalDeadline)
			return;
		ClearApproval();
		RetryBrowserButton.Visibility = Visibility.Visible;
		StatusText.Text = "This browser approval expired. Start a new approval here.";
	}

	/// <summary>
	/// Returns the URL only while the attempt is pending and the approval panel is showing.
	/// </summary>
	private string? CurrentApproval()
	{
		ExpireApproval();  // an activation boundary, not a background expiry thread
		if (!approvalAttemptPending || ApprovalPanel.Visibility != Visibility.Visible)
			return null;
		return approvalUrl;
	}

	/// <summary>
	/// Requires approvalUrl, pairId and userCode to be strings. Returns the normalized absolute URL
	/// only if every check below passes, and null otherwise.
	/// </summary>
	private static string? ValidApproval(JsonElement data)
	{
		if (!data.TryGetProperty("approvalUrl", out var approvalValue) ||
			approvalValue.ValueKind != JsonValueKind.String ||
			!data.TryGetProperty("pairId", out var pairValue) ||
			pairValue.ValueKind != JsonValueKind.String ||
			!data.TryGetProperty("userCode", out var codeValue) ||
			codeValue.ValueKind != JsonValueKind.String)
			return null;
		var text = approvalValue.GetString()!;
		var pair = pairValue.GetString()!;
		// The URL may be at most 2048 characters. The pair must survive a round trip through
		// format D, which writes lowercase. For example, an uppercase GUID parses but formats back
		// differently, so it is rejected.
		if (text.Length > 2048 ||
			!Guid.TryParseExact(pair, "D", out var parsedPair) ||
			parsedPair.ToString("D") != pair)
			return null;
		var code = codeValue.GetString()!;
		// The code must be exactly 12 characters, each an ASCII letter, a digit, an underscore or
		// a hyphen.
		if (code.Length != 12 || code.Any(character =>
			!char.IsAsciiLetterOrDigit(character) &&
			character is not ('_' or '-')))
			return null;
		// Accept only a clean HTTPS approval URL; anything replaced or
		// malformed is rejected rather than shown or opened.
		if (!Uri.TryCreate(text, UriKind.Absolute, out var u) ||
			u.Scheme != Uri.UriSchemeHttps ||
			u.Host != "approvals.example" ||
			u.Port != 443 ||
			u.UserInfo.Length != 0 ||
			u.Fragment.Length != 0 ||
			u.AbsolutePath != "/agent/apps/agent-next")
			return null;
		// Do not rely solely on .NET's percent-decoded Query value. That
		// normalization could interpret an otherwise distinct encoded pair/code
		// and then display/open a browser URL we never validated. Inspect the
		// observed pair token as the only URL-encoded value.
		var values = new Dictionary<string, string>(StringComparer.Ordinal);
		try
		{
			// Each parameter must contain '=' and a name not already seen after unescaping. An
			// empty parameter from a trailing '&', or a repeated name, rejects the URL.
			foreach (var parameter in u.Query.TrimStart('?').Split('&'))
			{
				var parts = parameter.Split('=', 2);
				if (parts.Length != 2 ||
					!values.TryAdd(Uri.UnescapeDataString(parts[0]),
						Uri.UnescapeDataString(parts[1])))
					return null;
			}
		}
		catch (UriFormatException) { return null; }
		// Exactly the two names pair and code must remain, and their unescaped values must equal
		// the separately checked fields. For example, one extra parameter makes Count 3 and
		// rejects the URL.
		if (values.Count != 2 || values.GetValueOrDefault("pair") != pair ||
			values.GetValueOrDefault("code") != code)
			return null;
		return u.AbsoluteUri;
	}

	/// <summary>
	/// Captures the generation before calling out. The status is updated only if the same URL is
	/// still current afterwards, so a result from an older attempt never overwrites newer text.
	/// </summary>
	private void CopyApprovalLink(object sender, RoutedEventArgs e)
	{
		var url = CurrentApproval();
		if (url is null) return;
		var generation = approvalGeneration;
		try
		{
			copyApprovalText(url);
			if (generation == approvalGeneration && CurrentApproval() == url)
				StatusText.Text = "Approval link copied. Open it in your browser to finish approval.";
		}
		catch
		{
			// Clipboard access can fail independently of approval validity.
			if (generation == approvalGeneration && CurrentApproval() == url)
				StatusText.Text = "The link could not be copied. Try Copy approval link again.";
		}
	}

	/// <summary>
	/// Same generation and URL recheck as copying; a successful open leaves the status unchanged.
	/// </summary>
	private void OpenApprovalUrl()
	{
		var url = CurrentApproval();
		if (url is null) return;
		var generation = approvalGeneration;
		try { openApprovalBrowser(url); }
		catch
		{
			if (generation == approvalGeneration && CurrentApproval() == url)
				StatusText.Text = "Your browser could not open. Use Copy approval link or Open approval again.";
		}
	}

	/// <summary>
	/// Commands go to the injected sink when one is present. Otherwise they are written as one JSON
	/// line with command and args, and args default to an empty object. A missing or exited child
	/// becomes an IOException, so every failure takes the same path.
	/// </summary>
	private async Task Send(string command, object? args = null)
	{
		// A delayed child exit must not mutate a later approval or setup attempt.
		var generation = approvalGeneration;
		try
		{
			if (commandSink is not null)
			{
				await commandSink(command, args ?? new { });
				return;
			}
			if (backend is null || backend.HasExited)
				throw new IOException();
			await backend.StandardInput.WriteLineAsync(JsonSerializer.Serialize(new { command, args = args ?? new { } }));
			await backend.StandardInput.FlushAsync();
		}
		catch
		{
			// Example: a send for attempt 4 that fails after the owner started attempt 5 leaves
			// attempt 5 untouched.
			if (generation != approvalGeneration) return;
			ClearApproval();
			StatusText.Text = "Restoring the connection. Your saved access and task history are kept.";
		}
	}

	/// <summary>
	/// Disables the repair button first. When restarts are exhausted it retries the child;
	/// otherwise it runs the check through the host app, which re-enables the button when a hub
	/// check is made.
	/// </summary>
	private async void CheckConnection(object sender, RoutedEventArgs e)
	{
		ConnectionRepairButton.IsEnabled = false;
		if (backendRecovery.Exhausted)
		{
			backendRecovery.RetryIfExhausted();
			return;
		}
		await CheckFromApp();
	}

	/// <summary>
	/// A null retry means automatic restarts are exhausted: the 60-second guard timer starts and a
	/// manual repair button appears. With a delay, the timer is stopped and only status text shows.
	/// In both cases the attempt ends, connect, stop and resume are disabled, and listeners are
	/// told the state is connecting.
	/// </summary>
	private void BackendWaiting(TimeSpan? retry)
	{
		if (startBackend)
			connectionLog.Record(retry is null ? "restart_exhausted" : "restart_scheduled", connectionCycle, (int?)retry?.TotalSeconds, null);
		if (retry is null && startBackend && !quitting)
			exhaustedRetryTimer.Start();
		else
			exhaustedRetryTimer.Stop();
		EndApprovalAttempt();
		ConnectButton.IsEnabled = false;
		StopButton.IsEnabled = false;
		ResumeButton.IsEnabled = false;
		ConnectionRepairButton.Visibility = retry is null ? Visibility.Visible : Visibility.Collapsed;
		ConnectionRepairButton.IsEnabled = retry is null;
		StatusText.Text = retry is null
			 ? "The connection could not restart. Retrying automatically in the background, or check the connection to try now; your pairing is saved."
			 : "Restoring the connection automatically. Your saved access and task history are kept.";
		ConnectionStateChanged?.Invoke("connecting", StatusText.Text);
		// The tray is updated only once a connected state has been seen.
		if (connectedLifecycle)
			KeepTray("connecting");
	}

	private void BackendExited(Process exited)
	{
		if (!ReferenceEquals(backend, exited))
		{
			// A late exit of a replaced backend must never be treated as an
			// exit of the current one.
			return;
		}
		// Completes any pending exit receipt with false, so a desktop exit does not wait for a
		// quit-ready that can no longer arrive. It then disposes the process and reports the exit
		// to BackendRecovery.
		connectionLog.Record("backend_exited", connectionCycle, null, exited.ExitCode);
		desktopExitReceipt?.TrySetResult(false);
		desktopExitReceipt = null;
		backend = null;
		exited.Dispose();
		backendRecovery.Exited();
	}

	/// <summary>
	/// Launches the bundled runtime from the host's bundle root, or from the app directory, with
	/// all three standard streams redirected. On any failure the field is cleared and the exception
	/// propagates to the caller.
	/// </summary>
	private void StartBackend()
	{
		exhaustedRetryTimer.Stop();
		try
		{
			var bundleRoot = nativeHost?.BundleRoot ?? AppContext.BaseDirectory;
			var info = new ProcessStartInfo(Path.Combine(bundleRoot, "runtime", "node.exe"))
			{
				UseShellExecute = false,
				CreateNoWindow = true,
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				WorkingDirectory = bundleRoot,
				StandardOutputEncoding = Encoding.UTF8,
				StandardErrorEncoding = Encoding.UTF8
			};
			// Starts from an empty environment. Only the listed variables that exist are copied,
			// plus a captured command path list, and PATH is set to the system directory alone.
			info.Environment.Clear();
			info.Environment["TELBETEC_COMMAND_PATH_SOURCES"] = CommandPathSources.Capture();
			// Match the per-request command allow-list exactly at process level:
			// a rebound invocation cannot inherit an extra key or silently lose
			// the shell's required working environment.
			foreach (var name in new[] {
				"SystemRoot", "WINDIR", "COMSPEC", "PATHEXT", "SystemDrive",
				"OS", "USERPROFILE", "USERNAME", "USERDOMAIN", "LOCALAPPDATA",
				"APPDATA", "TEMP", "TMP", "PROGRAMFILES", "PROGRAMW6432",
				"PROGRAMDATA", "ALLUSERSPROFILE"
			})
			{
				var value = Environment.GetEnvironmentVariable(name);
				if (value is not null) info.Environment[name] = value;
			}
			info.Environment["PATH"] = Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32");
			info.ArgumentList.Add(Path.Combine(bundleRoot, "device", "backend.mjs"));
			info.ArgumentList.Add(Path.Combine(bundleRoot, "companion.json"));
			// The embedded host passes its starting owner. A standalone window may instead let
			// expiredSetup add its own arguments.
			if (nativeHost is not null)
			{
				info.ArgumentList.Add("--native-owner");
				info.ArgumentList.Add(nativeHost.StartingOwner);
			}
			else expiredSetup?.AppendOnce(info);
			var process = new Process
			{
				StartInfo = info,
				EnableRaisingEvents = true
			};
			// The field is set before Start, so the Exited handler, which compares by reference,
			// recognizes this process. The handler is posted to the dispatcher because Exited is
			// raised on a pool thread.
			backend = process;
			process.Exited += (_, _) =>
				Dispatcher.BeginInvoke(new Action(() => BackendExited(process)));
			process.Start();
			connectionLog.Record("backend_started", connectionCycle, null, null);
			// Standard error is read and discarded, so the child never stalls on a full pipe.
			_ = Task.Run(async () =>
			{
				try
				{
					while (await process.StandardError.ReadLineAsync() is not null) { }
				}
				catch { }
			});
			// Each stdout line is parsed as one JSON event. The root is cloned because the
			// document is disposed at the end of the block, then applied on the UI thread only
			// while this process is still the current one. Unparseable lines and handler
			// exceptions are skipped without stopping the loop.
			_ = Task.Run(async () =>
			{
				try
				{
					while (await process.StandardOutput.ReadLineAsync() is { } text)
					{
						try
						{
							using var document = JsonDocument.Parse(text);
							var copy = document.RootElement.Clone();
							Dispatcher.Invoke(() => { if (ReferenceEquals(backend, process)) ApplyEvent(copy); });
						}
						catch { }
					}
				}
				catch { }
			});
		}
		catch
		{
			backend = null;
			throw;
		}
	}

	/// <summary>
	/// Handles one event object with event and data properties; a missing property throws. Order
	/// matters: account mismatch and quit handling come first, then the general resets, then the
	/// branches for each event.
	/// </summary>
	public void ApplyEvent(JsonElement value)
	{
		var name = value.GetProperty("event").GetString();
		var data = value.GetProperty("data");
		bool Flag(string name) => data.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;
		// Setup, approval and confirm-owner events remove any offer to replace an expired
		// connection.
		if (name is "setup" or "approval" or "confirm-owner")
		{
			expiredDeviceId = null;
			ConnectionFollowup.Visibility = Visibility.Collapsed;
		}
		if (name == "account-mismatch")
		{
			// Never offer this PC as a target for another TELBETEC Code account.
			// The user changes their signed-in app account elsewhere.
			EndApprovalAttempt();
			ResetLocalApproval();
			SetupCard.Visibility = SetupConsentPanel.Visibility = ApprovalPanel.Visibility = ConfirmPanel.Visibility = ConnectedPanel.Visibility = ConnectionFollowup.Visibility = Visibility.Collapsed;
			StatusText.Text = "This Windows profile has a saved connection for another account. Open TELBETEC Code with that account to manage it.";
			ConnectionStateChanged?.Invoke("blocked", StatusText.Text);
			return;
		}
		// Completes the exit receipt whether or not this window asked to quit itself. The window
		// closes only after a quit that it requested.
		if (name == "quit-ready")
		{
			desktopExitReceipt?.TrySetResult(true);
			if (quitRequested)
			{
				// The core's active grant revocation has now completed, so the
				// window may close and perform normal teardown.
				quitting = true;
				Close();
			}
			return;
		}
		if (quitRequested && name is "setup" or "confirm-owner" or "state")
		{
			// A stale approval/polling tick can arrive between quit and the core
			// state event. Continue issuing the idempotent shutdown command
			// until the core receipt closes the window.
			Send("quit");
			return;
		}
		// Setup, confirm-owner and state events end any approval attempt. An error only clears the
		// approval, so setup stays locked while an attempt is in flight.
		if (name is "setup" or "confirm-owner" or "state") EndApprovalAttempt();
		else if (name == "error") ClearApproval();
		// Setup and state leave owner confirmation, so its countdown, state and owner id are
		// reset.
		if (name is "setup" or "state")
		{
			confirmationTimer.Stop();
			confirmationDeadline = null;
			confirmationState = null;
			OwnerId.Text = "";
		}

			// Ends any earlier recovery window and opens a new one wired to Send. Its Closed
			// handler resets state only if it is still the current window, and the status message
			// is set only if showing the window did not already replace it.
			if (name == "recovery-ready")
			{
				recovery?.Ended();
				var opened = new RecoveryWindow(data, Send);
				recovery = opened;
				opened.Closed += (_, _) =>
				{
					if (!ReferenceEquals(recovery, opened)) return;
					recovery = null;
					RecoveryButton.IsEnabled = true;
					if (StatusText.Text == RecoveryOpenMessage)
						StatusText.Text = "Saved originals closed.";
				};
				showRecovery(opened);
				if (ReferenceEquals(recovery, opened))
					StatusText.Text = RecoveryOpenMessage;
				return;
			}
			if (name == "recovery-exported") { recovery?.Exported(data); return; }
			if (name == "recovery-closed") { recovery?.Ended(); recovery = null; RecoveryButton.IsEnabled = true; return; }
			// A recovery error must carry a message property. The text goes both to the recovery
			// window and to the status line.
			if (name == "recovery-error") { var message = data.GetProperty("message").GetString()!; recovery?.Failed(message); StatusText.Text = message; RecoveryButton.IsEnabled = true; return; }
			// Returns to the permission screen with consent unchecked, and clears paused-device
			// data so a later repair check cannot reuse it.
			if (name == "setup")
			{
				ResetLocalApproval();
				pausedDevice = pausedOwner = null;
				connectionState = "setup";
				SetupCard.Visibility = SetupPanel.Visibility = SetupConsentPanel.Visibility = Visibility.Visible;
				ApprovalPanel.Visibility = ConfirmPanel.Visibility = ConnectedPanel.Visibility = Visibility.Collapsed;
				OwnerConsent.IsChecked = false; ConfirmButton.IsEnabled = false;
				RetryBrowserButton.Visibility = Visibility.Collapsed;
				connectionState = "setup";
				StatusText.Text = nativeHost is null ? "Choose your access, then sign in to connect."
					: "Choose the access TELBETEC Code can use on this PC.";
				ConnectionStateChanged?.Invoke("setup", StatusText.Text);
				return;
			}
			// Approval events repeat while the child polls. The first valid URL is stored and
			// shown; an identical URL is ignored; a different or invalid one cancels the attempt
			// instead of replacing the link. Example: poll 1 stores URL A and opens it, poll 2
			// with A returns quietly, and poll 3 with B clears the approval.
			if (name == "approval")
			{
				ExpireApproval();  // approval can become expired solely by client/CLI phase changes
				if (!approvalAttemptPending) return;
				var approval = ValidApproval(data);
				if (approval is null || (approvalUrl is not null && approvalUrl != approval))
				{
					ClearApproval();
					StatusText.Text = "This approval link is unavailable. Wait for setup to return, or close this preview and open it again.";
					return;
				}
				if (approvalUrl == approval)
					return;  // normal CLI polling refresh; never reopen the browser
				SetupCard.Visibility = SetupPanel.Visibility = SetupConsentPanel.Visibility = Visibility.Collapsed;
				ApprovalPanel.Visibility = Visibility.Visible;
				RetryBrowserButton.Visibility = Visibility.Collapsed;
				approvalUrl = approval;
				CopyApprovalButton.IsEnabled = OpenApprovalButton.IsEnabled = true;
				if (nativeHost is not null)
				{
					// Nobody should open/copy a URL in embedded setup. RBDapp
					// approves the desktop-issued code with the signed-in account.
					CopyApprovalButton.IsEnabled = OpenApprovalButton.IsEnabled = false;
					StatusText.Text = "Confirming the account in TELBETEC Code…";
					_ = ApproveInApp(approval, data.GetProperty("pairId").GetString()!,
						data.GetProperty("userCode").GetString()!);
					return;
				}
				StatusText.Text = "Waiting for your browser approval…";
				// Normal CLI polls carry the same URL and therefore stay quiet.
				OpenApprovalUrl();
				return;
			}
			// Owner id and display name must both be non-blank. A missing state counts as pending,
			// and unknown states are ignored.
			if (name == "confirm-owner")
			{
				var ownerId = data.GetProperty("ownerId").GetString()!;
				var displayName = data.GetProperty("displayName").GetString()!;
				if (string.IsNullOrWhiteSpace(ownerId) || string.IsNullOrWhiteSpace(displayName))
					return;
				var state = data.TryGetProperty("state", out var stateValue) ? stateValue.GetString() : "pending";
				if (state is not ("pending" or "confirmed" or "expired" or "unavailable"))
					return;
				// True when confirmation is entered from another state or for a different owner.
				// Only then is the window surfaced, so repeat events for the same owner stay
				// quiet.
				var restoredApproval = connectionState != "confirm-owner" ||
					ownerId != OwnerId.Text;
				connectionState = "confirm-owner";
				confirmationState = state;
				connectedLifecycle = true;
				SetupCard.Visibility = SetupPanel.Visibility = SetupConsentPanel.Visibility = ApprovalPanel.Visibility = ConnectedPanel.Visibility = Visibility.Collapsed;
				ConfirmPanel.Visibility = Visibility.Visible;
				OwnerId.Text = ownerId; OwnerName.Text = displayName;
				ConfirmationScope.Text = data.TryGetProperty("scope", out var scope) ? scope.GetString() : "";
				ConfirmHeading.Text = state == "expired" ? "This approval expired" : "Connect this Windows computer";
				ConfirmButton.Content = state == "expired" ? "Start a new approval" : "Connect as " + displayName;
				ConfirmButton.IsEnabled = true;
				confirmationTimer.Stop();
				confirmationDeadline = null;
				ConfirmationTime.Text = "";
				// The countdown runs only for a pending state with 1 to 300000 ms remaining. Any
				// other value leaves no deadline, and without a deadline FinishInApp will not
				// confirm.
				if (state == "pending" && data.TryGetProperty("remainingMs", out var ownerRemaining) &&
					ownerRemaining.TryGetInt32(out var remaining) && remaining > 0 && remaining <= 300_000)
				{
					confirmationDeadline = approvalClock() + remaining;
					UpdateConfirmationTime();
					confirmationTimer.Start();
				}
				StatusText.Text = state switch
				{
					"expired" => "Start a new approval to review your permissions and connect. Your files and task history are kept.",
					"unavailable" => "RBDhub could not check this approval. Try connecting as the account above or check the connection again.",
					"confirmed" => "RBDhub has this approval. Confirm the account here to finish connecting this computer.",
					_ => "Choose Connect only if the account and access above are yours."
				};
				// If the host app has already approved the pair, this event lets confirmation
				// finish without a click; FinishInApp checks the remaining conditions.
				if (nativeHost is not null && approvalReturned)
					_ = FinishInApp();
				// An embedded window stays in place when the confirming owner matches the
				// signed-in owner captured at Connect.
				if (restoredApproval && (nativeHost is null || localOwner is null ||
					 ownerId != localOwner.Owner))
				{
					// After approval or an app restart, surface the window so the
					// owner can finish connecting.
					KeepTray("confirm-owner");
					bringToFront();
					tray?.ShowBalloonTip(8500, "Finish connecting to RBDagent",
						"Open RBDapp to confirm " + displayName + " on this computer.",
						System.Windows.Forms.ToolTipIcon.Info);
				}

				revealWhenReady = false;
				ConnectionStateChanged?.Invoke("confirm-owner", StatusText.Text);
				return;
			}
			// Builds the connected panel from a state event; displayName, scope and message are
			// required properties. The revoked case also covers a disconnected flag, and
			// canPairAgain falls back to revoked when the field is absent.
			if (name == "state")
			{
				var current = data.GetProperty("state").GetString();
				var revoked = current == "revoked" || Flag("disconnected");
				var canPairAgain = data.TryGetProperty("canPairAgain", out _)
					 ? Flag("canPairAgain")
					 : current == "revoked";  // compatibility with a lagging core
				ResetLocalApproval();
				pausedDevice = pausedOwner = null;
				// Paused-device data is kept only when its id is a GUID. CheckFromApp needs both
				// the id and the owner for its stop check.
				if (data.TryGetProperty("pausedDevice", out var paused)
					 && paused.ValueKind == JsonValueKind.Object
					 && Guid.TryParseExact(paused.GetProperty("id").GetString(), "D", out _))
				{
					pausedDevice = paused.GetProperty("id").GetString();
					pausedOwner = paused.GetProperty("owner").GetString();
				}
				connectionState = current;
				connectedLifecycle = true;
				KeepTray(current ?? "connecting");
				ConnectionHeading.Text = revoked ? "This PC is disconnected"
					: current is "active" or "working" ? "Your computer is connected"
					: current == "paused" ? "Your connection is paused"
					: current == "blocked" ? "Let’s fix your connection"
					: "Connecting your computer";
				SetupCard.Visibility = SetupPanel.Visibility = SetupConsentPanel.Visibility = ApprovalPanel.Visibility = ConfirmPanel.Visibility = Visibility.Collapsed;
				ConnectedPanel.Visibility = Visibility.Visible;
				ConnectedOwner.Text = data.GetProperty("displayName").GetString();
				ScopeSummary.Text = data.GetProperty("scope").GetString();
				var rdMode = data.TryGetProperty("remoteDesktopMode", out var rd) && rd.ValueKind == JsonValueKind.String ? rd.GetString()! : "off";
				ConnectedRemoteDesktopStatus.Text = rdMode == "control" ? "Active: View & control (phone & browser)" : rdMode == "view" ? "Active: View screen only (phone & browser)" : "Off — activate here to view or control this PC from your phone or RBDagent.";
				// The button for the current mode is disabled, and all three are disabled once
				// access is revoked.
				RdSetOffButton.IsEnabled = !revoked && rdMode != "off";
				RdSetViewButton.IsEnabled = !revoked && rdMode != "view";
				RdSetControlButton.IsEnabled = !revoked && rdMode != "control";
				if (revoked)
					ConnectedRemoteDesktopStatus.Text = "Off while this PC is disconnected.";
				// Stop is shown for active, connecting or working, or when the child reports that
				// pausing is possible. It is disabled after revocation.
				StopButton.Visibility = current is "active" or "connecting" or "working" ||
					(data.TryGetProperty("canPause", out var pause) && pause.ValueKind == JsonValueKind.True)
					 ? Visibility.Visible : Visibility.Collapsed;
				StopButton.IsEnabled = !revoked;
				RevokeButton.Content = "Disconnect this PC";
				RevokeButton.ToolTip = "Revoke this account’s access to this PC";
				RevokeButton.IsEnabled = !revoked; RevokeButton.Visibility = revoked ? Visibility.Collapsed : Visibility.Visible;
				ConnectionRepairButton.Visibility = data.TryGetProperty("canRepairConnection", out var repair) && repair.ValueKind == JsonValueKind.True
					 ? Visibility.Visible : Visibility.Collapsed;
				ConnectionRepairButton.IsEnabled = true;
				ConnectionDescription.Text = revoked ? Flag("disconnectPending")
						? "Access is off on this PC. RBDapp will confirm the disconnect with RBDhub when it can reach your account."
						: canPairAgain
							? "The previous connection has ended. Start a new pairing to choose which access you want to give this account."
							: "Access is off. RBDapp must verify that the previous task stopped before this PC can pair again."
					: current == "blocked" ? "Access is stopped while we check the connection. Follow the steps below."
					: current == "paused" ? "Your computer is still paired. Resume access when you want RBDagent to use your approved files and apps."
					: current == "revoked" ? "This account can no longer use this computer. Connect again when you want to approve access."
					: "Work from RBDagent while this connection runs quietly in the background. You can pause it any time.";
				ResumeButton.Visibility = current == "paused" ? Visibility.Visible : Visibility.Collapsed;
				ResumeButton.IsEnabled = true;
				NewConnectionButton.Visibility = canPairAgain ? Visibility.Visible : Visibility.Collapsed;
				// An expired device id is kept only in the blocked state and only as a GUID
				// string. The follow-up area shows when either that id or a check summary exists.
				expiredDeviceId = current == "blocked" && data.TryGetProperty("expiredDeviceId", out var expiredId) &&
					expiredId.ValueKind == JsonValueKind.String &&
					Guid.TryParseExact(expiredId.GetString(), "D", out _)
					 ? expiredId.GetString()
					 : null;
				ReplaceExpiredButton.Visibility = expiredDeviceId is null ? Visibility.Collapsed : Visibility.Visible;
				ReplaceExpiredButton.IsEnabled = expiredDeviceId is not null;
				CheckSummary.Text = current == "blocked" && data.TryGetProperty("checkSummary", out var checks) && checks.ValueKind == JsonValueKind.String
					 ? checks.GetString()! : "";
				CheckSummary.Visibility = string.IsNullOrWhiteSpace(CheckSummary.Text)
					 ? Visibility.Collapsed : Visibility.Visible;
				ConnectionFollowup.Visibility = expiredDeviceId is not null ||
					CheckSummary.Visibility == Visibility.Visible
					 ? Visibility.Visible : Visibility.Collapsed;
				RecoveryButton.Visibility = data.TryGetProperty("canRecover", out var recover) && recover.ValueKind == JsonValueKind.True
					 ? Visibility.Visible : Visibility.Collapsed;
				StatusText.Text = data.GetProperty("message").GetString();
				ConnectionStateChanged?.Invoke(current!, StatusText.Text);
				// A recovered pairing that can pair again is revealed once per window, with focus
				// on the new connection button.
				if (canPairAgain && Flag("recoveredPairing") && !revealedRecoveredPairing)
				{
					revealedRecoveredPairing = true;
					bringToFront();
					NewConnectionButton.Focus();
				}
				// Completes a reveal that was requested before any state was known. The flag is
				// cleared before the call, and the call rechecks the new state.
				if (revealWhenReady)
				{
					revealWhenReady = false;
					RevealConnection(onlyIfAttention: true);
				}
				return;
			}
			// Errors show the child's message and recompute Connect from consent and the in-flight
			// flag, without the folder check that ConsentChanged applies.
			if (name == "error")
			{
				StatusText.Text = data.GetProperty("message").GetString();
				ConnectButton.IsEnabled = !approvalAttemptInFlight && OwnerConsent.IsChecked == true;
			}
	}

	/// <summary>
	/// Forgets the captured owner, the selection and the host approval. It runs when an attempt
	/// starts and on setup, state and account-mismatch events.
	/// </summary>
	private void ResetLocalApproval()
	{
		localOwner = null; selectedConsent = default; approvedPair = null; approvalReturned = false;
	}

	/// <summary>
	/// Embedded only. Approves the pair through the host with the captured owner and selection, but
	/// only while that owner is still current and the URL is still the live approval. After the
	/// await, the result is dropped if the owner changed, or if the attempt was replaced and
	/// confirmation has not begun. A full computer-slot error gets its own message; any other
	/// failure gets the generic one.
	/// </summary>
	private async Task ApproveInApp(string url, string pair, string code)
	{
		var owner = localOwner;
		if (nativeHost is null || owner is null || !nativeHost.Current(owner) ||
			selectedConsent.ValueKind != JsonValueKind.Object || CurrentApproval() != url)
			return;
		var generation = approvalGeneration;
		var failure = "Your account could not approve this connection. Check your sign-in and try again.";
		var approved = false;
		try { approved = await nativeHost.Approve(owner, pair, code, selectedConsent); }
		catch (ComputerLimitException) { failure = "Your computer slots are full. In My computers, remove an old connection, then try connecting again."; }
		catch { }
		if (!ReferenceEquals(owner, localOwner) || !nativeHost.Current(owner) ||
			(generation != approvalGeneration && connectionState != "confirm-owner"))
			return;
		if (!approved)
		{
			StatusText.Text = failure;
			RetryBrowserButton.Visibility = Visibility.Visible;
			return;
		}
		// On success the pair is remembered and confirmation is tried at once. If the
		// confirm-owner event has not arrived yet, FinishInApp returns early, and that event calls
		// it again later.
		approvedPair = pair; approvalReturned = true;
		StatusText.Text = "Finishing your connection to " + owner.Name + "…";
		await FinishInApp();
	}

	/// <summary>
	/// Sends confirm only when the host approval has returned, a pending confirmation for the same
	/// owner shows with the button enabled, no finish is already running, and the owner is still
	/// signed in. It identifies the account again after the await and also requires the countdown
	/// deadline not to have passed. The button and approvalReturned are cleared before sending, so
	/// confirm goes once.
	/// </summary>
	private async Task FinishInApp()
	{
		var owner = localOwner;
		if (nativeHost is null || owner is null || !approvalReturned || approvedPair is null ||
			finishingLocalApproval || connectionState != "confirm-owner" || confirmationState != "pending" ||
			!ConfirmButton.IsEnabled || OwnerId.Text != owner.Owner || !nativeHost.Current(owner))
			return;
		finishingLocalApproval = true;
		try
		{
			var latest = await nativeHost.Identify();
			if (latest != owner || !ReferenceEquals(owner, localOwner) || !nativeHost.Current(owner) ||
				connectionState != "confirm-owner" || confirmationState != "pending" ||
				OwnerId.Text != owner.Owner ||
				confirmationDeadline is not { } watchedDeadline ||
				approvalClock() >= watchedDeadline) return;
			ConfirmButton.IsEnabled = false; approvalReturned = false;
			await Send("confirm", new { ownerId = owner.Owner, accepted = true });
		}
		catch { StatusText.Text = "Sign in to this account to finish connecting."; }
		finally { finishingLocalApproval = false; }
	}

	/// <summary>
	/// Without a host, or without both a paused device and an owner, it asks the child to recover.
	/// Otherwise the signed-in account must match the paused owner, the host must confirm that the
	/// old device is stopped, and the paused device must be unchanged after the await before
	/// verify_idle_connection is sent.
	/// </summary>
	private async Task CheckFromApp()
	{
		if (nativeHost is null || pausedDevice is not { } device || pausedOwner is not { } owner)
		{
			// A fresh/unknown paused generation cannot use the old-grant stop
			// proof. Always let RBDhub perform revocation/reconciliation first.
			await Send("connection_recover");
			return;
		}
		try
		{
			var signed = await nativeHost.Identify();
			if (signed is null || signed.Owner != owner || !nativeHost.Current(signed))
			{
				StatusText.Text = "Sign in to the account shown for this PC, then check its connection.";
				return;
			}
			// Prove the old connection is stopped before clearing the paused
			// generation.
			if (!await nativeHost.RequestStopCheck(signed, device) ||
				!nativeHost.Current(signed) || pausedDevice != device)
			{
				StatusText.Text = "RBDhub could not confirm that the old connection is idle. Check again when its work is stopped.";
				return;
			}
			await Send("verify_idle_connection", new { deviceId = device, ownerId = owner });
		}
		catch
		{
			StatusText.Text = "RBDhub could not check the saved connection. Check your connection and try again.";
		}
		finally { ConnectionRepairButton.IsEnabled = true; }
	}

	/// <summary>
	/// Moves the window's content into the host window and returns it. This is allowed once, only
	/// with a host, and only before this window has loaded. The window's resources are merged into
	/// the view so that styles defined on the window still resolve. The child is started here
	/// because this window's Loaded handler normally starts it.
	/// </summary>
	public FrameworkElement EmbedIn(Window host)
	{
		if (nativeHost is null || embeddedOwner is not null || IsLoaded)
			throw new InvalidOperationException("The PC settings already have a host.");
		// Keep the full work surface as content of the single RBDapp window.
		// This is not device-console chrome and does not open a second product
		// window; disconnect uses Hide(), never Close(), in this host.
		var view = (FrameworkElement)Content;
		Content = null;
		view.Resources.MergedDictionaries.Add(Resources);
		embeddedOwner = host; embeddedView = view;
		AppHeading.Text = "Computer access";
		FooterNote.Text = "Manage this PC in RBDapp.";
		if (startBackend) backendRecovery.Start();
		return view;
	}

	/// <summary>
	/// Example: a hidden, paused worker with no attempt in flight returns true; the same worker
	/// returns false while visible, active or mid-approval. When embedded, visibility is taken from
	/// the moved view.
	/// </summary>
	public bool AllowsAppUpdate
	{
		get
		{
			// Only a hidden worker outside an approval attempt, in a state that
			// holds no running access, allows an update.
			var visible = embeddedView?.IsVisible ?? IsVisible;
			var updateSafe = !visible && !approvalAttemptInFlight;
			return updateSafe && connectionState is "paused" or "revoked" or "setup";
		}
	}

	/// <summary>
	/// Returns true at once when there is neither a child nor a sink. Otherwise the first call
	/// creates the receipt and sends quit, and later calls wait on the same receipt. The result is
	/// true after quit-ready, or false after a child exit or 12 seconds without an answer; after a
	/// timeout the receipt stays in place for a later call.
	/// </summary>
	public async Task<bool> PrepareForDesktopExitAsync()
	{
		if (backend is null && commandSink is null) return true;
		var receipt = desktopExitReceipt;
		if (receipt is null)
		{
			receipt = desktopExitReceipt = new(
				TaskCreationOptions.RunContinuationsAsynchronously);
			await Send("quit");
		}
		try { return await receipt.Task.WaitAsync(TimeSpan.FromSeconds(12)); }
		catch (TimeoutException)
		{
			StatusText.Text = "Waiting for the PC connection to finish stopping. RBDapp will stay open until it confirms.";
			return false;
		}
	}

	/// <summary>
	/// Setting quitting first lets Close get past the Closing handler, which would otherwise only
	/// hide the window; Closed then tears down the child.
	/// </summary>
	public void CloseFromApp()
	{
		quitting = true;
		Close();
	}
}
