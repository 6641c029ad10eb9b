namespace Telredor.Patching;

using System.IO.Compression;
using System.Security.Cryptography;

/// <summary>
/// Packages a game folder into a signed, chunked release in a feed folder that is uploaded
/// as it is. Only blobs the feed does not hold yet are written, and latest.json goes last.
/// </summary>
public static class Packager
{
    /// <summary>Length of every chunk but the last of a file.</summary>
    public const int ChunkSize = 1024 * 1024;

    /// <summary>
    /// Splits every file of the game folder into Brotli blobs under chunks/, signs the manifest
    /// with the next sequence of the feed and writes it as latest.json.
    /// </summary>
    public static async Task<PackageResult> PackageAsync(string gameFolder, string feedFolder, string privateKey,
        string version, string executable, CancellationToken token = default)
    {
        string game = Path.GetFullPath(gameFolder);
        string feed = Path.GetFullPath(feedFolder);
        string[] paths = Directory.EnumerateFiles(game, "*", SearchOption.AllDirectories)
            .Select(p => Path.GetRelativePath(game, p).Replace(Path.DirectorySeparatorChar, '/'))
            .Order(StringComparer.Ordinal).ToArray();
        if (!paths.Contains(executable, StringComparer.Ordinal))
        {
            throw new InvalidDataException("The executable is not one of the game files.");
        }
        string latestPath = ReleaseFormat.SafePath(feed, "latest.json");
        long sequence = 1;
        if (File.Exists(latestPath))
        {
            using ECDsa key = ECDsa.Create();
            key.ImportFromPem(privateKey);
            sequence = ReleaseFormat.Verify(await File.ReadAllBytesAsync(latestPath, token),
                key.ExportSubjectPublicKeyInfoPem()).Release.Sequence + 1;
        }
        var files = new List<GameFile>();
        int newChunks = 0;
        long newBytes = 0;
        byte[] buffer = new byte[ChunkSize];
        foreach (string path in paths)
        {
            var chunks = new List<Chunk>();
            using var input = new FileStream(ReleaseFormat.SafePath(game, path), FileMode.Open, FileAccess.Read, FileShare.Read);
            using var fullHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            for (int read; (read = await input.ReadAtLeastAsync(buffer, ChunkSize, false, token)) > 0;)
            {
                byte[] data = buffer[..read];
                fullHash.AppendData(data);
                using var compressed = new MemoryStream();
                using (var encoder = new BrotliStream(compressed, CompressionLevel.Optimal))
                {
                    encoder.Write(data);
                }
                byte[] blob = compressed.ToArray();
                string blobHash = ReleaseFormat.Hash(blob);
                string blobPath = ReleaseFormat.SafePath(feed, "chunks/" + blobHash + ".br");
                if (!File.Exists(blobPath))
                {
                    ReleaseFormat.AtomicWrite(blobPath, blob);
                    newChunks++;
                    newBytes += blob.Length;
                }
                chunks.Add(new Chunk(ReleaseFormat.Hash(data), read, blobHash, blob.Length));
            }
            files.Add(new GameFile(path, input.Length, Convert.ToHexStringLower(fullHash.GetHashAndReset()), chunks));
        }
        VerifiedRelease release = ReleaseFormat.Sign(new ReleaseManifest(sequence, version, executable, files), privateKey);
        ReleaseFormat.AtomicWrite(latestPath, release.Envelope);
        return new PackageResult(release.Id, feed, newChunks, newBytes, files.Sum(f => f.Length));
    }
}
