/*
 * Reads Windows boot identity in two independent ways. ReadEnvironmentId asks ntdll for a boot
 * GUID through a system-information call. ReadStartups reads the System event log newest-first for
 * three provider and event-id pairs, keeping up to two events per pair. It pairs the events by
 * index into Startup records, accepting index 0 only when its start time matches the caller's
 * uptime and index 1 only when it is strictly older. Any failure along either path yields null
 * rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml;
using System.Xml.Linq;

namespace DraraRa;

// Reads OS boot identity only. Kernel-General 12 proves the current
// successful cold kernel startup; Kernel-Boot 20/Kernel-Boot 27 identify the
// matching boot sequence and boot type. Resume events and fast startups are
// deliberately outside this fleet lifecycle domain.
internal static class BootIdentity
{
    /// <summary>
    /// sequence comes from LastBootId, recordId from the Kernel-General event record, and startedAt
    /// is Unix milliseconds parsed from the StartTime field.
    /// </summary>
    internal sealed record Startup(long sequence, long recordId, long startedAt);

    /// <summary>
    /// Each list is newest-first with at most two entries, and StartupAt treats entry i of every
    /// list as belonging to the same boot.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct Evidence
    {
        public List<Event> starts;
        public List<Event> sequences;
        public List<Event> types;
    }
    private sealed record Event(long Record, long At, Dictionary<string, string> Data);

    [DllImport("wevtapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr EvtQuery(IntPtr session, string path, string query, int flags);
    [DllImport("wevtapi.dll", SetLastError = true)]
    private static extern bool EvtNext(IntPtr query, int count, [Out] IntPtr[] events, int timeout, int flags, out int returned);
    [DllImport("wevtapi.dll", SetLastError = true)]
    private static extern bool EvtRender(IntPtr context, IntPtr item, int flags, int size, IntPtr buffer, out int used, out int count);
    [DllImport("wevtapi.dll")]
    private static extern bool EvtClose(IntPtr handle);
    /// <summary>
    /// The native call fills this struct directly, so ReadEnvironmentId accepts the result only
    /// when the returned length equals the struct's marshalled size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BootEnvironment
    {
        internal Guid BootIdentifier;
        internal uint FirmwareType;
        internal ulong BootFlags;
    }

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int QuerySystemInformation(int informationClass, out BootEnvironment information, uint length, out uint returnedLength);

    /// <summary>
    /// ntdll is loaded by full path from the system directory and freed in finally. A GUID in "D"
    /// format is returned only for status 0, an exact returned length and a non-empty GUID.
    /// </summary>
    internal static string? ReadEnvironmentId()
    {
        var library = IntPtr.Zero;
        try
        {
            if (!NativeLibrary.TryLoad(Path.Combine(Environment.SystemDirectory, "ntdll.dll"), out library)
                || !NativeLibrary.TryGetExport(library, "NtQuerySystemInformation", out var exported))
                return null;
            var query = Marshal.GetDelegateForFunctionPointer<QuerySystemInformation>(exported);
            var length = (uint)Marshal.SizeOf<BootEnvironment>();
            return query(90, out BootEnvironment environment, length, out var returned) == 0
                && returned == length && environment.BootIdentifier != Guid.Empty
                ? environment.BootIdentifier.ToString("D")
                : null;
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException or MarshalDirectiveException)
        {
            return null;
        }
        finally
        {
            if (library != IntPtr.Zero) NativeLibrary.Free(library);
        }
    }

    /// <summary>
    /// RoundtripKind keeps a trailing Z as UTC, and malformed text throws FormatException, which
    /// ReadStartups turns into (null, null).
    /// </summary>
    private static long Milliseconds(string value)
        => DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToUnixTimeMilliseconds();

    /// <summary>
    /// Returns at most two matching events, newest first, or an empty list if the query cannot be
    /// opened. The provider name is interpolated into the XPath filter unescaped.
    /// </summary>
    private static List<Event> Latest(string provider, int id)
    {
        var result = new List<Event>(2);
        var filter = $"*[System[Provider[@Name='{provider}'] and EventID={id}]]";
        var query = EvtQuery(IntPtr.Zero, "System", filter, 0x201); // ChannelPath|ReverseDirection
        if (query == IntPtr.Zero) return result;
        try
        {
            var handle = new IntPtr[1];
            // Each EvtNext waits up to 1000 ms, and the loop ends on failure, on no further event,
            // or once two events are collected.
            while (result.Count < 2 && EvtNext(query, 1, handle, 1000, 0, out var returned) && returned == 1)
            {
                try
                {
                    // This zero-buffer call only reports the needed size in used. Any last error
                    // other than 0x7A, or a size outside 2 to 65536 bytes, ends reading.
                    EvtRender(IntPtr.Zero, handle[0], 1, 0, IntPtr.Zero, out var used, out _);
                    if (Marshal.GetLastWin32Error() != 0x7A || used is < 2 or > 65536) break;
                    var render = Marshal.AllocHGlobal(used);
                    try
                    {
                        if (!EvtRender(IntPtr.Zero, handle[0], 1, used, render, out _, out _)) break;
                        var root = XElement.Parse(Marshal.PtrToStringUni(render)!);
                        XNamespace n = "http://schemas.microsoft.com/win/2004/08/events/event";
                        var system = root.Element(n + "System");
                        // A rendered event whose provider, id or channel differs from the request
                        // stops the whole read instead of being skipped.
                        if (system?.Element(n + "Provider")?.Attribute("Name")?.Value != provider
                            || (int?)system?.Element(n + "EventID") != id
                            || system?.Element(n + "Channel")?.Value != "System") break;
                        // A missing EventData throws NullReferenceException and duplicate Name
                        // attributes throw ArgumentException. ReadStartups catches both.
                        var data = root.Element(n + "EventData")!.Elements(n + "Data")
                            .Where(x => x.Attribute("Name") != null)
                            .ToDictionary(x => x.Attribute("Name")!.Value, x => x.Value);
                        result.Add(new Event(
                            (long)system!.Element(n + "EventRecordID")!,
                            Milliseconds(system.Element(n + "TimeCreated")!.Attribute("SystemTime")!.Value),
                            data));
                    }
                    finally { Marshal.FreeHGlobal(render); }
                }
                finally { EvtClose(handle[0]); }
            }
        }
        finally { EvtClose(query); }
        return result;
    }

    // The caller's uptime is read at collection time, so matching it proves the
    // immediate 12/20 evidence belongs to the current boot, not stale
    // event-log retention.
    internal static (Startup? current, Startup? preceding) ReadStartups(ulong uptime)
    {
        try
        {
            var evidence = new Evidence
            {
                starts = Latest("Microsoft-Windows-Kernel-General", 12),
                sequences = Latest("Microsoft-Windows-Kernel-Boot", 20),
                types = Latest("Microsoft-Windows-Kernel-Boot", 27)
            };
            // Example: with now at 1,000,000,000 ms and uptime 300,000, the expected start is
            // 999,700,000, so any startedAt from 999,580,000 to 999,820,000 passes.
            var current = StartupAt(0, ref evidence);
            if (current == null
                || Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - (long)uptime - current.startedAt) > 120000)
                return (null, null);
            // The older startup is kept only if its sequence, record id and start time are all
            // strictly lower, which rejects a duplicate or reordered pair.
            var preceding = StartupAt(1, ref evidence);
            return (current, preceding != null
                && preceding.sequence < current.sequence
                && preceding.recordId < current.recordId
                && preceding.startedAt < current.startedAt ? preceding : null);
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException or FormatException
            or InvalidOperationException or OverflowException or ArgumentException
            or NullReferenceException or XmlException)
        {
            return (null, null);
        }
    }

    private static Startup? StartupAt(int i, ref Evidence evidence)
    {
        // An index is usable only when all three lists reach it.
        if (evidence.starts.Count <= i || evidence.sequences.Count <= i || evidence.types.Count <= i) return null;
        var start = evidence.starts[i];
        // A startup is rejected when BootMode or BootType is not "0", or when LastBootId is
        // missing, unparseable or zero.
        if (start.Record <= 0 || start.Data.GetValueOrDefault("BootMode") != "0"
            || evidence.types[i].Data.GetValueOrDefault("BootType") != "0"
            || !uint.TryParse(evidence.sequences[i].Data.GetValueOrDefault("LastBootId"), out var sequence)
            || sequence == 0 || !start.Data.TryGetValue("StartTime", out var time)) return null;
        var startedAt = Milliseconds(time);
        // Each event timestamp must lie within 10,000 ms of StartTime. For example, StartTime at
        // 5,000 ms and a type event at 16,000 ms differ by 11,000, so the result is null.
        return new[] { start.At, evidence.sequences[i].At, evidence.types[i].At }
                .Any(value => Math.Abs(value - startedAt) > 10000)
            ? null
            : new Startup(sequence, start.Record, startedAt);
    }
}
