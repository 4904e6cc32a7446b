namespace BrimeRex.Core;

/// <summary>One progress report of an update: the stage, its current file and the counts so far.</summary>
public sealed record UpdateProgress(
    string Stage,
    string File,
    int CompletedFiles,
    int TotalFiles,
    long DownloadedBytes,
    long TotalBytes);

/// <summary>The outcome of an update: the applied manifest and what it downloaded and removed.</summary>
public sealed record UpdateResult(
    ClientManifest Manifest,
    int DownloadedFiles,
    long DownloadedBytes,
    int RemovedFiles);
