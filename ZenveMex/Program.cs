/*
 * Starts the desktop app, first letting Velopack run its startup handling unless a specific flag
 * is passed, and writing a receipt when an update has been applied. A separate helper checks, once
 * per process on a background task, that the TelbetecCode.Device folder beside the executable
 * matches an index of per-file SHA-256 hashes whose own hash is fixed in code.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Velopack;

namespace ZenveMex;

static class Program
{
    [STAThread]
    internal static void Main(string[] args)
    {
        // The flag must match exactly under ordinal comparison; when it is present, Velopack is
        // skipped entirely.
        if (!args.Contains("--telbetec-system-changes", StringComparer.Ordinal))
        {
            // An applied update leaves the window a receipt that this version is now current.
            var receipt = new Services.AppUpdateReceipt(Services.AppUpdateReceipt.PublicPath);
            // Updates are not applied automatically at startup; after an update, the callback
            // records the new version as current.
            VelopackApp.Build()
                .SetAutoApplyOnStartup(false)
                .OnAfterUpdateFastCallback(version => receipt.Write(new("current", version.ToString(), 100)))
                .Run();
        }
        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}

static class TelbetecCodeBundle
{
    const string IndexHash="50875fd2b6f4ea6f3db41260f4d9542506e96fa13ea8bd2bd7d9ae14812de9b2";
    /// <summary>
    /// Lazy makes Verify run at most once, and every caller awaits the same Task.
    /// </summary>
    static readonly Lazy<Task<bool>> integrity=new(()=>Task.Run(Verify));
    internal static Task<bool> Verified()=>integrity.Value;
    static bool Verify()
    {
        // Any exception during verification yields false rather than propagating.
        try
        {
            var root=new DirectoryInfo(Path.Combine(AppContext.BaseDirectory,"TelbetecCode.Device"));
            if(!root.Exists||root.Attributes.HasFlag(FileAttributes.ReparsePoint))return false;
            var index=new FileInfo(Path.Combine(root.FullName,"bundle.json"));
            if(!index.Exists||index.Length>4*1024*1024||index.Attributes.HasFlag(FileAttributes.ReparsePoint))return false;
            byte[] bytes=File.ReadAllBytes(index.FullName);
            // The index is hashed before it is parsed, so any edit to the expected file list fails
            // here.
            if(!Convert.ToHexString(SHA256.HashData(bytes)).Equals(IndexHash,StringComparison.OrdinalIgnoreCase))return false;
            var expected=JsonSerializer.Deserialize<Dictionary<string,string>>(bytes)!;
            var directories=new Stack<DirectoryInfo>(); directories.Push(root);
            while(directories.TryPop(out var directory))
                foreach(var entry in directory.EnumerateFileSystemInfos())
                {
                    if(entry.Attributes.HasFlag(FileAttributes.ReparsePoint))return false;
                    if(entry is DirectoryInfo child){directories.Push(child);continue;}
                    var relative=Path.GetRelativePath(root.FullName,entry.FullName).Replace('\\','/');
                    if(relative=="bundle.json")continue;
                    // Remove consumes each match, so a file not in the index fails, and a
                    // duplicate can't match twice; for example, root/lib/x.dll is looked up as
                    // "lib/x.dll".
                    if(!expected.Remove(relative,out var hash))return false;
                    using var file=File.OpenRead(entry.FullName);
                    if(!Convert.ToHexString(SHA256.HashData(file)).Equals(hash,StringComparison.OrdinalIgnoreCase))return false;
                }
            // Leftover entries mean indexed files are missing.
            return expected.Count==0;
        }
        catch(Exception){return false;}
    }
}
