/*
 * Wraps the Windows calls the helper needs. These cover opening files and proving that an open
 * handle is the exact disk object that was asked for, DPAPI protection, and reading which user
 * owns this process and the session's shell. They also cover window, desktop, monitor and DPI
 * queries. File access is meant to go through OpenFile and then AssertFile on the same handle, so
 * identity is checked against what was actually opened rather than against the name. Failures
 * reach callers as GuardFault codes instead of Win32 error numbers, and TokenUser serves both
 * TokenIdentity and MatchesInteractiveShell so their SID strings compare directly.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace DraraRa;

/// <summary>The Win32 boundary: every call the helper makes into Windows goes through here.</summary>
internal static class Native
{
    /// <summary>
    /// Raw Win32 values handed unchanged to CreateFileW, OpenInputDesktop,
    /// GetUserObjectInformationW, GetWindow and GetAncestor; each must equal the Windows value of
    /// the same meaning, since nothing here translates them.
    /// </summary>
    internal const uint GenericRead = 0x80000000, GenericWrite = 0x40000000;
    internal const uint ShareRead = 1, ShareWrite = 2;
    internal const uint OpenExisting = 3;
    internal const uint OpenReparsePoint = 0x200000, FileFlagBackupSemantics = 0x2000000;
    internal const uint DesktopReadObjects = 1;
    internal const int UoiName = 2;
    internal const uint GwOwner = 4, GaRoot = 2;

    /// <summary>
    /// Field order and int width must match the Win32 RECT layout, because GetWindowRect fills it
    /// directly and MonitorInfo embeds it twice.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct Rect
    {
        public int Left, Top, Right, Bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct MonitorInfo
    {
        /// <summary>
        /// Must be set to the struct's byte size before GetMonitorInfoW is called, which reads it
        /// to know what structure it was given.
        /// </summary>
        public uint Size;
        public Rect Monitor, Work;
        public uint Flags;
    }

    /// <summary>
    /// Callback shape for EnumDisplayMonitors; returning false stops the enumeration, and the
    /// delegate passed must stay referenced until that call returns.
    /// </summary>
    internal delegate bool MonitorProc(nint monitor, nint hdc, nint rect, nint data);

    /// <summary>
    /// Output of GetFileInformationByHandleEx for information class 9 as AssertFile requests it;
    /// only Attributes is read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct AttributeTagInfo
    {
        internal uint Attributes, ReparseTag;
    }

    /// <summary>
    /// SetLastError = true is what lets OpenFile read the failure cause with
    /// Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFileW(string path, uint access, uint share, nint security, uint creation, uint flags, nint template);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetFileType(SafeFileHandle handle);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandleEx(SafeFileHandle handle, int type, out AttributeTagInfo info, uint size);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint GetFinalPathNameByHandleW(SafeFileHandle handle, StringBuilder path, uint length, uint flags);
    [DllImport("kernel32.dll")]
    internal static extern uint GetCurrentThreadId();
    [DllImport("kernel32.dll")]
    internal static extern ulong GetTickCount64();
    [DllImport("kernel32.dll")]
    private static extern bool ProcessIdToSessionId(uint pid, out int session);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);
    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentProcess();
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint process, uint access, out nint token);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(nint token, int type, byte[]? buffer, int length, out int returned);
    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQuerySessionInformationW(nint server, int session, int type, out nint buffer, out int bytes);
    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(nint memory);
    [DllImport("user32.dll")]
    internal static extern bool SetProcessDpiAwarenessContext(nint context);
    [DllImport("user32.dll")]
    internal static extern nint GetThreadDpiAwarenessContext();
    [DllImport("user32.dll")]
    internal static extern bool AreDpiAwarenessContextsEqual(nint a, nint b);
    [DllImport("user32.dll", SetLastError = true)]
    internal static extern nint OpenInputDesktop(uint flags, bool inherit, uint access);
    [DllImport("user32.dll")]
    internal static extern bool CloseDesktop(nint desktop);
    [DllImport("user32.dll", SetLastError = true)]
    internal static extern nint GetThreadDesktop(uint thread);
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern bool GetUserObjectInformationW(nint handle, int index, StringBuilder info, int length, out int needed);
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int key);
    [DllImport("user32.dll")]
    private static extern nint GetShellWindow();
    [DllImport("user32.dll")]
    internal static extern bool IsWindow(nint hwnd);
    [DllImport("user32.dll")]
    internal static extern bool IsWindowVisible(nint hwnd);
    [DllImport("user32.dll")]
    internal static extern bool IsWindowEnabled(nint hwnd);
    [DllImport("user32.dll")]
    internal static extern bool IsIconic(nint hwnd);
    [DllImport("user32.dll")]
    internal static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    internal static extern nint GetPropW(nint hwnd, string name);
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern bool SetPropW(nint hwnd, string name, nint value);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    internal static extern nint RemovePropW(nint hwnd, string name);
    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool GetWindowRect(nint hwnd, out Rect rect);
    [DllImport("user32.dll")]
    internal static extern nint GetWindow(nint hwnd, uint command);
    [DllImport("user32.dll")]
    internal static extern nint GetAncestor(nint hwnd, uint flags);
    [DllImport("user32.dll")]
    internal static extern uint GetDpiForWindow(nint hwnd);
    [DllImport("user32.dll")]
    internal static extern nint GetForegroundWindow();
    [DllImport("user32.dll")]
    internal static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorProc callback, nint data);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    internal static extern bool GetMonitorInfoW(nint monitor, ref MonitorInfo info);
    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out int value, int size);

    /// <summary>Opens through CreateFileW; a failed open becomes the fault that names its cause.</summary>
    internal static SafeFileHandle OpenFile(string path, uint access, uint share, uint disposition, uint flags)
    {
        // No security attributes and no template handle are passed, both given as 0.
        var handle = CreateFileW(path, access, share, 0, disposition, flags, 0);
        // CreateFileW returns a SafeFileHandle even on failure, so validity is tested here and the
        // invalid handle is disposed below instead of returned.
        if (!handle.IsInvalid) return handle;
        // Read straight after the call, before Dispose or anything else can overwrite the thread's
        // last error.
        int error = Marshal.GetLastWin32Error();
        handle.Dispose();
        // Several errors fold into one stable code, e.g. 32 and 33 both give file_in_use, and any
        // number not listed gives file_unavailable.
        throw new GuardFault(error switch
        {
            2 or 3 => "file_not_found",
            80 or 183 => "file_exists",
            32 or 33 => "file_in_use",
            5 => "file_access_denied",
            _ => "file_unavailable",
        });
    }

    /// <summary>
    /// The handle must be a disk object of the expected kind, not a reparse point, and its final
    /// path must be the path that was asked for, so nothing was swapped in on the way.
    /// </summary>
    internal static void AssertFile(SafeFileHandle handle, string path, bool directory)
    {
        const uint diskType = 1, directoryAttribute = 0x10, reparseAttribute = 0x400;
        // A handle that is not a disk object, such as a pipe, and a failed attribute query both
        // give file_identity_unavailable, checked before any attribute is trusted.
        if (GetFileType(handle) != diskType ||
            !GetFileInformationByHandleEx(handle, 9, out var info, (uint)Marshal.SizeOf<AttributeTagInfo>()))
            throw new GuardFault("file_identity_unavailable");
        // Any handle whose attributes carry the reparse bit is refused, whether it is a file or a
        // directory.
        if ((info.Attributes & reparseAttribute) != 0) throw new GuardFault("reparse_point_denied");
        // The on-disk directory flag must equal the expected kind: a directory where a file was
        // wanted, or the reverse, gives path_type_mismatch.
        if (((info.Attributes & directoryAttribute) != 0) != directory) throw new GuardFault("path_type_mismatch");
        // Room for 1100 characters; a final path that does not fit makes the call return a length
        // at or above the capacity, which is treated as failure and not retried with a larger
        // buffer.
        var final = new StringBuilder(1100);
        uint length = GetFinalPathNameByHandleW(handle, final, (uint)final.Capacity, 0);
        if (length == 0 || length >= final.Capacity) throw new GuardFault("file_identity_unavailable");
        string resolved = final.ToString();
        // Drops the extended-length prefix so the result compares with the plain form the caller
        // gave, e.g. \\?\C:\data\a.txt becomes C:\data\a.txt.
        if (resolved.StartsWith(@"\\?\", StringComparison.Ordinal)) resolved = resolved[4..];
        // Both sides pass through Program.PathKey and compare case-insensitively, so only a real
        // difference in the resolved location, such as a link along the way leading elsewhere, is
        // reported as reparse_point_denied.
        if (!string.Equals(Program.PathKey(resolved), Program.PathKey(path), StringComparison.OrdinalIgnoreCase))
            throw new GuardFault("reparse_point_denied");
    }

    internal static string LocalAppData() => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    /// <summary>DPAPI for the current user.</summary>
    internal static byte[] Protect(byte[] data, bool unprotect) => unprotect
        ? ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser)
        : ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);

    /// <summary>
    /// Gives the SID string of the user this process runs as, the same form MatchesInteractiveShell
    /// compares against.
    /// </summary>
    internal static string TokenIdentity() => TokenUser(GetCurrentProcess());

    /// <summary>WTSConnectState of the session is WTSActive.</summary>
    internal static bool SessionActive(int session)
    {
        // Info class 8 is queried and compared against 0; a failed query, or a buffer shorter than
        // an int, returns false rather than throwing.
        const int connectState = 8, active = 0;
        if (!WTSQuerySessionInformationW(0, session, connectState, out nint buffer, out int bytes)) return false;
        // The WTS buffer is freed in finally whether the read happens or not.
        try { return bytes >= sizeof(int) && Marshal.ReadInt32(buffer) == active; }
        finally { WTSFreeMemory(buffer); }
    }

    /// <summary>The desktop shell of the session runs under the same user as this process.</summary>
    internal static bool MatchesInteractiveShell(int session, string identity)
    {
        const uint queryLimited = 0x1000;
        // Each lookup that can fail returns false: no shell window, no owning process id, no
        // session for it, or a shell in another session.
        nint shell = GetShellWindow();
        if (shell == 0 || GetWindowThreadProcessId(shell, out uint pid) == 0 ||
            !ProcessIdToSessionId(pid, out int shellSession) || shellSession != session) return false;
        // Limited-query access is the only right requested on the shell process; if its token then
        // cannot be opened, TokenUser throws token_unavailable rather than this method returning
        // false.
        nint process = OpenProcess(queryLimited, false, pid);
        if (process == 0) return false;
        try { return TokenUser(process) == identity; }
        finally { CloseHandle(process); }
    }

    /// <summary>
    /// Reads the token's user in two calls: the first, with no buffer, only reports the size
    /// needed, and the second fills a pinned buffer of that size. Zero size or a failed fill throws
    /// token_unavailable, and the token handle is closed in every case.
    /// </summary>
    private static string TokenUser(nint process)
    {
        const uint query = 8;
        const int tokenUser = 1;
        if (!OpenProcessToken(process, query, out nint token)) throw new GuardFault("token_unavailable");
        try
        {
            // Its return value is ignored; only the reported length matters here.
            GetTokenInformation(token, tokenUser, null, 0, out int length);
            // TOKEN_USER starts with the pointer to the user's SID, which lies inside the buffer,
            // so the buffer is pinned from before the call until the SID is read.
            var buffer = GC.AllocateArray<byte>(length, pinned: true);
            if (length == 0 || !GetTokenInformation(token, tokenUser, buffer, length, out _))
                throw new GuardFault("token_unavailable");
            // The pointer at offset 0 of the buffer is dereferenced while the array is still
            // pinned, and the SID it points to is turned into its S-1-... string.
            return new SecurityIdentifier(Marshal.ReadIntPtr(Marshal.UnsafeAddrOfPinnedArrayElement(buffer, 0))).Value;
        }
        finally { CloseHandle(token); }
    }

    /// <summary>No key or mouse button is held down anywhere on the input desktop.</summary>
    internal static bool KeysUp()
    {
        // Polls virtual-key codes 1 through 254; bit 0x8000 of each result marks a key held at the
        // moment of the call, and the first one found ends the scan.
        for (int key = 1; key < 255; key++)
            if ((GetAsyncKeyState(key) & 0x8000) != 0) return false;
        return true;
    }

    internal static long InputEpoch() => DesktopInputEpoch.Read();

    /// <summary>The DWM cloak reason, or -1 when DWM cannot tell, which callers treat as cloaked.</summary>
    internal static int WindowCloaked(nint hwnd)
    {
        // A successful call returns the reason value, 0 when not cloaked; any failing HRESULT
        // returns -1.
        const int cloaked = 14;
        return DwmGetWindowAttribute(hwnd, cloaked, out int value, sizeof(int)) == 0 ? value : -1;
    }
}
