/*
 * Runs the admin asset page, which joins a CDN file browser to the ClientAssets table that records
 * which files clients should fetch. GET loads the counters and set of tracked paths, then fills
 * one tab, chosen by the query string: edit, browse (lists the CDN under a prefix, filters and
 * pages in memory) or tracked (database query paged on the server). POST handlers register, update
 * or delete asset rows and upload or delete CDN files. Each handler reports through the TempData
 * Message and IsError pair and then redirects back with query values that restore the tab and
 * position.
 */
using DataServer.Data;
using DataServer.Data.Entities;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace Server.Services.Admin.Pages.Assets;

public class IndexModel : AdminPageModel
{
    private readonly GameDbContext _db;
    /// <summary>
    /// Supplies the listing, upload and delete calls and the IsConfigured flag that gates the
    /// browse tab.
    /// </summary>
    private readonly ICdnBrowserService _cdnService;
    /// <summary>
    /// May be null, since the constructor parameter defaults to null; ComputeFileHashAsync then
    /// always takes its fallback hash.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory;

    [FromQuery(Name = "tab")]
    public string Tab { get; set; } = "browse";
    [FromQuery(Name = "bpage")]
    public int BrowsePage { get; set; } = 1;
    public int BrowsePageSize { get; set; } = 100;
    public List<CdnFile> AllFiles { get; set; } = new();
    public List<string> Subfolders { get; set; } = new();
    /// <summary>
    /// Rounds up, so 250 files give 3 pages and an empty listing gives 0.
    /// </summary>
    public int BrowseTotalPages => (int)Math.Ceiling((double)FilteredFileCount / BrowsePageSize);
    public List<string> AvailableFolders { get; set; } = new()
    {
        "textures/items/", "textures/mobs/", "textures/objects/", "textures/spells/", "textures/ui/",
        "scenes/mobs/"
    };

    [FromQuery(Name = "tpage")]
    public int TrackedPage { get; set; } = 1;
    public List<ClientAsset> Assets { get; set; } = new();
    public int FilteredFileCount => AllFiles.Count;
    /// <summary>
    /// Slices the in-memory list: page 3 of 100 skips 200 and takes the rest, and a page past the
    /// end yields an empty list.
    /// </summary>
    public List<CdnFile> Files => AllFiles.Skip((BrowsePage - 1) * BrowsePageSize).Take(BrowsePageSize).ToList();
    /// <summary>
    /// Holds every registered FilePath so a listed CDN key can be checked for tracking with a set
    /// lookup.
    /// </summary>
    public HashSet<string> TrackedPaths { get; set; } = new();
    public int PageSize { get; set; } = 50;
    public string CdnBaseUrl { get; set; } = "https://assets.cdn-host.example";
    public bool CdnConfigured => _cdnService.IsConfigured;

    public IndexModel(GameDbContext db, ICdnBrowserService cdnService, IHttpClientFactory httpClientFactory = null!)
    {
        _db = db;
        _cdnService = cdnService;
        _httpClientFactory = httpClientFactory!;
        // Read here, not only on GET, so the hash download of RegisterAsset uses it as well.
        var cdnUrl = Environment.GetEnvironmentVariable("CDN_BASE_URL");
        if (!string.IsNullOrEmpty(cdnUrl))
        {
            CdnBaseUrl = cdnUrl;
        }
    }

    [FromQuery(Name = "prefix")]
    public string? Prefix { get; set; }
    [FromQuery(Name = "filter")]
    public string? Filter { get; set; }
    [FromQuery(Name = "search")]
    public string? Search { get; set; }
    [FromQuery(Name = "type")]
    public ClientAssetType? AssetTypeFilter { get; set; }
    public int TrackedTotalPages { get; set; }

    public string GetBrowsePageUrl(int page)
    {
        var parts = new List<string>
        {
            "tab=browse",
            $"bpage={page}"
        };
        if (!string.IsNullOrEmpty(Prefix))
            parts.Add("prefix=" + Uri.EscapeDataString(Prefix));
        if (!string.IsNullOrEmpty(Filter))
            parts.Add("filter=" + Uri.EscapeDataString(Filter));
        // With page 2 and prefix "textures/ui/" this yields
        // "/admin/assets?tab=browse&bpage=2&prefix=textures%2Fui%2F"; an empty prefix or filter is
        // left out.
        return "/admin/assets?" + string.Join("&", parts);
    }

