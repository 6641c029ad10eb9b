// Runs each job of the library from the command line, as a release tool and a launcher would.
using Telredor.Patching;

try
{
    // List patterns match whole argument arrays, so a job runs only with exactly its expected
    // words; a missing or extra word falls through to the usage text.
    switch (args)
    {
        case ["package", var game, var feed, var privateKey, var version, var executable]:
            // The private key file holds PEM text and is read whole. The line prints whatever
            // PackageAsync returns.
            Console.WriteLine(await Packager.PackageAsync(game, feed, File.ReadAllText(privateKey), version, executable));
            break;
        case ["status", var root, var feed, var publicKey]:
            // Disposing the installer matters: a second Installer on the same root throws
            // IOException while the first is open, and works again once it is disposed.
            using (Installer installer = Open(root, feed, publicKey))
            {
                Installation current = installer.Current();
                // Current returns null when nothing is installed. fullHash: true checks file
                // contents; the quick check can miss a change whose write time was restored.
                Console.WriteLine(current == null ? "Nothing is installed." :
                    $"Installed {current.Manifest.Release.Version} (sequence {current.Manifest.Release.Sequence}, id {current.Manifest.Id})\n" +
                    $"Executable: {current.Executable}\nIntact: {await Installer.IsIntactAsync(current, fullHash: true)}");
                // The feed is queried even when nothing is installed, so status also reports what
                // an update would fetch.
                VerifiedRelease latest = await installer.LatestAsync();
                Console.WriteLine($"Latest on the feed: {latest.Release.Version} (sequence {latest.Release.Sequence})");
            }
            break;
        // The guard accepts no options or the single word repair; anything else reaches the usage
        // text.
        case ["update", var root, var feed, var publicKey, .. var options] when options is [] or ["repair"]:
            using (Installer installer = Open(root, feed, publicKey))
            {
                Installation installed = await installer.UpdateAsync(options is ["repair"], new PrintedProgress());
                Console.WriteLine($"Installed {installed.Manifest.Release.Version}: {installed.Executable}");
            }
            break;
        case ["clean", var root, var feed, var publicKey, .. var options] when options is [] or ["keep-downloads"]:
            using (Installer installer = Open(root, feed, publicKey))
            {
                Console.WriteLine(installer.Clean(options is ["keep-downloads"]));
            }
            break;
        case ["news", var url, var cache]:
            // allowLoopbackHttp lets a local plain HTTP server be used. Without it, plain HTTP
            // only yields the error "News requires HTTPS.".
            NewsResult news = await LauncherNews.LoadAsync(new Uri(url), cache, allowLoopbackHttp: true);
            foreach (NewsEntry entry in news.Feed.Entries)
            {
                // YouTubeId gives null for anything but a recognised video link, so the suffix is
                // left empty.
                string video = LauncherNews.YouTubeId(entry.Video) is string id ? " (video " + id + ")" : "";
                Console.WriteLine($"{entry.Date} [{entry.Category}] {entry.Title}{video}");
            }
            // A failed fetch can still list entries from the cache, so FromCache and Error are
            // printed together.
            Console.WriteLine($"From cache: {news.FromCache}" + (news.Error == null ? "" : "; error: " + news.Error));
            break;
        default:
            Console.Error.WriteLine("""
                usage: package <game folder> <feed folder> <private key pem> <version> <executable>
                       status  <install folder> <feed url> <public key pem>
                       update  <install folder> <feed url> <public key pem> [repair]
                       clean   <install folder> <feed url> <public key pem> [keep-downloads]
                       news    <news url> <cache file>
                """);
            // Exit codes are 2 for bad usage, 1 for any thrown error and 0 for success.
            return 2;
    }
    return 0;
}
catch (Exception error)
{
    // Only the message is printed. The tests show refusals of rollbacks and tampering arrive as
    // exceptions with readable messages.
    Console.Error.WriteLine(error.Message);
    return 1;
}

// Shared by status, update and clean. Each caller disposes the result.
static Installer Open(string root, string feed, string publicKey)
    => new(root, new Uri(feed), File.ReadAllText(publicKey), allowLoopbackHttp: true);

/// <summary>Prints each progress report on its own line, in the order it arrives.</summary>
sealed class PrintedProgress : IProgress<UpdateProgress>
{
    /// <summary>
    /// Report is called by the installer as an update advances. It prints one line per report and
    /// keeps no state of its own.
    /// </summary>
    public void Report(UpdateProgress value) => Console.WriteLine(
        $"{value.Phase}: {value.Status} downloaded {value.Downloaded}/{value.DownloadTotal}, processed {value.Processed}/{value.ProcessedTotal}");
}
