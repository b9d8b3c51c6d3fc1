/*
 * Pins down the refusal rules at the edges of the update library: HTTPS feed and archive
 * downloads, the client installer, path policy and the running-game check. Each test builds its
 * own temp folder and fake HTTP handler, calls one unit directly and asserts the exact exception
 * type. Those exception types are therefore part of each unit's contract. Temp folders are deleted
 * at the end of each test.
 */
using System.Net;
namespace DormeTia.Update.Tests;

public sealed class RulesTests
{
    [Fact]
    public async Task HttpsFeedSavesABodyAndRefusesRedirectsAndWrongSizes()
    {
        // The file entry claims 4 bytes, so "data" (4 bytes) is saved and "bigger" (6 bytes) is
        // refused.
        var dir = Fixture.Temp(); var target = Path.Combine(dir, "file"); var file = new ManagedFile("Data/a.bin", 4, new string('a', 64));
        HttpsFeed Feed(HttpStatusCode status, string body) => new(new Uri("https://feed.test/client/"), new Handler(status, body));
        await Feed(HttpStatusCode.OK, "data").Download(file, target, null!, default); Assert.Equal("data", File.ReadAllText(target));
        // A 302 response is refused as invalid data rather than followed.
        await Assert.ThrowsAsync<InvalidDataException>(() => Feed(HttpStatusCode.Found, "").Download(file, target, null!, default));
        await Assert.ThrowsAsync<InvalidDataException>(() => Feed(HttpStatusCode.OK, "bigger").Download(file, target, null!, default));
        // A plain http base address is refused when the feed is constructed, before any request.
        Assert.Throws<InvalidDataException>(() => new HttpsFeed(new Uri("http://feed.test/client/"), new Handler(HttpStatusCode.OK, "")));
        var missing = new Handler(HttpStatusCode.NotFound, "");
        // A 404 on the manifest fetch throws HttpRequestException. The next line then requires the
        // response content to be disposed already, so a failed request leaves no open stream.
        await Assert.ThrowsAsync<HttpRequestException>(() => new HttpsFeed(new Uri("https://feed.test/client/"), missing).Manifest(default));
        Assert.Throws<ObjectDisposedException>(() => missing.Response!.Content.ReadAsStream());
        Directory.Delete(dir, true);
    }

    [Fact]
    public async Task HttpsClientArchiveRefusesRedirectsAndWrongSizes()
    {
        var dir = Fixture.Temp();
        // A 301 response is refused outright.
        await Assert.ThrowsAsync<InvalidDataException>(() => new HttpsClientArchive(new Handler(HttpStatusCode.MovedPermanently, "")).Download(Path.Combine(dir, "a"), null!, default));
        // Without a declared length, a 3-byte body does not match the expected archive size and is
        // refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => new HttpsClientArchive(new Handler(HttpStatusCode.OK, "zip")).Download(Path.Combine(dir, "b"), null!, default));
        // When the header claims exactly ClientInstaller.ArchiveBytes but only 3 bytes arrive,
        // reading runs out and throws EndOfStreamException.
        await Assert.ThrowsAsync<EndOfStreamException>(() => new HttpsClientArchive(new Handler(HttpStatusCode.OK, "zip", ClientInstaller.ArchiveBytes)).Download(Path.Combine(dir, "c"), null!, default));
        Directory.Delete(dir, true);
    }

    [Fact]
    public async Task ClientInstallerRefusesAnUnapprovedArchiveAndUnfitDestinations()
    {
        var dir = Fixture.Temp(); var destination = Path.Combine(dir, "Client");
        // The fake archive writes text that is not the approved client. Install must throw and
        // leave the parent folder empty, with no partial Client folder.
        await Assert.ThrowsAsync<InvalidDataException>(() => new ClientInstaller(new Archive()).Install(destination, null, default));
        Assert.Equal([], Directory.EnumerateFileSystemEntries(dir));
        // A relative destination is refused.
        Assert.Throws<IOException>(() => ClientInstaller.ValidateDestination("Client"));
        // A folder that already holds an unrelated file is refused.
        Fixture.Write(dir, "other.txt", "x"); Assert.Throws<IOException>(() => ClientInstaller.ValidateDestination(dir));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void PolicyRefusesUnsafePathsLinksAndIncompleteManifests()
    {
        // Each string is refused: empty, parent traversal, backslash, rooted, dot segment,
        // reserved device names, trailing dot, and colon.
        foreach (var p in new[] { "", "../Main.exe", "Data\\a.bin", "/Main.exe", "Data/./a.bin", "CON", "Data/nul.txt", "Main.exe.", "Data/a:b" })
            Assert.Throws<InvalidDataException>(() => Policy.Relative(p));
        // The Data folder is a symbolic link pointing outside the root, and resolving a path
        // through it must fail with a message mentioning links.
        var root = Fixture.Temp(); var outside = Fixture.Temp(); Directory.CreateSymbolicLink(Path.Combine(root, "Data"), outside);
        Assert.Contains("Links", Assert.Throws<InvalidDataException>(() => Policy.Safe(root, "Data/a.bin")).Message);
        var main = new ManagedFile("Main.exe", 4, new string('a', 64));
        // A manifest that lists only Main.exe is refused against the three-path policy. It is
        // still refused with its fourth field changed from "1" to "2".
        Assert.Throws<InvalidDataException>(() => Fixture.Policy.Validate(new(1, 1, "1.0", "1", "1", [main])));
        Assert.Throws<InvalidDataException>(() => Fixture.Policy.Validate(new(1, 1, "1.0", "2", "1", [main])));
        Directory.Delete(root, true); Directory.Delete(outside, true);
    }

    [Fact]
    public void BlocksWritesFailsClosedAndCatchesTheGameFolderUnderAnotherSpelling()
    {
        var root = Fixture.Temp(); var game = Path.Combine(root, "Main.exe"); var other = Path.Combine(Path.GetTempPath(), "elsewhere", "Main.exe");
        // Resolve maps a directory to its real location. The "elsewhere" folder maps away from
        // root, any alias folder and root itself map to root, and every other folder throws
        // IOException.
        string Resolve(string dir) => dir == Path.GetDirectoryName(other) ? "X:\\Other" : dir.Contains("alias") ? root : dir == root ? root : throw new IOException();
        // A null path and a bare file name both block writes.
        Assert.True(Updater.BlocksWrites(root, [null], Resolve)); Assert.True(Updater.BlocksWrites(root, ["Main.exe"], Resolve));
        Assert.True(Updater.BlocksWrites(root, [game], Resolve)); Assert.True(Updater.BlocksWrites(root, [Path.Combine(Path.GetTempPath(), "alias", "Main.exe")], Resolve));
        // A folder that cannot be resolved also blocks, so a resolution error fails closed.
        Assert.True(Updater.BlocksWrites(root, [Path.Combine(Path.GetTempPath(), "unreadable", "Main.exe")], Resolve));
        // Only a process in a different folder, or no process at all, lets writes go ahead.
        Assert.False(Updater.BlocksWrites(root, [other], Resolve)); Assert.False(Updater.BlocksWrites(root, [], Resolve));
        Directory.Delete(root, true);
    }

    sealed class Archive : IClientArchive
    {
        /// <summary>
        /// Writes text that is not the client archive and reports 23 bytes.
        /// </summary>
        public Task Download(string target, IProgress<long>? progress, CancellationToken cancel) { File.WriteAllText(target, "not the approved client"); progress?.Report(23); return Task.CompletedTask; }
    }
}
