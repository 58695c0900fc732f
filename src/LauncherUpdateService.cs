using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Text;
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

    /// <summary>
    /// Availability probe: true when the signed manifest names another version or other files than
    /// the install record of gameRoot. An unchanged Last-Modified for the same folder answers from
    /// the last probe without reading the body.
    /// </summary>
    public static async Task<bool> IsUpdateAvailableAsync(string gameRoot)
    {
        await AvailabilityProbeGate.WaitAsync();
        try
        {
            var manifestUri = await ResolveManifestUriAsync();
            using var http = LauncherHttp.Create(manifestUri, TimeSpan.FromSeconds(15));
            using var response = await http.GetAsync(manifestUri, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            var lastModified = response.Content.Headers.LastModified;
            if (_availabilityProbeInitialized && lastModified is not null &&
                _availabilityProbeRoot == gameRoot && _availabilityProbeLastModified == lastModified)
            {
                return _availabilityProbeHasUpdate;
            }

            var manifest = await ReadManifestAsync(response, manifestUri, CancellationToken.None);
            _availabilityProbeHasUpdate = InstallRecordDiffers(await ReadInstallRecordAsync(gameRoot), manifest);
            _availabilityProbeRoot = gameRoot;
            _availabilityProbeLastModified = lastModified;
            _availabilityProbeInitialized = true;
            return _availabilityProbeHasUpdate;
        }
        finally
        {
            AvailabilityProbeGate.Release();
        }
    }

    /// <summary>
    /// Fetches the files of the signed manifest that gameRoot or the launcher's folder lack into a
    /// staging folder, then starts the apply helper. On ApplyStarted the launcher must close.
    /// </summary>
    public static async Task<UpdateResult> CheckForUpdatesAsync(string gameRoot,
        IProgress<UpdateProgress> progress, CancellationToken cancellationToken = default)
    {
        var manifestUri = await ResolveManifestUriAsync();
        using var http = LauncherHttp.Create(manifestUri, TimeSpan.FromSeconds(30));
        UpdateManifest manifest;
        using (var response = await http.GetAsync(manifestUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
        {
            response.EnsureSuccessStatusCode();
            manifest = await ReadManifestAsync(response, manifestUri, cancellationToken);
        }

        var launcherRoot = AppContext.BaseDirectory;
        var items = new List<DownloadItem>();
        foreach (var file in manifest.Files)
        {
            if (!await IsValidFileAsync(SafeCombine(gameRoot, file.Path), file)) items.Add(new DownloadItem(file, false));
        }
        foreach (var file in manifest.LauncherFiles)
        {
            if (!await IsValidFileAsync(SafeCombine(launcherRoot, file.Path), file)) items.Add(new DownloadItem(file, true));
        }
        var installed = await ReadInstallRecordAsync(gameRoot);
        var listed = manifest.Files.Select(file => file.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var deletes = (installed?.Files ?? new()).Select(file => file.Path).Where(path => !listed.Contains(path)).ToList();
        // A delete read from the install record must stay inside gameRoot too.
        deletes.ForEach(path => SafeCombine(gameRoot, path));

        var stagingRoot = Path.Combine(gameRoot, ".evderix-update-staging");
        if (items.Count == 0 && deletes.Count == 0)
        {
            if (InstallRecordDiffers(installed, manifest))
            {
                await File.WriteAllTextAsync(InstallRecordPath(gameRoot),
                    JsonSerializer.Serialize(manifest, JsonOptions), cancellationToken);
            }
            TryDeleteStagingRoot(stagingRoot);
            return new UpdateResult(UpdateState.UpToDate);
        }

        SetHidden(stagingRoot);
        var stage = FindReusableStage(stagingRoot) ?? Path.Combine(stagingRoot, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(stage, "files"));
        var watch = Stopwatch.StartNew();
        long received = 0, rateBytes = 0, rateSpeed = 0;
        double rateSeconds = 0;
        var uiAt = TimeSpan.Zero;
        var uiFile = "";
        var total = items.Sum(item => item.File.Size);
        var buffer = new byte[128 * 1024];
        void Report(UpdateFile file, int completed, long fileBytes, bool force, string? message) =>
            ReportDownloadProgress(progress, file, received, total, ref rateBytes, ref rateSeconds, ref rateSpeed,
                watch, ref uiAt, ref uiFile, completed, items.Count, fileBytes, file.Size, force, message);
        for (var index = 0; index < items.Count; index++)
        {
            var file = items[index].File;
            var target = SafeCombine(Path.Combine(stage, items[index].IsLauncher ? "launcher" : "files"), file.Path);
            if (!await IsValidFileAsync(target, file))
            {
                Report(file, index, 0, true, "Téléchargement de " + file.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                using var response = await http.GetAsync(new Uri(manifestUri, file.Url),
                    HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                response.EnsureSuccessStatusCode();
                await using (var input = await response.Content.ReadAsStreamAsync(cancellationToken))
                await using (var output = File.Create(target))
                {
                    long fileBytes = 0;
                    int read;
                    while ((read = await input.ReadAsync(buffer, cancellationToken)) > 0)
                    {
                        await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                        fileBytes += read;
                        received += read;
                        Report(file, index, fileBytes, false, null);
                    }
                }
                if (!await IsValidFileAsync(target, file))
                {
                    throw new InvalidDataException("Fichier téléchargé corrompu : " + file.Path);
                }
            }
            else
            {
                received += file.Size;
            }
            Report(file, index + 1, file.Size, true, "Fichier prêt : " + file.Path);
        }

        var plan = new ApplyPlan
        {
            ParentPid = Environment.ProcessId,
            RestartLauncher = items.Any(item => item.IsLauncher),
            Files = items.Where(item => !item.IsLauncher).Select(item => item.File.Path).ToList(),
            LauncherFiles = items.Where(item => item.IsLauncher).Select(item => item.File.Path).ToList(),
            Deletes = deletes
        };
        await File.WriteAllTextAsync(Path.Combine(stage, "plan.json"), JsonSerializer.Serialize(plan, JsonOptions), cancellationToken);
        await File.WriteAllTextAsync(Path.Combine(stage, "manifest.json"), JsonSerializer.Serialize(manifest, JsonOptions), cancellationToken);
        StartApplyHelper(gameRoot, launcherRoot, stage).Dispose();
        return new UpdateResult(UpdateState.ApplyStarted);
    }

    /// <summary>
    /// Same resolution and server check of manifestUrl as the other services.
    /// </summary>
    private static async Task<Uri> ResolveManifestUriAsync()
    {
        var configPath = Path.Combine(AppContext.BaseDirectory, "launcher-update.json");
        if (!File.Exists(configPath))
        {
            throw new InvalidOperationException("Configuration du serveur absente.");
        }
        using var config = JsonDocument.Parse(await File.ReadAllBytesAsync(configPath));
        var manifestText = config.RootElement.GetProperty("manifestUrl").GetString();
        if (!Uri.TryCreate(manifestText, UriKind.Absolute, out var manifestUri) ||
            !LauncherHttp.IsAllowedServer(manifestUri) ||
            !string.IsNullOrEmpty(manifestUri.UserInfo))
        {
            throw new SecurityException("L’adresse du serveur de mise à jour n’est pas autorisée.");
        }
        return manifestUri;
    }

    /// <summary>
    /// Reads the envelope, checks its ECDSA P-256 SHA-256 signature (IEEE P1363) over the UTF-8
    /// payload with PublicKey, then parses and validates the manifest it carries.
    /// </summary>
    private static async Task<UpdateManifest> ReadManifestAsync(
        HttpResponseMessage response, Uri manifestUri, CancellationToken cancellationToken)
    {
        var envelope = JsonSerializer.Deserialize<UpdateEnvelope>(
            await response.Content.ReadAsByteArrayAsync(cancellationToken), JsonOptions)!;
        using var key = ECDsa.Create();
        key.ImportFromPem(PublicKey);
        var signature = new byte[envelope.Signature.Length];
        if (!Convert.TryFromBase64String(envelope.Signature, signature, out var length) ||
            !key.VerifyData(Encoding.UTF8.GetBytes(envelope.Payload), signature.AsSpan(0, length), HashAlgorithmName.SHA256))
        {
            throw new SecurityException("Signature du manifeste invalide : mise à jour refusée.");
        }
        var manifest = JsonSerializer.Deserialize<UpdateManifest>(envelope.Payload, JsonOptions)!;
        ValidateManifest(manifest, manifestUri);
        return manifest;
    }

    private static async Task<UpdateManifest?> ReadInstallRecordAsync(string gameRoot)
    {
        var path = InstallRecordPath(gameRoot);
        return File.Exists(path)
            ? JsonSerializer.Deserialize<UpdateManifest>(await File.ReadAllBytesAsync(path), JsonOptions)
            : null;
    }

    private static string InstallRecordPath(string gameRoot) => Path.Combine(gameRoot, ".evderix-installed.json");

    private static bool InstallRecordDiffers(UpdateManifest? installed, UpdateManifest manifest) =>
        installed is null || installed.Version != manifest.Version ||
        ManifestFilesDiffer(installed.Files, manifest.Files) ||
        ManifestFilesDiffer(installed.LauncherFiles, manifest.LauncherFiles);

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
        while ((read = await input.ReadAsync(buffer)) > 0)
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
        return Process.Start(new ProcessStartInfo
        {
            FileName = "powershell.exe",
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            ArgumentList = { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass",
                "-File", script, gameRoot, launcherRoot, stage }
        }) ?? throw new InvalidOperationException("Impossible de démarrer l’installation des mises à jour.");
    }
}
