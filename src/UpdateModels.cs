using System.Text.Json.Serialization;

namespace ElveNo;

/// <summary>Enveloppe signée du manifeste (JSON) public posté par le serveur.</summary>
internal sealed class UpdateEnvelope
{
    /// <summary>
    /// Manifest JSON carried as a string, so the signature covers these exact characters.
    /// </summary>
    [JsonPropertyName("payload")]
    public string Payload { get; set; } = "";

    [JsonPropertyName("signature")]
    public string Signature { get; set; } = "";
}

/// <summary>
/// Contenu du manifeste.
/// </summary>
internal sealed class UpdateManifest
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [JsonPropertyName("files")]
    public List<UpdateFile> Files { get; set; } = new();

    [JsonPropertyName("launcherFiles")]
    public List<UpdateFile> LauncherFiles { get; set; } = new();
}

/// <summary>
/// Un fichier du manifeste.
/// </summary>
internal sealed class UpdateFile
{
    /// <summary>
    /// Path relative to the install folder.
    /// </summary>
    [JsonPropertyName("path")]
    public string Path { get; set; } = "";

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = "";

    /// <summary>
    /// Expected length in bytes, used as the download total.
    /// </summary>
    [JsonPropertyName("size")]
    public long Size { get; set; }

    [JsonPropertyName("url")]
    public string Url { get; set; } = "";
}

/// <summary>
/// Plan d’application de la mise a jour.
/// </summary>
internal sealed class ApplyPlan
{
    /// <summary>
    /// Process id the apply step refers to, as the launcher's running process.
    /// </summary>
    [JsonPropertyName("parentPid")]
    public int ParentPid { get; set; }

    [JsonPropertyName("restartLauncher")]
    public bool RestartLauncher { get; set; }

    /// <summary>
    /// Paths of game files to replace, separate from launcher files.
    /// </summary>
    [JsonPropertyName("files")]
    public List<string> Files { get; set; } = new();

    [JsonPropertyName("launcherFiles")]
    public List<string> LauncherFiles { get; set; } = new();

    /// <summary>
    /// Paths of files to remove.
    /// </summary>
    [JsonPropertyName("deletes")]
    public List<string> Deletes { get; set; } = new();
}

/// <summary>Un fichier a telecharger, du jeu ou du launcher.</summary>
internal sealed record DownloadItem(UpdateFile File, bool IsLauncher);
