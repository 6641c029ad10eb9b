/*
 * A loopback HTTP server and fixtures for the tests. FeedServer serves files from one folder on a
 * free port. It counts every request by path, so tests can prove a blob was or was not fetched
 * again. Redirects lets a test build redirect chains. Fixture makes fresh P-256 key pairs and
 * temporary folders. It also builds a small game whose world.pak spans three chunks, and can flip
 * one byte in that file's second chunk.
 */
namespace Telredor.Patching.Tests;

using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

/// <summary>Serves a folder over HTTP on 127.0.0.1, counting requests per path; a path may answer with a redirect.</summary>
public sealed class FeedServer : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly string folder;
    /// <summary>
    /// Keys are URL paths without the leading slash, such as "chunks/&lt;hash&gt;.br". A path is
    /// counted before the redirect or file lookup, so 302 and 404 answers count too.
    /// </summary>
    public ConcurrentDictionary<string, int> Requests { get; } = new();
    public ConcurrentDictionary<string, string> Redirects { get; } = new();
    public Uri Url { get; }

    public FeedServer(string folder)
    {
        this.folder = folder;
        // Binding to port 0 makes the OS pick a free port. The probe is closed again so
        // HttpListener can take that port.
        using (var probe = new TcpListener(IPAddress.Loopback, 0))
        {
            probe.Start();
            Url = new Uri($"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/");
        }
        listener.Prefixes.Add(Url.AbsoluteUri);
        listener.Start();
        // The serve loop runs in the background for the server's lifetime and is never awaited.
        _ = Task.Run(ServeAsync);
    }

    public int Count(string path) => Requests.GetValueOrDefault(path);

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            // GetContextAsync throws once Dispose closes the listener; returning there is how the
            // loop ends.
            try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
            string path = context.Request.Url!.AbsolutePath.TrimStart('/');
            Requests.AddOrUpdate(path, 1, (_, n) => n + 1);
            HttpListenerResponse response = context.Response;
            string file = Path.Combine(folder, path);
            // A redirect is checked before the file, so a redirected path answers 302 even when a
            // file of that name exists.
            if (Redirects.TryGetValue(path, out string target))
            {
                response.StatusCode = 302;
                response.RedirectLocation = target;
            }
            else if (File.Exists(file))
            {
                byte[] body = await File.ReadAllBytesAsync(file);
                response.ContentLength64 = body.Length;
                await response.OutputStream.WriteAsync(body);
            }
            else
            {
                response.StatusCode = 404;
            }
            // Closing the response sends it, including the bare status codes, which carry no body.
            response.Close();
        }
    }

    public void Dispose() => listener.Close();
}

/// <summary>Keys, folders and a small game for the tests.</summary>
public static class Fixture
{
    public static (string Private, string Public) Keys()
    {
        using ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Each call makes a new key pair. Keys from two calls never match, which the tests use for
        // the wrong-key cases.
        return (key.ExportPkcs8PrivateKeyPem(), key.ExportSubjectPublicKeyInfoPem());
    }

    public static string Folder() => Directory.CreateTempSubdirectory("telredor-").FullName;

    /// <summary>A game of several files; data/world.pak spans three chunks.</summary>
    public static string Game()
    {
        string game = Folder();
        Directory.CreateDirectory(Path.Combine(game, "data"));
        File.WriteAllText(Path.Combine(game, "game.exe"), "executable");
        File.WriteAllText(Path.Combine(game, "data", "empty.txt"), "");
        // Two full chunks plus 5000 bytes give three chunks, the last partial. The fixed seed 7
        // makes every call write the same bytes.
        byte[] world = new byte[2 * Packager.ChunkSize + 5000];
        new Random(7).NextBytes(world);
        File.WriteAllBytes(Path.Combine(game, "data", "world.pak"), world);
        return game;
    }

    /// <summary>Changes one byte in the second chunk of data/world.pak under the folder.</summary>
    public static void ChangeSecondChunk(string folder)
    {
        using var stream = new FileStream(Path.Combine(folder, "data", "world.pak"), FileMode.Open);
        // The second chunk covers offsets ChunkSize through 2*ChunkSize-1, so ChunkSize+10 lies
        // inside it.
        stream.Position = Packager.ChunkSize + 10;
        int value = stream.ReadByte();
        // ReadByte moved the position on by one; stepping back overwrites the same byte. XOR with
        // 0xFF always changes its value.
        stream.Position--;
        stream.WriteByte((byte)(value ^ 0xFF));
    }
}
