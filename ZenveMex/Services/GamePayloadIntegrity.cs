/*
 * Checks a game update zip before and after extraction. InspectArchive runs first: it refuses
 * unsafe, linked, duplicate or launcher-owned entry paths, reads build-manifest.json under a size
 * cap, checks its identity fields, and requires the manifest's file list to match the archive's
 * file entries exactly. It returns an instance holding the listed members, the manifest bytes and
 * the resolved install root. After the caller extracts the archive, VerifyExtractedAsync must get
 * the same install directory. It re-hashes the manifest and every member on disk, throwing
 * InvalidDataException on the first mismatch.
 */
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZenveMex.Services;

/// <summary>
/// Small app-private payload integrity contract. It is deliberately independent of the real
/// Computer Setup fingerprint while remaining fail-closed for direct .zip installs and updates.
/// </summary>
internal sealed class GamePayloadIntegrity
{
    private const string ManifestName = "build-manifest.json";
    /// <summary>
    /// Reserved name that SafeRelativePath refuses inside an archive; it is internal so other code
    /// can name the same marker.
    /// </summary>
    internal const string IncompleteUpdateFile = ".game-update-incomplete";
    /// <summary>
    /// 32 MiB, enforced on both the entry's declared length and the bytes actually read.
    /// </summary>
    private const int MaximumManifestBytes = 32 * 1024 * 1024;
    private readonly List<Member> _members;
    private readonly byte[] _manifest;
    private readonly string _installRoot;

    private GamePayloadIntegrity(List<Member> members, byte[] manifest, string installRoot)
    {
        _members = members;
        _manifest = manifest;
        _installRoot = installRoot;
    }

