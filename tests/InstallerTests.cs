/*
 * End-to-end tests of Installer against a feed that Packager builds and FeedServer serves over
 * loopback. Published wires them in order: it packages version 1.0, starts the server on the feed
 * folder, then opens an Installer on an empty root with the matching public key. Each test then
 * repackages, edits the feed or damages files, and checks what the installer fetched, kept or
 * refused. Phases records the sequence of distinct phases an update reports and can run an action
 * on every report, which one test uses to cancel partway through.
 */
namespace Telredor.Patching.Tests;

public class InstallerTests
{
    private sealed class Phases(Action<UpdateProgress> then = null) : IProgress<UpdateProgress>
    {
        public List<UpdatePhase> Seen { get; } = [];

        public void Report(UpdateProgress value)
        {
            // Seen is locked so reports arriving on different threads cannot corrupt the list.
            lock (Seen)
            {
                // Consecutive reports of the same phase collapse into one entry, so many
                // Downloading reports record Downloading once.
                if (Seen.Count == 0 || Seen[^1] != value.Phase)
                {
                    Seen.Add(value.Phase);
                }
            }
            // The action runs after the phase is recorded, so a cancelling action still leaves its
            // phase in Seen.
            then?.Invoke(value);
        }
    }

    /// <summary>A packaged game, its feed served on loopback and an installer on an empty folder.</summary>
    private sealed class Published : IDisposable
    {
        public (string Private, string Public) Key { get; } = Fixture.Keys();
        public string Game { get; } = Fixture.Game();
        public string Feed { get; } = Fixture.Folder();
        public string Root { get; } = Fixture.Folder();
        public FeedServer Server { get; private set; }
        public Installer Installer { get; private set; }

        public static async Task<Published> StartAsync()
        {
            var published = new Published();
            // The feed must hold a signed release before the installer first asks for latest.json.
            await published.PackageAsync("1.0");
            published.Server = new FeedServer(published.Feed);
            published.Installer = new Installer(published.Root, published.Server.Url, published.Key.Public, allowLoopbackHttp: true);
            return published;
        }

        /// <summary>
        /// The Game folder and the executable are always the same. Each call signs a new release
        /// under the next sequence number.
        /// </summary>
        public Task<PackageResult> PackageAsync(string version) => Packager.PackageAsync(Game, Feed, Key.Private, version, "game.exe");

        /// <summary>Requests for the blob of the given chunk of data/world.pak.</summary>
        public int WorldBlobRequests(VerifiedRelease release, int chunk) => Server.Count("chunks/" + release.Release.Files[1].Chunks[chunk].BlobHash + ".br");

        public byte[] World(string root) => File.ReadAllBytes(Path.Combine(root, "data", "world.pak"));

        public void Dispose()
        {
            // The installer is disposed before the server that it may still be talking to.
            Installer.Dispose();
            Server.Dispose();
        }
    }

