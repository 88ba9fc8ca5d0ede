using System.Diagnostics;

namespace ZenveMex.Services;

/// <summary>
/// Starts the programs the app opens for the user one at a time, and keeps no handle to them.
/// </summary>
internal static class UprisingProcessLaunchGate
{
    private static readonly object Gate = new();

    internal static void Start(ProcessStartInfo start)
    {
        lock (Gate)
        {
            using var process = Process.Start(start);
        }
    }
}
