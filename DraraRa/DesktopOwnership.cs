using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

namespace DraraRa;

internal sealed class DesktopOwnership : IDisposable
{
    private readonly Program.PathGuard ancestry;
    private readonly FileStream stream;
    private readonly string session, controller, context;
    private bool released;

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFileW(string path, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);

    private DesktopOwnership(Program.PathGuard ancestry, FileStream stream, string session, string controller, string context)
    {
        this.ancestry = ancestry; this.stream = stream; this.session = session; this.controller = controller; this.context = context;
    }

    private static SafeFileHandle Open(string path, out bool created)
    {
        // Opens read/write with no sharing, create-new only, with FILE_FLAG_OPEN_REPARSE_POINT, so
        // a second opener fails with a sharing violation instead of reading a half-written record.
        var handle = CreateFileW(path, Native.GenericRead | Native.GenericWrite, 0, IntPtr.Zero, 1, Native.OpenReparsePoint, IntPtr.Zero);
        created = !handle.IsInvalid;
        if (created) return handle;
        var error = Marshal.GetLastWin32Error(); handle.Dispose();
        // The file already exists, so it is reopened as open-existing; a sharing or lock violation
        // (32, 33) means another holder still has it open.
        if (error is 80 or 183)
        {
            handle = CreateFileW(path, Native.GenericRead | Native.GenericWrite, 0, IntPtr.Zero, Native.OpenExisting, Native.OpenReparsePoint, IntPtr.Zero);
            if (!handle.IsInvalid) return handle;
            error = Marshal.GetLastWin32Error(); handle.Dispose();
            throw new GuardFault(error == 32 || error == 33 ? "desktop_in_use" : "desktop_authority_unavailable");
        }
        throw new GuardFault(error == 32 || error == 33 ? "desktop_in_use" : "desktop_authority_unavailable");
    }

    internal static DesktopOwnership Acquire(string session, string controller, string context)
    {
        Program.CreateDesktopAuthorityDirectory();
        var path = Path.Combine(Program.DesktopAuthorityRoot(), session + ".json");
        var ancestry = new Program.PathGuard(path, false);
        FileStream stream = null!; SafeFileHandle owner = null!;
        try
        {
            owner = Open(path, out var ownerCreated);
            Native.AssertFile(owner, path, false);
            stream = new FileStream(owner, FileAccess.ReadWrite);
            owner = null!;
            var confirmedPath = Path.Combine(Program.DesktopAuthorityRoot(), session + ".known");
            using (var confirmedAncestry = new Program.PathGuard(confirmedPath, false))
            {
                using var confirmed = Open(confirmedPath, out var confirmedCreated);
                Native.AssertFile(confirmed, confirmedPath, false);
                using var marker = new FileStream(confirmed, FileAccess.ReadWrite);
                // Record and marker must both be new or both pre-existing; a mismatch means one
                // was removed or planted on its own, so the claim is refused.
                if (ownerCreated != confirmedCreated) throw new GuardFault("desktop_owner_unconfirmed");
                if (confirmedCreated)
                {
                    // The marker pins the file to this session name and is written once, on first
                    // creation.
                    var fresh = JsonSerializer.SerializeToUtf8Bytes(new { version = 1, interactiveSession = session });
                    marker.Write(fresh); marker.Flush(true);
                }
                else
                {
                    JsonObject saved;
                    // Empty, truncated or oversized markers, and malformed JSON, all end as
                    // desktop_owner_unconfirmed rather than a parse error.
                    try { if (marker.Length is < 2 or > 1024) throw new Exception(); saved = JsonNode.Parse(marker)!.AsObject(); }
                    catch { throw new GuardFault("desktop_owner_unconfirmed"); }
                    if (MarkerUnconfirmed(saved, session)) throw new GuardFault("desktop_owner_unconfirmed");
                }
            }
            // A pre-existing record is only accepted if its last holder left it quiescent with
            // exactly these seven well-formed fields; an "active" record means control was never
            // handed back.
            if (!ownerCreated)
            {
                if (stream.Length is < 2 or > 8192) throw new GuardFault("desktop_owner_unconfirmed");
                JsonObject saved;
                try { saved = JsonNode.Parse(stream)!.AsObject(); }
                catch { throw new GuardFault("desktop_owner_unconfirmed"); }
                if (Unconfirmed(saved, session))
                    throw new GuardFault("desktop_owner_unconfirmed");
            }
            // The stream now belongs to the result; on any failure below, the catch disposes it
            // along with the path guard.
            var result = new DesktopOwnership(ancestry, stream, session, controller, context);
            result.Write("active");
            return result;
        }
        catch
        {
            // Until the stream takes the raw handle it is still owned here; after that, the stream
            // owns the handle and owner is null.
            stream?.Dispose(); owner?.Dispose(); ancestry.Dispose(); throw;
        }
    }

    /// <summary>The marker pins the record to this session name.</summary>
    internal static bool MarkerUnconfirmed(JsonObject saved, string session) =>
        saved.Count != 2 || saved["version"]?.GetValue<int>() != 1 || saved["interactiveSession"]?.GetValue<string>() != session;

    /// <summary>
    /// A record is confirmed only when its last holder left it quiescent with exactly these seven
    /// well-formed fields for this session.
    /// </summary>
    internal static bool Unconfirmed(JsonObject saved, string session)
    {
        string[] names = [
            "version", "interactiveSession", "controllerId", "contextDigest",
            "state", "keeperPid", "keeperCreated"
        ];
        return saved.Count != names.Length || names.Any(key => !saved.ContainsKey(key)) ||
            saved["version"]?.GetValue<int>() != 1 ||
            saved["interactiveSession"]?.GetValue<string>() != session ||
            saved["state"]?.GetValue<string>() != "quiescent" ||
            !Guid.TryParseExact(saved["controllerId"]?.GetValue<string>(), "D", out _) ||
            !Regex.IsMatch(saved["contextDigest"]?.GetValue<string>() ?? "", "^[a-f0-9]{64}$") ||
            saved["keeperPid"]?.GetValue<int>() is not > 0 ||
            !Regex.IsMatch(saved["keeperCreated"]?.GetValue<string>() ?? "", "^[0-9]{1,20}$");
    }

    private void Write(string state)
    {
        using var process = Process.GetCurrentProcess();
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new {
            version = 1, interactiveSession = session, controllerId = controller,
            contextDigest = context, state, keeperPid = process.Id,
            keeperCreated = process.StartTime.ToFileTimeUtc().ToString(CultureInfo.InvariantCulture)
        });
        // Truncates before writing so a shorter record leaves no tail of the previous one, then
        // flushes to disk.
        stream.Position = 0; stream.SetLength(0); stream.Write(bytes); stream.Flush(true);
    }

    /// <summary>
    /// Marks the record quiescent so the next Acquire accepts it; repeated calls write only once.
    /// </summary>
    internal void Release()
    {
        if (released) return;
        Write("quiescent"); released = true;
    }

    /// <summary>
    /// Disposing without Release leaves the record active, so later Acquire calls refuse this
    /// session.
    /// </summary>
    public void Dispose()
    {
        stream.Dispose(); ancestry.Dispose();
    }
}
