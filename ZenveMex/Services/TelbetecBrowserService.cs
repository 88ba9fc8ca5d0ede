/*
 * Installs the browser extension by downloading a zip, extracting it into a temporary staging
 * folder and copying the folder holding manifest.json into a per-user install directory.
 * StatusText reads the installed manifest's version, and the remaining methods launch Explorer or
 * Chrome's extensions page through UprisingProcessLaunchGate. InstallOrUpdateAsync must succeed
 * before IsInstalled becomes true.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text.RegularExpressions;

namespace ZenveMex.Services;

/// <summary>
/// Install/update the TELBETEC Browser Chrome extension:
/// downloads the packaged extension zip, extracts it to
/// %LOCALAPPDATA%\RBDapp\browser-agent, and can open chrome://extensions for a
/// one-time "Load unpacked".
/// </summary>
public static class TelbetecBrowserService
{
    public static string InstallDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RBDapp", "browser-agent");

    /// <summary>
    /// Installation is judged solely by manifest.json existing in InstallDir.
    /// </summary>
    public static bool IsInstalled => File.Exists(Path.Combine(InstallDir, "manifest.json"));

    public static string StatusText()
    {
        if (!IsInstalled) return "Not installed. Click Install / Update to download the extension.";
        try
        {
            var manifest = File.ReadAllText(Path.Combine(InstallDir, "manifest.json"));
            string version = "unknown";
            // The leading quote in the pattern keeps "manifest_version" from matching; "version":
            // "1.2.0" yields "Installed v1.2.0 at …".
            var m = Regex.Match(manifest, "\"version\"\\s*:\\s*\"([^\"]+)\"");
            if (m.Success) version = m.Groups[1].Value;
            return $"Installed v{version} at {InstallDir}";
        }
        catch { return $"Installed at {InstallDir}"; }
    }

    /// <summary>Download the extension zip and extract to <see cref="InstallDir"/><para /> (replacing existing files).<para /> Throws on network/zip errors.</summary>
    public static async Task InstallOrUpdateAsync(string downloadBaseUrl, CancellationToken ct = default)
    {
        // A null base falls back to the default; trailing slashes are trimmed so "…/downloads/"
        // still yields a single slash before the file name.
        string url = (downloadBaseUrl ?? "https://hub.example/downloads/browser-extension").TrimEnd('/') + "/telbetec-browser.zip";
        // Eight random hex characters keep concurrent installs from sharing a staging folder or
        // zip.
        string staging = Path.Combine(Path.GetTempPath(), "telbetec-browser-" + Guid.NewGuid().ToString("N")[..8]);
        string zipPath = staging + ".zip";

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(zipPath)!);
            // GetAsync buffers the whole body before returning, so the two-minute timeout covers
            // the full download.
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) })
            using (var resp = await http.GetAsync(url, ct))
            {
                resp.EnsureSuccessStatusCode();
                await using var fs = File.Create(zipPath);
                await resp.Content.CopyToAsync(fs, ct);
            }

            // Clears any leftover folder of the same name, since ExtractToDirectory fails on files
            // that already exist.
            if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
            ZipFile.ExtractToDirectory(zipPath, staging);

            // Detect either layout: manifest.json at the root of the zip,
            // or a subfolder containing manifest.json.
            string extRoot = FindExtensionRoot(staging)
                ?? throw new InvalidDataException("Zip has no manifest.json (not a Chrome extension).");

            // Replace existing install files.
            if (Directory.Exists(InstallDir)) Directory.Delete(InstallDir, recursive: true);
            CopyDirectory(extRoot, InstallDir);

        }
        finally
        {
            // Cleanup runs on success and failure; errors here are swallowed so they never mask
            // the original exception.
            try { if (File.Exists(zipPath)) File.Delete(zipPath); } catch { /* best effort */ }
            try { if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true); } catch { /* best effort */ }
        }
    }

    /// <summary>Open File Explorer at the install folder.</summary>
    public static void OpenInstallFolder()
    {
        // Created first so Explorer opens a real folder even before anything is installed.
        Directory.CreateDirectory(InstallDir);
        UprisingProcessLaunchGate.Start(new ProcessStartInfo
        {
            FileName = "explorer.exe",
            Arguments = InstallDir,
            UseShellExecute = true
        });
    }

    /// <summary>Open Chrome's extensions management page.</summary>
    public static void OpenChromeExtensionsPage()
    {
        // Try Chrome first, else default browser.
        var chrome = FindChromeExe();
        if (chrome != null)
            UprisingProcessLaunchGate.Start(new ProcessStartInfo
            {
                FileName = chrome,
                Arguments = "chrome://extensions/",
                UseShellExecute = true
            });
        else
            UprisingProcessLaunchGate.Start(new ProcessStartInfo
            {
                FileName = "chrome://extensions/",
                UseShellExecute = true
            });
    }

    private static string? FindChromeExe()
    {
        string[] candidates =
        [
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Google", "Chrome", "Application", "chrome.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Google", "Chrome", "Application", "chrome.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google", "Chrome", "Application", "chrome.exe"),
        ];
        // Checks the machine-wide 64-bit, then 32-bit, then per-user locations, returning the
        // first that exists or null.
        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>Locate the extension root inside an extracted zip:<para /> the dir that directly holds manifest.json, or the first subfolder that does.<para /> Null if neither.</summary>
    private static string? FindExtensionRoot(string dir)
    {
        // Searches only the root and one level of subfolders; with several candidates, the first
        // returned by Directory.GetDirectories wins.
        if (File.Exists(Path.Combine(dir, "manifest.json"))) return dir;
        foreach (var sub in Directory.GetDirectories(dir))
            if (File.Exists(Path.Combine(sub, "manifest.json"))) return sub;
        return null;
    }

    /// <summary>
    /// Copies recursively, overwriting same-named files and creating each destination folder before
    /// filling it.
    /// </summary>
    private static void CopyDirectory(string src, string dest)
    {
        Directory.CreateDirectory(dest);
        foreach (var file in Directory.GetFiles(src))
            File.Copy(file, Path.Combine(dest, Path.GetFileName(file)), overwrite: true);
        foreach (var sub in Directory.GetDirectories(src))
            CopyDirectory(sub, Path.Combine(dest, Path.GetFileName(sub)));
    }
}
