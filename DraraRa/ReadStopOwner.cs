using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace DraraRa;

/// <summary>
/// verify_read_stop_owner: confirms, without claiming it, that the desktop authority record
/// DesktopOwnership keeps for an interactive session names the asking controller as the owner
/// that stopped: record and marker belong to that session, the record was left quiescent, and
/// its controller and context digest are the ones asked about.
/// </summary>
internal static class ReadStopOwner
{
    internal static object Verify(JsonObject args)
    {
        string session = Text(args, "interactiveSession", Recovery.Sha), controller = Text(args, "controllerId", Recovery.Uuid),
            context = Text(args, "contextDigest", Recovery.Sha);
        if (args.Count != 3) throw new GuardFault("read_stop_owner_invalid");
        string root = Program.DesktopAuthorityRoot();
        var marker = ReadRecord(Path.Combine(root, session + ".known"), 1024);
        if (DesktopOwnership.MarkerUnconfirmed(marker, session)) throw new GuardFault("desktop_owner_unconfirmed");
        var record = ReadRecord(Path.Combine(root, session + ".json"), 8192);
        if (DesktopOwnership.Unconfirmed(record, session)) throw new GuardFault("desktop_owner_unconfirmed");
        if (record["controllerId"]!.GetValue<string>() != controller || record["contextDigest"]!.GetValue<string>() != context)
            throw new GuardFault("read_stop_owner_mismatch");
        return new
        {
            verified = true, interactiveSession = session, controllerId = controller,
            keeperPid = record["keeperPid"]!.GetValue<int>(), keeperCreated = record["keeperCreated"]!.GetValue<string>(),
        };
    }

    private static string Text(JsonObject args, string key, string pattern)
    {
        string? value = args[key]?.GetValue<string>();
        if (value is null || !Regex.IsMatch(value, pattern)) throw new GuardFault("read_stop_owner_invalid");
        return value;
    }

    /// <summary>
    /// Opened for reading only, so a holder that still has the record open keeps it. A failed
    /// open answers as DesktopOwnership's does, and a missing record or marker is unconfirmed.
    /// </summary>
    private static JsonObject ReadRecord(string path, int limit)
    {
        try
        {
            using var ancestry = new Program.PathGuard(path, false);
            using var handle = Native.OpenFile(path, Native.GenericRead, Native.ShareRead, Native.OpenExisting, Native.OpenReparsePoint);
            Native.AssertFile(handle, path, false);
            using var stream = new FileStream(handle, FileAccess.Read);
            try
            {
                if (stream.Length < 2 || stream.Length > limit) throw new InvalidDataException();
                return JsonNode.Parse(stream)!.AsObject();
            }
            catch { throw new GuardFault("desktop_owner_unconfirmed"); }
        }
        catch (GuardFault fault) when (fault.Code is "file_not_found" or "file_exists" or "file_in_use" or "file_access_denied" or "file_unavailable")
        {
            throw new GuardFault(fault.Code switch
            {
                "file_not_found" => "desktop_owner_unconfirmed",
                "file_in_use" => "desktop_in_use",
                _ => "desktop_authority_unavailable",
            });
        }
    }
}
