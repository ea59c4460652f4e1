/*
 * Lists, uploads and deletes objects in a single MinIO bucket for a CDN browser. The constructor
 * reads the endpoint, keys, bucket and SSL settings, with an environment variable taking
 * precedence over the matching configuration entry. It builds a client only when the endpoint and
 * both keys are non-empty. Each operation returns an empty list or false, instead of throwing,
 * when that client is missing or the call fails. Listings mark folders by a trailing slash in
 * their key.
 */
namespace Server.Services;

using Minio;
using Minio.DataModel.Args;

/// <summary>
/// Configuration for MinIO connection.
/// </summary>
public class MinioConfig
{
    public string Endpoint { get; set; } = "";
    public string AccessKey { get; set; } = "";
    public string SecretKey { get; set; } = "";
    public string BucketName { get; set; } = "downloads";  // Default "downloads" bucket for CDN files
    public bool UseSSL { get; set; } = true;
}

/// <summary>
/// Represents a file or folder in the CDN.
/// </summary>
public class CdnFile
{
    /// <summary>
    /// Key is the full object path as listed, with a trailing slash for folders; Name is only its
    /// last segment, and IsDirectory is set from that slash.
    /// </summary>
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    public long Size { get; set; }
    public DateTime LastModified { get; set; }
    public bool IsDirectory { get; set; }
}

/// <summary>
/// Service for browsing MinIO/CDN files.
/// </summary>
public class MinioCdnBrowserService : ICdnBrowserService
{
    /// <summary>
    /// This is null whenever configuration was incomplete or building the client threw; the methods
    /// test this field, not IsConfigured.
    /// </summary>
    private readonly IMinioClient? _client;
    private readonly string _bucketName;
    private readonly ILogger<MinioCdnBrowserService> _logger;
    private readonly bool _isConfigured;

    public bool IsConfigured => _isConfigured;

    public MinioCdnBrowserService(IConfiguration configuration, ILogger<MinioCdnBrowserService> logger)
    {
        _logger = logger;

        // Try environment variables first, then configuration
        var endpoint = Environment.GetEnvironmentVariable("MINIO_ENDPOINT")
            ?? configuration["MinIO:Endpoint"] ?? "";
        var accessKey = Environment.GetEnvironmentVariable("MINIO_ACCESS_KEY")
            ?? configuration["MinIO:AccessKey"] ?? "";
        var secretKey = Environment.GetEnvironmentVariable("MINIO_SECRET_KEY")
            ?? configuration["MinIO:SecretKey"] ?? "";
        _bucketName = Environment.GetEnvironmentVariable("MINIO_BUCKET")
            ?? configuration["MinIO:BucketName"] ?? "downloads";  // Default to downloads bucket
        // Both sources must allow SSL. The environment variable turns it off only when it reads
        // 'false' in any letter case, and a configured UseSSL of false also turns it off; for
        // example, MINIO_USE_SSL=0 with no config entry leaves SSL on.
        var useSSL = Environment.GetEnvironmentVariable("MINIO_USE_SSL")?.ToLower() != "false"
            && (configuration.GetValue<bool?>("MinIO:UseSSL") ?? true);

        // Check if MinIO is configured
        _isConfigured = !string.IsNullOrEmpty(endpoint)
            && !string.IsNullOrEmpty(accessKey)
            && !string.IsNullOrEmpty(secretKey);

        if (_isConfigured)
        {
            try
            {
                _client = new MinioClient()
                    .WithEndpoint(endpoint)
                    .WithCredentials(accessKey, secretKey)
                    .WithSSL(useSSL)
                    .Build();
                _logger.LogInformation("MinIO client initialized for endpoint: {Endpoint}, bucket: {Bucket}", endpoint, _bucketName);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to initialize MinIO client");
                // Resetting this leaves IsConfigured false and _client null, so every method takes
                // its not-initialized branch.
                _isConfigured = false;
            }
        }
        else
        {
            _logger.LogWarning("MinIO not configured - CDN browsing disabled. Set MINIO_ENDPOINT, MINIO_ACCESS_KEY, MINIO_SECRET_KEY environment variables or MinIO section in appsettings.");
        }
    }

