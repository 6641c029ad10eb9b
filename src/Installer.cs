/*
 * Keeps a local game install in step with a signed release feed. It holds an exclusive lock file
 * for its lifetime and fetches every feed file through a redirect-checking downloader. Current
 * re-verifies the active version from current.json and its stored signed envelope. UpdateAsync
 * compares the feed release with that state and returns early when the release is unchanged and
 * intact. Otherwise it reuses chunks from the cache or the installed copy, downloads and verifies
 * the rest, assembles every file in a staging folder and moves that folder to a new versions
 * directory. The envelope and then current.json are written last, and cleanup removes everything
 * that is not active.
 */
namespace Telredor.Patching;

using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;

/// <summary>
/// Verifies a static release, downloads only missing chunks, stages the full new
/// version, and switches only after every byte is hashed. The installer never
/// touches saves, characters, accounts, or server-owned state.
/// </summary>
public sealed class Installer : IDisposable
{
    /// <summary>
    /// Full path; every local path is built from it with ReleaseFormat.SafePath.
    /// </summary>
    private readonly string root;
    private readonly string publicKey;
    private readonly Uri feed;
    private readonly HttpClient http;
    /// <summary>
    /// Opened with FileShare.None and held until Dispose, so a second opener of the same
    /// launcher.lock fails while this handle is open.
    /// </summary>
    private readonly FileStream session;
    /// <summary>
    /// Read by ValidateUri; it is the only way a plain http URL can pass, and only for a loopback
    /// host.
    /// </summary>
    private readonly bool allowLoopback;

    /// <summary>
    /// Opens the installer root and feed root.
    /// </summary>
    public Installer(string root, Uri feed, string publicKey, bool allowLoopbackHttp = false)
    {
        this.root = Path.GetFullPath(root);
        this.publicKey = publicKey;
        this.feed = new Uri(feed.AbsoluteUri.TrimEnd('/') + "/");
        allowLoopback = allowLoopbackHttp;
        // Runs after allowLoopback is assigned, because ValidateUri reads that field.
        ValidateUri(this.feed);
        ReleaseFormat.AssertNoLinks(this.root);
        Directory.CreateDirectory(this.root);
        session = new FileStream(ReleaseFormat.SafePath(this.root, "launcher.lock"), FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None);
        // Automatic redirects are off so that FetchAsync follows each redirect itself and
        // validates every target URL; FetchAsync also adds its own 45 second limit per attempt.
        http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(2) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("TelredorLauncher/1.0");
    }

    /// <inheritdoc cref="IDisposable.Dispose" />
    public void Dispose()
    {
        http.Dispose();
        session.Dispose();
    }

    private void ValidateUri(Uri uri)
    {
        if (!uri.IsAbsoluteUri || uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0 ||
            (uri.Scheme != Uri.UriSchemeHttps && (!allowLoopback || uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback)))
        {
            throw new InvalidOperationException("Update feed must use a direct HTTPS URL.");
        }
    }

    /// <summary>Returns the verified installed release, or <see langword="null" /> if none is installed.</summary>
    public Installation Current()
    {
        // current.json is the one pointer to the active version; when it is absent, the result is
        // null rather than an error.
        string currentPath = ReleaseFormat.SafePath(root, "current.json");
        if (!File.Exists(currentPath))
        {
            return null;
        }
        InstalledState state = System.Text.Json.JsonSerializer.Deserialize<InstalledState>(
            ReadSmallFile(currentPath), ReleaseFormat.Json) ?? throw new InvalidDataException("Invalid installation record.");
        // The recorded directory must look like "versions/<ReleaseId>-<suffix>" with exactly one
        // slash, so it names a single folder directly under versions. Files must also be present,
        // because IsIntactAsync builds its receipt lookup from them.
        if (!ReleaseFormat.IsHash(state.ReleaseId) || !state.Directory.StartsWith("versions/" + state.ReleaseId + "-", StringComparison.Ordinal) ||
            state.Directory.Count(c => c == '/') != 1 || state.Files == null)
        {
            throw new InvalidDataException("Invalid installed version path.");
        }
        string directory = ReleaseFormat.SafePath(root, state.Directory);
        // The signed envelope stored for this release is verified again on every call, and the id
        // derived from it must equal the recorded ReleaseId.
        byte[] envelope = ReadSmallFile(ReleaseFormat.SafePath(root, "releases/" + state.ReleaseId + ".json"));
        VerifiedRelease release = ReleaseFormat.Verify(envelope, publicKey);
        if (release.Id != state.ReleaseId)
        {
            throw new InvalidDataException("Installed manifest mismatch.");
        }
        return new Installation(release, state, directory);
    }

