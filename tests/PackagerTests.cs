/*
 * Tests that Packager writes a feed incrementally: a second package stores only blobs that are new
 * and signs latest.json under the next sequence. An executable missing from the game must be
 * refused before anything is written.
 */
namespace Telredor.Patching.Tests;

public class PackagerTests
{
    [Fact]
    public async Task RepackagingWritesOnlyTheChangedChunkUnderTheNextSequence()
    {
        var key = Fixture.Keys();
        string game = Fixture.Game(), feed = Fixture.Folder();
        PackageResult first = await Packager.PackageAsync(game, feed, key.Private, "1.0", "game.exe");
        // game.exe is one chunk and world.pak three. empty.txt adds none, so 4 new chunks.
        Assert.Equal(4, first.NewChunks);
        // "executable" is 10 bytes, empty.txt 0, and world.pak 2*ChunkSize+5000, giving
        // 2*ChunkSize+5010.
        Assert.Equal(2L * Packager.ChunkSize + 5010, first.GameBytes);
        Assert.Equal(feed, first.UploadDirectory);

        Fixture.ChangeSecondChunk(game);
        PackageResult second = await Packager.PackageAsync(game, feed, key.Private, "1.1", "game.exe");
        VerifiedRelease latest = ReleaseFormat.Verify(File.ReadAllBytes(Path.Combine(feed, "latest.json")), key.Public);
        Assert.Equal(second.Id, latest.Id);
        Assert.Equal(2, latest.Release.Sequence);
        Assert.Equal(1, second.NewChunks);
        Assert.Equal(new FileInfo(Path.Combine(feed, "chunks", latest.Release.Files[1].Chunks[1].BlobHash + ".br")).Length, second.NewBytes);
        // Four blobs from the first package plus the changed chunk's blob make 5.
        Assert.Equal(5, Directory.GetFiles(Path.Combine(feed, "chunks")).Length);
    }

    [Fact]
    public async Task AnExecutableOutsideTheGameIsRefused()
    {
        string feed = Fixture.Folder();
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            Packager.PackageAsync(Fixture.Game(), feed, Fixture.Keys().Private, "1.0", "missing.exe"));
        // The feed folder stays empty, so refusal comes before any file is written.
        Assert.Empty(Directory.GetFileSystemEntries(feed));
    }
}
