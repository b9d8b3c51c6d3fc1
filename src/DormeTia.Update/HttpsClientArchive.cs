/*
 * Streams the client archive over HTTPS into a newly created file and reports each chunk's byte
 * count. It refuses redirects, a Content-Length other than ClientInstaller.ArchiveBytes, and a
 * body longer or shorter than that.
 */
namespace DormeTia.Update;

public sealed class HttpsClientArchive : IClientArchive, IDisposable
{
    public static readonly Uri PublicUrl =
        new("https://updates.example/downloads/client/bootstrap-0.1.7");
    private readonly HttpClient http;

    /// <summary>
    /// With redirects disabled in the handler, a 3xx response reaches Download, which rejects it
    /// instead of following it.
    /// </summary>
    public HttpsClientArchive() : this(new HttpClientHandler { AllowAutoRedirect = false }) { }
    internal HttpsClientArchive(HttpMessageHandler handler)
    { http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan }; }

    public async Task Download(string target, IProgress<long> progress, CancellationToken cancel)
    {
        using CancellationTokenSource timeout =
            CancellationTokenSource.CreateLinkedTokenSource(cancel);
        // The linked source cancels on the caller's token or after 45 seconds; this first limit
        // covers waiting for the response headers.
        timeout.CancelAfter(TimeSpan.FromSeconds(45));
        using HttpResponseMessage response = await http.GetAsync(
            PublicUrl, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        var code = (int)response.StatusCode;
        if (code is >= 300 and < 400)
            throw new InvalidDataException("Client download redirects are refused.");
        response.EnsureSuccessStatusCode();
        if (response.Content.Headers.ContentLength is { } received &&
                received != ClientInstaller.ArchiveBytes)
            throw new InvalidDataException("Client download size differs.");
        await using Stream input = await response.Content.ReadAsStreamAsync(timeout.Token);
        await using FileStream output = new(target, FileMode.CreateNew,
                                      FileAccess.Write, FileShare.None);
        byte[] buffer = new byte[64 << 10];
        long total = 0;
        for (; ; )
        {
            // Re-arming before each read makes 45 seconds the limit on a single stalled read, not
            // on the whole transfer.
            timeout.CancelAfter(TimeSpan.FromSeconds(45));
            int n = await input.ReadAsync(buffer, timeout.Token);
            if (n == 0) break;
            total += n;
            if (total > ClientInstaller.ArchiveBytes)
                throw new InvalidDataException("Client archive exceeds approved size.");
            // Writes use only the caller's token, so the timeout limits network reads but not disk
            // writes.
            await output.WriteAsync(buffer.AsMemory(0, n), cancel);
            progress?.Report(n);
        }
        if (total != ClientInstaller.ArchiveBytes)
            throw new EndOfStreamException("Client download interrupted. Retry Install Client.");
        // Flush(true) pushes the data to disk before the installer measures and hashes the file.
        output.Flush(true);
    }
    public void Dispose() => http.Dispose();
}