    private static byte[] ReadSmallFile(string path)
    {
        // The cap is 32 MiB (33,554,432 bytes); larger files are rejected before they are read
        // into memory.
        if (new FileInfo(path).Length > 32L * 1024 * 1024)
        {
            throw new InvalidDataException("Installation record too large.");
        }
        return File.ReadAllBytes(path);
    }

    /// <summary>Fetches and verifies the signed release feed without changing local state.</summary>
    public async Task<VerifiedRelease> LatestAsync(CancellationToken token = default)
        => ReleaseFormat.Verify(await FetchAsync("latest.json", 32 * 1024 * 1024, token), publicKey);
    /// <summary>Result of the most recent automatic staging cleanup.</summary>
    public CleanupResult LastCleanup { get; private set; }
    /// <summary>
    /// Installs the newest verified signed update. Unknown player files are preserved,
    /// and a corrupt current installation is repaired by replacing it atomically.
    /// </summary>
    public async Task<Installation> UpdateAsync(bool repair = false, IProgress<UpdateProgress> progress = null,
        CancellationToken token = default)
    {
        progress?.Report(new("Checking for updates…", 0, 0, UpdatePhase.Checking, 0, 0));
        Installation current = Current();
        VerifiedRelease latest = await LatestAsync(token);
        // Guards against going back: a lower sequence is rejected, and so is an equal sequence
        // with a different id. With the current release at sequence 7, id A, a feed offering 7
        // with id B throws, while 8 proceeds.
        if (current != null && (latest.Release.Sequence < current.Manifest.Release.Sequence ||
            (latest.Release.Sequence == current.Manifest.Release.Sequence && latest.Id != current.Manifest.Id)))
        {
            throw new InvalidDataException("The server offered an older or conflicting release. Your installed game was kept.");
        }
        // The same release that passes the integrity check needs no staging. The repair flag
        // forces a full hash pass; an installed copy that fails it falls through and is rebuilt
        // into a fresh directory.
        if (current?.Manifest.Id == latest.Id && await IsIntactAsync(current, repair, token))
        {
            SafeClean();
            progress?.Report(new("Game is up to date.", 0, 0, UpdatePhase.Ready, 0, 0));
            return current;
        }
        // Chunks are deduplicated by content hash, so a chunk shared by several files is scanned
        // and downloaded once.
        Chunk[] chunks = latest.Release.Files.SelectMany(f => f.Chunks).DistinctBy(c => c.Hash).ToArray();
        long downloadMaximum = 0, downloaded = 0;
        // Space covers the staged files, the cached uncompressed chunks and a 256 MiB margin;
        // checked turns an overflow into an exception. For example, 1024 MiB of files plus 900 MiB
        // of distinct chunks gives 2180 MB.
        long required = checked(latest.Release.Files.Sum(f => f.Length) + chunks.Sum(c => (long)c.Length) + 256L * 1024 * 1024);
        if (new DriveInfo(Path.GetPathRoot(root)).AvailableFreeSpace < required)
        {
            throw new IOException($"This update needs up to {required / 1048576} MB of free staging space.");
        }
        // The staging folder is keyed by release id, so files left there by an interrupted run for
        // the same release that still match are skipped during assembly.
        string stage = ReleaseFormat.SafePath(root, "staging/" + latest.Id);
        Directory.CreateDirectory(stage);
        // Maps each chunk hash to its first occurrence in the installed version; offsets add up
        // chunk lengths in file order. Chunks of 4, 4 and 1 MiB get offsets 0, 4 and 8 MiB, and
        // TryAdd keeps the first file that has a given hash.
        var localChunks = new Dictionary<string, (string Path, long Offset)>();
        if (current != null)
        {
            foreach (GameFile file in current.Manifest.Release.Files)
            {
                long offset = 0;
                foreach (Chunk c in file.Chunks)
                {
                    localChunks.TryAdd(c.Hash, (ReleaseFormat.SafePath(current.Root, file.Path), offset));
                    offset += c.Length;
                }
            }
        }
        // A concurrent bag, because the scan runs up to four chunks at once.
        var missing = new System.Collections.Concurrent.ConcurrentBag<Chunk>();
        long scanned = 0;
        long scanTotal = chunks.Sum(c => (long)c.Length);
        // Prefers the cache file and then the installed copy; ReadChunkAsync hash-checks either
        // source, so a damaged copy reads as null.
        async Task<byte[]> ReadAvailableAsync(Chunk chunk, CancellationToken chunkToken)
        {
            byte[] local = await ReadChunkAsync(ReleaseFormat.SafePath(root, "cache/" + chunk.Hash), 0, chunk, chunkToken);
            if (local == null && localChunks.TryGetValue(chunk.Hash, out var existing))
            {
                local = await ReadChunkAsync(existing.Path, existing.Offset, chunk, chunkToken);
            }
            return local;
        }
        // The scan only records which chunks are missing and drops the bytes; Interlocked keeps
        // the shared progress counter correct across workers.
        async ValueTask VerifyExistingAsync(Chunk chunk, CancellationToken chunkToken)
        {
            byte[] local = await ReadAvailableAsync(chunk, chunkToken);
            if (local == null)
            {
                missing.Add(chunk);
            }

            long scannedNow = Interlocked.Add(ref scanned, chunk.Length);
            progress?.Report(new("Checking installed files…", 0, 0,
                UpdatePhase.Scanning, scannedNow, scanTotal));
        }
        // Also used during assembly, where chunks usually come from the cache. A download is
        // bounded by CompressedLength, and the length and blob hash are checked before Brotli
        // decoding.
        async Task<byte[]> FetchChunkAsync(Chunk chunk, CancellationToken chunkToken)
        {
            string cachePath = ReleaseFormat.SafePath(root, "cache/" + chunk.Hash);
            byte[] local = await ReadAvailableAsync(chunk, chunkToken);
            if (local != null)
            {
                return local;
            }
            byte[] compressed = await FetchAsync("chunks/" + chunk.BlobHash + ".br", chunk.CompressedLength, chunkToken);
            if (compressed.Length != chunk.CompressedLength || ReleaseFormat.Hash(compressed) != chunk.BlobHash)
            {
                throw new InvalidDataException("Incomplete or corrupt update chunk.");
            }
            using var compressedStream = new MemoryStream(compressed);
            using var decoder = new BrotliStream(compressedStream, CompressionMode.Decompress);
            byte[] data = new byte[chunk.Length];
            await decoder.ReadExactlyAsync(data, chunkToken);
            // Reads exactly the declared length and then requires the end of the stream, so extra
            // decoded data is rejected as well as a wrong hash.
            if (decoder.ReadByte() != -1 || ReleaseFormat.Hash(data) != chunk.Hash)
            {
                throw new InvalidDataException("Update chunk failed verification.");
            }
            // Written atomically to the cache, so later reads, including assembly, find either a
            // complete chunk or none.
            ReleaseFormat.AtomicWrite(cachePath, data);
            // Counts compressed bytes, the same unit as downloadMaximum.
            long fetched = Interlocked.Add(ref downloaded, compressed.Length);
            progress?.Report(new("Downloading update…", fetched, downloadMaximum, UpdatePhase.Downloading, 0, 0));
            return data;
        }
        progress?.Report(new("Checking installed files…", 0, 0,
            UpdatePhase.Scanning, 0, scanTotal));
        await Parallel.ForEachAsync(chunks, new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = token },
            VerifyExistingAsync);
        // Computed only after the scan; the local functions capture the variable, so the download
        // reports see this total.
        downloadMaximum = missing.Sum(c => (long)c.CompressedLength);
        if (downloadMaximum > 0)
        {
            progress?.Report(new("Downloading update…", 0, downloadMaximum, UpdatePhase.Downloading, 0, 0));
        }

