/*
 * Sources for the signed manifest bytes, per-file downloads with byte progress, and a whole-client
 * archive download.
 */
namespace DormeTia.Update;

public interface IFeed
{
    Task<byte[]> Manifest(CancellationToken cancel);
    Task Download(ManagedFile file, string target, IProgress<long> progress, CancellationToken cancel);
}

public interface IClientArchive
{
    Task Download(string target, IProgress<long>? progress, CancellationToken cancel);
}
