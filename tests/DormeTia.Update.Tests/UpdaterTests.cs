/*
 * Drives Updater end to end against a Fixture. Each test publishes signed releases into the
 * candidate folder, then runs Check, Update, Recover or UpdateAndLaunch on the client folder. It
 * then checks the client files and the .dormetia-update state folder. xUnit creates a new instance
 * of the class for each test, so every test gets fresh folders and a fresh key, and they are
 * disposed afterwards.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
namespace DormeTia.Update.Tests;

public sealed class UpdaterTests : IDisposable
{
    readonly Fixture f = new();
    public void Dispose() => f.Dispose();

    [Fact]
    public async Task CheckReturnsTheSignedManifestAndRefusesBadSignaturesAndOlderSequences()
    {
        f.Publish(2); Assert.Equal(2, (await f.Updater().Check(f.Root, default)).Sequence);
        // A release signed with a foreign key must be refused with a message mentioning the
        // signature.
        using var other = RSA.Create(2048); f.Publish(3, other);
        Assert.Contains("signature", (await Assert.ThrowsAsync<InvalidDataException>(() => f.Updater().Check(f.Root, default))).Message);
        // Updating to sequence 2 records it as accepted. Sequence 1 is then published, and a
        // sequence lower than the accepted one must be refused as older.
        f.Publish(2); await f.Updater().Update(f.Root, null, default); f.Publish(1);
        Assert.Contains("Older", (await Assert.ThrowsAsync<InvalidDataException>(() => f.Updater().Check(f.Root, default))).Message);
    }

    [Fact]
    public async Task UpdateReplacesChangedFilesRemembersTheManifestAndThenChangesNothing()
    {
        var progress = new List<UpdateProgress>(); f.Publish(1);
        var result = await f.Updater().Update(f.Root, new Sync(progress.Add), default);
        // a.bin becomes "new" (3 bytes) and b.bin "added" (5 bytes), so 2 files and 8 bytes.
        // Main.exe already matched.
        Assert.Equal((2, 8L), (result.ChangedFiles, result.DownloadBytes));
        Assert.Equal(("new", "added"), (f.Read("Data/a.bin"), f.Read("Data/b.bin")));
        Assert.True(File.Exists(Path.Combine(f.Root, ".dormetia-update/accepted-manifest.json")) && File.Exists(Path.Combine(f.Root, ".dormetia-update/receipt.json")));
        // After a successful update the backup folder and the journal are gone, while the accepted
        // manifest and the receipt remain.
        Assert.False(Directory.Exists(Path.Combine(f.Root, ".dormetia-update/backup")) || File.Exists(Path.Combine(f.Root, ".dormetia-update/journal.json")));
        Assert.Equal(100, progress[^1].Percent);
        // Repeating the same release changes nothing.
        Assert.Equal(0, (await f.Updater().Update(f.Root, null, default)).ChangedFiles);
        // Only a.bin differs in the new release, so exactly one file changes.
        f.Publish(2, a: "newer"); Assert.Equal(1, (await f.Updater().Update(f.Root, null, default)).ChangedFiles); Assert.Equal("newer", f.Read("Data/a.bin"));
    }

    [Fact]
    public async Task UpdateRefusesARunningGameAndADownloadThatDiffersFromTheManifest()
    {
        var m = f.Publish(1);
        // A running game stops the update before any client file is touched.
        await Assert.ThrowsAsync<IOException>(() => f.Updater(running: true).Update(f.Root, null, default));
        Assert.Equal("old", f.Read("Data/a.bin")); Assert.False(File.Exists(Path.Combine(f.Root, "Data/b.bin")));
        // Overwrites b.bin's stored copy with bytes that do not match its hash. The update must
        // refuse it, and a.bin must still hold "old".
        File.WriteAllText(Path.Combine(f.Release, "files", m.Files[2].Sha256 + ".bin"), "forged");
        await Assert.ThrowsAsync<InvalidDataException>(() => f.Updater().Update(f.Root, null, default));
        Assert.Equal("old", f.Read("Data/a.bin")); Assert.False(File.Exists(Path.Combine(f.Root, "Data/b.bin")));
    }

    [Fact]
    public async Task RecoverRestoresBackupsAndRemovesAddedFiles()
    {
        // Sets up the state of an interrupted update: a.bin was replaced and has a backup, while
        // b.bin was newly added.
        Fixture.Write(f.Root, ".dormetia-update/backup/Data/a.bin", "old"); Fixture.Write(f.Root, "Data/a.bin", "new"); Fixture.Write(f.Root, "Data/b.bin", "added");
        string H(string p) => Policy.Hash(Path.Combine(f.Root, p));
        // Each entry gives a path, whether a backup exists, and hashes computed from the files set
        // up above. b.bin has no backup, so its first hash is empty.
        var journal = new Journal([new("Data/a.bin", true, H(".dormetia-update/backup/Data/a.bin"), H("Data/a.bin")), new("Data/b.bin", false, "", H("Data/b.bin"))]);
        File.WriteAllBytes(Path.Combine(f.Root, ".dormetia-update/journal.json"), JsonSerializer.SerializeToUtf8Bytes(journal));
        // Recover must restore a.bin from the backup, delete the added b.bin and remove the
        // journal.
        f.Updater().Recover(f.Root);
        Assert.Equal("old", f.Read("Data/a.bin")); Assert.False(File.Exists(Path.Combine(f.Root, "Data/b.bin")));
        Assert.False(File.Exists(Path.Combine(f.Root, ".dormetia-update/journal.json")));
        // The next update starts from the restored client.
        f.Publish(1); Assert.Equal(2, (await f.Updater().Update(f.Root, null, default)).ChangedFiles);
    }

    [Fact]
    public async Task UpdateAndLaunchStartsTheVerifiedGameAndLaunchRefusesAChangedClient()
    {
        f.Publish(1); ProcessStartInfo? info = null;
        // The last argument captures the start info and returns an unstarted Process instead of
        // running the game.
        var launched = await f.Updater().UpdateAndLaunch(f.Root, null, default, s => { info = s; return new Process(); });
        Assert.Equal(Path.Combine(f.Root, "Main.exe"), info!.FileName); Assert.Equal(f.Root, info.WorkingDirectory);
        // The arguments must match exactly, and MU_CONTROL_SOCKET must not be passed to the game's
        // environment.
        Assert.Equal("/uplay.server.example /p44406", info.Arguments); Assert.False(info.Environment.ContainsKey("MU_CONTROL_SOCKET"));
        Fixture.Write(f.Root, "Data/a.bin", "tampered");
        // Launch checks the files against the manifest again, so the changed a.bin must be refused
        // with a message containing "changed".
        Assert.Contains("changed", Assert.Throws<IOException>(() => Updater.Launch(f.Root, launched.Update.Manifest)).Message);
    }

    /// <summary>
    /// Reports synchronously so the list is complete when the test asserts. Progress&lt;T&gt; would
    /// post reports to a context, and they could arrive late.
    /// </summary>
    sealed class Sync(Action<UpdateProgress> report) : IProgress<UpdateProgress> { public void Report(UpdateProgress value) => report(value); }
}