    [Fact]
    public async Task FirstInstallThenUpdateFetchesOnlyTheChangedBlob()
    {
        using Published feed = await Published.StartAsync();
        Assert.Null(feed.Installer.Current());
        var phases = new Phases();
        Installation installed = await feed.Installer.UpdateAsync(progress: phases);
        Assert.Equal([UpdatePhase.Checking, UpdatePhase.Scanning, UpdatePhase.Downloading, UpdatePhase.Installing, UpdatePhase.Ready], phases.Seen);
        foreach (string file in Directory.GetFiles(feed.Game, "*", SearchOption.AllDirectories))
        {
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(installed.Root, Path.GetRelativePath(feed.Game, file))));
        }
        Installation current = feed.Installer.Current();
        Assert.Equal(installed.Manifest.Id, current.Manifest.Id);
        // The version folder is named after the release id, a dash and 32 further characters.
        // Slicing off the last 32 characters leaves versions/<id>-.
        Assert.Equal(Path.Combine(feed.Root, "versions", installed.Manifest.Id + "-"), current.Root[..^32]);
        Assert.Equal(Path.Combine(current.Root, "game.exe"), current.Executable);

        // A file the installer never made sits in the root; it must survive the update and its
        // cleanup.
        File.WriteAllText(Path.Combine(feed.Root, "settings.cfg"), "player");
        Fixture.ChangeSecondChunk(feed.Game);
        await feed.PackageAsync("1.1");
        VerifiedRelease latest = await feed.Installer.LatestAsync();
        using var cancel = new CancellationTokenSource();
        // Cancelling when Installing is first reported lets the downloads finish. The attempt must
        // still throw and leave the old release current.
        var cancelling = new Phases(p => { if (p.Phase == UpdatePhase.Installing) cancel.Cancel(); });
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => feed.Installer.UpdateAsync(progress: cancelling, token: cancel.Token));
        Assert.Equal(installed.Manifest.Id, feed.Installer.Current().Manifest.Id);

        Installation updated = await feed.Installer.UpdateAsync();
        Assert.Equal(latest.Id, updated.Manifest.Id);
        Assert.Equal(feed.World(feed.Game), feed.World(updated.Root));
        // The changed chunk's blob was fetched once in total, though the cancelled attempt had
        // downloaded it, so the retry reused it. Chunk 0 has not changed and was fetched once, by
        // the first install.
        Assert.Equal(1, feed.WorldBlobRequests(latest, 1));
        Assert.Equal(1, feed.WorldBlobRequests(latest, 0));
        Assert.Equal("player", File.ReadAllText(Path.Combine(feed.Root, "settings.cfg")));
        Assert.False(Directory.Exists(installed.Root));
        Assert.False(File.Exists(Path.Combine(feed.Root, "releases", installed.Manifest.Id + ".json")));
        // The test expects the automatic cleanup after the update to report exactly three
        // removals.
        Assert.Equal(3, feed.Installer.LastCleanup.Removed);
    }

    [Fact]
    public async Task RollbacksTamperingAndUnsafeFeedsAreRefused()
    {
        using Published feed = await Published.StartAsync();
        Installation installed = await feed.Installer.UpdateAsync();
        string latestPath = Path.Combine(feed.Feed, "latest.json");
        // Both manifests are validly signed with the real key; they are refused for their content.
        // One has sequence 0, older than the install. The other keeps the sequence but changes the
        // version.
        foreach (ReleaseManifest offered in new[] { installed.Manifest.Release with { Sequence = 0 }, installed.Manifest.Release with { Version = "other" } })
        {
            File.WriteAllBytes(latestPath, ReleaseFormat.Sign(offered, feed.Key.Private).Envelope);
            var refused = await Assert.ThrowsAsync<InvalidDataException>(() => feed.Installer.UpdateAsync());
            Assert.Equal("The server offered an older or conflicting release. Your installed game was kept.", refused.Message);
            Assert.Equal(installed.Root, feed.Installer.Current().Root);
        }
        // A newer sequence signed with an unrelated key fails verification before its content is
        // looked at.
        File.WriteAllBytes(latestPath, ReleaseFormat.Sign(installed.Manifest.Release with { Sequence = 2 }, Fixture.Keys().Private).Envelope);
        await Assert.ThrowsAsync<InvalidDataException>(() => feed.Installer.LatestAsync());

        File.WriteAllBytes(Path.Combine(feed.Feed, "moved.json"), installed.Manifest.Envelope);
        // latest.json to one, two, three, then moved.json is four redirects and is refused.
        // Pointing two straight at moved.json cuts it to three, which is accepted.
        feed.Server.Redirects["latest.json"] = "/one";
        feed.Server.Redirects["one"] = "/two";
        feed.Server.Redirects["two"] = "/three";
        feed.Server.Redirects["three"] = "/moved.json";
        await Assert.ThrowsAsync<InvalidDataException>(() => feed.Installer.LatestAsync());
        feed.Server.Redirects["two"] = "/moved.json";
        Assert.Equal(installed.Manifest.Id, (await feed.Installer.LatestAsync()).Id);

        // The existing install already holds this chunk, so a fresh installer on an empty folder
        // is used to force the download. A corrupted blob must fail the update and leave nothing
        // current.
        string blob = Path.Combine(feed.Feed, "chunks", installed.Manifest.Release.Files[1].Chunks[0].BlobHash + ".br");
        byte[] bytes = File.ReadAllBytes(blob);
        bytes[^1] ^= 1;
        File.WriteAllBytes(blob, bytes);
        using (var fresh = new Installer(Fixture.Folder(), feed.Server.Url, feed.Key.Public, allowLoopbackHttp: true))
        {
            await Assert.ThrowsAsync<InvalidDataException>(() => fresh.UpdateAsync());
            Assert.Null(fresh.Current());
        }

        // Both are refused even with allowLoopbackHttp: a plain HTTP host that is not loopback,
        // and a loopback URL carrying a query.
        foreach (Uri unsafeFeed in new[] { new Uri("http://telredor.example/feed/"), new Uri(feed.Server.Url, "feed?channel=beta") })
        {
            Assert.Throws<InvalidOperationException>(() => new Installer(Fixture.Folder(), unsafeFeed, feed.Key.Public, allowLoopbackHttp: true));
        }
        // Loopback plain HTTP is refused too unless allowLoopbackHttp is passed.
        Assert.Throws<InvalidOperationException>(() => new Installer(Fixture.Folder(), feed.Server.Url, feed.Key.Public));
    }

    [Fact]
    public async Task FullHashCatchesAChangeThatRepairRestores()
    {
        using Published feed = await Published.StartAsync();
        Installation installed = await feed.Installer.UpdateAsync();
        string world = Path.Combine(installed.Root, "data", "world.pak");
        // Restoring the write time hides the edit from the quick check, so only hashing the
        // contents catches it.
        DateTime written = File.GetLastWriteTimeUtc(world);
        Fixture.ChangeSecondChunk(installed.Root);
        File.SetLastWriteTimeUtc(world, written);
        Assert.True(await Installer.IsIntactAsync(installed, fullHash: false));
        Assert.False(await Installer.IsIntactAsync(installed, fullHash: true));

        // Repair reinstalls the same release into a new version folder rather than patching the
        // damaged one.
        Installation repaired = await feed.Installer.UpdateAsync(repair: true);
        Assert.Equal(installed.Manifest.Id, repaired.Manifest.Id);
        Assert.NotEqual(installed.Root, repaired.Root);
        Assert.Equal(feed.World(feed.Game), feed.World(repaired.Root));
        // The damaged chunk's blob was fetched twice, once at install and once by repair. Chunk 0
        // was fetched once, so repair fetched only the damaged chunk.
        Assert.Equal(2, feed.WorldBlobRequests(installed.Manifest, 1));
        Assert.Equal(1, feed.WorldBlobRequests(installed.Manifest, 0));
        Assert.True(await Installer.IsIntactAsync(repaired, fullHash: true));
    }

    [Fact]
    public async Task CleanKeepsTheActiveGameAndCountsWhatItRemoves()
    {
        using Published feed = await Published.StartAsync();
        Installation installed = await feed.Installer.UpdateAsync();
        void Put(string relative, int length)
        {
            string path = Path.Combine(feed.Root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, new byte[length]);
        }
        // Stray entries of known sizes let the byte totals be traced. The saves file must never be
        // removed.
        Put("versions/old-1/game.exe", 10);
        Put("releases/old.json", 20);
        Put("cache/old", 30);
        Put("staging/old/part", 40);
        Put("assembling/old.part", 50);
        Put("saves/slot.sav", 60);

        Assert.Equal(new CleanupResult(30, 2, 0), feed.Installer.Clean(keepDownloads: true));
        Assert.True(File.Exists(Path.Combine(feed.Root, "cache", "old")));
        // Then the cache (30), staging (40) and assembling (50) entries go: 120 bytes in 3
        // removals.
        Assert.Equal(new CleanupResult(120, 3, 0), feed.Installer.Clean());
        foreach (string kept in new[] { installed.Executable, "current.json", "launcher.lock", "saves/slot.sav", "releases/" + installed.Manifest.Id + ".json" })
        {
            Assert.True(File.Exists(Path.Combine(feed.Root, kept)), kept);
        }
        Assert.Single(Directory.GetDirectories(Path.Combine(feed.Root, "versions")));
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(feed.Root, "cache")));
    }

    [Fact]
    public void ASecondInstallerOnTheSameFolderFails()
    {
        string root = Fixture.Folder(), key = Fixture.Keys().Public;
        // The feed is never contacted: the constructor alone is enough to take the root.
        var feed = new Uri("https://telredor.example/feed/");
        using (new Installer(root, feed, key))
        {
            Assert.Throws<IOException>(() => new Installer(root, feed, key));
        }
        // After the first installer is disposed, the same root opens again.
        using var again = new Installer(root, feed, key);
    }
}
