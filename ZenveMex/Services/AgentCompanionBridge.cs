/*
 * Checks messages that a web page sends to the companion, and compares page URLs against the
 * configured agent and desktop targets. Parse accepts a message only when TrustedSurface puts the
 * sending URL and the current URL in the same surface class. The JSON must also be a short object
 * with exactly three properties: a fixed type, one of three actions and a canonical GUID.
 * SameDocumentFragment uses the same surface check to detect a navigation that changes only the
 * fragment.
 */
using System.Text.Json;
using ZenveMex.Settings;

namespace ZenveMex.Services;

public static class AgentCompanionBridge
{
    public static (string Identity, string Action)? Parse(LauncherConfig config, string source, string current, string json, bool closing = false)
    {
        // Input is turned away before parsing if the window is closing, if the two URLs are in
        // different surfaces, or if the text is over 300 characters, and each of these cases
        // returns null.
        if (closing || !TrustedSurface(config, source, current) || json.Length > 300) return null;
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // An extra property makes the count wrong, so the message is rejected. A missing
            // property, or a value that is not a string, makes GetProperty or GetString throw, and
            // the catch below turns that into null.
            if (root.ValueKind != JsonValueKind.Object || root.EnumerateObject().Count() != 3) return null;
            if (root.GetProperty("type").GetString() != "rbdagent.companion") return null;
            var action = root.GetProperty("action").GetString();
            var identity = root.GetProperty("id").GetString();
            // Formatting the parsed GUID back with "D" gives lowercase text, so an uppercase id
            // parses but fails the equality check and is rejected.
            return action is "open" or "ensure" or "capabilities" && Guid.TryParseExact(identity, "D", out var device) && device.ToString("D") == identity ? (identity, action) : null;
        }
        catch { return null; }
    }

    internal static bool SameDocumentFragment(LauncherConfig config, string current, string target)
    {
        // Returns true only when the URLs match exactly from scheme through query and differ in
        // fragment. For example, ".../agent#a" to ".../agent#b" is true, and two identical URLs
        // are false.
        return TrustedSurface(config, current, target) && Uri.TryCreate(current, UriKind.Absolute, out var source) &&
               Uri.TryCreate(target, UriKind.Absolute, out var next) && source.Fragment != next.Fragment &&
               string.Equals(source.GetLeftPart(UriPartial.Query), next.GetLeftPart(UriPartial.Query), StringComparison.Ordinal);
    }

    public static bool TrustedSurface(LauncherConfig config, string source, string current)
    {
        var agent = new Uri(AgentNavigation.Target(config, "agent"));
        var desk = new Uri(AgentNavigation.Target(config, "desktop"));
        string? Surface(string value)
        {
            // A URL must be absolute HTTPS with no user info, and its authority must equal the
            // agent target's. The desktop target's authority is never compared.
            if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps ||
                uri.UserInfo.Length != 0 || uri.Authority != agent.Authority) return null;
            if (uri.AbsolutePath == agent.AbsolutePath || uri.AbsolutePath == desk.AbsolutePath) return "configured";
            // For any other host, only the two configured paths are recognised; the fixed paths
            // below apply only when the agent target's host is rbdhub.com.
            if (agent.Authority != "rbdhub.com") return null;
            return (agent.AbsolutePath, uri.AbsolutePath) switch
            {
                (_, "/rbdcode/") => "code",
                (_, "/agent/apps/remote-desktop") => "remote-desktop",
                ("/agent/apps/agent-next", "/agent2/apps/agent-next" or "/agent2/go") => "alternate",
                ("/agent2/apps/agent-next", "/agent/apps/agent-next" or "/agent/go") => "alternate",
                _ => null
            };
        }
        // Both URLs must map to the same non-null class, so a "code" page paired with a
        // "configured" page returns false.
        return Surface(source) is { } trusted && trusted == Surface(current);
    }
}
