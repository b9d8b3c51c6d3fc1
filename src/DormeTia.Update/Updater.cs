/*
 * Checks, updates, recovers and launches a game client folder from a signed manifest. Check and
 * the update paths first take an exclusive lease file under .dormetia-update, then Catalogue
 * verifies the feed's manifest and refuses sequences older than, or conflicting with, the saved
 * accepted manifest and receipt. Remember and Save persist those two records by write, flush, then
 * rename. Recover undoes a leftover journal in reverse order, and launching refuses while a
 * journal exists or any manifest file differs from its verified size and hash.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.ComponentModel;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using System.Text;

namespace DormeTia.Update;

public sealed partial class Updater(Policy policy, string publicKey, IFeed feed, Func<bool>? running = null)
{
    /// <summary>
    /// Opening a directory handle needs share mode 7 (read, write and delete), OPEN_EXISTING (3)
    /// and FILE_FLAG_BACKUP_SEMANTICS (0x02000000), the values passed in CanonicalDirectory.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFileW(string path, uint access, uint share, nint security, uint creation, uint flags, nint template);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint GetFinalPathNameByHandleW(SafeFileHandle file, StringBuilder path, uint capacity, uint flags);
    /// <summary>
    /// True if any process named Main exists, wherever it runs from; every returned Process is
    /// disposed even though only the count is read.
    /// </summary>
    public static bool GameRunning()
    {
        var processes = Process.GetProcessesByName("Main");
        try { return processes.Length > 0; }
        finally { foreach (var process in processes) process.Dispose(); }
    }
    /// <summary>
    /// Resolves a directory to the final path the OS reports for an opened handle, so two spellings
    /// of one folder compare equal.
    /// </summary>
    internal static string CanonicalDirectory(string path)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Windows process paths cannot be resolved on this system.");
        using var handle = CreateFileW(Path.GetFullPath(path), 0, 7, nint.Zero, 3, 0x02000000, nint.Zero);
        if (handle.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
        var resolved = new StringBuilder(512);
        // A too-small buffer makes the call return the needed size including the terminator, and
        // the loop retries: capacity 512 with a 600-character path grows to 601 and succeeds on
        // the second pass.
        while (true)
        {
            var length = GetFinalPathNameByHandleW(handle, resolved, (uint)resolved.Capacity, 1);
            if (length == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
            if (length < resolved.Capacity) return resolved.ToString().TrimEnd('\\');
            if (length > 32768) throw new IOException("Resolved game directory path is too long.");
            resolved = new StringBuilder(checked((int)length + 1));
        }
    }
    /// <summary>
    /// Answers "could a running image be this installation's Main.exe?", leaning towards yes: a
    /// null, blank or relative image, or any listed exception while resolving paths, counts as
    /// blocking.
    /// </summary>
    internal static bool BlocksWrites(string root, IEnumerable<string?> images, Func<string, string>? canonicalDirectory = null)
    {
        // The game directory is resolved lazily, at most once, and only when some image's full
        // path differs from Main.exe's.
        var game = Policy.Safe(root, "Main.exe"); string? gameDirectory = null;
        var resolve = canonicalDirectory ?? CanonicalDirectory;
        foreach (var image in images)
        {
            if (string.IsNullOrWhiteSpace(image)) return true;
            try
            {
                if (!Path.IsPathFullyQualified(image)) return true;
                var fullImage = Path.GetFullPath(image);
                if (fullImage.Equals(game, StringComparison.OrdinalIgnoreCase)) return true;
                gameDirectory ??= resolve(Path.GetDirectoryName(game)!);
                // Comparing canonical parent directories also catches another executable file
                // name, or another path spelling, in the game folder.
                if (gameDirectory.Equals(resolve(Path.GetDirectoryName(fullImage)!), StringComparison.OrdinalIgnoreCase)) return true;
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException or NotSupportedException or Win32Exception) { return true; }
        }
        // An empty list, or one where each image lies in another directory, does not block writes.
        return false;
    }
    public static bool GameRunning(string root)
    {
        var images = new List<string?>();
        var processes = Process.GetProcessesByName("Main");
        try
        {
            // A process that exited between listing and inspection is skipped; one still alive
            // whose module cannot be read adds null, which BlocksWrites treats as blocking.
            foreach (var process in processes)
                try { images.Add(process.MainModule?.FileName); }
                catch (InvalidOperationException) { if (!process.HasExited) images.Add(null); }
                catch (Win32Exception) { images.Add(null); }
        }
        finally { foreach (var process in processes) process.Dispose(); }
        return BlocksWrites(root, images);
    }
    /// <summary>
    /// An injected running check replaces the process scan entirely when one is given.
    /// </summary>
    private void Idle(string root)
    { if ((running?.Invoke() ?? GameRunning(root))) throw new IOException("Close game clients using this installation before replacing files. A Main.exe whose location cannot be read must also be closed."); }
    /// <summary>
    /// The cheap existence and length checks run before hashing, so a file of the wrong size is
    /// never hashed.
    /// </summary>
    private static bool Matches(string path, ManagedFile f) => File.Exists(path) && new FileInfo(path).Length == f.Bytes && Policy.Hash(path) == f.Sha256;

    /// <summary>
    /// A folder is adoptable only if Main.exe's hash is one of the four known client hashes.
    /// </summary>
    public static bool CanAdopt(string root) => Directory.Exists(root)
        && Directory.Exists(Policy.Safe(root, "Data"))
        && File.Exists(Policy.Safe(root, "Main.exe"))
        && (Policy.Hash(Policy.Safe(root, "Main.exe")) is Policy.MainHash
            or Policy.WcoinRefillMainHash
            or Policy.WcoinPetLabelMainHash
            or Policy.InventoryMainHash);
    /// <summary>
    /// Selectable if a verified accepted manifest is saved there or the folder is adoptable.
    /// </summary>
    public bool CanSelect(string root) => Directory.Exists(root)
        && Directory.Exists(Policy.Safe(root, "Data"))
        && (Accepted(root) is not null || CanAdopt(root));
    /// <summary>
    /// Returns the saved accepted manifest after checking its signature again with policy.Read, or
    /// null if none is saved.
    /// </summary>
    private Manifest? Accepted(string root)
    {
        var path = Policy.Safe(root, ".dormetia-update/accepted-manifest.json");
        if (!File.Exists(path)) return null;
        // Size is capped at ManifestLimit before the whole file is read.
        if (new FileInfo(path).Length > Policy.ManifestLimit) throw new InvalidDataException("Saved signed manifest too large.");
        return policy.Read(File.ReadAllBytes(path), publicKey);
    }
    /// <summary>
    /// Hashes the re-serialized manifest, so two manifests compare equal only if they serialize to
    /// identical JSON.
    /// </summary>
    private static string ManifestHash(Manifest manifest) => Convert.ToHexStringLower(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(manifest)));
    /// <summary>
    /// The accepted envelope is written before the receipt, each by its own atomic replace.
    /// </summary>
    private static void Remember(string root, byte[] envelope, Manifest manifest)
    {
        Save(Policy.Safe(root, ".dormetia-update/accepted-manifest.json"), JsonSerializer.Deserialize<Envelope>(envelope)!);
        Save(Policy.Safe(root, ".dormetia-update/receipt.json"), new Receipt(manifest.Sequence, manifest.CatalogueVersion, ManifestHash(manifest)));
    }
    /// <summary>
    /// Readers see the old file or the complete new one; the reopen with Flush(true) forces the
    /// bytes to disk before the rename.
    /// </summary>
    private static void Save<T>(string path, T data)
    {
        var tmp = path + ".new"; File.WriteAllBytes(tmp, JsonSerializer.SerializeToUtf8Bytes(data));
        using (var stream = new FileStream(tmp, FileMode.Open, FileAccess.Write, FileShare.None)) stream.Flush(true);
        File.Move(tmp, path, true);
    }
    /// <summary>
    /// Rollback guard: a receipt at sequence 7 refuses a manifest at 6, and an equal sequence with
    /// a different manifest hash is refused against either record.
    /// </summary>
    private async Task<(byte[] Envelope, Manifest Manifest)> Catalogue(string root, CancellationToken cancel)
    {
        var envelope = await feed.Manifest(cancel);
        var manifest = policy.Read(envelope, publicKey);
        var accepted = Accepted(root);
        var receiptPath = Policy.Safe(root, ".dormetia-update/receipt.json");
        var receipt = File.Exists(receiptPath) ? JsonSerializer.Deserialize<Receipt>(File.ReadAllBytes(receiptPath)) : null;
        if (receipt is not null && manifest.Sequence < receipt.Sequence) throw new InvalidDataException("Older manifest refused; update required.");
        if (accepted is not null && (manifest.Sequence < accepted.Sequence || (manifest.Sequence == accepted.Sequence && ManifestHash(manifest) != ManifestHash(accepted))))
            throw new InvalidDataException("Stale or conflicting signed manifest refused.");
        // A receipt without a ManifestHash skips the same-sequence comparison.
        if (receipt is not null && manifest.Sequence == receipt.Sequence && receipt.ManifestHash is not null && receipt.ManifestHash != ManifestHash(manifest))
            throw new InvalidDataException("Stale or conflicting signed manifest refused.");
        // Single throws unless the manifest lists Main.exe exactly once.
        var main = manifest.Files.Single(f => f.Path == "Main.exe");
        // With no receipt and no accepted manifest, the folder must hold a known client or a
        // Main.exe already matching this manifest.
        if (receipt is null && accepted is null && !CanAdopt(root) && !Matches(Policy.Safe(root, "Main.exe"), main)) throw new IOException("This is not a recognised MU Sol client. Choose the accepted installation.");
        return (envelope, manifest);
    }
    /// <summary>
    /// The lease is an exclusive handle, so a second caller fails to open it until the first
    /// disposes it.
    /// </summary>
    private static FileStream Lease(string root)
    {
        if (!Directory.Exists(root) || !Directory.Exists(Policy.Safe(root, "Data"))) throw new IOException("Choose an existing MU Sol Autonomy client folder.");
        Directory.CreateDirectory(Policy.Safe(root, ".dormetia-update"));
        return new(Policy.Safe(root, ".dormetia-update/lease"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }
    public async Task<Manifest> Check(string root, CancellationToken cancel)
    {
        // The root is made absolute before the lease so every later path rests on the same base.
        root = Path.GetFullPath(root); using var lease = Lease(root);
        return (await Catalogue(root, cancel)).Manifest;
    }
    /// <summary>
    /// Runs the shared update path without a start function and returns only its result.
    /// </summary>
    public async Task<Result> Update(string root, IProgress<UpdateProgress>? progress, CancellationToken cancel)
        => (await UpdateCore(root, progress, cancel, null)).Item1;

    /// <summary>
    /// Process.Start can return null, which is turned into an IOException here.
    /// </summary>
    public Task<LaunchResult> UpdateAndLaunch(string root, IProgress<UpdateProgress>? progress, CancellationToken cancel)
        => UpdateAndLaunch(root, progress, cancel, start => Process.Start(start) ??
           throw new IOException("The native game could not start."));

    internal async Task<LaunchResult> UpdateAndLaunch(string root, IProgress<UpdateProgress>? progress, CancellationToken cancel,
        Func<ProcessStartInfo, Process> start)
    {
        var (result, launched) = await UpdateCore(root, progress, cancel, start);
        return new LaunchResult(result, launched);
    }

    /// <summary>
    /// Does nothing when no journal exists; otherwise requires the game to be idle before touching
    /// files.
    /// </summary>
    public void Recover(string root)
    {
        var journal = Policy.Safe(root, ".dormetia-update/journal.json");
        if (!File.Exists(journal)) return;
        Idle(root);
        if (new FileInfo(journal).Length > 8 * 1048576) throw new InvalidDataException("Recovery journal too large.");
        // Changes are undone newest first, so a path changed twice ends at its original content.
        foreach (var c in Enumerable.Reverse((JsonSerializer.Deserialize<Journal>(File.ReadAllBytes(journal)) ?? throw new InvalidDataException("Invalid recovery journal.")).Changes))
        {
            if (!policy.Paths.Contains(c.Path)) throw new InvalidDataException("Recovery path outside policy.");
            var target = Policy.Safe(root, c.Path);
            // A target matching neither recorded hash stops recovery with the journal and backups
            // left in place.
            if (File.Exists(target) && Policy.Hash(target) != c.NewHash && Policy.Hash(target) != c.OriginalHash) throw new IOException("Recovery detected external changes; retained backups for inspection.");
            // The backup is copied rather than moved, so a failed replace still leaves an intact
            // backup for a rerun.
            if (c.Existed) { var backup = Policy.Safe(root, ".dormetia-update/backup/" + c.Path); if (!File.Exists(backup) || Policy.Hash(backup) != c.OriginalHash) throw new IOException("Recovery backup integrity failed."); var restore = Policy.Safe(root, ".dormetia-update/restore.tmp"); File.Copy(backup, restore, true); if (File.Exists(target)) File.Replace(restore, target, null); else File.Move(restore, target); }
            else if (File.Exists(target)) File.Delete(target);
        }
        // The journal is removed only after every change is undone; any throw above keeps it for
        // another attempt.
        File.Delete(journal);
    }
    /// <summary>
    /// Holds the lease while re-verifying every file of the verified manifest just before starting
    /// the client.
    /// </summary>
    public static Process Launch(string root, Manifest verified)
    {
        using var lease = new FileStream(Policy.Safe(root, ".dormetia-update/lease"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        foreach (var f in verified.Files) if (!Matches(Policy.Safe(root, f.Path), f)) throw new IOException("Client changed since verification. Check / Update again.");
        return StartVerified(root, start => Process.Start(start) ?? throw new IOException("The native game could not start."));
    }
    /// <summary>
    /// Refuses while a recovery journal exists.
    /// </summary>
    static Process StartVerified(string root, Func<ProcessStartInfo, Process> startProcess)
    {
        if (File.Exists(Policy.Safe(root, ".dormetia-update/journal.json"))) throw new IOException("Recovery required before launch.");
        var startInfo = new ProcessStartInfo(Policy.Safe(root, "Main.exe"))
        { WorkingDirectory = Path.GetFullPath(root), UseShellExecute = false, Arguments = "/uplay.server.example /p44406" };
        // The child does not inherit MU_CONTROL_SOCKET from this process.
        startInfo.Environment.Remove("MU_CONTROL_SOCKET");
        return startProcess(startInfo);
    }
}
