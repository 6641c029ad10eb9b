namespace Telredor.Patching;

/// <summary>An existing installation: the verified manifest and where it lives.</summary>
public sealed record Installation(VerifiedRelease Manifest, InstalledState State, string Root)
{
    /// <summary>
    /// Recomputed on every access; the manifest's executable path is resolved against Root.
    /// </summary>
    public string Executable => ReleaseFormat.SafePath(Root, Manifest.Release.Executable);
}

/// <summary>Outcome of a package cleanup: bytes freed, entries removed and entries kept.</summary>
public sealed record CleanupResult(long FreedBytes, int Removed, int Kept);

/// <summary>Stage of an update, reported in order.</summary>
public enum UpdatePhase { Checking, Scanning, Downloading, Installing, Ready }

/// <summary>Progress of an update: status text, downloaded bytes of the download total, and processed bytes of the phase's total.</summary>
public sealed record UpdateProgress(string Status, long Downloaded, long DownloadTotal, UpdatePhase Phase, long Processed, long ProcessedTotal);

/// <summary>The current.json record: the installed release id, its version folder, and a receipt per file.</summary>
public sealed record InstalledState(string ReleaseId, string Directory, List<InstalledFile> Files);

/// <summary>Receipt of an installed file: its '/'-separated path, length and last write time in UTC ticks.</summary>
public sealed record InstalledFile(string Path, long Length, long LastWriteTicks);
