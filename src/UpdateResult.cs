using System.Net.Http;

namespace ElveNo;

/// <summary>Résultat d’une vérification d’update.</summary>
public sealed record UpdateResult(UpdateState State);

/// <summary>Issue d’une mise à jour : rien à faire, ou fichiers préparés et installation lancée
/// (le launcher doit alors se fermer).</summary>
public enum UpdateState
{
    UpToDate,
    ApplyStarted
}

/// <summary>Une ligne de progression remontée à l’UI.</summary>
public sealed record UpdateProgress(
    int Percent,
    long TotalBytes,
    string Message = "",
    string CurrentFile = "",
    long DownloadedBytes = 0,
    long BytesPerSecond = 0,
    long CurrentFileBytes = 0,
    long CurrentFileTotalBytes = 0,
    int FilesCompleted = 0,
    int FilesTotal = 0);