    public string GetTrackedPageUrl(int page)
    {
        var parts = new List<string>
        {
            "tab=tracked",
            $"tpage={page}"
        };
        if (!string.IsNullOrEmpty(Search))
            parts.Add("search=" + Uri.EscapeDataString(Search));
        if (AssetTypeFilter.HasValue)
            parts.Add($"type={AssetTypeFilter}");
        return "/admin/assets?" + string.Join("&", parts);
    }

    [FromQuery(Name = "path")]
    public string? EditPath { get; set; }
    public ClientAsset? EditingAsset { get; set; }

    public int TrackedCount { get; set; }
    public int TextureCount { get; set; }
    public int SceneCount { get; set; }
    public int ScriptCount { get; set; }
    /// <summary>
    /// TempData keeps these two values across the redirect that each POST handler returns.
    /// </summary>
    [TempData]
    public string? Message { get; set; }
    [TempData]
    public bool IsError { get; set; }

    public async Task OnGetAsync()
    {
        // Four separate count queries, run whatever the tab is, so the summary numbers appear on
        // every tab.
        TrackedCount = await _db.ClientAssets.CountAsync();
        TextureCount = await _db.ClientAssets.CountAsync(a => a.AssetType == ClientAssetType.Texture);
        SceneCount = await _db.ClientAssets.CountAsync(a => a.AssetType == ClientAssetType.Scene);
        ScriptCount = await _db.ClientAssets.CountAsync(a => a.AssetType == ClientAssetType.Script);

        TrackedPaths = (await _db.ClientAssets.Select(a => a.FilePath).ToListAsync()).ToHashSet();

        if (Tab == "edit" && !string.IsNullOrEmpty(EditPath))
        {
            EditingAsset = await _db.ClientAssets.FirstOrDefaultAsync(a => a.FilePath == EditPath);
            // The branches below are else-if, so switching Tab here does not load the tracked list
            // in this request.
            if (EditingAsset == null)
            {
                Tab = "tracked";
                Message = "Asset not found.";
                IsError = true;
            }
        }
        else if (Tab == "browse" && CdnConfigured)
        {
            // Clamps low page values only; a page above the total is left as it is and just shows
            // no files.
            if (BrowsePage < 1) BrowsePage = 1;

            // Normalises the prefix to end in exactly one slash: "textures/items" and
            // "textures/items//" both become "textures/items/", while "/" trims to an empty string
            // and so lists the root.
            if (Prefix != null)
                Prefix = Prefix.TrimEnd('/');
            if (!string.IsNullOrEmpty(Prefix))
                Prefix = Prefix + "/";

            // Fetches the whole listing for the prefix once; splitting into folders and files,
            // filtering and paging then all happen in memory on each request.
            var allItems = await _cdnService.ListFilesAsync(Prefix ?? "", 100000);

            Subfolders = allItems
                .Where(f => f.IsDirectory)
                .Select(f => f.Key)
                .OrderBy(f => f)
                .ToList();

            var files = allItems.Where(f => !f.IsDirectory);
            // Case-insensitive match on the file name only, made by lowering both sides.
            if (!string.IsNullOrWhiteSpace(Filter))
            {
                var filterLower = Filter.ToLower();
                files = files.Where(f => f.Name.ToLower().Contains(filterLower));
            }

            AllFiles = files.OrderBy(f => f.Name).ToList();
        }
        else if (Tab == "tracked")
        {
            if (TrackedPage < 1) TrackedPage = 1;
            var query = _db.ClientAssets.AsQueryable();
            // Filters are added before counting so the page total reflects the filtered set.
            if (!string.IsNullOrWhiteSpace(Search))
                query = query.Where(a => a.FilePath.Contains(Search));
            if (AssetTypeFilter.HasValue)
                query = query.Where(a => a.AssetType == AssetTypeFilter.Value);

            var total = await query.CountAsync();
            // For 120 matching rows and a page size of 50 this gives 3 pages; page 2 then skips 50
            // rows.
            TrackedTotalPages = (int)Math.Ceiling((double)total / PageSize);

            Assets = await query.OrderBy(a => a.FilePath)
                .Skip((TrackedPage - 1) * PageSize)
                .Take(PageSize)
                .ToListAsync();
        }
    }

