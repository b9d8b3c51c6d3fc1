// Stand-in for the publisher's update server, which can't be had here. It publishes a client folder as a release signed with
// the stand-in publisher key (publisher-key.pem) and serves it, and optionally a client archive, on https://127.0.0.1:443.
// Kestrel takes its certificate from the environment (Kestrel__Certificates__Default__Path and __KeyPath).
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using DormeTia.Update;

var publishOnly = args.Contains("--publish-only"); args = [.. args.Where(a => a != "--publish-only")];
if (args.Length is < 3 or > 4) { Console.Error.WriteLine("usage: UpdateServer <client-folder> <sequence> <output-folder> [archive] [--publish-only]"); return 2; }
var (client, sequence, output) = (Path.GetFullPath(args[0]), long.Parse(args[1]), Path.GetFullPath(args[2]));
var archive = args.Length > 3 ? Path.GetFullPath(args[3]) : null;

// files/<sha256>.bin for each file, and manifest.json: the Envelope of the signed JSON of the Manifest.
Directory.CreateDirectory(Path.Combine(output, "files"));
var files = Directory.EnumerateFiles(client, "*", SearchOption.AllDirectories).Select(file =>
{
    var sha = Policy.Hash(file); File.Copy(file, Path.Combine(output, "files", sha + ".bin"), true);
    return new ManagedFile(Path.GetRelativePath(client, file).Replace(Path.DirectorySeparatorChar, '/'), new FileInfo(file).Length, sha);
}).OrderBy(f => f.Path, StringComparer.Ordinal).ToArray();
var payload = JsonSerializer.SerializeToUtf8Bytes(new Manifest(1, sequence, $"1.0.{sequence}", $"{sequence}", $"{sequence}", files));
using var key = RSA.Create(); key.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "publisher-key.pem")));
var signature = key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
File.WriteAllBytes(Path.Combine(output, "manifest.json"), JsonSerializer.SerializeToUtf8Bytes(new Envelope(Convert.ToBase64String(payload), Convert.ToBase64String(signature))));
Console.WriteLine($"Published {files.Length} files as sequence {sequence} into {output}");
if (publishOnly) return 0;

var builder = WebApplication.CreateBuilder();
builder.WebHost.UseUrls("https://127.0.0.1:443");
var app = builder.Build();
app.MapGet("/updates/client/manifest.json", () => Results.File(Path.Combine(output, "manifest.json"), "application/json"));
app.MapGet("/updates/client/files/{name}", (string name) => Regex.IsMatch(name, "^[a-f0-9]{64}\\.bin$") && File.Exists(Path.Combine(output, "files", name))
    ? Results.File(Path.Combine(output, "files", name), "application/octet-stream") : Results.NotFound());
if (archive is not null) app.MapGet("/downloads/client/bootstrap-0.1.7", () => Results.File(archive, "application/octet-stream"));
app.Run();
return 0;