    public async Task<List<CdnFile>> ListFilesAsync(string prefix, int maxKeys = 100, string? continuationToken = null)
    {
        var files = new List<CdnFile>();

        if (_client == null)
        {
            _logger.LogWarning("MinIO client not initialized");
            return files;
        }

        try
        {
            // Ensure prefix ends with / for folder listing
            if (!string.IsNullOrEmpty(prefix) && !prefix.EndsWith("/"))
                prefix += "/";

            // The appended slash turns 'images' into 'images/', so only objects inside that folder
            // match and siblings such as 'images2' do not; an empty prefix lists the bucket root.
            var listArgs = new ListObjectsArgs()
                .WithBucket(_bucketName)
                .WithPrefix(prefix)
                .WithRecursive(false); // Don't list subdirectories recursively

            // The code treats keys ending in '/' as the subfolder entries that a non-recursive
            // listing returns in place of deeper objects.
            var items = _client.ListObjectsEnumAsync(listArgs);

            await foreach (var item in items)
            {
                // With the default of 100, the 101st item and every item after it are left out.
                if (files.Count >= maxKeys)
                    break;

                bool isDir = item.Key.EndsWith("/");
                files.Add(new CdnFile
                {
                    Key = item.Key,
                    Name = isDir ? item.Key.TrimEnd('/').Split('/').Last() : Path.GetFileName(item.Key),
                    Size = (long)item.Size,
                    LastModified = item.LastModifiedDateTime ?? DateTime.MinValue,
                    IsDirectory = isDir
                });
            }

            _logger.LogDebug("Listed {Count} files from prefix: {Prefix}", files.Count, prefix);
        }
        catch (Exception ex)
        {
            // Entries collected before the exception are still returned, so a failure part-way
            // through yields a partial list.
            _logger.LogError(ex, "Error listing files from MinIO prefix: {Prefix}", prefix);
        }

        return files;
    }

    public async Task<List<string>> ListPrefixesAsync(string prefix)
    {
        var prefixes = new List<string>();

        if (_client == null)
            return prefixes;

        try
        {
            if (!string.IsNullOrEmpty(prefix) && !prefix.EndsWith("/"))
                prefix += "/";

            var listArgs = new ListObjectsArgs()
                .WithBucket(_bucketName)
                .WithPrefix(prefix)
                .WithRecursive(false);

            var items = _client.ListObjectsEnumAsync(listArgs);

            await foreach (var item in items)
            {
                // Folders end with /
                if (item.Key.EndsWith("/"))
                {
                    // Adds the full key, trailing slash included, and unlike ListFilesAsync
                    // applies no count limit.
                    prefixes.Add(item.Key);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error listing prefixes from MinIO: {Prefix}", prefix);
        }

        return prefixes;
    }

    /// <summary>
    /// Upload a file to MinIO.
    /// </summary>
    public async Task<bool> UploadFileAsync(string key, Stream stream, string contentType)
    {
        if (_client == null)
        {
            _logger.LogWarning("MinIO client not initialized");
            return false;
        }

        try
        {
            var putArgs = new PutObjectArgs()
                .WithBucket(_bucketName)
                .WithObject(key)
                .WithStreamData(stream)
                .WithObjectSize(stream.Length)
                .WithContentType(contentType);

            await _client.PutObjectAsync(putArgs);
            _logger.LogInformation("Uploaded file to MinIO: {Key}", key);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error uploading file to MinIO: {Key}", key);
            return false;
        }
    }

    /// <summary>
    /// Delete a file from MinIO.
    /// </summary>
    public async Task<bool> DeleteFileAsync(string key)
    {
        if (_client == null)
        {
            _logger.LogWarning("MinIO client not initialized");
            return false;
        }

        try
        {
            var removeArgs = new RemoveObjectArgs()
                .WithBucket(_bucketName)
                .WithObject(key);

            await _client.RemoveObjectAsync(removeArgs);
            _logger.LogInformation("Deleted file from MinIO: {Key}", key);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting file from MinIO: {Key}", key);
            return false;
        }
    }
}
