using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace ElveNo;

public static class LauncherUpdateService
{
    // LAUNCHER_UPDATE_PUBLIC_KEY (PEM text), read at each use, replaces the build's key.
    private static string PublicKey => Environment.GetEnvironmentVariable("LAUNCHER_UPDATE_PUBLIC_KEY") ?? """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEwZtszksLMyqB1w+YU6Ug0YOApRi5
        3cCQZKoJJZs689YrRo6C1MRehYcnv8faMfUKzNK7tPEF4+zx0+MYSyb0Og==
        -----END PUBLIC KEY-----
        """;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };
    private static readonly SemaphoreSlim AvailabilityProbeGate = new(1, 1);
    private static string? _availabilityProbeRoot;
    private static DateTimeOffset? _availabilityProbeLastModified;
    private static bool _availabilityProbeInitialized;
    private static bool _availabilityProbeHasUpdate;

    private static bool ManifestFilesDiffer(List<UpdateFile> installed, List<UpdateFile> current)
    {
        // A different count already means a change; otherwise each current entry must match an
        // installed one by path (case-insensitive), size and hash (case-insensitive).
        if (installed.Count != current.Count)
        {
            return true;
        }

        // ToDictionary throws if the installed list repeats a path under case-insensitive
        // comparison.
        var indexed = installed.ToDictionary(file => file.Path, StringComparer.OrdinalIgnoreCase);
        return current.Any(file => !indexed.TryGetValue(file.Path, out var old)
                                  || old.Size != file.Size ||
                                  !string.Equals(old.Sha256, file.Sha256, StringComparison.OrdinalIgnoreCase));
    }

    private static void ReportDownloadProgress(
        IProgress<UpdateProgress> progress, UpdateFile file, long received, long total,
        ref long lastRateBytes, ref double lastRateSeconds, ref long lastRateSpeed, Stopwatch watch,
        ref TimeSpan lastUiAt, ref string lastUiFile,
        int completedFiles, int totalFiles, long currentFileBytes, long currentFileTotal,
        bool force, string? message)
    {
        var now = watch.Elapsed;
        // Reports for the same file are throttled to one per 200 ms; a new file or a forced report
        // always goes through.
        if (!force && now - lastUiAt < TimeSpan.FromMilliseconds(200) &&
            string.Equals(lastUiFile, file.Path, StringComparison.Ordinal))
        {
            return;
        }

        var seconds = now.TotalSeconds;
        var interval = seconds - lastRateSeconds;
        if (interval >= 1)
        {
            // Speed is refreshed at most once a second, so 3 MB received over 1.5 s reports 2
            // MB/s; between refreshes the last speed is reported again.
            lastRateSpeed = (long)Math.Max(0d, (received - lastRateBytes) / interval);
            lastRateBytes = received;
            lastRateSeconds = seconds;
        }

        lastUiAt = now;
        lastUiFile = file.Path;
        // An unknown or zero total reads as 100 %, which also avoids dividing by zero.
        var percent = total <= 0 ? 100 : (int)Math.Min(100, received * 100 / total);
        progress.Report(new UpdateProgress(percent, total, message, file.Path,
            received, lastRateSpeed, currentFileBytes, currentFileTotal, completedFiles, totalFiles));
    }

    private static string? FindReusableStage(string stagingRoot)
    {
        if (!Directory.Exists(stagingRoot)) return null;

        try
        {
            // The most recently written stage that still has a "files" folder is reused; an
            // unreadable staging root counts as none.
            return Directory.EnumerateDirectories(stagingRoot)
                .Where(path => Directory.Exists(Path.Combine(path, "files")))
                .OrderByDescending(Directory.GetLastWriteTimeUtc)
                .FirstOrDefault();
        }
        catch
        {
            return null;
        }
    }

    private static void SetHidden(string directory)
    {
        try
        {
            Directory.CreateDirectory(directory);
            // Hiding is cosmetic, so any failure here is ignored.
            File.SetAttributes(directory, File.GetAttributes(directory) | FileAttributes.Hidden);
        }
        catch { }
    }

    private static void TryDeleteStagingRoot(string stagingRoot)
    {
        if (!Directory.Exists(stagingRoot)) return;
        try { Directory.Delete(stagingRoot, recursive: true); }
        catch { }
    }

    private static async Task<bool> IsValidFileAsync(string path, UpdateFile expected)
    {
        try
        {
            // The size is checked first so that a wrong-sized file is never hashed.
            if (!File.Exists(path) || new FileInfo(path).Length != expected.Size) return false;
            return string.Equals(await Sha256FileAsync(path), expected.Sha256, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private static void ValidateManifest(UpdateManifest manifest, Uri manifestUri)
    {
        if (string.IsNullOrWhiteSpace(manifest.Version) || manifest.Files.Count > 100_000 ||
            manifest.LauncherFiles.Count > 16)
        {
            throw new InvalidDataException("Le manifeste de mise à jour est invalide.");
        }

        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in manifest.Files)
        {
            ValidateRelativePath(file.Path);
            // Control paths are reserved for the updater's own staging folder and install record,
            // so the manifest may not overwrite them, and a path listed twice is refused.
            if (IsControlFile(file.Path) || !paths.Add(file.Path))
            {
                throw new InvalidDataException("Le manifeste contient un chemin réservé ou dupliqué.");
            }
            ValidateFileMetadata(file, manifestUri);
        }
        var launcherPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in manifest.LauncherFiles)
        {
            // Only these two launcher files may be replaced, each at most once.
            if (!(file.Path is "CartelLauncher.exe" or "launcher-update.json") ||
                !launcherPaths.Add(file.Path))
            {
                throw new InvalidDataException("Le manifeste contient un fichier launcher inattendu.");
            }
            ValidateFileMetadata(file, manifestUri);
        }
    }

    private static void ValidateFileMetadata(UpdateFile file, Uri manifestUri)
    {
        // A SHA-256 hash is 32 bytes, so exactly 64 hex characters in either case.
        if (file.Size < 0 || file.Sha256.Length != 64 ||
            !file.Sha256.All(Uri.IsHexDigit))
        {
            throw new InvalidDataException("Empreinte ou taille invalide : " + file.Path);
        }
        // Relative URLs resolve against the manifest URL, and the result must keep its scheme,
        // host and port.
        if (!Uri.TryCreate(manifestUri, file.Url, out var url) ||
            !SameOrigin(manifestUri, url))
            throw new InvalidDataException("URL invalide : " + file.Path);
    }

    private static bool IsControlFile(string path) => path.StartsWith(
        ".evderix-update-staging/", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(path, ".evderix-installed.json", StringComparison.OrdinalIgnoreCase);

    private static void ValidateRelativePath(string path)
    {
        // Paths must be relative with '/' separators: backslashes, a leading slash, a rooted form,
        // empty, "." or ".." segments and any colon (drive letters, alternate data streams) are
        // all refused.
        if (string.IsNullOrWhiteSpace(path) || path.Contains('\\') || path.StartsWith('/') ||
            Path.IsPathRooted(path) ||
            path.Split('/').Any(s => s is "" or "." or "..") || path.Contains(':'))
        {
            throw new InvalidDataException("Chemin de mise à jour non sûr.");
        }
    }

    private static string SafeCombine(string root, string relativePath)
    {
        ValidateRelativePath(relativePath);
        // Rechecks the path and then resolves it, so a path that slips past the text rules still
        // cannot land outside the root.
        var fullRoot = Path.GetFullPath(root);
        var rootWithSeparator = fullRoot.EndsWith(Path.DirectorySeparatorChar)
            ? fullRoot
            : fullRoot + Path.DirectorySeparatorChar;
        // The manifest's '/' separators become the platform separator before resolving, so the
        // prefix check sees the real target.
        var full = Path.GetFullPath(Path.Combine(
            fullRoot, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        // Comparing against the root plus a trailing separator keeps a sibling folder sharing the
        // root's prefix from passing as inside it.
        if (!full.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Chemin de mise à jour hors du dossier autorisé.");
        }
        return full;
    }

    /// <summary>
    /// Toutes les sources doivent provenir de la même origine que le manifeste.
    /// </summary>
    private static bool SameOrigin(Uri a, Uri b) =>
        string.Equals(a.Scheme, b.Scheme, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(a.Host, b.Host, StringComparison.OrdinalIgnoreCase) &&
        a.Port == b.Port;

    private static async Task<string> Sha256FileAsync(string path)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using var input = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read, 128 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        var buffer = new byte[128 * 1024];
        int read;
        while ((read = await input.ReadAsync(buffer.AsMemory(0, buffer.Length))) > 0)
        {
            hash.AppendData(buffer, 0, read);
        }
        // Lowercase hex; callers compare without regard to case.
        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }

    private static Process StartApplyHelper(string gameRoot, string launcherRoot, string stage)
    {
        var helperRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Cartel", "Updater");
        Directory.CreateDirectory(helperRoot);
        var script = Path.Combine(helperRoot, "ApplyUpdate.ps1");
        using var stream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("ElveNo.Assets.ApplyUpdate.ps1") ??
            throw new InvalidOperationException("Script interne de mise à jour absent.");
        // FileMode.Create overwrites any earlier copy, so the script run is always the one
        // embedded in this build.
        using (var outputStream = new FileStream(script, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.CopyTo(outputStream);
        }
        var started = Process.Start(new ProcessStartInfo
        {
            FileName = "powershell.exe",
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            ArgumentList = { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass",
                "-File", script, gameRoot, launcherRoot, stage }
        });
        return started ?? throw new InvalidOperationException("Impossible de démarrer l’installation des mises à jour.");
    }
}
