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
