/*
 * Runs the companion as one instance: a later launch passes its background and from-app flags to
 * the running primary and exits, while the primary builds the window and then listens for later
 * launches.
 */
using System.Windows;

namespace LorvoTo
{
    internal static class Entry
    {
        [STAThread]
        private static void Main(string[] args)
        {
            bool background = args.Contains("--background");
            bool fromApp = args.Contains("--from-app");
            using CompanionInstance instance = new("Local\\RBDagent.Companion");
            if (!instance.IsPrimary) { instance.NotifyExisting(background, fromApp); return; }
            Application app = new();
            MainWindow window = new(startBackend: true, startHidden: background || fromApp,
                expiredSetup: ExpiredSetupLaunch.Parse(args));
            if (fromApp) window.RevealConnection(true);
            instance.Listen(attention =>
                app.Dispatcher.BeginInvoke(() => window.RevealConnection(attention)));
            app.Run(window);
        }
    }
}