    public async Task<IActionResult> OnPostRegisterAssetAsync(string filePath, ClientAssetType assetType, long fileSize,
        string? returnPrefix, string? returnFilter, int? returnPage)
    {
        // Every outcome redirects with the returned prefix, filter and page so the browser stays
        // where the user clicked.
        if (string.IsNullOrWhiteSpace(filePath))
        {
            Message = "File path is required.";
            IsError = true;
            return RedirectToPage(new
            {
                tab = "browse",
                prefix = returnPrefix,
                filter = returnFilter,
                bpage = returnPage
            });
        }

        filePath = filePath.Trim().Replace("\\", "/");
        if (filePath.StartsWith("/")) filePath = filePath.Substring(1);

        // Runs before the hash download, so a duplicate never triggers a fetch from the CDN.
        var existing = await _db.ClientAssets.FirstOrDefaultAsync(a => a.FilePath == filePath);
        if (existing != null)
        {
            Message = "Asset already tracked.";
            IsError = true;
            return RedirectToPage(new
            {
                tab = "browse",
                prefix = returnPrefix,
                filter = returnFilter,
                bpage = returnPage
            });
        }

        var fileHash = await ComputeFileHashAsync(filePath);

        // The CDN path is the same as the file path, and new rows start at version 1, enabled and
        // optional.
        var asset = new ClientAsset
        {
            FilePath = filePath,
            CdnPath = filePath,
            AssetType = assetType,
            FileHash = fileHash,
            FileSize = fileSize,
            Version = 1,
            IsRequired = false,
            IsEnabled = true,
            MinClientVersion = "1.0.0",
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };

        _db.ClientAssets.Add(asset);
        await _db.SaveChangesAsync();

        Message = "Asset registered.";
        return RedirectToPage(new { tab = "browse", prefix = returnPrefix, filter = returnFilter, bpage = returnPage });
    }

    /// <summary>
    /// Overwrites all editable fields from the form; FilePath and CdnPath are kept, so the redirect
    /// can reopen the same asset by path.
    /// </summary>
    public async Task<IActionResult> OnPostUpdateAssetAsync(int assetId, ClientAssetType assetType,
        int version, string fileHash, long fileSize, string minClientVersion,
        bool isRequired, bool isEnabled)
    {
        var asset = await _db.ClientAssets.FindAsync(assetId);
        if (asset == null)
        {
            Message = "Asset not found.";
            IsError = true;
            return RedirectToPage(new { tab = "tracked" });
        }

        asset.AssetType = assetType;
        asset.Version = version;
        asset.FileHash = fileHash;
        asset.FileSize = fileSize;
        // Blank input is stored as null rather than an empty string.
        asset.MinClientVersion = string.IsNullOrWhiteSpace(minClientVersion) ? null : minClientVersion;
        asset.IsRequired = isRequired;
        asset.IsEnabled = isEnabled;
        asset.UpdatedAt = DateTime.UtcNow;

        await _db.SaveChangesAsync();
        Message = "Asset updated.";
        return RedirectToPage(new { tab = "edit", path = asset.FilePath });
    }

    public async Task<IActionResult> OnPostDeleteAssetAsync(int assetId)
    {
        var asset = await _db.ClientAssets.FindAsync(assetId);
        // A missing id is not reported; the handler just redirects to the tracked tab.
        if (asset != null)
        {
            _db.ClientAssets.Remove(asset);
            await _db.SaveChangesAsync();
            Message = "Asset deleted.";
        }

        return RedirectToPage(new { tab = "tracked" });
    }

    /// <summary>
    /// Changes no state; Tab binds only from the query string, so without one it falls back to
    /// "browse".
    /// </summary>
    public IActionResult OnPostRefreshCache()
    {
        Message = "Asset manifest will be refreshed on next client request. (Database is queried directly)";
        return RedirectToPage(new { tab = Tab });
    }