    /// <summary>
    /// Returns null only when the archive has no manifest, requireManifest is false, and both
    /// buildId and manifestHash are empty; every other failure throws InvalidDataException.
    /// </summary>
    internal static GamePayloadIntegrity? InspectArchive(
        string zipPath, string installDir, bool requireManifest,
        string buildId, string manifestHash, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Resolved first so junctions along the install path are followed before any target check,
        // and so the stored root can be compared during verification.
        installDir = ResolveInstallRoot(installDir);
        using var archive = ZipFile.OpenRead(zipPath);
        var entries = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
        var lexicalPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in archive.Entries)
        {
            ct.ThrowIfCancellationRequested();
            // Zip directory entries end in '/'. The slash is stripped for validation, and
            // directories go into lexicalPaths but not into entries.
            bool directory = entry.FullName.EndsWith('/');
            string path = SafeRelativePath(directory ? entry.FullName[..^1] : entry.FullName);
            // The high 16 bits hold a Unix mode when the zip was made on Unix; 0xA000 is the
            // symlink file type, and 0x0400 in the low bits is the Windows reparse-point
            // attribute.
            long fileType = (entry.ExternalAttributes >> 16) & 0xF000;
            // Both sets ignore case to match a case-insensitive file system, so "Bin/a.dll" and
            // "bin/A.dll" count as duplicates.
            if (!lexicalPaths.Add(path) || fileType == 0xA000 ||
                (entry.ExternalAttributes & 0x0400) != 0)
                throw new InvalidDataException("Duplicate or linked game archive member: " + path);
            AssertPlainPath(installDir, Target(installDir, path));
            if (!directory) entries.Add(path, entry);
        }
        // The lookup ignores case, so the exact-name check below rejects an entry like
        // "Build-Manifest.json" that this lookup still finds.
        if (!entries.TryGetValue(ManifestName, out var manifestEntry))
        {
            if (requireManifest || !string.IsNullOrEmpty(buildId) || !string.IsNullOrEmpty(manifestHash))
                throw new InvalidDataException("The game archive is missing build-manifest.json.");
            return null;
        }
        if (manifestEntry.FullName != ManifestName || manifestEntry.Length > MaximumManifestBytes)
            throw new InvalidDataException("Invalid game payload manifest member.");
        using var manifestMemory = new MemoryStream();
        using (var s = manifestEntry.Open())
        {
            byte[] buffer = new byte[81920]; int n;
            while ((n = s.Read(buffer)) != 0)
            {
                ct.ThrowIfCancellationRequested();
                // Checked before writing, so the buffer never holds more than the cap even if the
                // declared length was understated.
                if (manifestMemory.Length + n > MaximumManifestBytes)
                    throw new InvalidDataException("Game payload manifest is too large.");
                manifestMemory.Write(buffer, 0, n);
            }
        }
        var manifest = manifestMemory.ToArray();
        // The bytes read must equal the declared length. The hash is checked only when
        // manifestHash is given, and a given value that is not 64 hex digits also fails.
        if (manifest.Length != manifestEntry.Length || (!string.IsNullOrEmpty(manifestHash) &&
            (!IsHash(manifestHash) || !MatchesHash(SHA256.HashData(manifest), manifestHash))))
            throw new InvalidDataException("Game payload manifest checksum or length mismatch.");
        try
        {
            using var reader = JsonDocument.Parse(manifest);
            var root = reader.RootElement;
            // GetProperty throws KeyNotFoundException for a missing field, and GetInt32 or
            // GetString throw InvalidOperationException or FormatException for a wrong kind; the
            // catch below rewraps these.
            if (root.GetProperty("schema").GetInt32() != 1 ||
                root.GetProperty("productId").GetString() != "uprising-rebuild" ||
                root.GetProperty("role").GetString() != "Client" ||
                root.GetProperty("platform").GetString() != "Win64" ||
                !string.IsNullOrWhiteSpace(root.GetProperty("buildId").GetString()) &&
                (!string.IsNullOrEmpty(buildId) && root.GetProperty("buildId").GetString() != buildId))
                throw new InvalidDataException("Game payload manifest identity mismatch.");
            var members = new List<Member>();
            // Seeded with the manifest itself, so the later SetEquals covers it, and a files entry
            // naming the manifest is refused as a duplicate.
            var expected = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ManifestName };
            foreach (var file in root.GetProperty("files").EnumerateArray())
            {
                ct.ThrowIfCancellationRequested();
                string path = SafeRelativePath(file.GetProperty("path").GetString() ?? "");
                long bytes = file.GetProperty("bytes").GetInt64();
                string sha = file.GetProperty("sha256").GetString() ?? "";
                // Each listed file must be unique, have a non-negative size and a valid hash, and
                // exist in the archive with the exact same case and the same uncompressed length.
                if (!expected.Add(path) || bytes < 0 || !IsHash(sha) ||
                    !entries.TryGetValue(path, out var found) || found.FullName != path || found.Length != bytes)
                    throw new InvalidDataException("Invalid or missing game payload member: " + path);
                members.Add(new Member(path, bytes, sha));
            }
            // SetEquals makes the two sets equal both ways: an archive file missing from the
            // manifest fails just like a listed file missing from the archive. Both executables
            // must be among them.
            if (members.Count == 0 || !expected.SetEquals(entries.Keys) ||
                !expected.Contains(SafeRelativePath(root.GetProperty("rootExecutable").GetString() ?? "")) ||
                !expected.Contains(SafeRelativePath(root.GetProperty("innerExecutable").GetString() ?? "")))
                throw new InvalidDataException("Game archive payload membership mismatch.");
            // Refuses a file that is also a parent of another path. For example, file entry "bin"
            // plus "bin/x.dll" fails because "bin" is in entries. Directory entries are not in
            // entries, so they never conflict.
            foreach (string path in lexicalPaths)
            {
                int slash = path.IndexOf('/');
                while (slash >= 0)
                {
                    if (entries.ContainsKey(path[..slash]))
                        throw new InvalidDataException("Conflicting game archive paths: " + path);
                    slash = path.IndexOf('/', slash + 1);
                }
            }
            return new GamePayloadIntegrity(members, manifest, installDir);
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException or OverflowException)
        {
            throw new InvalidDataException("Invalid game payload manifest.", ex);
        }
    }

    /// <summary>
    /// The caller must extract into the directory it passed to InspectArchive. Members are checked
    /// in manifest order, and the method stops at the first bad file.
    /// </summary>
    internal async Task VerifyExtractedAsync(string installDir, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // A junction retargeted between inspection and verification changes the resolved root, so
        // the update is refused.
        if (!string.Equals(ResolveInstallRoot(installDir), _installRoot, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Game installation root changed during the update.");
        installDir = _installRoot;
        string manifestPath = Target(installDir, ManifestName);
        AssertPlainPath(installDir, manifestPath);
        await using (var manifestStream = File.OpenRead(manifestPath))
        {
            if (manifestStream.Length != _manifest.Length ||
                !MatchesHash(await SHA256.HashDataAsync(manifestStream, ct).ConfigureAwait(false),
                        Convert.ToHexString(SHA256.HashData(_manifest))))
                throw new InvalidDataException("Extracted game payload manifest checksum mismatch.");
        }
        foreach (var member in _members)
        {
            ct.ThrowIfCancellationRequested();
            string path = Target(installDir, member.Path);
            AssertPlainPath(installDir, path);
            // FileShare.Read stops writers from changing the file while it is hashed. The 1 MiB
            // buffer with async I/O streams large files.
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read, 1024 * 1024, true);
            if (stream.Length != member.Bytes)
                throw new InvalidDataException("Installed game file size mismatch: " + member.Path);
            if (!MatchesHash(await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false), member.Sha256))
                throw new InvalidDataException("Installed game file checksum mismatch: " + member.Path);
        }
        ct.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// True only for exactly 64 hex digits in either case; null gives false.
    /// </summary>
    internal static bool IsHash(string? hash) => hash?.Length == 64 && hash.All(Uri.IsHexDigit);
    /// <summary>
    /// Convert.ToHexString yields uppercase, so the comparison ignores case to accept lowercase
    /// manifest hashes.
    /// </summary>
    private static bool MatchesHash(byte[] actual, string expected) =>
        string.Equals(Convert.ToHexString(actual), expected, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the input unchanged when it passes. Backslashes, colons and rooted paths are
    /// refused, so '/' is the only separator and "..", "." or empty segments cannot appear.
    /// </summary>
    private static string SafeRelativePath(string path)
    {
        if (path.Length == 0 || path.Length > 500 || Path.IsPathRooted(path) ||
            path.Any(c => c < ' ' || "\\:<>\"|?*".Contains(c)))
            throw new InvalidDataException("Unsafe game payload path.");
        foreach (string part in path.Split('/'))
        {
            // The stem is the text before the first dot, so "nul.txt" and "com1.log" are refused
            // as Windows device names; superscript digits count for COM and LPT.
            string stem = part.Split('.')[0];
            if (part is "" or "." or ".." || part.EndsWith('.') || part.EndsWith(' ') ||
                stem.Equals("CON", StringComparison.OrdinalIgnoreCase) ||
                stem.Equals("PRN", StringComparison.OrdinalIgnoreCase) ||
                stem.Equals("AUX", StringComparison.OrdinalIgnoreCase) ||
                stem.Equals("NUL", StringComparison.OrdinalIgnoreCase) ||
                stem.Length == 4 && (stem.StartsWith("COM", StringComparison.OrdinalIgnoreCase) ||
                    stem.StartsWith("LPT", StringComparison.OrdinalIgnoreCase)) &&
                    "123456789¹²³".Contains(stem[3]))
                throw new InvalidDataException("Unsafe game payload path segment.");
        }
        // The three file names are refused only at the archive root, while ".cache" is refused as
        // a top-level folder with anything beneath it.
        if (path.Equals("installed_version.txt", StringComparison.OrdinalIgnoreCase) ||
            path.Equals(IncompleteUpdateFile, StringComparison.OrdinalIgnoreCase) ||
            path.Equals("launcher-update.log", StringComparison.OrdinalIgnoreCase) ||
            path.Split('/')[0].Equals(".cache", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Game archive contains launcher-owned data.");
        // Applies at any depth: any "Saved" segment or any segment ending in ".sav" is refused.
        if (path.Split('/').Any(part => part.Equals("Saved", StringComparison.OrdinalIgnoreCase) ||
            part.EndsWith(".sav", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("Game archive contains player save data.");
        return path;
    }

    private static string Target(string root, string relative)
    {
        // The root gets a trailing separator so the prefix test cannot match a sibling. For
        // example, root C:\Games does not contain C:\GamesOld\x.
        string full = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string target = Path.GetFullPath(Path.Combine(full, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!target.StartsWith(full, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Game payload path escaped the installation.");
        return target;
    }

    /// <summary>
    /// Lets other code apply the same escape and link checks to a single relative path.
    /// </summary>
    internal static void AssertPlainChild(string root, string relative) =>
        AssertPlainPath(root, Target(root, relative));

    internal static string ResolveInstallRoot(string installDir) => ResolveInstallRoot(installDir, 0);
    /// <summary>
    /// Walks the path from its drive root one segment at a time. When a segment is a link, the
    /// prefix built so far is replaced by its final target, itself resolved recursively, and later
    /// segments are appended to it. For example, if C:\Games links to D:\Store, C:\Games\X becomes
    /// D:\Store\X. Segments that do not exist pass through unchanged. The depth limit of 40 stops
    /// link cycles.
    /// </summary>
    private static string ResolveInstallRoot(string installDir, int linkDepth)
    {
        if (linkDepth > 40) throw new InvalidDataException("Game install junction resolution is cyclic or too deep.");
        string full = Path.GetFullPath(Environment.ExpandEnvironmentVariables(installDir));
        string root = Path.GetPathRoot(full) ?? throw new InvalidDataException("Game install has no root.");
        foreach (string segment in Path.GetRelativePath(root, full).Split(
            Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
        {
            if (segment == ".") continue;
            root = Path.Combine(root, segment);
            var info = new DirectoryInfo(root);
            if (info.LinkTarget is not null)
            {
                if ((info.ResolveLinkTarget(returnFinalTarget: true) as DirectoryInfo) is not { Exists: true } target)
                    throw new InvalidDataException("Game install junction has no directory target.");
                root = ResolveInstallRoot(target.FullName, linkDepth + 1);
            }
            else if (File.Exists(root))
                throw new InvalidDataException("Game install root contains a file.");
        }
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
    }

    /// <summary>
    /// Climbs from path up to root, checking each existing level, including root itself, for a
    /// reparse point; levels that do not exist yet are skipped. If path is outside root, the climb
    /// continues until GetDirectoryName returns null.
    /// </summary>
    private static void AssertPlainPath(string root, string path)
    {
        string? current = Path.GetFullPath(path);
        while (current is not null)
        {
            try
            {
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("Linked game payload target refused: " + current);
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
            if (string.Equals(current, root, StringComparison.OrdinalIgnoreCase)) break;
            current = Path.GetDirectoryName(current);
        }
    }

    /// <summary>
    /// One manifest file entry: its safe relative path, its expected size and its SHA-256 hex.
    /// </summary>
    private sealed record Member(string Path, long Bytes, string Sha256);
}
