using System.Security;
using Microsoft.Win32;

namespace ZenveMex;

/// <summary>Starts RBDapp in the tray when the user signs in to Windows.</summary>
internal static class TrayStartup
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run", ValueName = "RBDapp";

    internal static void EnsureRegistered()
    {
        if (Environment.ProcessPath is not { } exe) return;
        var command = "\"" + exe + "\" --tray";
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (key.GetValue(ValueName) as string != command) key.SetValue(ValueName, command);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or SecurityException)
        {
            // Starting with Windows is a convenience; the app runs without it.
        }
    }
}