    /// <summary>
    /// Returns a 32-character lowercase hex MD5 of the file as served under the "/downloads/" path
    /// of CdnBaseUrl.
    /// </summary>
    private async Task<string> ComputeFileHashAsync(string filePath)
    {
        try
        {
            if (_httpClientFactory != null)
            {
                var client = _httpClientFactory.CreateClient();
                var url = $"{CdnBaseUrl}/downloads/{filePath}";
                var response = await client.GetAsync(url);
                if (response.IsSuccessStatusCode)
                {
                    var bytes = await response.Content.ReadAsByteArrayAsync();
                    using var md5 = MD5.Create();
                    var hash = md5.ComputeHash(bytes);
                    return Convert.ToHexString(hash).ToLower();
                }
            }
        }
        catch
        {
        }

        // Reached on a null factory, a non-success status or an exception: hashes the path plus
        // the current tick count, so each call gives a different value that does not reflect the
        // file contents.
        using var md5c = MD5.Create();
        var placeholderBytes = Encoding.UTF8.GetBytes(filePath + DateTime.UtcNow.Ticks);
        var placeholderHash = md5c.ComputeHash(placeholderBytes);
        return Convert.ToHexString(placeholderHash).ToLower();
    }

    public async Task<IActionResult> OnPostUploadFileAsync(IFormFile file, string uploadPath)
    {
        if (file == null || file.Length == 0)
        {
            Message = "Please select a file to upload.";
            IsError = true;
            return RedirectToPage(new { tab = "browse", prefix = uploadPath });
        }

        // GetFileName strips any directory part sent by the client, and spaces become underscores:
        // "my icon.png" uploaded to "textures/ui/" is stored as "textures/ui/my_icon.png".
        var fileName = Path.GetFileName(file.FileName).Replace(" ", "_");
        var fullPath = string.IsNullOrEmpty(uploadPath) ? fileName : uploadPath.TrimEnd('/') + "/" + fileName;

        try
        {
            var contentType = file.ContentType;
            // The extension table is used only when the request carries no content type; unknown
            // extensions get application/octet-stream.
            if (string.IsNullOrEmpty(contentType))
            {
                contentType = Path.GetExtension(fileName).ToLower() switch
                {
                    ".png" => "image/png",
                    ".jpg" or ".jpeg" => "image/jpeg",
                    ".gif" => "image/gif",
                    ".webp" => "image/webp",
                    ".tscn" => "text/plain",
                    ".gd" => "text/plain",
                    ".json" => "application/json",
                    _ => "application/octet-stream"
                };
            }

            using var stream = file.OpenReadStream();
            // A false return and a thrown exception are reported apart: the first points to server
            // logs, the second shows the exception message.
            var success = await _cdnService.UploadFileAsync(fullPath, stream, contentType);

            if (success)
            {
                Message = $"Uploaded: {fullPath}";
            }
            else
            {
                Message = "Upload failed. Check server logs.";
                IsError = true;
            }
        }
        catch (Exception ex)
        {
            Message = $"Upload error: {ex.Message}";
            IsError = true;
        }

        // Redirects to the folder the file went to, so the new file shows up in the listing.
        return RedirectToPage(new { tab = "browse", prefix = uploadPath });
    }

    public async Task<IActionResult> OnPostDeleteCdnFileAsync(string filePath, string? returnPrefix)
    {
        if (string.IsNullOrEmpty(filePath))
        {
            Message = "File path is required.";
            IsError = true;
            return RedirectToPage(new { tab = "browse", prefix = returnPrefix });
        }

        try
        {
            // The tracking row is removed only after the CDN delete succeeds, so a failed delete
            // leaves the database untouched.
            var success = await _cdnService.DeleteFileAsync(filePath);

            if (success)
            {
                // Matches the path exactly as posted, with none of the trimming that RegisterAsset
                // applies.
                var tracked = await _db.ClientAssets.FirstOrDefaultAsync(a => a.FilePath == filePath);
                if (tracked != null)
                {
                    _db.ClientAssets.Remove(tracked);
                    await _db.SaveChangesAsync();
                    Message = $"Deleted from CDN and removed tracking: {filePath}";
                }
                else
                {
                    Message = $"Deleted from CDN: {filePath}";
                }
            }
            else
            {
                Message = "Delete failed. Check server logs.";
                IsError = true;
            }
        }
        catch (Exception ex)
        {
            Message = $"Delete error: {ex.Message}";
            IsError = true;
        }

        return RedirectToPage(new { tab = "browse", prefix = returnPrefix });
    }
}
