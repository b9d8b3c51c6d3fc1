using System.Diagnostics;

namespace DormeTia.Update;

public sealed partial class Updater
{
    private async Task<(Result, Process?)> UpdateCore(string root, IProgress<UpdateProgress>? progress, CancellationToken cancel, Func<ProcessStartInfo, Process>? start)
    {
        root = Path.GetFullPath(root); using var lease = Lease(root);
        // An update that was cut off is undone before anything is compared against the client.
        Recover(root);
        var (envelope, manifest) = await Catalogue(root, cancel);
        var changes = manifest.Files.Where(f => !Matches(Policy.Safe(root, f.Path), f)).ToArray();
        long total = changes.Sum(f => f.Bytes), received = 0;
        var staging = Policy.Safe(root, ".dormetia-update/staging"); var backup = Policy.Safe(root, ".dormetia-update/backup");
        try
        {
            // Every file is downloaded and verified before the first client file is touched.
            foreach (var f in changes)
            {
                var staged = Policy.Safe(staging, f.Path); Directory.CreateDirectory(Path.GetDirectoryName(staged)!);
                progress?.Report(new($"Downloading {f.Path} · {received:N0} / {total:N0} bytes", (int)(received * 90 / Math.Max(1, total))));
                await feed.Download(f, staged, new ClientInstaller.InlineProgress(n =>
                {
                    long now = Interlocked.Add(ref received, n);
                    // Downloads fill 0–90 of the bar; Math.Min holds a feed that over-reports at 90.
                    progress?.Report(new($"Downloading {f.Path} · {now:N0} / {total:N0} bytes", (int)Math.Min(90, now * 90 / Math.Max(1, total))));
                }), cancel);
                if (new FileInfo(staged).Length != f.Bytes || Policy.Hash(staged) != f.Sha256) throw new InvalidDataException("Downloaded file failed SHA-256 verification. No files changed.");
            }
            cancel.ThrowIfCancellationRequested();
            if (changes.Length > 0)
            {
                Idle(root);
                progress?.Report(new($"Replacing {changes.Length:N0} files…", 90));
                // Backups and the journal are on disk before the first replacement, so Recover can undo a crash at any point.
                var journal = changes.Select(f =>
                {
                    var target = Policy.Safe(root, f.Path); var existed = File.Exists(target);
                    if (existed) { var copy = Policy.Safe(backup, f.Path); Directory.CreateDirectory(Path.GetDirectoryName(copy)!); File.Copy(target, copy, true); }
                    return new Change(f.Path, existed, existed ? Policy.Hash(target) : "", f.Sha256);
                }).ToArray();
                Save(Policy.Safe(root, ".dormetia-update/journal.json"), new Journal(journal));
                foreach (var f in changes) { var target = Policy.Safe(root, f.Path); Directory.CreateDirectory(Path.GetDirectoryName(target)!); File.Move(Policy.Safe(staging, f.Path), target, true); }
            }
            // A client that was already up to date becomes the accepted installation too.
            Remember(root, envelope, manifest);
            File.Delete(Policy.Safe(root, ".dormetia-update/journal.json"));
            if (Directory.Exists(backup)) Directory.Delete(backup, true);
        }
        finally { if (Directory.Exists(staging)) Directory.Delete(staging, true); }
        progress?.Report(new($"Client up to date · version {manifest.Version} · {changes.Length:N0} files changed", 100));
        var result = new Result(manifest, changes.Length, total);
        // Launch would take the lease again, so the verified game starts while this one is held.
        return (result, start is null ? null : StartVerified(root, start));
    }
}
