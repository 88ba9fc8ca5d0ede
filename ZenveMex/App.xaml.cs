using System;
using System.Linq;
using System.Threading;
using System.Windows;
using ZenveMex.Services;

namespace ZenveMex;

public partial class App : Application
{
    private const string MutexName = @"Local\RBDapp.ZenveMex";
    private const string ShowEventName = @"Local\RBDapp.ZenveMex.Show";

    private static Mutex? _instanceMutex;
    private static EventWaitHandle? _showEvent;

    public App()
    {
        // Set in the constructor, before any Windows Forms window such as the tray icon exists,
        // since the mode cannot be set later.
        System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.PerMonitorV2);
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Relaunched to apply system changes from the given folder: apply
        // them, then close. No window or instance is involved.
        if (e.Args.Length == 2 && e.Args[0] == "--telbetec-system-changes")
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // The result of RunAsync becomes the process exit code.
            Shutdown(await Services.SystemChangesHost.RunAsync(e.Args[1]));
            return;
        }

        var launchedForTray = e.Args.Any(a =>
            string.Equals(a, "--tray", StringComparison.OrdinalIgnoreCase));

        // A tray launch never brings an already running instance forward.
        var owner = AcquireInstance(revealExisting: !launchedForTray);
        if (!owner)
        {
            // Another instance is already running. A plain (visible) launch
            // reveals it — this also covers the user clicking the executable
            // again while RBDapp lives in the tray.
            Shutdown();
            return;
        }

        TrayStartup.EnsureRegistered();

        var window = new MainWindow();
        if (launchedForTray)
        {
            window.StartInTray();
        }
        else
        {
            window.Show();
        }

        // A second launch reveals this instance through an event rather than a
        // command line: the command line reaches only the first instance.
        var watcher = new Thread(WaitForShow)
        {
            IsBackground = true,
            Name = "RBDapp show",
        };
        watcher.Start();
    }

    /// <summary>
    /// Lets the main window close when the session ends — a shutdown or a
    /// restart, which never go through one of our exit paths.
    /// </summary>
    protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        // The shutdown closes every window, including a tray-hidden one.
        if (MainWindow is MainWindow { } main)
        {
            main.AllowExit();
        }

        base.OnSessionEnding(e);
    }

    private static bool AcquireInstance(bool revealExisting)
    {
        bool created;

        try
        {
            // Kept in a static field so the handle stays open for the process lifetime; once it
            // closes, the name is free and a new launch becomes the owner.
            _instanceMutex = new Mutex(initiallyOwned: true, MutexName, out created);
        }
        catch (AbandonedMutexException)
        {
            // The previous owner died without releasing; ownership is ours now.
            created = true;
        }

        if (created)
        {
            // Only the owner creates the event. Auto-reset means each Set wakes the watcher once,
            // so every second launch reveals the window once.
            _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
            return true;
        }

        if (!revealExisting)
        {
            // A tray launch leaves the running instance as it is.
            return false;
        }

        // The running instance may not have created its show event yet, so
        // signalling it is retried for a short while.
        for (var i = 0; i < 20; i++)
        {
            try
            {
                using var owner = EventWaitHandle.OpenExisting(ShowEventName);
                owner.Set();

                return false;
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                Thread.Sleep(50);
            }
        }

        return false;
    }

    /// <summary>
    /// Waits for a second launch to signal, and reveals this instance each
    /// time — whether its window is up or hidden in the tray.
    /// </summary>
    private static void WaitForShow()
    {
        var showEvent = _showEvent;
        if (showEvent is null)
        {
            return;
        }

        try
        {
            while (showEvent.WaitOne())
            {
                if (Current is not { } application ||
                    application.Dispatcher.HasShutdownStarted)
                {
                    return;
                }

                // Windows belong to the UI thread, so the reveal is posted to its dispatcher
                // rather than run here.
                application.Dispatcher.BeginInvoke(() =>
                    (Current?.MainWindow as MainWindow)?.OpenFromWindows());
            }
        }
        catch (ObjectDisposedException)
        {
            // The event was disposed at shutdown.
        }
    }
}
