/*
 * Builds throwaway temp folders for the updater tests. The client folder holds Main.exe and an old
 * Data/a.bin. The release folder is filled by Publish the way a feed serves it: files named by the
 * lowercase SHA-256 hex of their content, plus a manifest.json envelope. That envelope holds the
 * Base64 JSON manifest and an RSA-PSS SHA-256 signature over those exact bytes. Updater joins the
 * shared three-path Policy, the fixture's public key and a CandidateFeed over the release folder,
 * with a flag for whether the game is running. Handler answers every HTTP request with one fixed
 * status and body.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace DormeTia.Update.Tests;

/// <summary>A client folder and a candidate release folder in temp, with a signing key of the test's own.</summary>
sealed class Fixture : IDisposable
{
    /// <summary>
    /// Each fixture gets two unique temp folders and its own new key pair.
    /// </summary>
    public readonly string Root = Temp(), Release = Temp(); public readonly RSA Signer = RSA.Create(2048);
    public static readonly Policy Policy = new(["Main.exe", "Data/a.bin", "Data/b.bin"]);
    /// <summary>
    /// The client starts one step behind a release: Main.exe matches, a.bin differs and b.bin is
    /// absent, so the first Publish changes two files.
    /// </summary>
    public Fixture() { Directory.CreateDirectory(Path.Combine(Root, "Data")); Write(Root, "Main.exe", "game"); Write(Root, "Data/a.bin", "old"); }
    public static string Temp() { var d = Path.Combine(Path.GetTempPath(), "dormetia-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }
    public static void Write(string dir, string path, string text) { var p = Path.Combine(dir, path); Directory.CreateDirectory(Path.GetDirectoryName(p)!); File.WriteAllText(p, text); }
    public string Read(string path) => File.ReadAllText(Path.Combine(Root, path));
    public string Key => Signer.ExportSubjectPublicKeyInfoPem();
    /// <summary>
    /// The lambda captures running, so passing true makes the updater see the game as running.
    /// </summary>
    public Updater Updater(bool running = false) => new(Policy, Key, new CandidateFeed(Release), () => running);
    /// <summary>Publishes the files as a release: files/&lt;sha256&gt;.bin and manifest.json signed by <paramref name="signer"/>.</summary>
    public Manifest Publish(long sequence, RSA? signer = null, string a = "new", string b = "added")
    {
        var files = new[] { ("Main.exe", "game"), ("Data/a.bin", a), ("Data/b.bin", b) }.Select(f =>
        {
            var bytes = Encoding.UTF8.GetBytes(f.Item2); var sha = Convert.ToHexStringLower(SHA256.HashData(bytes));
            Directory.CreateDirectory(Path.Combine(Release, "files")); File.WriteAllBytes(Path.Combine(Release, "files", sha + ".bin"), bytes);
            return new ManagedFile(f.Item1, bytes.Length, sha);
        }).ToArray();
        // Sequence 2 gives version "1.0.2". The signature is made over payload, and those same
        // bytes are Base64-wrapped in the envelope.
        var manifest = new Manifest(1, sequence, $"1.0.{sequence}", "1", "1", files); var payload = JsonSerializer.SerializeToUtf8Bytes(manifest);
        // Passing another key produces a release whose signature does not match Key.
        var signature = (signer ?? Signer).SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        File.WriteAllBytes(Path.Combine(Release, "manifest.json"), JsonSerializer.SerializeToUtf8Bytes(new Envelope(Convert.ToBase64String(payload), Convert.ToBase64String(signature))));
        return manifest;
    }
    /// <summary>
    /// Both folders are deleted recursively, along with anything the updater wrote into them.
    /// </summary>
    public void Dispose() { foreach (var d in new[] { Root, Release }) Directory.Delete(d, true); Signer.Dispose(); }
}

sealed class Handler(HttpStatusCode status, string body, long? length = null) : HttpMessageHandler
{
    /// <summary>
    /// Keeps the last response so a test can check afterwards whether its content was disposed.
    /// </summary>
    public HttpResponseMessage? Response;
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
    {
        // When given, length overrides the Content-Length header, so a response can claim a size
        // other than the real body size.
        var content = new ByteArrayContent(Encoding.UTF8.GetBytes(body)); if (length is { } n) content.Headers.ContentLength = n;
        return Task.FromResult(Response = new HttpResponseMessage(status) { Content = content, RequestMessage = request });
    }
}
