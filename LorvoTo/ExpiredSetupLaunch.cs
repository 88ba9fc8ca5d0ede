/*
 * Accepts exactly one flag followed by a GUID in lowercase hyphenated D form, and passes that pair
 * on to at most one process start.
 */
using System.Diagnostics;

namespace LorvoTo;

/// <summary>Carries the expired-setup request for one device into a single launch.</summary>
public sealed class ExpiredSetupLaunch
{
    private const string Flag = "--finish-expired-setup";
    private string? deviceId;
    private ExpiredSetupLaunch(string deviceId) => this.deviceId = deviceId;

    public static ExpiredSetupLaunch? Parse(string[] args)
    {
        if (args.Length != 2 || args[0] != Flag ||
            !Guid.TryParseExact(args[1], "D", out Guid parsed) ||
            parsed.ToString("D") != args[1])
            return null;
        return new ExpiredSetupLaunch(args[1]);
    }

    public void AppendOnce(ProcessStartInfo start)
    {
        // Interlocked.Exchange takes and clears the id in one step, so only the first call, even
        // across threads, appends the arguments.
        string? carried = Interlocked.Exchange(ref deviceId, null);
        if (carried == null) return;
        start.ArgumentList.Add(Flag);
        start.ArgumentList.Add(carried);
    }
}
