/*
 * Installs a client by downloading a fixed-size archive through an IClientArchive into a scratch
 * folder beside the destination. It checks the archive's length and SHA-256, then extracts only
 * the entries listed in a hash-pinned inventory, checking each for size and hash, and moves the
 * result into the empty destination. Install is the entry point and calls ValidateDestination
 * before the download and again just before the move, so a folder that gained entries meanwhile is
 * refused. Progress runs 0–65 for the download and 65–100 for extraction. The scratch folder is
 * deleted in finally, on success, failure or cancellation.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace DormeTia.Update;

public sealed class ClientInstaller(IClientArchive archive)
{
    /// <summary>
    /// The download is accepted only when its byte count and lowercase hex SHA-256 equal these
    /// values; HttpsClientArchive also compares against ArchiveBytes while streaming.
    /// </summary>
    public const long ArchiveBytes = 1206149870; public const string ArchiveSha256 = "7db1b493f79e1b3bec17954e8b0c81c7d2c4b3f4ee23037b7bb64588bc48a8ae";
    /// <summary>
    /// Pins the raw bytes of payload-manifest.json, so the per-file sizes and hashes read from it
    /// are checked against a fixed document.
    /// </summary>
    public const string PayloadSha256 = "ae9ce5c268e5b80af2bf92bbdbf7461e651a1e8f90ff5b59707e49549a4a07d0";
    private readonly IClientArchive clientArchive = archive;

    public static string DefaultDirectory => DefaultFor(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
    internal static string DefaultFor(string localData) => Path.Combine(localData, "Contoso Pilot", "Client");

    /// <summary>
    /// Returns the full path with trailing separators trimmed. It rejects blank or relative paths,
    /// a drive root (e.g. C:\ trims to C:, which equals its trimmed root), an existing file and a
    /// non-empty directory; a missing or empty directory passes.
    /// </summary>
    public static string ValidateDestination(string target)
    {
        if (string.IsNullOrWhiteSpace(target) || !Path.IsPathFullyQualified(target)) throw new IOException("Choose a full client folder path.");
        target = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar);
        if (target.Equals(Path.GetPathRoot(target)?.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)) throw new IOException("Choose a client folder, not a drive root.");
        Policy.Safe(target, "installation-check");
        if (File.Exists(target) || Directory.Exists(target) && Directory.EnumerateFileSystemEntries(target).Any()) throw new IOException("Installation needs an empty folder. Select your existing client to update it, or choose a new folder.");
        return target;
    }

    public async Task Install(string destination, IProgress<UpdateProgress>? progress, CancellationToken cancel)
    {
        destination = ValidateDestination(destination);
        string parent = Path.GetDirectoryName(destination)!;
        Directory.CreateDirectory(parent);
        // 3L << 30 is 3 GiB, checked on the destination's drive, which also holds the scratch
        // folder because that folder shares the destination's parent.
        if (new DriveInfo(Path.GetPathRoot(destination)!).AvailableFreeSpace < 3L << 30) throw new IOException("Client installation needs at least 3 GB free for download and extraction.");
        // Placing the scratch folder in the destination's parent keeps the final Directory.Move on
        // one volume, and the GUID name keeps separate runs from colliding.
        string work = Path.Combine(parent, ".dormetia-install-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(work);
        try
        {
            string zip = Path.Combine(work, "client.zip"); long received = 0;
            progress?.Report(new($"Downloading client · 0 / {ArchiveBytes:N0} bytes", 0));
            // The total is updated with Interlocked.Add in case chunks are reported from several
            // threads. The percentage is scaled to 0–65: e.g. 603074935 of 1206149870 bytes gives
            // 603074935*65/1206149870 = 32, and Math.Min caps it at 65.
            await clientArchive.Download(zip, new InlineProgress(n =>
            {
                long total = Interlocked.Add(ref received, n);
                progress?.Report(new($"Downloading client · {total:N0} / {ArchiveBytes:N0} bytes", (int)Math.Min(65, total * 65 / ArchiveBytes)));
            }), cancel);
            cancel.ThrowIfCancellationRequested();
            progress?.Report(new("Verifying approved client archive…", 65));
            // The length is compared first, so a wrong-size file fails without a full hash.
            // Hashing runs on the thread pool and checks cancellation after each block.
            await Task.Run(() => { if (new FileInfo(zip).Length != ArchiveBytes || Hash(zip, cancel) != ArchiveSha256) throw new InvalidDataException("Client archive failed SHA-256 verification. Retry Install Client."); }, cancel);
            string extracted = Path.Combine(work, "client"); Directory.CreateDirectory(extracted);
            await Task.Run(() => Extract(zip, extracted, progress, cancel), cancel);
            // The destination is rechecked here because it may have been filled during the
            // download. An existing empty folder is then deleted non-recursively so that Move can
            // create it.
            cancel.ThrowIfCancellationRequested(); ValidateDestination(destination);
            if (Directory.Exists(destination)) Directory.Delete(destination, false);
            Directory.Move(extracted, destination);
            progress?.Report(new("Client installed · checking signed updates…", 100));
        }
        finally { Policy.Safe(parent, Path.GetFileName(work)); if (Directory.Exists(work)) Directory.Delete(work, true); }
    }
    /// <summary>
    /// Reads in 64 KiB blocks and returns lowercase hex, the same format as the constants it is
    /// compared with ordinally.
    /// </summary>
    private static string Hash(string path, CancellationToken cancel)
    {
        using FileStream f = File.OpenRead(path); using IncrementalHash h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        byte[] b = new byte[64<<10]; int count;
        while ((count = f.Read(b)) > 0) {
            cancel.ThrowIfCancellationRequested(); h.AppendData(b, 0, count); }
        return Convert.ToHexStringLower(h.GetHashAndReset());
    }
    /// <summary>
    /// Every entry name passes through Policy.Relative. Names must be unique ignoring case, and
    /// link entries and entries declared over 256 MiB are refused. The set of entries must equal
    /// the inventory's path set exactly, so no unlisted file is written.
    /// </summary>
    private static void Extract(string zip, string root, IProgress<UpdateProgress>? progress, CancellationToken cancel)
    {
        using ZipArchive archive = ZipFile.OpenRead(zip); var entries = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (ZipArchiveEntry entry in archive.Entries) {
            Policy.Relative(entry.FullName); 
            // The upper 16 bits of ExternalAttributes carry Unix mode bits, and file type 0xA000
            // under mask 0xF000 marks a symbolic link.
            if (!entries.TryAdd(entry.FullName, entry) || (entry.ExternalAttributes >> 16 & 0xF000) == 0xA000 || entry.Length > 256L << 20) throw new InvalidDataException("Client archive contains duplicate, linked or oversized entries."); }
        if (!entries.TryGetValue("payload-manifest.json", out ZipArchiveEntry? inventory) || inventory.Length > 8L << 20) 
            throw new InvalidDataException("Approved client inventory is missing.");
        // The inventory is buffered once because its bytes are both hashed and parsed; its size is
        // already capped at 8 MiB.
        byte[] inventoryBytes; using (Stream s = inventory.Open()) { using MemoryStream m = new(); s.CopyTo(m); inventoryBytes = m.ToArray(); }
        if (Convert.ToHexStringLower(SHA256.HashData(inventoryBytes)) != PayloadSha256) throw new InvalidDataException("Approved client inventory differs.");
        using JsonDocument doc = JsonDocument.Parse(inventoryBytes);
        // The inventory must also name this exact version and the main-file hash from
        // Policy.InventoryMainHash.
        if (doc.RootElement.GetProperty("version").GetString() != "0.1.7-beta.20261019" || doc.RootElement.GetProperty("mainSha256").GetString() != Policy.InventoryMainHash) 
            throw new InvalidDataException("Approved client identity differs.");
        // ToDictionary throws if two listed paths differ only in case, because the comparer
        // ignores case.
        var expected = doc.RootElement.GetProperty("files").EnumerateArray().ToDictionary(f => f.GetProperty("path").GetString()!, f => new ManagedFile(f.GetProperty("path").GetString()!, f.GetProperty("bytes").GetInt64(), f.GetProperty("sha256").GetString()!), StringComparer.OrdinalIgnoreCase);
        // Adds the inventory itself, with its known length and hash, so it is extracted and
        // verified like the listed files; Add throws if the list already contains it.
        expected.Add("payload-manifest.json", new("payload-manifest.json", inventoryBytes.Length, PayloadSha256));
        // Caps the inventory at 20000 files and 4 GiB of declared bytes in total.
        if (expected.Count > 20000 || expected.Values.Sum(f => f.Bytes) > 4L << 30 || !expected.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(entries.Keys)) 
            throw new InvalidDataException("Client archive inventory differs.");
        int completed = 0; byte[] buffer = new byte[64 << 10];
        foreach (ManagedFile item in expected.Values)
        {
            // The declared length is checked first. Copying then counts the bytes actually read
            // and throws as soon as they pass the approved size, so an entry whose header is wrong
            // cannot expand without limit.
            cancel.ThrowIfCancellationRequested(); ZipArchiveEntry entry = entries[item.Path]; if (entry.Length != item.Bytes) throw new InvalidDataException("Client archive file size differs.");
            // FileMode.CreateNew makes a second write to the same path fail instead of
            // overwriting.
            string target = Policy.Safe(root, item.Path); Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            using Stream source = entry.Open();
            using FileStream output = new(target, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            using IncrementalHash h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256); long total = 0;
            for (; ; ) { int count = source.Read(buffer); if (count == 0) break; cancel.ThrowIfCancellationRequested(); total += count; if (total > item.Bytes) throw new InvalidDataException("Expanded client file exceeds approved size."); output.Write(buffer, 0, count); h.AppendData(buffer, 0, count); }
            if (total != item.Bytes || Convert.ToHexStringLower(h.GetHashAndReset()) != item.Sha256) throw new InvalidDataException("Extracted client file failed SHA-256 verification.");
            // Reports every 50 files, scaled from 65 to 100: e.g. 100 of 400 files gives 65 +
            // 100*35/400 = 73.
            if (++completed % 50 == 0) progress?.Report(new($"Installing client · {completed:N0} / {expected.Count:N0} files", 65 + completed * 35 / expected.Count));
        }
    }
    /// <summary>
    /// Calls the delegate synchronously on whichever thread reports a value.
    /// </summary>
    internal sealed class InlineProgress(Action<long> report)
        : IProgress<long> { public void Report(long value) => report(value); }
}
/// <summary>
/// Path is relative to the extraction root, Bytes is the exact size and Sha256 is lowercase hex, as
/// compared in Extract.
/// </summary>
public sealed record ManagedFile(string Path, long Bytes, string Sha256);
public sealed record Manifest(int SchemaVersion, long Sequence, string Version, string CatalogueVersion, string MinimumCatalogueVersion, ManagedFile[] Files);
public sealed record Envelope(string Payload, string Signature);
