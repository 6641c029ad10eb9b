/*
 * Tests for ReleaseFormat: signing and verifying release envelopes, the manifest rules Sign
 * enforces, and the path and link checks. Manifest and File build a valid release by default: one
 * game.exe file with a single chunk covering its length, so each test changes one field to break
 * one rule. Tamper decodes a base64 field of the envelope, flips one bit and encodes it again. The
 * JSON still parses, so only the signature check can catch the change.
 */
namespace Telredor.Patching.Tests;

using System.Text.Json.Nodes;

public class ReleaseFormatTests
{
    private static readonly (string Private, string Public) Key = Fixture.Keys();
    /// <summary>
    /// Sixty-four lower-case hex characters, the form the rules accept as a hash.
    /// </summary>
    private static readonly string Hash = new('a', 64);

    private static ReleaseManifest Manifest(params GameFile[] files) => new(1, "1.0", "game.exe", files.ToList());

    private static GameFile File(string path = "game.exe", long length = 3, string hash = null, List<Chunk> chunks = null)
        => new(path, length, hash ?? Hash, chunks ?? [new Chunk(Hash, (int)length, Hash, 2)]);

    private static byte[] Tamper(byte[] envelope, string field)
    {
        JsonNode node = JsonNode.Parse(envelope)!;
        byte[] bytes = Convert.FromBase64String((string)node[field]!);
        // Byte 5 is flipped with XOR 1, so exactly one bit differs from what was signed.
        bytes[5] ^= 1;
        node[field] = Convert.ToBase64String(bytes);
        return System.Text.Encoding.UTF8.GetBytes(node.ToJsonString());
    }

    [Fact]
    public void SignedEnvelopeRoundTripsAndTamperingIsRefused()
    {
        VerifiedRelease signed = ReleaseFormat.Sign(Manifest(File()), Key.Private);
        VerifiedRelease verified = ReleaseFormat.Verify(signed.Envelope, Key.Public);
        Assert.Equal(signed.Id, verified.Id);
        // The id of a verified release has the same hash form as the file hashes.
        Assert.True(ReleaseFormat.IsHash(verified.Id));
        Assert.Equal("game.exe", Assert.Single(verified.Release.Files).Path);

        Assert.Throws<InvalidDataException>(() => ReleaseFormat.Verify(Tamper(signed.Envelope, "manifest"), Key.Public));
        Assert.Throws<InvalidDataException>(() => ReleaseFormat.Verify(Tamper(signed.Envelope, "signature"), Key.Public));
        // An envelope that is intact but checked with an unrelated public key is refused as well.
        Assert.Throws<InvalidDataException>(() => ReleaseFormat.Verify(signed.Envelope, Fixture.Keys().Public));
    }

    [Fact]
    public void ManifestsTheInstallerWouldMishandleAreRefused()
    {
        // In order: no file list, a file with no chunks, a short upper-case hash, an upper-case
        // blob hash, a negative length, a negative last chunk value, chunk lengths summing to 2
        // for a 3-byte file, a path leaving the root, two paths differing only in case, and an
        // executable missing from the files.
        ReleaseManifest[] bad =
        [
            Manifest(File()) with { Files = null },
            Manifest(new GameFile("game.exe", 0, Hash, null)),
            Manifest(File(hash: "ABC")),
            Manifest(File(chunks: [new Chunk(Hash, 3, Hash.ToUpperInvariant(), 2)])),
            Manifest(File(length: -1)),
            Manifest(File(chunks: [new Chunk(Hash, 3, Hash, -2)])),
            Manifest(File(chunks: [new Chunk(Hash, 2, Hash, 2)])),
            Manifest(File(), File("../escape")),
            Manifest(File(), File("GAME.EXE")),
            Manifest(File("other.exe")),
        ];
        foreach (ReleaseManifest manifest in bad)
        {
            Assert.Throws<InvalidDataException>(() => ReleaseFormat.Sign(manifest, Key.Private));
        }
    }

    [Fact]
    public void SafePathsRefuseEscapes()
    {
        string root = Fixture.Folder();
        Assert.Equal(Path.Combine(root, "chunks", "a.br"), ReleaseFormat.SafePath(root, "chunks/a.br"));
        // A space is percent-encoded in the URL form; the slash between segments is kept.
        Assert.Equal("chunks/a%20b.br", ReleaseFormat.SafeUrlPath("chunks/a b.br"));
        // Each is refused by both checks: empty, absolute, a parent segment at start or middle, a
        // dot segment, an empty segment, a backslash, and a trailing slash.
        foreach (string name in new[] { "", "/etc/passwd", "../x", "a/../../x", "a/./b", "a//b", "a\\b", "a/" })
        {
            Assert.Throws<InvalidDataException>(() => ReleaseFormat.SafePath(root, name));
            Assert.Throws<InvalidDataException>(() => ReleaseFormat.SafeUrlPath(name));
        }
    }

    [Fact]
    public void LinksAreRefused()
    {
        string root = Fixture.Folder();
        string link = Path.Combine(root, "link");
        Directory.CreateSymbolicLink(link, Fixture.Folder());
        // A path that does not exist passes, since it contains no link to find.
        ReleaseFormat.AssertNoLinks(Path.Combine(root, "missing", "file"));
        Assert.Throws<IOException>(() => ReleaseFormat.AssertNoLinks(link));
        // Writing through a linked directory is refused even though the file itself does not exist
        // yet.
        Assert.Throws<IOException>(() => ReleaseFormat.AtomicWrite(Path.Combine(link, "file"), [1]));
    }
}
