/*
 * Exercises the admin asset pages end to end. A collection fixture runs a storage script on a free
 * port, points its own server at that port through environment variables, and logs in one admin
 * that every test shares. Each test uploads a uniquely named file through the multipart form and
 * may register it as a tracked asset. It then checks the browse, edit and tracked tabs, the
 * client_assets rows and the game client's manifest. Tests share one server and one bucket, so
 * random file names keep them apart instead of cleanup.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Server.Tests;

/// <summary>A server of its own against the S3 stand-in (stubs/s3-standin.sh, moto on a free port).</summary>
public sealed class AssetsFixture : IAsyncLifetime
{
    /// <summary>
    /// A ServerFixture owned by this fixture rather than the "server" collection's, so
    /// ExtraEnvironment can be filled before it starts.
    /// </summary>
    public ServerFixture Server { get; } = new();
    public AdminClient Admin { get; private set; } = null!;
    /// <summary>
    /// Picked once at construction, so the script, the endpoint variable and the CDN base URL all
    /// use the same port.
    /// </summary>
    public int S3Port { get; } = ServerFixture.FreePort();
    /// <summary>
    /// The script writes the id of the process it leaves running into this file, and DisposeAsync
    /// reads it back to kill that process; the same path plus ".log" takes the script's log.
    /// </summary>
    private readonly string _pidFile = Path.GetTempFileName();

    /// <summary>
    /// The order is required: storage must be running and ExtraEnvironment filled before
    /// Server.InitializeAsync, and the admin login needs the started server.
    /// </summary>
    public async Task InitializeAsync()
    {
        // Walks up from the test binary folder to the first ancestor holding
        // src/Server/Server.csproj, so the relative script path resolves from the repository root;
        // with no match, Parent becomes null and the loop throws.
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "src", "Server", "Server.csproj"))) root = root.Parent!;
        var psi = new ProcessStartInfo("bash", "stubs/s3-standin.sh") { WorkingDirectory = root.FullName, UseShellExecute = false };
        psi.Environment["S3_PORT"] = S3Port.ToString();
        psi.Environment["S3_PID_FILE"] = _pidFile;
        psi.Environment["S3_LOG"] = _pidFile + ".log";
        // Waits only for the script to exit; the storage process it starts keeps running and is
        // known only through the pid file.
        using (var p = Process.Start(psi)!) await p.WaitForExitAsync();
        Server.ExtraEnvironment["MINIO_ENDPOINT"] = $"127.0.0.1:{S3Port}";
        // The chained assignment gives the access key and the secret key the same value.
        Server.ExtraEnvironment["MINIO_ACCESS_KEY"] = Server.ExtraEnvironment["MINIO_SECRET_KEY"] = "testing";
        Server.ExtraEnvironment["MINIO_USE_SSL"] = "false";
        Server.ExtraEnvironment["MINIO_BUCKET"] = "downloads";
        // The CDN base is the storage endpoint itself, so cdnBaseUrl plus a key fetches the
        // uploaded bytes directly, as the manifest test relies on.
        Server.ExtraEnvironment["CDN_BASE_URL"] = $"http://127.0.0.1:{S3Port}";
        await Server.InitializeAsync();
        Admin = await AdminClient.LoginAsync(Server);
    }

    /// <summary>
    /// Tears down in reverse order of setup: admin client, then server, then the storage process.
    /// </summary>
    public async Task DisposeAsync()
    {
        // Null-conditional because InitializeAsync may have failed before Admin was assigned.
        Admin?.Dispose();
        await Server.DisposeAsync();
        // An empty or unparsable pid file skips the kill; ArgumentException from GetProcessById
        // means the process is already gone.
        if (int.TryParse(File.ReadAllText(_pidFile).Trim(), out var pid))
            try { Process.GetProcessById(pid).Kill(); } catch (ArgumentException) { }
        File.Delete(_pidFile);
        File.Delete(_pidFile + ".log");
    }
}

// Runs on its own (not alongside the "server" collection), since each ServerFixture flushes TEST_REDIS_DB at start.
[CollectionDefinition("assets", DisableParallelization = true)]
public sealed class AssetsCollection : ICollectionFixture<AssetsFixture> { }

[Collection("assets")]
public class AdminAssetsTests
{
    private readonly AssetsFixture _a;
    private ServerFixture F => _a.Server;
    private AdminClient Admin => _a.Admin;
    public AdminAssetsTests(AssetsFixture a) => _a = a;

    /// <summary>
    /// Builds a name of the form "icon &lt;8 hex&gt;.png" with contents derived from it, so every
    /// call gives a distinct key and byte array. It fetches the assets page first for a fresh
    /// antiforgery token. The returned key is folder plus the name with spaces turned to
    /// underscores: "icon 1a2b3c4d.png" in "textures/items/" gives
    /// "textures/items/icon_1a2b3c4d.png". The folder needs its trailing slash for that
    /// concatenation to form a path.
    /// </summary>
    private async Task<(string key, byte[] data)> UploadAsync(string folder = "textures/items/")
    {
        var name = "icon " + Guid.NewGuid().ToString("N")[..8] + ".png";
        var data = Encoding.UTF8.GetBytes("png-bytes-" + name);
        var token = AdminClient.AntiforgeryToken(await Admin.GetStringAsync("/admin/assets"));
        var file = new ByteArrayContent(data);
        file.Headers.ContentType = new("image/png");
        var form = new MultipartFormDataContent { { new StringContent(token!), "__RequestVerificationToken" }, { new StringContent(folder), "uploadPath" }, { file, "file", name } };
        var res = await Admin.Http.PostAsync("/admin/assets?handler=UploadFile", form);
        // A redirect is the only success signal; the returned key assumes the server applied the
        // same underscore rule.
        Assert.Equal(HttpStatusCode.Redirect, res.StatusCode);
        return (folder + name.Replace(" ", "_"), data);
    }

    /// <summary>
    /// The handler text is appended unescaped, so a caller can add extra query parameters, as
    /// "RefreshCache&amp;tab=tracked" does. ToDictionary throws on a repeated field name.
    /// </summary>
    private Task<HttpResponseMessage> PostAsync(string handler, params (string k, string v)[] fields) =>
        Admin.PostFormAsync("/admin/assets?handler=" + handler, fields.ToDictionary(x => x.k, x => x.v));

    private async Task<(string key, byte[] data, int id)> UploadAndRegisterAsync()
    {
        var (key, data) = await UploadAsync();
        // Registers only path, type and size, so any hash stored for the row comes from the
        // server, not the form.
        var res = await PostAsync("RegisterAsset", ("filePath", key), ("assetType", "Texture"), ("fileSize", data.Length.ToString()));
        Assert.Equal(HttpStatusCode.Redirect, res.StatusCode);
        // Finds the new row by its exact FilePath, which is the key UploadAsync returned.
        var id = Convert.ToInt32(await F.ScalarAsync("SELECT Id FROM client_assets WHERE FilePath=@p", ("@p", key)));
        return (key, data, id);
    }

    [Fact]
    public async Task UploadedFileIsListedInItsFolder()
    {
        var (key, data) = await UploadAsync();
        // The prefix here has no trailing slash; DeleteTrackedAssetRemovesOnlyTheRow browses the
        // same folder with one.
        var html = await Admin.GetStringAsync("/admin/assets?tab=browse&prefix=textures/items");
        Assert.Contains("Uploaded: " + key, html);
        Assert.Contains($"name=\"filePath\" value=\"{key}\"", html);
        Assert.Contains($"name=\"fileSize\" value=\"{data.Length}\"", html);
        // The root browse view must list the top-level folder the upload created.
        Assert.Contains("textures/", await Admin.GetStringAsync("/admin/assets?tab=browse"));
    }

    [Fact]
    public async Task RegisteredFileHasItsRealHashAndSizeAndIsInTheManifest()
    {
        var (key, data, id) = await UploadAndRegisterAsync();
        // Lowercase hex MD5 of the uploaded bytes, compared as a string with the stored FileHash
        // and the manifest entry.
        var hash = Convert.ToHexString(MD5.HashData(data)).ToLower();
        Assert.Equal(hash, await F.ScalarAsync("SELECT FileHash FROM client_assets WHERE Id=@id", ("@id", id)));
        Assert.Equal((long)data.Length, Convert.ToInt64(await F.ScalarAsync("SELECT FileSize FROM client_assets WHERE Id=@id", ("@id", id))));

        await using var game = await GameClient.ConnectAsync(F);
        var manifest = await game.RequestAsync(320, new { }, 321);
        var asset = manifest.GetProperty("assets").EnumerateArray().Single(a => a.GetProperty("filePath").GetString() == key);
        Assert.Equal(hash, asset.GetProperty("fileHash").GetString());
        Assert.Equal(data.Length, asset.GetProperty("fileSize").GetInt64());
        Assert.Equal(key, asset.GetProperty("cdnPath").GetString());
        using var http = new HttpClient();
        // Joins the manifest's cdnBaseUrl and the key, which points at the fixture's storage port,
        // and requires byte-for-byte equality with the upload.
        Assert.Equal(data, await http.GetByteArrayAsync(manifest.GetProperty("cdnBaseUrl").GetString() + key));
    }

    [Fact]
    public async Task RegisteringTheSamePathAgainIsRejected()
    {
        var (key, _, _) = await UploadAndRegisterAsync();
        // The same key padded with a leading space and slash and written with backslashes must
        // still count as a duplicate, so the server normalises paths before checking; the row
        // count stays at one.
        var res = await PostAsync("RegisterAsset", ("filePath", " /" + key.Replace("/", "\\")), ("assetType", "Scene"), ("fileSize", "1"));
        Assert.Equal(HttpStatusCode.Redirect, res.StatusCode);
        Assert.Contains("Asset already tracked.", await Admin.GetStringAsync(res.Headers.Location!.OriginalString));
        Assert.Equal(1L, Convert.ToInt64(await F.ScalarAsync("SELECT COUNT(*) FROM client_assets WHERE FilePath=@p", ("@p", key))));
    }

    [Fact]
    public async Task UpdateChangesTheTrackedAsset()
    {
        var (key, _, id) = await UploadAndRegisterAsync();
        var res = await PostAsync("UpdateAsset", ("assetId", id.ToString()), ("assetType", "Script"), ("version", "3"), ("fileHash", "abc"),
            ("fileSize", "7"), ("minClientVersion", ""), ("isRequired", "true"), ("isEnabled", "false"));
        Assert.Equal(HttpStatusCode.Redirect, res.StatusCode);
        Assert.Contains("Asset updated.", await Admin.GetStringAsync(res.Headers.Location!.OriginalString));
        // CONCAT_WS packs seven columns into one string, and IFNULL makes a NULL MinClientVersion
        // show up as the text "null".
        var row = await F.ScalarAsync("SELECT CONCAT_WS('|', AssetType, Version, FileHash, FileSize, IFNULL(MinClientVersion,'null'), IsRequired, IsEnabled) FROM client_assets WHERE Id=@id", ("@id", id));
        // The expected values: Script is stored as 2, the empty minClientVersion as NULL, and the
        // booleans as 1 and 0.
        Assert.Equal("2|3|abc|7|null|1|0", row);
        Assert.Contains("value=\"abc\"", await Admin.GetStringAsync("/admin/assets?tab=edit&path=" + Uri.EscapeDataString(key)));
    }

    [Fact]
    public async Task DeleteTrackedAssetRemovesOnlyTheRow()
    {
        var (key, _, id) = await UploadAndRegisterAsync();
        Assert.Contains(key, await Admin.GetStringAsync("/admin/assets?tab=tracked"));
        var res = await PostAsync("DeleteAsset", ("assetId", id.ToString()));
        Assert.Equal("/admin/assets?tab=tracked", res.Headers.Location!.OriginalString);
        Assert.Equal(0L, Convert.ToInt64(await F.ScalarAsync("SELECT COUNT(*) FROM client_assets WHERE Id=@id", ("@id", id))));
        // Only the tracking row is gone; the file is still in storage and is again offered with
        // its register form.
        Assert.Contains($"name=\"filePath\" value=\"{key}\"", await Admin.GetStringAsync("/admin/assets?tab=browse&prefix=textures/items/"));
    }

    [Fact]
    public async Task DeleteStoredFileRemovesItAndItsTracking()
    {
        var (key, _, id) = await UploadAndRegisterAsync();
        // returnPrefix picks the browse folder that the redirect goes back to.
        var res = await PostAsync("DeleteCdnFile", ("filePath", key), ("returnPrefix", "textures/items/"));
        var html = await Admin.GetStringAsync(res.Headers.Location!.OriginalString);
        Assert.Contains("Deleted from CDN and removed tracking: " + key, html);
        // No value attribute on the returned page may hold the key, so the file has left the
        // listing.
        Assert.DoesNotContain($"value=\"{key}\"", html);
        Assert.Equal(0L, Convert.ToInt64(await F.ScalarAsync("SELECT COUNT(*) FROM client_assets WHERE Id=@id", ("@id", id))));
    }

    [Fact]
    public async Task RefreshCacheReturnsToTheTabWithItsMessage()
    {
        // Posts no fields; the tab travels in the query string and must survive into the redirect.
        var res = await PostAsync("RefreshCache&tab=tracked");
        Assert.Equal("/admin/assets?tab=tracked", res.Headers.Location!.OriginalString);
        Assert.Contains("Asset manifest will be refreshed on next client request.", await Admin.GetStringAsync(res.Headers.Location.OriginalString));
    }
}
