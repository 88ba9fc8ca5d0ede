/*
 * Reads the Path variable from the process, user and machine scopes and returns them as JSON with
 * schema version 1. A scope whose read fails with a security, access or IO error is recorded as
 * empty and listed as unavailable. If the output would be too large, a small JSON object with a
 * reason replaces it rather than truncating it.
 */
namespace LorvoTo;

/// <summary>Captures the inherited process, user, and machine PATH sources.</summary>
internal static class CommandPathSources
{
    internal static string Capture(
        Func<EnvironmentVariableTarget, string?>? read = null)
    {
        read ??= target => Environment.GetEnvironmentVariable("Path", target);
        var sources = new List<object>();
        var unavailable = new List<string>();
        foreach (var (key, target) in new[]
        {
            ("process", EnvironmentVariableTarget.Process),
            ("user", EnvironmentVariableTarget.User),
            ("machine", EnvironmentVariableTarget.Machine)
        })
        {
            string value;
            try { value = read(target) ?? ""; }
            catch (Exception ex) when (
                ex is System.Security.SecurityException or
                UnauthorizedAccessException or System.IO.IOException)
            { value = ""; unavailable.Add(key); }
            // A single value over 32,766 characters or containing a NUL ends the capture with the
            // source_limit result, which discards the scopes already read.
            if (value.Length > 32_766 || value.Contains('\0'))
            {
                return System.Text.Json.JsonSerializer.Serialize(new {
                    schemaVersion = 1, unavailable = true, reason = "source_limit" });
            }
            sources.Add(new { source = key, value });
        }
        var json = System.Text.Json.JsonSerializer.Serialize(new {
            schemaVersion = 1, sources, unavailable });
        return json.Length <= 30_000 ? json
            : System.Text.Json.JsonSerializer.Serialize(new {
                schemaVersion = 1, unavailable = true, reason = "carrier_limit" });
    }
}
