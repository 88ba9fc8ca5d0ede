/*
 * Downloads, unpacks, verifies and installs a companion executable and its worker scripts under
 * the user's local application data, and chooses which LauncherConfig the launcher should use.
 * EnsurePresentAsync and PrestageAsync both go through PreparePackageAsync. That method reuses or
 * builds a staged copy: DownloadAsync streams the zip with a size cap and a SHA-256 check,
 * ExtractBounded unpacks it through SafeEntryTarget, and Verified plus WorkersMatch check the
 * result before a receipt is written. EnsurePresentAsync then swaps the stage into place, keeping
 * the old install as a backup. RunningConfiguration and ApplyLocalOverride return adjusted configs
 * instead of installing anything. InstallLock and one shared HttpClient are the only static state.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ZenveMex.Settings;

namespace ZenveMex.Services;

public static class AgentCompanionPackage
{
    /// <summary>
    /// Exact receipt text that the older-layout branch of RunningConfiguration compares,
    /// case-sensitively, against the receipt file.
    /// </summary>
    internal const string PreviousPackage =
        "509b08fe5648c16f2bb57c4d2a16ab899fef5e41b6ad7a1bbbf455e68cb18afb";
    /// <summary>
    /// Executable hash given to the enrolled fallback config in RunningConfiguration.
    /// </summary>
    internal const string PreviousEnrollment =
        "64377d4d016ed8e68add5b128e0a4980ee81b52d6729142a28b5de087ed1e6f4";
    /// <summary>
    /// Executable hash for the last-resort fallback in RunningConfiguration, which checks no worker
    /// files itself.
    /// </summary>
    private const string PreviousExecutable =
        "30a5f372756bd9cc73a0972fb9f7559998ffdeb1e1c0b3fc9162ab048ffcda1e";
    /// <summary>
    /// Configuration hash shared by every older-layout fallback config built in
    /// RunningConfiguration.
    /// </summary>
    private const string PreviousConfiguration =
        "a43b8bebf0b2f9f237c22e51317cff156e6b921fb15bad2f61fc09b753898ff8";
    /// <summary>
    /// File in a package root that holds the package zip's SHA-256 as 64 hex characters.
    /// PreparePackageAsync writes it, and ReceiptMatches and RunningConfiguration read it.
    /// </summary>
    private const string ReceiptName = ".rbdapp-package-sha256";
    /// <summary>
    /// Default worker set for WorkersMatch and NeedsUpdate: eleven files, each looked up under the
    /// root's "device" folder and compared by SHA-256.
    /// </summary>
    private static readonly (string Name, string Sha256)[] RequiredWorkers =
        [("backend.mjs", "2cb678c3feed5f13e6c500659eaa290a37909855a7d97f7d12c0749828139a3e"),("https-client.mjs","54d9ee973755f732e6c0d7ce7c9592fc9f21aafd0ed183b36b94e482fe36e154"),
         ("pair-confirmation.mjs","eac19507fda47897aa65da5ab4671dab129e2a204049209a47769bc35356aaa9"),
         ("local-journal.mjs","772881edcf406ff66dd1aa25d155d67452b9e26052777c5dbc674ab177a85b20"),
         ("owned-worker.mjs","db39ac4a3e97cd6cff3100d38cecde5c9a11447b64e980c957f4bceeb58cbce9"),
         ("task-worker.mjs","e146067f8ab6fec48caeb2f447aca8fd08e43a6f1a1affb83813dcd9da4bbc19"),("desktop-read-stop.mjs","1873a74fcb2b47dfe93daf3224e0b795e8216861c1fd92f3096520ea26e14e94"),("catalog.mjs","bb987800452fa666615d76ff7315998aa7286ee2303389cfa62ef123cf98b55d"),
         ("protocol.mjs","0681a42ad407ef2b0195ffdb72bea8d918cd319160e0072d1fb3bb8b98528e87"),("restart-read-stop.mjs","677a7562d1f3fd4a84a6d08bc0eb7103494fbdb1ec58d00fb743525df38b6de6"),("executor.mjs","8d202a483dc551c125d7420268b253687d39c9503f4400726ef789a8870b5ce6")];
    /// <summary>
    /// The only address DownloadAsync is ever given. AllowedPackage checks a config's URL against
    /// this host and path, but the configured URL is never fetched itself.
    /// </summary>
    public static readonly Uri PackageUrl =
        new(
            "https://companion-downloads.example/downloads/rbdagent-companion/RBDagentCompanion-20261126-windows-startup.zip");
    /// <summary>
    /// 700 MiB, that is 734,003,200 bytes, applied both to the Content-Length header and to the
    /// bytes actually read.
    /// </summary>
    public const long MaxPackageBytes = 700L * 1024L * 1024L;
    /// <summary>
    /// Default cap on the summed declared sizes of all zip entries, checked before any entry is
    /// written.
    /// </summary>
    public const long MaxUncompressedBytes = 800L * 1024L * 1024L;
    public const int MaxEntries = 8000;
    /// <summary>
    /// One permit, so within this process only one EnsurePresentAsync or PrestageAsync call stages
    /// or swaps directories at a time.
    /// </summary>
    private static readonly SemaphoreSlim InstallLock = new(1, 1);
    /// <summary>
    /// Redirects are off so the response's RequestUri can be required to equal PackageUrl. The long
    /// timeout allows for slow downloads of up to 700 MiB.
    /// </summary>
    private static readonly HttpClient Http = new(
        new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(90) };

    /// <summary>
    /// The directory of this path is the install root; its parent holds the prepared, incoming and
    /// backup directories.
    /// </summary>
    public static string PublicInstallPath() =>
        Path.GetFullPath(Environment.ExpandEnvironmentVariables(
            @"%LOCALAPPDATA%\RBDagent\app\RBDagentCompanion.exe"));

    /// <summary>
    /// The companion installed at the public location lacks the worker set this build requires.
    /// </summary>
    public static bool NeedsUpdate() =>
        !WorkersMatch(Path.GetDirectoryName(PublicInstallPath())!);

    /// <summary>
    /// Ends the outdated companion running from path in this Windows session, so this app's own
    /// connection can take its place: it is asked to close first, and its process tree is ended
    /// when it has not gone within 10 seconds.
    /// </summary>
    public static void Replace(string path)
    {
        // Paths are compared ignoring case, and processes running from any other path are left
        // alone.
        foreach (var (process, running) in AgentCompanionLauncher.InThisSession())
        {
            if (!string.Equals(running, path, StringComparison.OrdinalIgnoreCase)) continue;
            try
            {
                process.CloseMainWindow();
                // A process that exits within 10 seconds of the close request is not killed.
                if (process.WaitForExit(TimeSpan.FromSeconds(10))) continue;
                process.Kill(entireProcessTree: true);
                process.WaitForExit(TimeSpan.FromSeconds(10));
            }
            catch (System.ComponentModel.Win32Exception) { }
            catch (InvalidOperationException) { }
        }
    }

    // Optional per-computer companion location for support and testing. The
    // trusted package, its SHA-256 receipt, and public update flow remain the
    // default; this file is read only from the current Windows profile and
    // still requires matching companion and configuration hashes.
    public static string OverridePath() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZenveMex",
            "companion-override.json");

    /// <summary>
    /// Returns a config pointing at the override executable only when the file parses and both
    /// hashes are 64 hex characters. Every other outcome, including any caught read or parse error,
    /// returns config unchanged.
    /// </summary>
    public static LauncherConfig ApplyLocalOverride(
        LauncherConfig config,
        string? file = null)
    {
        // Tests can pass their own file. Otherwise the per-profile location is used.
        file ??= OverridePath();
        try
        {
            // Empty files and files over 4096 bytes are ignored without being read.
            if (!File.Exists(file) || new FileInfo(file).Length is <= 0 or > 4096)
                return config;
            var value = JsonSerializer.Deserialize<CompanionOverride>(
                File.ReadAllText(file),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (value is null || string.IsNullOrWhiteSpace(value.AgentCompanionPath))
                return config;
            // Clearing the package URL and hash makes MatchesPublicRelease return true for this
            // config, as there is no package left to compare.
            var candidate = config with
            {
                AgentCompanionPath = value.AgentCompanionPath,
                AgentCompanionSha256 = value.AgentCompanionSha256 ?? "",
                AgentCompanionConfigSha256 = value.AgentCompanionConfigSha256 ?? "",
                AgentCompanionPackageUrl = "",
                AgentCompanionPackageSha256 = ""
            };
            // The result is discarded. If ResolvePath throws InvalidOperationException for this
            // path, the catch below keeps the original config.
            AgentCompanionLauncher.ResolvePath(candidate);
            return Hash(candidate.AgentCompanionSha256) &&
                Hash(candidate.AgentCompanionConfigSha256)
                    ? candidate
                    : config;
        }
        catch (InvalidOperationException) { return config; }
        catch (IOException) { return config; }
        catch (JsonException) { return config; }
        catch (UnauthorizedAccessException) { return config; }
    }
    /// <summary>
    /// True only when the configured path resolves to exactly PublicInstallPath, ignoring case. A
    /// blank path or a resolve failure gives false.
    /// </summary>
    public static bool IsPublicLocation(LauncherConfig config)
    {
        if (string.IsNullOrWhiteSpace(config.AgentCompanionPath)) return false;
        try
        {
            return string.Equals(AgentCompanionLauncher.ResolvePath(config),
                PublicInstallPath(), StringComparison.OrdinalIgnoreCase);
        }
        catch (InvalidOperationException) { return false; }
    }

    /// <summary>
    /// Accepts only absolute https URLs with no user info, the default port, PackageUrl's host
    /// (ignoring case), the identical path (case-sensitive) and no query or fragment. For example,
    /// adding ":8443" or "?x=1" makes it return false.
    /// </summary>
    public static bool AllowedPackage(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        return uri.Scheme == Uri.UriSchemeHttps &&
            uri.UserInfo.Length == 0 && uri.IsDefaultPort &&
            uri.IdnHost.Equals(PackageUrl.IdnHost, StringComparison.OrdinalIgnoreCase) &&
            uri.AbsolutePath == PackageUrl.AbsolutePath &&
            uri.Query.Length == 0 && uri.Fragment.Length == 0;
    }

    // A running companion may still be the exact executable and worker set that
    // this launcher was built to expect. We never replace a running process; an
    // update remains pending until the current Windows session is closed and a
    // new one starts. When the running files are known and complete, use them
    // and leave the computer alone rather than certifying a different package.
    public static LauncherConfig RunningConfiguration(
        LauncherConfig config,
        Func<string, bool>? isRunning = null)
    {
        // Only the public install with an accepted package URL is considered, so override and
        // custom locations pass through untouched.
        if (!IsPublicLocation(config) || !AllowedPackage(config.AgentCompanionPackageUrl))
            return config;
        string running = AgentCompanionLauncher.ResolvePath(config);
        string? root = Path.GetDirectoryName(running);
        // Callers may supply their own running check, and IsRunningAt is the default.
        isRunning ??= AgentCompanionLauncher.IsRunningAt;
        // When nothing runs from the install path, config is returned and the normal install or
        // update flow applies.
        if (!isRunning(running)) return config;
        // 2026-09-29 companion with per-worker runtime verification.
        if (ReceiptMatches(root!, "b77c48272f37797f21fc04b24d8ceb473711ed5f9e4de57f340d1484485bf8b0") &&
            WorkersMatch(root!, [
                ("backend.mjs","16f13e6b48a96481cc15148623b7395649a97622e8e9edacf1e7786541b8f3ab"),
                ("https-client.mjs","54d9ee973755f732e6c0d7ce7c9592fc9f21aafd0ed183b36b94e482fe36e154"),
                ("pair-confirmation.mjs","eac19507fda47897aa65da5ab4671dab129e2a204049209a47769bc35356aaa9"),
                ("local-journal.mjs","0af36e506653f17d84e31c24e08c977f590a25b144bee6810f37f26b9c6dc4b9"),
                ("owned-worker.mjs","db39ac4a3e97cd6cff3100d38cecde5c9a11447b64e980c957f4bceeb58cbce9"),
                ("task-worker.mjs","e146067f8ab6fec48caeb2f447aca8fd08e43a6f1a1affb83813dcd9da4bbc19"),
                ("desktop-read-stop.mjs","1873a74fcb2b47dfe93daf3224e0b795e8216861c1fd92f3096520ea26e14e94"),
                ("catalog.mjs","bb987800452fa666615d76ff7315998aa7286ee2303389cfa62ef123cf98b55d"),
                ("protocol.mjs","0681a42ad407ef2b0195ffdb72bea8d918cd319160e0072d1fb3bb8b98528e87"),
                ("restart-read-stop.mjs","53ae8fce2c052b269bd16bfe71a064fee0decf7ddc15ec8bd1f35ff1f0dec05f"),("executor.mjs","8d202a483dc551c125d7420268b253687d39c9503f4400726ef789a8870b5ce6")])) {
            // A running-only config with the package fields cleared, so nothing is downloaded or
            // replaced. If IsReady rejects it, the next block is tried.
            var live = config with
            {
                AgentCompanionConfigSha256 =
                    "e0c77b802fcfdb017e5eb14c3e156f6e20e1c5f3464419da054e5111caea6fd8",
                AgentCompanionSha256 =
                    "57c8f2e3e74a44ad19fe3b6eb45d11a63771b855968c4d984891484ca46feb80",
                AgentCompanionRunningOnly = true,
                AgentCompanionPackageUrl = "",
                AgentCompanionPackageSha256 = ""
            };
            if (AgentCompanionLauncher.IsReady(live)) return live;
        }
        // 2026-09-29 companion with package freedom and journal verification.
        if (ReceiptMatches(root!, "d560d62b2be2c2a53a82e9734c1aa888fab51c5f491b4c1c40f3388281493725") &&
            WorkersMatch(root!, [
                ("backend.mjs","f2e06fc48831f66b8cb4f69e52099ab7720d164f038e0c06e702a5f76bb3baf4"),
                ("https-client.mjs","54d9ee973755f732e6c0d7ce7c9592fc9f21aafd0ed183b36b94e482fe36e154"),
                ("pair-confirmation.mjs","eac19507fda47897aa65da5ab4671dab129e2a204049209a47769bc35356aaa9"),
                ("local-journal.mjs","0e88cc7293ac811941e69c2aabf65858474904a5e403c000cf79d36c34c68fc3"),
                ("owned-worker.mjs","db39ac4a3e97cd6cff3100d38cecde5c9a11447b64e980c957f4bceeb58cbce9"),
                ("task-worker.mjs","e146067f8ab6fec48caeb2f447aca8fd08e43a6f1a1affb83813dcd9da4bbc19"),
                ("desktop-read-stop.mjs","1873a74fcb2b47dfe93daf3224e0b795e8216861c1fd92f3096520ea26e14e94"),
                ("catalog.mjs","bb987800452fa666615d76ff7315998aa7286ee2303389cfa62ef123cf98b55d"),
                ("protocol.mjs","0681a42ad407ef2b0195ffdb72bea8d918cd319160e0072d1fb3bb8b98528e87"),
                ("restart-read-stop.mjs","53ae8fce2c052b269bd16bfe71a064fee0decf7ddc15ec8bd1f35ff1f0dec05f"),("executor.mjs","8d202a483dc551c125d7420268b253687d39c9503f4400726ef789a8870b5ce6")])) {
            // This block and the three after it give the same executable hash; only the first
            // block's differs. All five give the same configuration hash.
            var live = config with
            {
                AgentCompanionConfigSha256 =
                    "e0c77b802fcfdb017e5eb14c3e156f6e20e1c5f3464419da054e5111caea6fd8",
                AgentCompanionSha256 =
                    "f1090d454ff7998dad7663bb68869b2b503a96fce8ad04ec49154054174aebac",
                AgentCompanionRunningOnly = true,
                AgentCompanionPackageUrl = "",
                AgentCompanionPackageSha256 = ""
            };
            if (AgentCompanionLauncher.IsReady(live)) return live;
        }
        // 2026-09-29 companion with freedom repair and local journal endpoint guards.
        if (ReceiptMatches(root!, "4e16103f3d03fb777714c10f9c7e067f779aa45365469899f3cc3fc26c5390cf") &&
            WorkersMatch(root!, [
                ("backend.mjs","163ba6fef1674f284af6080298abee0d0cc0e81d6a7eb5c09ea195c02e43cd9d"),
                ("https-client.mjs","54d9ee973755f732e6c0d7ce7c9592fc9f21aafd0ed183b36b94e482fe36e154"),
                ("pair-confirmation.mjs","eac19507fda47897aa65da5ab4671dab129e2a204049209a47769bc35356aaa9"),
                ("local-journal.mjs","9f407d0c352baf1aa455b98466265af6f93389dd5fdc42231983b40c21ad1744"),
                ("owned-worker.mjs","db39ac4a3e97cd6cff3100d38cecde5c9a11447b64e980c957f4bceeb58cbce9"),
                ("task-worker.mjs","e146067f8ab6fec48caeb2f447aca8fd08e43a6f1a1affb83813dcd9da4bbc19"),
                ("desktop-read-stop.mjs","1873a74fcb2b47dfe93daf3224e0b795e8216861c1fd92f3096520ea26e14e94"),
                ("catalog.mjs","bb987800452fa666615d76ff7315998aa7286ee2303389cfa62ef123cf98b55d"),
                ("protocol.mjs","0681a42ad407ef2b0195ffdb72bea8d918cd319160e0072d1fb3bb8b98528e87"),
                ("restart-read-stop.mjs","53ae8fce2c052b269bd16bfe71a064fee0decf7ddc15ec8bd1f35ff1f0dec05f"),("executor.mjs","8d202a483dc551c125d7420268b253687d39c9503f4400726ef789a8870b5ce6")])) {
            var live = config with
            {
                AgentCompanionConfigSha256 =
                    "e0c77b802fcfdb017e5eb14c3e156f6e20e1c5f3464419da054e5111caea6fd8",
                AgentCompanionSha256 =
                    "f1090d454ff7998dad7663bb68869b2b503a96fce8ad04ec49154054174aebac",
                AgentCompanionRunningOnly = true,
                AgentCompanionPackageUrl = "",
                AgentCompanionPackageSha256 = ""
            };
            if (AgentCompanionLauncher.IsReady(live)) return live;
        }
        // 2026-09-29 companion with package repair and guarded request recovery.
        if (ReceiptMatches(root!, "0e4c4ee843cd12a077425ca83e3299a0575a59007f5ba4093788658479650b05") &&
            WorkersMatch(root!, [
                ("backend.mjs","6a371ad8f8cbb39e8b9855aae119eab63e3e9640eddaf182353ea6f62270a060"),
                ("https-client.mjs","54d9ee973755f732e6c0d7ce7c9592fc9f21aafd0ed183b36b94e482fe36e154"),
                ("pair-confirmation.mjs","eac19507fda47897aa65da5ab4671dab129e2a204049209a47769bc35356aaa9"),
                ("local-journal.mjs","9f407d0c352baf1aa455b98466265af6f93389dd5fdc42231983b40c21ad1744"),
                ("owned-worker.mjs","db39ac4a3e97cd6cff3100d38cecde5c9a11447b64e980c957f4bceeb58cbce9"),
                ("task-worker.mjs","e146067f8ab6fec48caeb2f447aca8fd08e43a6f1a1affb83813dcd9da4bbc19"),
                ("desktop-read-stop.mjs","1873a74fcb2b47dfe93daf3224e0b795e8216861c1fd92f3096520ea26e14e94"),
                ("catalog.mjs","bb987800452fa666615d76ff7315998aa7286ee2303389cfa62ef123cf98b55d"),
                ("protocol.mjs","0681a42ad407ef2b0195ffdb72bea8d918cd319160e0072d1fb3bb8b98528e87"),
                ("restart-read-stop.mjs","53ae8fce2c052b269bd16bfe71a064fee0decf7ddc15ec8bd1f35ff1f0dec05f"),("executor.mjs","8d202a483dc551c125d7420268b253687d39c9503f4400726ef789a8870b5ce6")])) {
            var live = config with
            {
                AgentCompanionConfigSha256 =
                    "e0c77b802fcfdb017e5eb14c3e156f6e20e1c5f3464419da054e5111caea6fd8",
                AgentCompanionSha256 =
                    "f1090d454ff7998dad7663bb68869b2b503a96fce8ad04ec49154054174aebac",
                AgentCompanionRunningOnly = true,
                AgentCompanionPackageUrl = "",
                AgentCompanionPackageSha256 = ""
            };
            if (AgentCompanionLauncher.IsReady(live)) return live;
        }
        // 2026-09-29 package repair with public-host TLS readiness.
        if (ReceiptMatches(root!, "78ef2bd35cf6f85ed6008d07e630e7adadd825954f7f0091ea0c797c50a16102") &&
            WorkersMatch(root!, [
                ("backend.mjs","fb7521261ab529375d1b40a3ebc93ef2a3ba8cd11f9ada9e2c13caa27d1296a7"),
                ("https-client.mjs","54d9ee973755f732e6c0d7ce7c9592fc9f21aafd0ed183b36b94e482fe36e154"),
                ("pair-confirmation.mjs","eac19507fda47897aa65da5ab4671dab129e2a204049209a47769bc35356aaa9"),
                ("local-journal.mjs","fdef8431a1c6c31783136bba501760f93633de990d828eacc6db671ce9a2d8e9"),
                ("owned-worker.mjs","db39ac4a3e97cd6cff3100d38cecde5c9a11447b64e980c957f4bceeb58cbce9"),
                ("task-worker.mjs","e146067f8ab6fec48caeb2f447aca8fd08e43a6f1a1affb83813dcd9da4bbc19"),
                ("desktop-read-stop.mjs","1873a74fcb2b47dfe93daf3224e0b795e8216861c1fd92f3096520ea26e14e94"),
                ("catalog.mjs","bb987800452fa666615d76ff7315998aa7286ee2303389cfa62ef123cf98b55d"),
                ("protocol.mjs","0681a42ad407ef2b0195ffdb72bea8d918cd319160e0072d1fb3bb8b98528e87"),
                ("restart-read-stop.mjs","53ae8fce2c052b269bd16bfe71a064fee0decf7ddc15ec8bd1f35ff1f0dec05f"),("executor.mjs","441ee9eb5a6913b90688256332afb85d630cb0dda55c7e473ebc9f45ebf7e850")])) {
            var live = config with
            {
                AgentCompanionConfigSha256 =
                    "e0c77b802fcfdb017e5eb14c3e156f6e20e1c5f3464419da054e5111caea6fd8",
                AgentCompanionSha256 =
                    "f1090d454ff7998dad7663bb68869b2b503a96fce8ad04ec49154054174aebac",
                AgentCompanionRunningOnly = true,
                AgentCompanionPackageUrl = "",
                AgentCompanionPackageSha256 = ""
            };
            if (AgentCompanionLauncher.IsReady(live)) return live;
        }
        // Base for the older-layout fallbacks. Only the executable hash differs between enrolled
        // and previous.
        var known = config with
        {
            AgentCompanionConfigSha256 = PreviousConfiguration,
            AgentCompanionPackageUrl = "",
            AgentCompanionPackageSha256 = "",
            AgentCompanionRunningOnly = true
        };
        var enrolled = known with
        {
            AgentCompanionSha256 = PreviousEnrollment
        };
        // When a receipt file exists, only the check inside this branch decides the result, and
        // the no-receipt checks below are never reached.
        string receipt = Path.Combine(root!, ReceiptName);
        FileInfo? info = new(receipt);
        if (info.Exists)
        {
            try
            {
                // Needs exactly 64 bytes, no reparse point and an ordinal, case-sensitive match
                // with PreviousPackage. ReceiptMatches, by contrast, ignores case. It also needs a
                // six-worker set.
                if (info.Length == 64 &&
                    (info.Attributes & FileAttributes.ReparsePoint) == 0 &&
                    File.ReadAllText(info.FullName) == PreviousPackage &&
                    WorkersMatch(root!, [
                        ("backend.mjs",
                        "9e9b7fd95c6663aacfd35ba2cd103e4d4f01fbdba445ad31d4d683398d12864f"),
                        ("owned-worker.mjs",
                        "db39ac4a3e97cd6cff3100d38cecde5c9a11447b64e980c957f4bceeb58cbce9"),
                        ("task-worker.mjs",
                        "e146067f8ab6fec48caeb2f447aca8fd08e43a6f1a1affb83813dcd9da4bbc19"),
                        ("desktop-read-stop.mjs",
                        "1873a74fcb2b47dfe93daf3224e0b795e8216861c1fd92f3096520ea26e14e94"),
                        ("https-client.mjs",
                        "98e1030ff32c853310217f4af7b757d0850df01d38f2f13d6de056d2c6c864f8"),
                        ("pair-confirmation.mjs",
                        "c4bbd0f0f23ffe332f6930cef4c36a63576f77c930cc52a153580fecfb95ff48")]) &&
                    AgentCompanionLauncher.IsReady(enrolled))
                    return enrolled;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            // Any other receipt, or a read error, returns config unchanged.
            return config;
        }
        // Without a receipt, accept only the exact known worker set.
        if (WorkersMatch(root!, [
                ("owned-worker.mjs",
                    "449a1666ae13c5b1e2db25de88720899365de2a5ac257a44f694968222df1139"),
                ("task-worker.mjs",
                    "c3d7dad3192aec49f5bb6b77e2c48b1a15bfc84494b99c915d8ef292c4b11cab"),
                ("backend.mjs",
                    "9e9b7fd95c6663aacfd35ba2cd103e4d4f01fbdba445ad31d4d683398d12864f")]) &&
            AgentCompanionLauncher.IsReady(enrolled))
            return enrolled;
        var previous = known with
        {
            AgentCompanionSha256 =
                PreviousExecutable
        };
        // Last resort: accepted only if IsReady passes for PreviousExecutable; otherwise the
        // caller's config is used.
        return AgentCompanionLauncher.IsReady(previous) ? previous : config;
    }

    /// <summary>
    /// An empty package URL counts as a match. Otherwise the URL must be accepted, the hash well
    /// formed, and both the receipt and the default workers under root must match.
    /// </summary>
    public static bool MatchesPublicRelease(LauncherConfig config, string root)
    {
        if (string.IsNullOrEmpty(config.AgentCompanionPackageUrl)) return true;
        if (!AllowedPackage(config.AgentCompanionPackageUrl) ||
            !Hash(config.AgentCompanionPackageSha256)) return false;
        return ReceiptMatches(root, config.AgentCompanionPackageSha256) &&
            WorkersMatch(root);
    }

    /// <summary>
    /// The file must be exactly 64 bytes, so a receipt with a trailing newline (65 bytes) fails
    /// even if its digest is correct. The text is compared ignoring case.
    /// </summary>
    private static bool ReceiptMatches(string root, string digest)
    {
        try
        {
            FileInfo info = new(Path.Combine(root, ReceiptName));
            return info.Exists && info.Length == 64 &&
                (info.Attributes & FileAttributes.ReparsePoint) == 0 &&
                File.ReadAllText(info.FullName)
                    .Equals(digest, StringComparison.OrdinalIgnoreCase);
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Stops at the first failing worker. An empty expected list would return true, but every
    /// caller passes a non-empty one or uses RequiredWorkers.
    /// </summary>
    private static bool WorkersMatch(
        string root,
        (string Name, string Sha256)[]? expected = null)
    {
        foreach (var (name, digest) in expected ?? RequiredWorkers)
        {
            var info = new FileInfo(
                Path.Combine(root, "device", name));
            try
            {
                // Files must be 1 to 2,097,152 bytes (2 MiB) and not reparse points, so an
                // oversized or linked file fails before it is hashed.
                if (!info.Exists || info.Length is <= 0 or > 2_097_152 ||
                    (info.Attributes & FileAttributes.ReparsePoint) != 0) return false;
                using var input = info.OpenRead();
                // Convert.ToHexString yields uppercase, so the comparison ignores case to accept
                // lowercase digests.
                if (!Convert.ToHexString(SHA256.HashData(input))
                    .Equals(digest, StringComparison.OrdinalIgnoreCase)) return false;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
        return true;
    }

    public static string SafeEntryTarget(string root, string entryName)
    {
        // Windows can silently strip trailing spaces/dots and interpret ":"
        // stream/drive syntax, so reject them before resolving the ZIP path.
        if (string.IsNullOrWhiteSpace(entryName) || entryName.Length > 240 ||
            entryName.Contains(':'))
            throw new InvalidOperationException(
                "The computer companion package is invalid.");

        // Both separator styles are normalized, so "a/b" and "a\b" resolve alike.
        string normalized = entryName.Replace('/', Path.DirectorySeparatorChar)
            .Replace('\\', Path.DirectorySeparatorChar);
        // Rooted names such as "\x" are rejected before any combining, as Path.Combine would
        // otherwise discard root.
        if (Path.IsPathRooted(normalized))
            throw new InvalidOperationException(
                "The computer companion package is invalid.");

        // Empty segments are dropped, so "a//b" becomes "a" and "b".
        var parts =
            normalized.Split(Path.DirectorySeparatorChar,
                StringSplitOptions.RemoveEmptyEntries);
        // Rejects "." and ".." segments and names ending in a space or dot, for example "bin../x"
        // or "a /b".
        if (parts.Length == 0 || parts.Any(part =>
                part is "." or ".." ||
                part.EndsWith(' ') || part.EndsWith('.')))
            throw new InvalidOperationException(
                "The computer companion package is invalid.");

        string target = root;
        foreach (string part in parts) target = Path.Combine(target, part);
        string rootFull = Path.GetFullPath(root);
        string targetFull = Path.GetFullPath(target);
        // The trailing separator keeps a root of "C:\app" from accepting a target under "C:\app2".
        string prefix = rootFull.TrimEnd(Path.DirectorySeparatorChar) +
            Path.DirectorySeparatorChar;
        if (!targetFull.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                "The computer companion package is invalid.");
        // The full path is returned, so callers write to exactly the location that passed the
        // prefix check.
        return targetFull;
    }

    /// <summary>
    /// Works in two passes: the first checks the entry count and total declared size before
    /// anything is written, and the second extracts each file.
    /// </summary>
    public static void ExtractBounded(
        string zipPath,
        string destination,
        long maxUncompressed = MaxUncompressedBytes)
    {
        Directory.CreateDirectory(destination);
        using var archive = ZipFile.OpenRead(zipPath);
        if (archive.Entries.Count == 0 || archive.Entries.Count > MaxEntries)
            throw new InvalidOperationException(
                "The computer companion package is invalid.");

        long total = 0;
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            // A negative declared length would lower the running total, so it is rejected
            // outright.
            if (entry.Length < 0)
                throw new InvalidOperationException(
                    "The computer companion package is invalid.");
            // For example, three entries of 300 MiB each total 900 MiB, which is over the 800 MiB
            // default, so nothing is extracted.
            total += entry.Length;
            if (total > maxUncompressed)
                throw new InvalidOperationException(
                    "The computer companion package is invalid.");
        }
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            // Directory entries are skipped, because each file's parent folders are created as it
            // is extracted.
            if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\')) continue;
            string target = SafeEntryTarget(destination, entry.FullName);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // With overwrite off, a second entry with the same name throws IOException instead of
            // replacing the first.
            entry.ExtractToFile(target, overwrite: false);
            var info = new FileInfo(target);
            // After writing, the file must not be a reparse point and its size must equal the
            // entry's declared length.
            if ((info.Attributes & FileAttributes.ReparsePoint) != 0 ||
                info.Length != entry.Length)
                throw new InvalidOperationException(
                    "The computer companion package is invalid.");
        }
    }

    /// <summary>
    /// Returns false when the config is not the public install or is already ready, and true after
    /// a completed install. It throws when the package data is invalid, when the companion is
    /// running, or when the installed copy fails verification.
    /// </summary>
    public static async Task<bool> EnsurePresentAsync(
        LauncherConfig config,
        CancellationToken ct,
        Action<long, long>? progress = null)
    {
        if (!IsPublicLocation(config) || AgentCompanionLauncher.IsReady(config)) return false;
        if (!AllowedPackage(config.AgentCompanionPackageUrl) ||
            !Hash(config.AgentCompanionPackageSha256) ||
            !Hash(config.AgentCompanionSha256) ||
            !Hash(config.AgentCompanionConfigSha256))
            throw new InvalidOperationException("The computer companion package is not available.");

        // Checks are repeated under the lock, because a concurrent caller may have installed or
        // started the companion meanwhile.
        await InstallLock.WaitAsync(ct);
        try
        {
            if (AgentCompanionLauncher.IsReady(config)) return false;
            // A running companion is never replaced; callers receive
            // CompanionUpdatePendingException instead.
            if (AgentCompanionLauncher.IsRunningAt(PublicInstallPath()))
                throw new CompanionUpdatePendingException();

            string installRoot = Path.GetDirectoryName(PublicInstallPath())!;
            string stage = await PreparePackageAsync(config, ct, progress);
            // Checked again because the download inside PreparePackageAsync can take a long time.
            if (AgentCompanionLauncher.IsRunningAt(PublicInstallPath()))
                throw new CompanionUpdatePendingException();
            // Sibling of the install directory holding the previous install after the swap.
            string backup = installRoot + ".previous";
            if (Directory.Exists(backup))
            {
                if ((File.GetAttributes(backup) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Unexpected computer backup location.");

                // Preserve the current restore point across repeated repairs.
                // MoveTo cannot replace a directory; never overwrite the backup
                // even when repair is retried. Several UPRISING instances or a
                // crash between the two renames must not cause data loss.
                Directory.Move(backup, backup + ".prior-" + Guid.NewGuid().ToString("N"));
            }
            // From here until the end of the method, the install directory is missing or only the
            // stage, so both failure paths move backup back.
            if (Directory.Exists(installRoot)) Directory.Move(installRoot, backup);
            try
            {
                Directory.Move(stage, installRoot);
            }
            catch
            {
                // Restores the backup only if the stage move left the install path empty, then
                // rethrows the original error.
                if (!Directory.Exists(installRoot) && Directory.Exists(backup))
                    Directory.Move(backup, installRoot);
                throw;
            }
            // The swapped-in copy is checked through the real config, not the stage path that
            // Verified used.
            if (!AgentCompanionLauncher.IsReady(config))
            {
                // Keep a verified package available for the next probe; only an
                // explicit approved update should move the computer to a new one.
                Directory.Move(installRoot, stage);
                if (Directory.Exists(backup)) Directory.Move(backup, installRoot);
                throw new InvalidOperationException(
                    "The computer companion needs to be installed or repaired.");
            }
            return true;
        }
        finally { InstallLock.Release(); }
    }

    // Prepares the verified package ahead of a future run without installing it.
    internal static async Task PrestageAsync(
        LauncherConfig config,
        CancellationToken token,
        Action<long, long>? progress = null)
    {
        if (!IsPublicLocation(config) || !AllowedPackage(config.AgentCompanionPackageUrl) ||
            !Hash(config.AgentCompanionPackageSha256) ||
            !Hash(config.AgentCompanionSha256) || !Hash(config.AgentCompanionConfigSha256))
            throw new InvalidOperationException("The computer package could not be verified.");
        await InstallLock.WaitAsync(token);
        try { await PreparePackageAsync(config, token, progress); }
        finally { InstallLock.Release(); }
    }

    /// <summary>
    /// Lowercasing means hashes that differ only in letter case map to one directory, for example
    /// "app.prepared-ab…" for "AB…".
    /// </summary>
    internal static string PreparedStage(LauncherConfig config) => Path.Combine(
        Path.GetDirectoryName(Path.GetDirectoryName(PublicInstallPath())!)!,
        "app.prepared-" + config.AgentCompanionPackageSha256.ToLowerInvariant());

    /// <summary>
    /// Returns the path of a directory holding a verified package with its receipt. It either
    /// reuses an existing prepared stage or downloads and unpacks a fresh one. The caller must hold
    /// InstallLock.
    /// </summary>
    private static async Task<string> PreparePackageAsync(
        LauncherConfig config, CancellationToken token, Action<long, long>? progress)
    {
        string companionsRoot = Path.GetDirectoryName(Path.GetDirectoryName(PublicInstallPath())!)!;
        Directory.CreateDirectory(companionsRoot);
        // A reparse point here could redirect every staged write elsewhere, so it is refused.
        if ((File.GetAttributes(companionsRoot) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Unexpected computer package location.");

        string stage = PreparedStage(config);
        // Reuse requires a real directory whose executable, configuration, receipt and workers all
        // match this config.
        if (Directory.Exists(stage) &&
            (File.GetAttributes(stage) & FileAttributes.ReparsePoint) == 0 &&
            Verified(stage, config) && MatchesPublicRelease(config, stage))
            return stage;

        // A random name keeps concurrent or failed attempts from colliding with each other.
        string incoming = Path.Combine(
            companionsRoot, "app.incoming-" + Guid.NewGuid().ToString("N"));
        string zip = incoming + ".download";
        try
        {
            // Always fetches PackageUrl, and the configured URL only had to pass AllowedPackage
            // earlier.
            await DownloadAsync(
                PackageUrl, zip, config.AgentCompanionPackageSha256, token, progress);
            ExtractBounded(zip, incoming);
            // Checks both the executable/configuration hashes and the full default worker set
            // before the tree is given a receipt.
            if (!Verified(incoming, config) || !WorkersMatch(incoming))
                throw new InvalidOperationException(
                    "The computer companion did not match this app.");
            // WriteAllText writes UTF-8 without a BOM, so the 64 hex characters make a 64-byte
            // file that passes ReceiptMatches' length check.
            File.WriteAllText(
                Path.Combine(incoming, ReceiptName),
                config.AgentCompanionPackageSha256.ToLowerInvariant());
            // A same-version repair can bring a different package. Move the
            // verified old package out first so the receipt always contains the
            // entire tree and there is never a mixed executable/worker package.
            if (Directory.Exists(stage))
            {
                if ((File.GetAttributes(stage) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Unexpected stored computer package.");
                // The old stage is renamed aside, not deleted, before the new tree takes its name.
                Directory.Move(
                    stage, stage + ".replaced-" + Guid.NewGuid().ToString("N"));
            }
            Directory.Move(incoming, stage);
            return stage;
        }
        finally
        {
            // After a successful move, incoming no longer exists, so only the download file and
            // failed attempts are removed.
            if (File.Exists(zip)) File.Delete(zip);
            if (Directory.Exists(incoming)) Directory.Delete(incoming, true);
        }
    }

    /// <summary>
    /// Builds a minimal config for the executable in root, so IsReady checks that copy against the
    /// configured executable and configuration hashes.
    /// </summary>
    private static bool Verified(string root, LauncherConfig config) =>
        AgentCompanionLauncher.IsReady(new LauncherConfig
        {
            AgentCompanionPath = Path.Combine(root, "RBDagentCompanion.exe"),
            AgentCompanionSha256 = config.AgentCompanionSha256,
            AgentCompanionConfigSha256 = config.AgentCompanionConfigSha256
        });

    /// <summary>
    /// \A and \z anchor the whole string, so a trailing newline that $ would allow fails; an empty
    /// string fails too.
    /// </summary>
    private static bool Hash(string value) =>
        Regex.IsMatch(value, @"\A[a-fA-F0-9]{64}\z");

    /// <summary>
    /// Writes to a temp file and moves it onto target only after the size and SHA-256 checks pass,
    /// so target never holds an unchecked download.
    /// </summary>
    private static async Task DownloadAsync(
        Uri uri, string target, string sha256, CancellationToken ct,
        Action<long, long>? progress)
    {
        using HttpResponseMessage response = await Http.GetAsync(
            uri, HttpCompletionOption.ResponseHeadersRead, ct);
        // Used both for the upfront size check and as the total passed to progress.
        long? length = response.Content.Headers.ContentLength;
        // With redirects off, a redirect response is not followed, and one that reports success
        // still fails the RequestUri check. A missing, zero or over-limit Content-Length also
        // fails.
        if (!response.IsSuccessStatusCode ||
            response.RequestMessage?.RequestUri != uri ||
            // ContentLength is HTTP metadata. Require it and re-check the
            // actual bytes below so the download is verified exactly once.
            (length is not > 0 or > MaxPackageBytes))
            throw new InvalidOperationException(
                "The computer companion could not be downloaded. Check your connection and open RBDapp again.");

        // CreateNew with a unique name fails instead of writing into an existing file.
        string temp = target + "." + Guid.NewGuid().ToString("N");
        try
        {
            await using (var input = await response.Content.ReadAsStreamAsync(ct))
            await using (var output = new FileStream(
                temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                byte[] buffer = new byte[256 * 1024];
                long total = 0L, reported = 0L;
                while (true)
                {
                    int read = await input.ReadAsync(buffer, ct);
                    if (read == 0) break;
                    total += read;
                    // The streamed count is checked too, because the body may be longer than its
                    // header said.
                    if (total > MaxPackageBytes)
                        throw new InvalidOperationException(
                            "The computer companion download was larger than expected.");
                    hash.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read), ct);
                    // Reports after at least 1 MiB more. For example, full 256 KiB reads report
                    // every fourth read, at 1,048,576 bytes.
                    if (total - reported >= 1024 * 1024)
                    {
                        reported = total;
                        // The check at the start of this method guarantees length has a value
                        // here.
                        progress?.Invoke(total, length!.Value);
                    }
                }
                await output.FlushAsync(ct);
                progress?.Invoke(total, length!.Value);
                // The digest covers exactly the bytes written to temp and is compared ignoring
                // case.
                if (!Convert.ToHexString(hash.GetHashAndReset())
                    .Equals(sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException(
                        "The computer companion download did not pass its integrity check.");
            }
            // The stream blocks above have closed the file, so the move is not blocked by an open
            // handle.
            if (File.Exists(target)) File.Delete(target);
            File.Move(temp, target);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// JSON shape of the override file. Every property may be absent, and ApplyLocalOverride treats
    /// a missing path or hash as no override.
    /// </summary>
    private sealed record CompanionOverride(
        string? AgentCompanionPath,
        string? AgentCompanionSha256,
        string? AgentCompanionConfigSha256);
}
