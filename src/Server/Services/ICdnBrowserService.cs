namespace Server.Services;

/// <summary>
/// Browses and edits the S3 bucket that the CDN serves.
/// </summary>
public interface ICdnBrowserService
{
    bool IsConfigured { get; }
    Task<List<CdnFile>> ListFilesAsync(string prefix, int maxKeys = 100, string? continuationToken = null);
    Task<bool> UploadFileAsync(string key, Stream stream, string contentType);
    Task<bool> DeleteFileAsync(string key);
}