        async ValueTask DownloadAsync(Chunk chunk, CancellationToken chunkToken)
            => await FetchChunkAsync(chunk, chunkToken);
        await Parallel.ForEachAsync(missing, new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = token }, DownloadAsync);

        // At this point all missing chunks are cached.
        long installedBytes = 0;
        long installTotal = latest.Release.Files.Sum(f => f.Length);
        foreach (GameFile file in latest.Release.Files)
        {
            token.ThrowIfCancellationRequested();
            string destination = ReleaseFormat.SafePath(stage, file.Path);
            progress?.Report(new("Installing update…", downloaded, downloadMaximum,
                UpdatePhase.Installing, installedBytes, installTotal));
            // A matching file already present in staging is counted as installed and not rebuilt.
            if (await FileMatchesAsync(destination, file, token))
            {
                installedBytes += file.Length;
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            // The temporary name comes from the file hash; files are assembled one at a time, so
            // two files with the same content never use the name at the same time.
            string temporary = ReleaseFormat.SafePath(root, "assembling/" + file.Hash + ".part");
            Directory.CreateDirectory(Path.GetDirectoryName(temporary));
            ReleaseFormat.AssertNoLinks(temporary);
            using (var output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true))
            using (var fullHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                // Chunks are appended in manifest order while a whole-file SHA-256 is computed
                // alongside, so the file is checked against file.Hash as well as per chunk.
                foreach (Chunk c in file.Chunks)
                {
                    token.ThrowIfCancellationRequested();
                    byte[] data = await FetchChunkAsync(c, token);
                    fullHash.AppendData(data);
                    await output.WriteAsync(data, token);
                    installedBytes += data.Length;
                    progress?.Report(new("Installing update…", downloaded,
                        downloadMaximum, UpdatePhase.Installing, installedBytes, installTotal));
                }
                if (Convert.ToHexStringLower(fullHash.GetHashAndReset()) != file.Hash)
                {
                    throw new InvalidDataException("Updated file failed verification.");
                }
                // Flush(true) pushes the data to disk before the rename makes the file visible at
                // its final path.
                output.Flush(true);
            }
            File.Move(temporary, destination, true);
        }
        token.ThrowIfCancellationRequested();
        // A new GUID suffix gives each install its own directory, even a repair of the same
        // release, so the active directory is not overwritten. The name fits the shape that
        // Current checks.
        string installedDirectory = "versions/" + latest.Id + "-" + Guid.NewGuid().ToString("N");
        string installedRoot = ReleaseFormat.SafePath(root, installedDirectory);
        Directory.CreateDirectory(Path.GetDirectoryName(installedRoot));
        // The whole staging folder becomes the version; only after this do the records change.
        Directory.Move(stage, installedRoot);
        // Receipts store length and UTC write ticks taken after the move, for the fast path of
        // IsIntactAsync.
        var installed = latest.Release.Files.Select(f =>
        {
            var info = new FileInfo(ReleaseFormat.SafePath(installedRoot, f.Path));
            return new InstalledFile(f.Path, info.Length, info.LastWriteTimeUtc.Ticks);
        }).ToList();
        var state = new InstalledState(latest.Id, installedDirectory, installed);
        // The envelope is written before current.json, so by the time current.json names this
        // release, Current can find and verify the envelope.
        ReleaseFormat.AtomicWrite(ReleaseFormat.SafePath(root, "releases/" + latest.Id + ".json"), latest.Envelope);
        ReleaseFormat.AtomicWrite(ReleaseFormat.SafePath(root, "current.json"), System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(state, ReleaseFormat.Json));
        // Runs after the switch, so the version just replaced is no longer active and can be
        // removed.
        SafeClean();
        progress?.Report(new("Version " + latest.Release.Version + " is ready.", downloaded, downloaded, UpdatePhase.Ready, 0, 0));
        return new(latest, state, installedRoot);
    }

    private void SafeClean()
    {
        // Cleanup failures of these kinds do not fail the update; LastCleanup then keeps its
        // previous value.
        try { LastCleanup = Clean(); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException) { }
    }

    /// <summary>
    /// Removes complete replaced versions and abandoned staging data. The active game,
    /// its signed manifest, settings, and player data are preserved; cached downloads
    /// are removed unless they are kept.
    /// </summary>
    public CleanupResult Clean(bool keepDownloads = false)
    {
        // With nothing installed, nothing is deleted and zeros are returned.
        Installation current = Current();
        if (current == null)
        {
            return new(0, 0, 0);
        }
        long freed = 0;
        int removed = 0, kept = 0;
        // The active directory's last segment, in the "<id>-<guid>" form.
        string activeVersion = Path.GetFileName(current.Root);
        string activeManifest = current.State.ReleaseId + ".json";
        // Entries are copied to an array before deletion starts. Totals add up across all folders
        // in the shared counters.
        void CleanFolder(string folder, Func<string, bool> keep)
        {
            string path = ReleaseFormat.SafePath(root, folder);
            if (!Directory.Exists(path))
            {
                return;
            }
            foreach (string entry in Directory.EnumerateFileSystemEntries(path).ToArray())
            {
                if (keep(Path.GetFileName(entry)))
                {
                    continue;
                }
                var (bytes, complete) = Delete(entry);
                freed += bytes;
                if (complete)
                {
                    removed++;
                }
                else
                {
                    kept++;
                }
            }
        }
        // Names are compared case-insensitively.
        CleanFolder("versions", name => string.Equals(name, activeVersion, StringComparison.OrdinalIgnoreCase));
        CleanFolder("releases", name => string.Equals(name, activeManifest, StringComparison.OrdinalIgnoreCase));
        if (!keepDownloads)
        {
            // Cache, staging and assembling are emptied entirely unless downloads are kept.
            CleanFolder("cache", _ => false);
            CleanFolder("staging", _ => false);
            CleanFolder("assembling", _ => false);
        }
        return new(freed, removed, kept);
    }

    /// <summary>
    /// Returns the bytes freed and whether the whole entry is gone. A directory is removed only
    /// after all its children are, and a reparse-point directory is removed without enumerating its
    /// children.
    /// </summary>
    private static (long Freed, bool Complete) Delete(string path)
    {
        long freed = 0;
        bool complete = true;
        try
        {
            FileAttributes attributes = File.GetAttributes(path);
            if ((attributes & FileAttributes.Directory) != 0 && (attributes & FileAttributes.ReparsePoint) == 0)
            {
                foreach (string child in Directory.EnumerateFileSystemEntries(path).ToArray())
                {
                    var (bytes, childComplete) = Delete(child);
                    freed += bytes;
                    complete &= childComplete;
                }
                if (complete)
                {
                    Directory.Delete(path, false);
                }
            }
            else if ((attributes & FileAttributes.Directory) != 0)
            {
                Directory.Delete(path, false);
            }
            else
            {
                long length = new FileInfo(path).Length;
                if ((attributes & FileAttributes.ReadOnly) != 0)
                {
                    // The read-only flag is cleared first because File.Delete refuses read-only
                    // files.
                    File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
                }
                File.Delete(path);
                freed = length;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failure marks the entry incomplete; bytes already freed by deleted children still
            // count.
            complete = false;
        }
        return (freed, complete);
    }

    /// <summary>
    /// Skips hashing a file when its size and timestamp match the installer receipt.
    /// A full hash pass can be forced.
    /// </summary>
    public static async Task<bool> IsIntactAsync(Installation installation, bool fullHash,
        CancellationToken token = default)
    {
        // ToDictionary throws on duplicate receipt paths under case-insensitive comparison.
        var receipts = installation.State.Files.ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase);
        foreach (GameFile file in installation.Manifest.Release.Files)
        {
            token.ThrowIfCancellationRequested();
            string path = ReleaseFormat.SafePath(installation.Root, file.Path);
            var info = new FileInfo(path);
            // A missing file or a wrong length fails at once, even on the fast path.
            if (!info.Exists || info.Length != file.Length)
            {
                return false;
            }
            // When the receipt's length and write ticks match the file, hashing is skipped;
            // fullHash forces a hash for every file.
            if (!fullHash && receipts.TryGetValue(file.Path, out InstalledFile receipt) &&
                receipt.Length == info.Length && receipt.LastWriteTicks == info.LastWriteTimeUtc.Ticks)
            {
                continue;
            }
            if (!await FileMatchesAsync(path, file, token))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>Returns whether the path is a readable file whose length and hash match.</summary>
    private static async Task<bool> FileMatchesAsync(string path, GameFile file, CancellationToken token)
    {
        // The length check avoids hashing a file that cannot match.
        if (!File.Exists(path) || new FileInfo(path).Length != file.Length)
        {
            return false;
        }
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, true);
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, token)) == file.Hash;
    }

    /// <summary>
    /// Returns null when the file is missing, too short or mismatched by hash, or on an
    /// IOException; other exceptions propagate.
    /// </summary>
    private static async Task<byte[]> ReadChunkAsync(string path, long offset, Chunk chunk, CancellationToken token)
    {
        if (!File.Exists(path))
        {
            return null;
        }
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, true);
            // The chunk must fit within the file: offset 8 MiB with length 1 MiB needs at least 9
            // MiB.
            if (stream.Length < offset + chunk.Length)
            {
                return null;
            }
            stream.Position = offset;
            var bytes = new byte[chunk.Length];
            await stream.ReadExactlyAsync(bytes, token);
            return ReleaseFormat.Hash(bytes) == chunk.Hash ? bytes : null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    private async Task<byte[]> FetchAsync(string relative, int maximum, CancellationToken token)
    {
        Uri request = new(feed, ReleaseFormat.SafeUrlPath(relative));
        ValidateUri(request);
        // At most three redirects are followed: attempts 0 to 2 follow a 3xx, and a 3xx on attempt
        // 3 leaves the loop and throws.
        for (int redirects = 0; redirects <= 3; redirects++)
        {
            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            // Each attempt gets 45 seconds, linked to the caller's token.
            timeout.CancelAfter(TimeSpan.FromSeconds(45));
            CancellationToken requestToken = timeout.Token;
            using HttpRequestMessage message = new(HttpMethod.Get, request);
            using HttpResponseMessage response = await http.SendAsync(message,
                HttpCompletionOption.ResponseHeadersRead, requestToken);
            if ((int)response.StatusCode >= 300 && (int)response.StatusCode < 400)
            {
                // A redirect without a Location also ends in the redirect exception.
                if (redirects == 3 || response.Headers.Location == null)
                {
                    break;
                }
                // A relative Location resolves against the current request and is validated again,
                // so a redirect cannot switch to a disallowed scheme or add a query.
                request = new(request, response.Headers.Location);
                ValidateUri(request);
                continue;
            }
            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException();
            }
            // Only a declared length over int.MaxValue is rejected here; a missing length passes
            // to the streaming check.
            if (response.Content.Headers.ContentLength is > int.MaxValue)
            {
                throw new InvalidDataException("Download exceeds supported file size.");
            }
            using Stream input = await response.Content.ReadAsStreamAsync(requestToken);
            using MemoryStream output = new();
            byte[] buffer = new byte[81920];
            while (true)
            {
                int read = await input.ReadAsync(buffer, requestToken);
                if (read == 0)
                {
                    break;
                }
                // The limit applies while streaming, whatever the headers say; for a chunk it is
                // CompressedLength, so one extra byte fails.
                if (output.Length + read > maximum)
                {
                    throw new InvalidDataException("Download exceeds its declared size.");
                }
                await output.WriteAsync(buffer.AsMemory(0, read), requestToken);
            }
            return output.ToArray();
        }
        throw new InvalidDataException("Download was redirected too many times.");
    }
}
