/*
 * Verifies signed update manifests and fetches their file blobs, which are named by SHA-256.
 * Policy holds the approved set of managed client paths. Read checks an RSA-PSS signature over the
 * decoded payload before it deserializes and validates the manifest, and Safe maps a manifest path
 * to a full path under a client root. HttpsFeed and CandidateFeed both return the manifest bytes
 * and write a blob into a target file: the first over HTTPS with redirects refused, the second
 * from a local directory. The records at the end carry progress, results, launches and a journal
 * of per-file changes.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace DormeTia.Update;

public sealed class Policy(IEnumerable<string> paths)
{
    /// <summary>
    /// Comparison ignores case, so entries that differ only in case count as one path.
    /// </summary>
    public HashSet<string> Paths { get; } = new(paths, StringComparer.OrdinalIgnoreCase);
    public static string Relative(string path)
    {
        // Throws instead of returning false. For example, "a/./b" fails on its "." segment,
        // "data/aux.cfg" fails because "aux." matches a reserved device name, and segments ending
        // in a dot or space fail.
        if (string.IsNullOrEmpty(path) || path.Length>240 || path.Contains('\\') || path.StartsWith('/') ||
            path.Any(c=>c<' '||":\\?*<>\"|%".Contains(c)) || path.Split('/').Any(p=>p is ""or"."or".."||p.EndsWith('.')||p.EndsWith(' ')||
            Regex.IsMatch(p,@"^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])($|\.)",RegexOptions.IgnoreCase))) throw new InvalidDataException("Unsafe client path.");
        return path;
    }
    public void Validate(Manifest m)
    {
        // The catalogue gate passes only when CatalogueVersion equals MinimumCatalogueVersion
        // exactly.
        if (m.SchemaVersion!=1||m.Sequence<1||!Version(m.Version)||!Version(m.CatalogueVersion)||m.CatalogueVersion!=m.MinimumCatalogueVersion||
            m.Files is null||m.Files.Length is < 1 or > 20000) throw new InvalidDataException("Invalid manifest or catalogue gate; update required.");
        var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);long total=0;
        foreach(var f in m.Files)
        {
            Relative(f.Path);
            // Each entry must be an approved path that is unique ignoring case and at most 256
            // MiB, with a 64-character lowercase hex hash. Uppercase hex is rejected.
            if(!Paths.Contains(f.Path)||!seen.Add(f.Path)||f.Bytes<0||f.Bytes>268435456||!Regex.IsMatch(f.Sha256,"^[a-f0-9]{64}$"))
                throw new InvalidDataException("Manifest file is outside the approved policy.");
            // checked turns an overflowing sum into an OverflowException instead of letting it
            // wrap.
            total=checked(total+f.Bytes);
        }
        // The total is capped at 4 GiB. Since duplicates were already refused, SetEquals means
        // every approved path appears exactly once, so a partial manifest fails.
        if(total>4294967296||!seen.SetEquals(Paths))throw new InvalidDataException("Manifest must cover the complete approved managed file set.");
    }
    /// <summary>
    /// Accepts 1 to 80 characters, with a letter or digit first.
    /// </summary>
    public static bool Version(string? value)=>value!=null&&Regex.IsMatch(value,"^[A-Za-z0-9][A-Za-z0-9._-]{0,79}$");
    public const int ManifestLimit=8*1024*1024;
    public Manifest Read(byte[] envelope,string publicKey)
    {
        if(envelope.Length>ManifestLimit)throw new InvalidDataException("Manifest too large.");
        var wire=JsonSerializer.Deserialize<Envelope>(envelope)??throw new InvalidDataException("Empty manifest.");
        if(string.IsNullOrEmpty(wire.Payload)||string.IsNullOrEmpty(wire.Signature))throw new InvalidDataException("Incomplete signed manifest.");
        // The signature covers the decoded payload bytes, and only those bytes are deserialized
        // below. Malformed base64 throws FormatException.
        var payload=Convert.FromBase64String(wire.Payload);using var rsa=RSA.Create();rsa.ImportFromPem(publicKey);
        if(!rsa.VerifyData(payload,Convert.FromBase64String(wire.Signature),HashAlgorithmName.SHA256,RSASignaturePadding.Pss))
            throw new InvalidDataException("Manifest signature is invalid. No files changed.");
        var manifest=JsonSerializer.Deserialize<Manifest>(payload)??throw new InvalidDataException("Empty payload.")
            ;Validate(manifest);return manifest;
    }
    /// <summary>
    /// Returns lowercase hex, the same form Validate requires of manifest hashes.
    /// </summary>
    public static string Hash(string file){using var s=File.OpenRead(file);return Convert.ToHexStringLower(SHA256.HashData(s));}
    public static string Safe(string root,string relative)
    {
        // Trimming the separator makes the prefix test below exact. A root of "C:\Game\" becomes
        // "C:\Game", so "C:\GameOld\x" fails because it lacks "C:\Game\".
        Relative(relative);root=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);var cand=Path.GetFullPath(Path.Combine(root,relative.Replace('/',Path.DirectorySeparatorChar)));
        if(!cand.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Path escapes client.");
        // Walks from the candidate up to the volume root, so a link on any existing ancestor,
        // including ancestors above the client root, is rejected.
        for(var p=cand;p!=null;p=Path.GetDirectoryName(p)) if((File.Exists(p)||Directory.Exists(p))&&(File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0) throw new InvalidDataException("Links and junctions are not supported in client paths.");
        return cand;
    }
    /// <summary>
    /// Lowercase hex SHA-256 strings, in the format Hash produces.
    /// </summary>
    public const string InventoryMainHash="004c743e5b6423d810a66e8aec980e021b97d02c7fefc7273b665115a8700be1";
    public const string MainHash="8924b1d17e68f5aba81630ff1a135629c3404c2edd0e412dfe4cb7acd8d553bb";
    public const string WcoinRefillMainHash="712871d585ba20db7311b79344fa44b856970217d4e918ed59063c28218730e1";
    public const string WcoinPetLabelMainHash="01d8665cdf0e6aa85c8898a46fa0b6ebc623955c901f78c313ddac143ca00e2f";
}

public sealed class HttpsFeed:IFeed,IDisposable
{
    readonly HttpClient http;readonly Uri root;
    public static readonly Uri PublicRoot=new("https://updates.example/updates/client/");
    /// <summary>
    /// Automatic redirects are disabled so that Get sees any 3xx response and rejects it.
    /// </summary>
    public HttpsFeed():this(PublicRoot,new HttpClientHandler{AllowAutoRedirect=false}){}
    internal HttpsFeed(Uri root,HttpMessageHandler handler)
    {
        // Requiring a trailing slash makes relative names resolve beneath the root instead of
        // replacing its last segment.
        if(root.Scheme!="https"||!string.IsNullOrEmpty(root.UserInfo)||!string.IsNullOrEmpty(root.Query)||!root.AbsolutePath.EndsWith('/'))
            throw new InvalidDataException("A clean HTTPS feed is required.");
        this.root=root;http=new(handler){Timeout=TimeSpan.FromSeconds(45)};
    }
    async Task<HttpResponseMessage> Get(string path,CancellationToken cancel)
    {
        // Returns once the headers arrive, so callers can stream the body and stop at their size
        // caps.
        var r=await http.GetAsync(new Uri(root,path),HttpCompletionOption.ResponseHeadersRead,cancel);
        if((int)r.StatusCode is >=300 and <400){r.Dispose();throw new InvalidDataException("Feed redirects are not allowed.");}
        // The response is disposed on every throwing path. On success the caller owns it.
        try{r.EnsureSuccessStatusCode();}catch{r.Dispose();throw;}return r;
    }
    /// <summary>
    /// Policy.ManifestLimit is checked per chunk, so an oversized body is never fully buffered.
    /// </summary>
    public async Task<byte[]> Manifest(CancellationToken cancel){using var r=await Get("manifest.json",cancel);using var s=await r.Content.ReadAsStreamAsync(cancel);using var o=new MemoryStream();var b=new byte[65536];int c;while((c=await s.ReadAsync(b,cancel))>0){if(o.Length+c>Policy.ManifestLimit)throw new InvalidDataException("Manifest too large.");await o.WriteAsync(b.AsMemory(0,c),cancel);}return o.ToArray();}
    public async Task Download(ManagedFile file,string target,IProgress<long>? progress,CancellationToken cancel)
    {
        // A Content-Length mismatch fails early. A missing header is allowed, because the running
        // total below enforces the size either way.
        using var r=await Get("files/"+file.Sha256+".bin",cancel);if(r.Content.Headers.ContentLength is {} n&&n!=file.Bytes)throw new InvalidDataException("Download size differs.");
        using var s=await r.Content.ReadAsStreamAsync(cancel);using var o=new FileStream(target,FileMode.Create,FileAccess.Write,FileShare.None);var total=0L;var b=new byte[65536];int c;
        // Progress reports each chunk's byte count, not a running total.
        while((c=await s.ReadAsync(b,cancel))>0){total+=c;if(total>file.Bytes)throw new InvalidDataException("Download exceeded approved size.");await o.WriteAsync(b.AsMemory(0,c),cancel);progress?.Report(c);}
        // Flush(true) forces the written bytes to disk before the method returns.
        if(total!=file.Bytes)throw new EndOfStreamException("Download interrupted.");o.Flush(true);
    }
    public void Dispose()=>http.Dispose();
}
public sealed class CandidateFeed(string directory):IFeed
{
    /// <summary>
    /// Safe applies the same path and link checks to the local directory.
    /// </summary>
    public Task<byte[]> Manifest(CancellationToken cancel)=>File.ReadAllBytesAsync(Policy.Safe(directory,"manifest.json"),cancel);
    public async Task Download(ManagedFile file,string target,IProgress<long>? progress,CancellationToken cancel)
    {
        // Progress is reported once, with the manifest's declared size, after the copy completes.
        var src=Policy.Safe(directory,"files/"+file.Sha256+".bin");using var i=File.OpenRead(src);using var o=new FileStream(target,FileMode.Create,FileAccess.Write,FileShare.None);await i.CopyToAsync(o,cancel);o.Flush(true);progress?.Report(file.Bytes);
    }
}
public sealed record UpdateProgress(string Message,int Percent);
public sealed record Result(Manifest Manifest,int ChangedFiles,long DownloadBytes);
public sealed record LaunchResult(Result Update,Process Process);
/// <summary>
/// Holds one path's state: whether the file existed, plus its hash before and after the change.
/// </summary>
sealed record Change(string Path,bool Existed,string OriginalHash,string NewHash);
sealed record Journal(Change[] Changes);
