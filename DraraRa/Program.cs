/*
 * Runs a line-based JSON request loop on standard input and writes one JSON reply per line,
 * carrying the request id and either a value or an error code. Each request is dispatched by its
 * operation name to window inspection, session and boot reporting, data protection,
 * private-directory setup, file locking, or consent-checked file operations. Path arguments are
 * first normalized by ValidPath, then checked against private, denied or granted roots, and held
 * open through PathGuard handles while the operation works on them. The static state is shared
 * across requests: window sentinels, held lock streams, the directory pager and the pairing-lock
 * flag. Main's finally block releases that state when input ends.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

namespace DraraRa;

internal static class Program
{
    /// <summary>
    /// Unique per process run, so the windowInstance strings built from it differ between runs even
    /// when the sequence numbers repeat.
    /// </summary>
    private static readonly string PropertyName = "RBDagent.Window." + Guid.NewGuid().ToString("N");
    /// <summary>
    /// Maps each window handle to the sentinel value this process last stored under PropertyName;
    /// Inspect compares against it and Main's cleanup uses it.
    /// </summary>
    private static readonly Dictionary<nint, nint> Windows = new();
    /// <summary>
    /// Streams opened by Lock stay here so their handles remain open until Main's finally disposes
    /// them.
    /// </summary>
    private static readonly List<FileStream> Locks = new();
    private static readonly DirectoryPages DirectoryPaging = new(null, true);
    private static readonly JsonSerializerOptions Json = new()
    { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    /// <summary>
    /// Set only by Lock for companion.lock under DRARARA_PRIVATE_ROOT; until then the
    /// verify_read_stop_owner case never matches and the request falls to
    /// unsupported_native_operation.
    /// </summary>
    private static bool HasPairingLock;
    /// <summary>
    /// Incremented before use, so the first sentinel is 1 and zero, which GetPropW returns for a
    /// missing property, is never stored.
    /// </summary>
    private static long WindowSequence;
    private static int Main()
    {
        // Exit codes are 2 off Windows, 3 for a failure outside the per-request handler, and 0
        // when input ends cleanly.
        if (!OperatingSystem.IsWindows()) return 2;
        Native.SetProcessDpiAwarenessContext(-4);
        // The decoder throws on invalid UTF-8; reading happens in the loop condition, outside the
        // per-request catch, so such input ends the process with code 3.
        Console.InputEncoding = new UTF8Encoding(false, true);
        Console.OutputEncoding = new UTF8Encoding(false);
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            bool groupMember = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            // Thrown inside the outer try, so an Administrators-role identity gets exit code 3
            // before any request is read; finally still runs.
            if (groupMember) throw new GuardFault("elevated_not_supported");
            for (string? request; (request = ReadBoundedLine()) is not null;)
            {
                // Stays 0 when parsing fails before the id is read, so error replies to malformed
                // lines carry id 0.
                long id = 0;
                try
                {
                    // MaxDepth 16 caps nesting; a root that is not an object makes AsObject throw
                    // and yields an error reply rather than ending the loop.
                    var message = JsonNode.Parse(request, default(JsonNodeOptions?), new JsonDocumentOptions { MaxDepth = 16 })!.AsObject();
                    id = message["id"]!.GetValue<long>();
                    string op = message["operation"]!.GetValue<string>();
                    var args = message["args"]?.AsObject() ?? new JsonObject();
                    object? value = Dispatch(op, args);
                    Console.WriteLine(JsonSerializer.Serialize(new { id, ok = true, value }, Json));
                }
                catch (Exception exception)
                {
                    // Only GuardFault codes reach the caller; any other exception, such as a
                    // missing required field hit by a null-forgiving read, is reported as
                    // native_boundary_failed.
                    Console.WriteLine(JsonSerializer.Serialize(new { id, ok = false, error = exception is GuardFault fault ? fault.Code : "native_boundary_failed" }, Json));
                }
            }
            return 0;
        }
        catch
        {
            return 3;
        }
        finally
        {
            DirectoryPaging.Dispose();
            DesktopInputEpoch.Close();
            Recovery.Close();
            foreach (var (window, sentinel) in Windows)
                if (Native.GetPropW(window, PropertyName) == sentinel) Native.RemovePropW(window, PropertyName);
            foreach (var stream in Locks) stream.Dispose();
        }
    }

    private static string? ReadBoundedLine()
    {
        // Counted in UTF-16 characters, not bytes.
        const int maxRequestLength = 1048576;
        var line = new StringBuilder();
        while (true)
        {
            int value = Console.Read();
            if (value < 0)
            {
                // A final line with no newline is rejected; since this throws from the loop
                // condition, it ends the process with code 3.
                if (line.Length != 0) throw new GuardFault("truncated_request");
                return null;
            }
            // A carriage return before the newline stays in the line; JSON parsing treats it as
            // trailing whitespace.
            if (value == '\n') return line.ToString();
            // Checked before appending, so exactly 1048576 characters are accepted and one more is
            // rejected, also ending the process.
            if (line.Length >= maxRequestLength) throw new GuardFault("request_too_large");
            line.Append((char)value);
        }
    }

    /// <summary>
    /// Each case reads its own fields from args; a required field that is absent dereferences null
    /// and surfaces as native_boundary_failed. The returned object becomes the reply's value.
    /// </summary>
    private static object? Dispatch(string operation, JsonObject args) => operation switch
    {
        "capabilities" => new { version = 1, typedFilesystem = true },
        "file_list_page" => DirectoryPaging.Read(args, args["pagingScope"]!.AsObject(), args["pagingActionId"]!.GetValue<string>(), default),
        "file_list_close" => CloseDirectoryPage(args),
        "environment" => EnvironmentInfo(),
        "boot_snapshot" => BootSnapshot(),
        "verify_read_stop_owner" when HasPairingLock => ReadStopOwner.Verify(args),
        "inspect" => Inspect(new nint(args["hwnd"]!.GetValue<long>()), allowMinimized: args["allowMinimized"]?.GetValue<bool>() ?? false),
        "terminal_recipe" or "file_list" or "file_read" or "file_write" or "ensure_workspace" => FileOperation(operation, args),
        "protect" => new { value = Convert.ToBase64String(Native.Protect(Encoding.UTF8.GetBytes(args["value"]!.GetValue<string>()), false)) },
        "unprotect" => new
        {
            value = Encoding.UTF8.GetString(Native.Protect(Convert.FromBase64String(args["protectedValue"]!.GetValue<string>()), true)),
        },
        "private_directory" => PrivateDirectory(args["path"]!.GetValue<string>()),
        "lock" => Lock(args["path"]!.GetValue<string>()),
 "recovery_begin" => Recovery.Begin(args),
 "recovery_export" => Recovery.Export(args),
 "recovery_end" => Recovery.End(args),
        _ => throw new GuardFault("unsupported_native_operation"),
    };
    /// <summary>
    /// Reports consumed only after Close returns without throwing.
    /// </summary>
    private static object? CloseDirectoryPage(JsonObject args) { DirectoryPaging.Close(args, args["pagingScope"]!.AsObject()); return new { consumed = true }; }

    /// <summary>
    /// Opens or creates a file inside private state with a zero share argument and keeps its stream
    /// in Locks, so the handle is held until the process exits.
    /// </summary>
    private static object Lock(string path)
    {
        const uint openAlways = 4;
        path = PrivatePath(path);
        // includeLeaf false guards only the ancestors, because the lock file itself may not exist
        // yet.
        using (new PathGuard(path, false))
        {
            var handle = Native.OpenFile(path, Native.GenericRead | Native.GenericWrite, 0, openAlways, Native.OpenReparsePoint);
            try
            {
                Native.AssertFile(handle, path, false);
                var stream = new FileStream(handle, FileAccess.ReadWrite);
                try { Locks.Add(stream); }
                catch { stream.Dispose(); throw; }
                string? configured = Environment.GetEnvironmentVariable("DRARARA_PRIVATE_ROOT");
                // Both sides go through ValidPath and are compared case-insensitively, so only the
                // configured root's companion.lock sets HasPairingLock.
                if (configured is not null && string.Equals(path, Path.Combine(ValidPath(configured), "companion.lock"),
                    StringComparison.OrdinalIgnoreCase))
                    HasPairingLock = true;
            }
            catch { handle.Dispose(); throw; }
        }
        return new { locked = true };
    }

    /// <summary>
    /// Without DRARARA_PRIVATE_ROOT the root is LocalApplicationData\RBDagentCompanion; a path
    /// equal to the root counts as inside it.
    /// </summary>
    internal static string PrivatePath(string path)
    {
        path = ValidPath(path);
        string root = ValidPath(Environment.GetEnvironmentVariable("DRARARA_PRIVATE_ROOT") ??
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RBDagentCompanion"));
        if (!InRoot(path, root)) throw new GuardFault("outside_private_state");
        return path;
    }

    internal static object PrivateDirectory(string path)
    {
        path = PrivatePath(path);
        string root = ValidPath(Environment.GetEnvironmentVariable("DRARARA_PRIVATE_ROOT") ??
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RBDagentCompanion"));
        return RestrictedDirectory(path, root);
    }

    /// <summary>
    /// Unlike PrivatePath, this location ignores DRARARA_PRIVATE_ROOT.
    /// </summary>
    internal static string DesktopAuthorityRoot() => Path.Combine(Native.LocalAppData(), "RBDagentCompanion", "DesktopAuthority");

    internal static void CreateDesktopAuthorityDirectory()
    {
        string path = DesktopAuthorityRoot();
        // With the parent as root, RBDagentCompanion and DesktopAuthority may be created, but
        // LocalAppData and everything above it must already exist.
        RestrictedDirectory(path, Path.GetDirectoryName(path)!);
    }

    /// <summary>
    /// Walks down from the drive root, creating only components that lie inside root, then replaces
    /// the target's ACL. For example, with root C:\A\B and path C:\A\B\C, C:\A must exist, while B
    /// and C are created if missing.
    /// </summary>
    internal static object RestrictedDirectory(string path, string root)
    {
        path = ValidPath(path);
        root = ValidPath(root);
        if (!InRoot(path, root)) throw new GuardFault("outside_private_state");
        // ValidPath guarantees a drive letter, colon and backslash, so the first three characters
        // are the drive root such as C:\.
        string current = path[..3];
        foreach (string part in path[3..].Split('\\', StringSplitOptions.RemoveEmptyEntries))
        {
            // Each step holds handles on the parent chain before the child is checked or created.
            using (new PathGuard(current, true))
            {
                current = Path.Combine(current, part);
                if (!Directory.Exists(current))
                {
                    if (!InRoot(current, root)) throw new GuardFault("private_parent_missing");
                    Directory.CreateDirectory(current);
                }
                // Re-opens the chain including the new component to check it right after creation,
                // then releases it at the end of the block.
                using var ancestor = new PathGuard(current, true);
            }
        }
        using var guard = new PathGuard(path, true);
        var directory = new DirectoryInfo(path);
        var security = new DirectorySecurity();
        // Blocks inherited rules and discards existing inherited ones, so only the two explicit
        // rules below remain.
        security.SetAccessRuleProtection(true, false);
        using var identity = WindowsIdentity.GetCurrent();
        var owner = identity.User!;
        security.SetOwner(owner);
        // The current user and LocalSystem each get full control, inherited by subdirectories and
        // files.
        foreach (var sid in new[] { owner, new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null) })
            security.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        directory.SetAccessControl(security);
        return new { @private = true };
    }

    /// <summary>
    /// interactive is true only when all of these hold: session id above 0, input desktop named
    /// Default, this thread's desktop having that same name, an active session, the -4 DPI context,
    /// and a matching shell.
    /// </summary>
    internal static object EnvironmentInfo()
    {
        int session = Process.GetCurrentProcess().SessionId;
        string input = InputDesktop(), identity = Native.TokenIdentity();
        // The scope is a SHA-256 hex of identity, session and desktop, so it changes when any of
        // the three changes.
        string scope = Hash(Encoding.UTF8.GetBytes(identity + ":" + session + ":" + input));
        nint threadDesktop = Native.GetThreadDesktop(Native.GetCurrentThreadId());
        // 256 UTF-16 characters match the 512-byte buffer size passed to the call.
        var name = new StringBuilder(256);
        bool processDesktop = Native.GetUserObjectInformationW(threadDesktop, Native.UoiName, name, 512, out _) && name.ToString() == input;
        bool dpiAware = Native.AreDpiAwarenessContextsEqual(Native.GetThreadDpiAwarenessContext(), -4);
        bool active = Native.SessionActive(session), shell = Native.MatchesInteractiveShell(session, identity);
        return new
        {
            interactive = session > 0 && input == "Default" && processDesktop && active && dpiAware && shell,
            interactiveSession = scope, sessionId = session, engine = "win32", admin = false, session = active,
            dpiAware, shellMatches = shell, platform = Environment.OSVersion.VersionString,
        };
    }

    private static object BootSnapshot()
    {
        // Serializes with default options, whose property names match the anonymous type's, so
        // interactive and interactiveSession can be read back.
        var environment = JsonSerializer.SerializeToNode(EnvironmentInfo())!.AsObject();
        if (environment["interactive"]?.GetValue<bool>() != true)
            throw new GuardFault("interactive_session_required");
        ulong uptime = Native.GetTickCount64();
        // The same uptime value feeds ReadStartups and is returned as uptimeMs, so both describe
        // one moment.
        var (first, repeated) = BootIdentity.ReadStartups(uptime);
        return new
        {
            ok = true,
            session = environment["interactiveSession"]!.GetValue<string>(),
            bootEnvironmentId = BootIdentity.ReadEnvironmentId(),
            bootStartupRealtimeNs = first,
            startupRealtimeNs = repeated,
            uptimeMs = uptime,
            keysUp = Native.KeysUp(),
        };
    }

    private static string InputDesktop()
    {
        nint desktop = Native.OpenInputDesktop(0, false, Native.DesktopReadObjects);
        // unavailable never equals Default, so a desktop that cannot be opened or named makes
        // EnvironmentInfo report non-interactive.
        if (desktop == 0) return "unavailable";
        try
        {
            var name = new StringBuilder(256);
            return Native.GetUserObjectInformationW(desktop, Native.UoiName, name, 512, out _) ? name.ToString() : "unavailable";
        }
        finally { Native.CloseDesktop(desktop); }
    }

    /// <summary>
    /// Record value equality lets Inspect detect a change in any of the four fields with one
    /// comparison.
    /// </summary>
    internal sealed record WindowAccess(bool Enabled, long OwnerHwnd, long RootHwnd, long BlockingPopupHwnd);

    /// <summary>
    /// Takes a snapshot of one window, then re-reads its state after all the measurements and
    /// throws if anything moved. A blocking popup is inspected recursively one level deep, with
    /// includeOwnedPopup false.
    /// </summary>
    private static object Inspect(nint hwnd, bool includeOwnedPopup = true, bool allowMinimized = false)
    {
        var environment = JsonSerializer.SerializeToElement(EnvironmentInfo(), Json);
        if (!environment.GetProperty("interactive").GetBoolean() || !Native.IsWindow(hwnd) || !Native.IsWindowVisible(hwnd) ||
            Native.WindowCloaked(hwnd) != 0)
            throw new GuardFault("desktop_unavailable");
        bool minimized = Native.IsIconic(hwnd);
        if (minimized && !allowMinimized) throw new GuardFault("window_minimized");
        Native.GetWindowThreadProcessId(hwnd, out uint pid);
        using var process = Process.GetProcessById((int)pid);
        if (process.SessionId != Process.GetCurrentProcess().SessionId) throw new GuardFault("wrong_windows_session");
        // The UTF-16 start time ticks pair with the pid, so a reused pid from a different process
        // gives a different processCreated.
        string created = process.StartTime.ToUniversalTime().Ticks.ToString();
        nint existing = Native.GetPropW(hwnd, PropertyName);
        // A new sentinel is stamped when the window is unknown, its property is missing, or the
        // property differs from the recorded value.
        if (!Windows.TryGetValue(hwnd, out nint generation) || existing == 0 || existing != generation)
        {
            existing = new nint(WindowSequence += 1);
            if (!Native.SetPropW(hwnd, PropertyName, existing)) throw new GuardFault("window_identity_unavailable");
            Windows[hwnd] = existing;
        }
        if (!Native.GetWindowRect(hwnd, out Native.Rect rect)) throw new GuardFault("window_geometry_unavailable");
        long epoch = Native.InputEpoch();
        var monitors = new List<object>();
        // Returning false from the callback stops enumeration early.
        Native.MonitorProc collect = (monitor, _, _, _) =>
        {
            var info = new Native.MonitorInfo { Size = (uint)Marshal.SizeOf<Native.MonitorInfo>() };
            if (!Native.GetMonitorInfoW(monitor, ref info)) return false;
            monitors.Add(new { id = monitor.ToInt64(), geometry = info.Monitor, work = info.Work, flags = info.Flags });
            return true;
        };
        if (!Native.EnumDisplayMonitors(0, 0, collect, 0)) throw new GuardFault("display_identity_unavailable");
        var accessibility = ReadWindowAccess(hwnd);
        JsonElement? owned = null;
        // Only a popup that passed ReadWindowAccess's checks is non-zero here.
        if (includeOwnedPopup && accessibility.BlockingPopupHwnd != 0)
        {
            nint popup = new nint(accessibility.BlockingPopupHwnd);
            var document = JsonSerializer.SerializeToElement(Inspect(popup, false), Json);
            // The popup must belong to the same process and start time, be owned by this window,
            // be its own root, be enabled, and not itself be blocked.
            if (document.GetProperty("pid").GetUInt32() != pid ||
                document.GetProperty("processCreated").GetString() != created ||
                document.GetProperty("ownerHwnd").GetInt64() != hwnd.ToInt64() ||
                document.GetProperty("rootHwnd").GetInt64() != popup.ToInt64() ||
                !document.GetProperty("enabled").GetBoolean() ||
                document.GetProperty("blockingPopupHwnd").GetInt64() != 0)
                throw new GuardFault("window_changed_during_observation");
            owned = document;
        }
        // Second reading after all measurements; any difference from the first means the window
        // changed while it was observed.
        Native.GetWindowThreadProcessId(hwnd, out uint pidAfter);
        if (pidAfter != pid || !Native.IsWindow(hwnd) || !Native.IsWindowVisible(hwnd) ||
            Native.IsIconic(hwnd) != minimized || Native.WindowCloaked(hwnd) != 0 || Native.GetPropW(hwnd, PropertyName) != existing ||
            ReadWindowAccess(hwnd) != accessibility)
            throw new GuardFault("window_changed_during_observation");
        // The popup's own sentinel is re-read to confirm it is still the same instance the nested
        // Inspect saw.
        if (owned is { } popupAfter && $"{PropertyName}:{Native.GetPropW(new nint(accessibility.BlockingPopupHwnd), PropertyName).ToInt64()}" !=
            popupAfter.GetProperty("windowInstance").GetString()) throw new GuardFault("window_changed_during_observation");
        return new
        {
            ok = true, interactiveSession = environment.GetProperty("interactiveSession").GetString(),
            hwnd = hwnd.ToInt64(), pid, processCreated = created, windowInstance = $"{PropertyName}:{existing.ToInt64()}",
            rect = new { x = rect.Left, y = rect.Top, width = rect.Right - rect.Left, height = rect.Bottom - rect.Top },
            dpi = Native.GetDpiForWindow(hwnd),
            monitorLayout = Hash(JsonSerializer.SerializeToUtf8Bytes(monitors, new JsonSerializerOptions { IncludeFields = true })),
            foregroundHwnd = Native.GetForegroundWindow().ToInt64(), epoch, keysUp = Native.KeysUp(), enabled = accessibility.Enabled,
            visible = true, minimized, ownerHwnd = accessibility.OwnerHwnd, rootHwnd = accessibility.RootHwnd,
            blockingPopupHwnd = accessibility.BlockingPopupHwnd, ownedPopup = owned,
        };
    }

    /// <summary>
    /// The popup is looked up only for a disabled window, and it is discarded unless it is a
    /// distinct, visible, enabled, uncloaked, non-minimized top-level window owned by hwnd in the
    /// same process.
    /// </summary>
    internal static WindowAccess ReadWindowAccess(nint hwnd)
    {
        // Passed to GetWindow to request an enabled popup owned by the window.
        const uint enabledPopup = 6;
        bool enabled = Native.IsWindowEnabled(hwnd);
        nint popup = enabled ? 0 : Native.GetWindow(hwnd, enabledPopup);
        if (popup != 0)
        {
            Native.GetWindowThreadProcessId(hwnd, out uint ownerPid);
            Native.GetWindowThreadProcessId(popup, out uint popupPid);
            if (popup == hwnd || ownerPid == 0 || popupPid != ownerPid || Native.GetWindow(popup, Native.GwOwner) != hwnd ||
                Native.GetAncestor(popup, Native.GaRoot) != popup || !Native.IsWindow(popup) || !Native.IsWindowVisible(popup) ||
                Native.IsIconic(popup) || Native.WindowCloaked(popup) != 0 || !Native.IsWindowEnabled(popup)) popup = 0;
        }
        nint owner = Native.GetWindow(hwnd, Native.GwOwner); nint root = Native.GetAncestor(hwnd, Native.GaRoot);
        return new(enabled, owner.ToInt64(), root.ToInt64(), popup.ToInt64());
    }

    /// <summary>
    /// Produces 64 lowercase hex characters, the same form that expectedSha256 must match.
    /// </summary>
    internal static string Hash(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    /// <summary>
    /// Denials are checked first, case-insensitively, then the grant mode. A folders grant needs a
    /// root containing the path; any other mode value is rejected. The read or write flag must be
    /// exactly true.
    /// </summary>
    internal static string AuthorizedFilePath(JsonObject args, bool writing)
    {
        var grant = args["consent"]!.AsObject()["files"]!.AsObject();
        string path = ValidPath(args["path"]!.GetValue<string>());
        // The companion's own DesktopAuthority and Recovery roots are refused whatever the grant
        // says.
        if (InDeniedRoot(path, DesktopAuthorityRoot()) || InDeniedRoot(path, Recovery.Root()))
            throw new GuardFault("companion_state_protected");
        if (args["denyRoots"]!.AsArray().Select(item => ValidPath(item!.GetValue<string>())).ToArray()
            is var deniedRoots && deniedRoots.Any(root => InDeniedRoot(path, root))) throw new GuardFault("companion_state_protected");
        var roots = grant["roots"]!.AsArray().Select(item => ValidPath(item!.GetValue<string>())).ToArray();
        switch (grant["mode"]!.GetValue<string>())
        {
            case "all-drives": break;
            case "folders" when roots.Any(root => InRoot(path, root)): break;
            default: throw new GuardFault("path_outside_grant");
        }
        if (grant[writing ? "write" : "read"]?.GetValue<bool>() != true) throw new GuardFault("file_permission_denied");
        return path;
    }

    private static object FileOperation(string operation, JsonObject args)
    {
        const uint createNew = 1;
        var consent = args["consent"]!.AsObject();
        var grant = consent["files"]!.AsObject();
        // ensure_workspace counts as a write, so it needs the write flag.
        bool writing = operation is "file_write" or "ensure_workspace";
        string path = AuthorizedFilePath(args, writing);
        var roots = grant["roots"]!.AsArray().Select(item => ValidPath(item!.GetValue<string>())).ToArray();
        string mode = grant["mode"]!.GetValue<string>();
        if (operation == "ensure_workspace")
        {
            // The destination itself is authorized. Each newly materialized component is
            // checked before ``CreateDirectory`` and then checked again before its cwd
            // handle is opened; unrelated parents may not be silently created.
            string current = path[..3];
            foreach (string part in path[3..].Split('\\', StringSplitOptions.RemoveEmptyEntries))
            {
                using (new PathGuard(current, true))
                {
                    current = Path.Combine(current, part);
                    if (!Directory.Exists(current))
                    {
                        // In all-drives mode any missing component may be created.
                        if (mode != "all-drives" && !roots.Any(root => InRoot(current, root)))
                            throw new GuardFault("workspace_parent_missing");
                        Directory.CreateDirectory(current);
                    }
                    using var checkedLevel = new PathGuard(current, true);
                }
            }
            return new { created = true };
        }
        // The terminal mode must be recipes or full and must list the recipe. list-files and
        // sha256-file are rerouted to file operations on the same path, and system-info returns OS
        // details.
        if (operation == "terminal_recipe")
        {
            var terminal = consent["terminal"]!.AsObject();
            string recipe = args["recipe"]!.GetValue<string>();
            if (!new[] { "recipes", "full" }.Contains(terminal["mode"]!.GetValue<string>()) ||
                !terminal["recipes"]!.AsArray().Any(item => item!.GetValue<string>() == recipe)) throw new GuardFault("recipe_not_approved");
            if (!new[] { "system-info", "list-files", "sha256-file" }.Contains(recipe))
                throw new GuardFault("unsupported_recipe");
            if (recipe == "list-files") operation = "file_list";
            else if (recipe == "sha256-file") operation = "file_hash";
            else
            {
                // The guard opens every component including the path itself, so a path that cannot
                // be opened fails the recipe.
                using var cwd = new PathGuard(path, true);
                return new { cwd = Environment.OSVersion.VersionString, shell = RuntimeInformation.OSArchitecture.ToString(),
                    output = true, truncated = false };
            }
        }
        bool list = operation == "file_list";
        // Strict encoding throws on unpaired surrogates; the byte limit is 262144, which is 256
        // KiB.
        byte[]? replacement = writing ? new UTF8Encoding(false, true).GetBytes(args["text"]!.GetValue<string>()) : null;
        if (replacement is not null && replacement.Length > 262144) throw new GuardFault("file_too_large");
        // Obtained before the file is opened; only writes take part in recovery.
        var rollback = writing ? Recovery.Execution(args, path) : null;
        // Listing guards the directory itself, while file operations guard only the ancestors,
        // since the leaf is opened separately below.
        using var ancestors = new PathGuard(path, list);
        if (list)
        {
            // Returns at most 501 entries, each read its attributes twice.
            return new { entries = Directory.EnumerateFileSystemEntries(path).Take(501).Select(entry => new
            {
                name = Path.GetFileName(entry), directory = (File.GetAttributes(entry) & FileAttributes.Directory) != 0,
                reparse = (File.GetAttributes(entry) & FileAttributes.ReparsePoint) != 0,
            }).ToArray() };
        }
        string? expected = args["expectedSha256"]?.GetValue<string>();
        // A write without an expected hash uses createNew and fails if the file exists; a write
        // with a hash, and every read, requires an existing file.
        uint disposition = writing && expected is null ? createNew : Native.OpenExisting;
        using var handle = Native.OpenFile(path, writing ? Native.GenericRead | Native.GenericWrite : Native.GenericRead, 0, disposition, Native.OpenReparsePoint);
        Native.AssertFile(handle, path, false);
        using var stream = new FileStream(handle, writing ? FileAccess.ReadWrite : FileAccess.Read);
        if (operation == "file_hash")
        {
            // Hashing allows up to 1073741824 bytes, 1 GiB, far above the 256 KiB read and write
            // limit.
            if (stream.Length > 1073741824) throw new GuardFault("file_too_large");
            return new { size = stream.Length, sha256 = Convert.ToHexStringLower(SHA256.HashData(stream)) };
        }
        if (stream.Length > 262144) throw new GuardFault("file_too_large");
        if (writing)
        {
            byte[] bytes = replacement!;
            byte[]? current = expected is null ? null : ReadAll(stream);
            try
            {
                // The hash must be 64 lowercase hex characters; uppercase or malformed input is
                // reported as file_changed, just like a mismatch.
                if (expected is not null && (!Regex.IsMatch(expected, "^[a-f0-9]{64}$") || Hash(current!) != expected))
                    throw new GuardFault("file_changed");
                // Publish rollback state only after the optimistic precondition has passed.
                using var preserved = current is null ? null : Recovery.Preserve(rollback, path, handle, current, bytes);
                Recovery.Permit(rollback);
                stream.Position = 0;
                // Truncation is needed only when old content existed; a file opened with createNew
                // starts empty.
                if (current is not null) stream.SetLength(0);
                stream.Write(bytes);
                // Flush(true) asks the OS to write the data through to disk before the reply is
                // sent.
                stream.Flush(true);
            }
            finally { if (current is not null) CryptographicOperations.ZeroMemory(current); }
            return new { bytes = bytes.Length, sha256 = Hash(bytes) };
        }
        byte[] content = ReadAll(stream);
        // Strict decoding throws on invalid UTF-8, which reaches the caller as
        // native_boundary_failed.
        return new { text = new UTF8Encoding(false, true).GetString(content), bytes = content.Length, sha256 = Hash(content) };
    }

    /// <summary>
    /// Copies from position 0 whatever the current position, and checks the limit after copying.
    /// </summary>
    private static byte[] ReadAll(FileStream stream)
    {
        stream.Position = 0;
        using var output = new MemoryStream();
        stream.CopyTo(output);
        if (output.Length > 262144) throw new GuardFault("file_too_large");
        return output.ToArray();
    }

    /// <summary>
    /// Holds open handles on the drive root and on each component down to the parent or leaf for as
    /// long as the guard lives. A failure during construction releases the handles opened so far.
    /// </summary>
    internal sealed class PathGuard : IDisposable
    {
        private readonly List<SafeFileHandle> held = new();
        internal PathGuard(string path, bool includeLeaf)
        {
            try
            {
                string parent = includeLeaf ? path : Path.GetDirectoryName(path)!;
                string[] parts = parent[3..].Split('\\', StringSplitOptions.RemoveEmptyEntries);
                string current = parent[..3];
                Open(current);
                foreach (string part in parts) Open(current = Path.Combine(current, part));
            }
            catch { Dispose(); throw; }
        }

        private void Open(string path)
        {
            // Zero access with shared read and write keeps the handles from blocking others' reads
            // and writes; FileFlagBackupSemantics is what Win32 needs to open a directory handle.
            var handle = Native.OpenFile(path, 0, Native.ShareRead | Native.ShareWrite,
                Native.OpenExisting, Native.OpenReparsePoint | Native.FileFlagBackupSemantics);
            // The handle is added before the check, so if the check fails the constructor's
            // Dispose covers it as well as its siblings.
            try { held.Add(handle); Native.AssertFile(handle, path, true); }
            catch { handle.Dispose(); throw; }
        }

        public void Dispose() { foreach (var handle in held) handle.Dispose(); }
    }

    /// <summary>
    /// Trims trailing backslashes and uppercases the drive letter: c:\Data\ becomes C:\Data, and
    /// C:\ becomes C:.
    /// </summary>
    internal static string PathKey(string path)
    {
        path = path.TrimEnd('\\');
        return path.Length >= 2 && path[1] == ':' ? char.ToUpperInvariant(path[0]) + path[1..] : path;
    }

    private static bool InRoot(string path, string root)
    {
        path = PathKey(path);
        root = PathKey(root);
        // Requires an exact match or a prefix followed by a separator, so C:\Data contains
        // C:\Data\x but not C:\DataX; the case of everything after the drive letter must match.
        return string.Equals(path, root, StringComparison.Ordinal) || path.StartsWith(root + "\\", StringComparison.Ordinal);
    }

    /// <summary>
    /// The same test made case-insensitive, so a denied root matches whatever casing the request
    /// uses.
    /// </summary>
    private static bool InDeniedRoot(string path, string root) =>
        string.Equals(PathKey(path), PathKey(root), StringComparison.OrdinalIgnoreCase) ||
        PathKey(path).StartsWith(PathKey(root) + "\\", StringComparison.OrdinalIgnoreCase);

    internal static string ValidPath(string path)
    {
        // The path must start with a drive letter, colon and separator, stay under 1025
        // characters, and have no later colon, control character or wildcard.
        if (path.Length > 1024 || !Regex.IsMatch(path, @"^[a-zA-Z]:[\\/]") || path.Skip(2).Any(c => c == ':' || c < ' ' || c == 0) ||
            path.Contains('*') || path.Contains('?')) throw new GuardFault("invalid_path");
        string normalized = path.Replace('/', '\\');
        // Skip(1) passes over the drive segment. It rejects dot segments, trailing spaces or dots,
        // and reserved device names, including forms with an extension such as nul.txt.
        if (normalized.Split('\\').Skip(1).Any(part => part is "." or ".." || part.EndsWith(' ') || part.EndsWith('.') ||
            Regex.IsMatch(part, @"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\.|$)", RegexOptions.IgnoreCase)))
            throw new GuardFault("invalid_path");
        string full = PathKey(Path.GetFullPath(normalized));
        // PathKey turns C:\ into C:, so the separator is added back to keep a bare drive root a
        // valid rooted path.
        return full.Length == 2 ? full + "\\" : full;
    }
}
