/*
 * Backs an admin page for creating and editing one sprite sheet and the animation definitions that
 * belong to it. The GET handler loads enabled texture assets for the image picker, plus the
 * requested sheet with its animations sorted by key. The default POST creates a new sheet or
 * copies the edited fields onto the stored one. Separate handlers add, update, delete or
 * duplicate, then redirect back to GET with the sheet id, so the page reloads its data. The CDN
 * base URL is rebuilt on each GET and default POST because page properties are not kept between
 * requests.
 */
using DataServer.Data;
using DataServer.Data.Entities;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Server.Services.Admin.Pages.SpriteSheets;

public class EditModel : AdminPageModel
{
    private readonly GameDbContext _db;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _config;

    public EditModel(GameDbContext db, Microsoft.Extensions.Configuration.IConfiguration config)
    {
        _db = db;
        _config = config;
    }

    [BindProperty]
    public MobSpriteSheet Sheet { get; set; } = new();

    public List<MobAnimationDefinition> Animations { get; set; } = new();

    public string? Message { get; set; }
    public bool IsError { get; set; }

    public List<ClientAsset> CdnImages { get; set; } = new();
    public string CdnBaseUrl { get; set; } = "";

    public async Task OnGetAsync(int? id)
    {
        // A missing config value falls back to a default, and NormalizeCdnBaseUrl then makes sure
        // the base ends in "/downloads", so the view can build asset URLs from a single base.
        CdnBaseUrl = NormalizeCdnBaseUrl(_config["Cdn:BaseUrl"] ?? "https://assets.studio.example");
        // Only enabled texture assets are offered, sorted by file path.
        CdnImages = await _db.ClientAssets
            .Where(a => a.AssetType == ClientAssetType.Texture && a.IsEnabled)
            .OrderBy(a => a.FilePath)
            .ToListAsync();
        // With no id, the page shows a blank enabled sheet. With an id that matches nothing, Sheet
        // keeps its default new() instance.
        if (id.HasValue)
        {
            var sheet = await _db.MobSpriteSheets
                .Include(s => s.Animations)
                .FirstOrDefaultAsync(s => s.Id == id.Value);
            if (sheet != null)
            {
                Sheet = sheet;
                // The null guard keeps the view's list non-null even when the navigation
                // collection is not populated.
                Animations = sheet.Animations?.OrderBy(a => a.Key).ToList() ?? new();
            }
        }
        else
        {
            Sheet = new MobSpriteSheet { IsEnabled = true };
        }
    }

    public async Task<IActionResult> OnPostAsync()
    {
        CdnBaseUrl = NormalizeCdnBaseUrl(_config["Cdn:BaseUrl"] ?? "https://assets.studio.example");
        try
        {
            // A bound form with no id field gives Id 0, which marks a sheet that has not been
            // saved yet.
            if (Sheet.Id == 0)
            {
                Sheet.CreatedAt = DateTime.UtcNow;
                Sheet.UpdatedAt = DateTime.UtcNow;
                _db.MobSpriteSheets.Add(Sheet);
                await _db.SaveChangesAsync();
                Message = $"Sprite sheet '{Sheet.Name}' created.";
                // SaveChangesAsync has filled in the generated Id, so the redirect opens the new
                // sheet in edit mode.
                return RedirectToPage(new { id = Sheet.Id });
            }

            // The stored entity is loaded and only the editable fields are copied onto it.
            // CreatedAt is not among them, so the original creation time is kept.
            var existing = await _db.MobSpriteSheets.FindAsync(Sheet.Id);
            if (existing == null)
            {
                Message = "Sprite sheet not found.";
                IsError = true;
                return Page();
            }

            existing.Name = Sheet.Name;
            existing.CdnPath = Sheet.CdnPath;
            existing.SheetWidth = Sheet.SheetWidth;
            existing.SheetHeight = Sheet.SheetHeight;
            existing.FrameWidth = Sheet.FrameWidth;
            existing.FrameHeight = Sheet.FrameHeight;
            existing.IsEnabled = Sheet.IsEnabled;
            existing.UpdatedAt = DateTime.UtcNow;

            await _db.SaveChangesAsync();
            // Sheet is swapped for the tracked entity so the page shows the values that were
            // saved.
            Sheet = existing;
            Message = "Sprite sheet updated.";
            // Animations are queried by foreign key and sorted by key, the same order that GET
            // uses.
            Animations = await _db.MobAnimationDefinitions
                .Where(a => a.SpriteSheetId == Sheet.Id)
                .OrderBy(a => a.Key)
                .ToListAsync();
        }
        catch (Exception ex)
        {
            // Errors are reported on the page instead of thrown, and control falls through to
            // reload the image list.
            Message = $"Error: {ex.Message}";
            IsError = true;
        }

        // This runs on every path that re-renders the page, including the error paths.
        CdnImages = await _db.ClientAssets
            .Where(a => a.AssetType == ClientAssetType.Texture && a.IsEnabled)
            .OrderBy(a => a.FilePath)
            .ToListAsync();
        return Page();
    }

    public async Task<IActionResult> OnPostAddAnimationAsync(
        int sheetId,
        string key,
        string name,
        string frameSequence,
        float fps,
        bool loop,
        bool flipX,
        bool flipY)
    {
        // A new animation always starts enabled. The handler adds a row under whatever sheetId the
        // form sent.
        var animation = new MobAnimationDefinition
        {
            SpriteSheetId = sheetId,
            Key = key,
            Name = name,
            FrameSequence = frameSequence,
            Fps = fps,
            Loop = loop,
            FlipX = flipX,
            FlipY = flipY,
            IsEnabled = true
        };

        _db.MobAnimationDefinitions.Add(animation);
        await _db.SaveChangesAsync();

        return RedirectToPage(new { id = sheetId });
    }

    public async Task<IActionResult> OnPostUpdateAnimationAsync(
        int animId,
        int sheetId,
        string key,
        string name,
        string frameSequence,
        float fps,
        bool loop,
        bool flipX,
        bool flipY,
        bool isEnabled)
    {
        // An unknown animId is ignored, and the page is still redirected.
        var animation = await _db.MobAnimationDefinitions.FindAsync(animId);
        if (animation != null)
        {
            animation.Key = key;
            animation.Name = name;
            animation.FrameSequence = frameSequence;
            animation.Fps = fps;
            animation.Loop = loop;
            animation.FlipX = flipX;
            animation.FlipY = flipY;
            animation.IsEnabled = isEnabled;
            await _db.SaveChangesAsync();
        }

        return RedirectToPage(new { id = sheetId });
    }

    public async Task<IActionResult> OnPostDeleteAnimationAsync(int animId, int sheetId)
    {
        var animation = await _db.MobAnimationDefinitions.FindAsync(animId);
        if (animation != null)
        {
            // Deletion is refused while any mob assignment references this animation. For example,
            // with 3 assignments the message reads "assigned to 3 mob(s)". TempData is used
            // because a redirect follows.
            var assignmentCount = await _db.MobAnimationAssignments.CountAsync(a => a.AnimationDefinitionId == animId);
            if (assignmentCount > 0)
            {
                TempData["Error"] = $"Cannot delete: animation is assigned to {assignmentCount} mob(s).";
                return RedirectToPage(new { id = sheetId });
            }

            _db.MobAnimationDefinitions.Remove(animation);
            await _db.SaveChangesAsync();
        }

        return RedirectToPage(new { id = sheetId });
    }

    public async Task<IActionResult> OnPostDuplicateAsync(int id)
    {
        var original = await _db.MobSpriteSheets
            .Include(s => s.Animations)
            .FirstOrDefaultAsync(s => s.Id == id);
        // An unknown id redirects without an id, which lands on the blank new-sheet form.
        if (original == null) return RedirectToPage();

        // The copy gets a " (Copy)" suffix and is always enabled, while the copied animations keep
        // their own IsEnabled values.
        var copy = new MobSpriteSheet
        {
            Name = original.Name + " (Copy)",
            CdnPath = original.CdnPath,
            SheetWidth = original.SheetWidth,
            SheetHeight = original.SheetHeight,
            FrameWidth = original.FrameWidth,
            FrameHeight = original.FrameHeight,
            IsEnabled = true,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
        _db.MobSpriteSheets.Add(copy);
        // The copy is saved first so its generated Id exists before the animation rows point at
        // it. A second save then stores those animations.
        await _db.SaveChangesAsync();

        if (original.Animations != null)
        {
            foreach (var anim in original.Animations)
            {
                _db.MobAnimationDefinitions.Add(new MobAnimationDefinition
                {
                    SpriteSheetId = copy.Id,
                    Key = anim.Key,
                    Name = anim.Name,
                    FrameSequence = anim.FrameSequence,
                    Fps = anim.Fps,
                    Loop = anim.Loop,
                    FlipX = anim.FlipX,
                    FlipY = anim.FlipY,
                    IsEnabled = anim.IsEnabled
                });
            }
            await _db.SaveChangesAsync();
        }

        return RedirectToPage(new { id = copy.Id });
    }

    /// <summary>
    /// For example, "host/" becomes "host/downloads", and "host/Downloads" stays as it is because
    /// the suffix check ignores case. A blank value is replaced by the default.
    /// </summary>
    private static string NormalizeCdnBaseUrl(string baseUrl)
    {
        baseUrl = string.IsNullOrWhiteSpace(baseUrl) ? "https://assets.studio.example" : baseUrl;
        baseUrl = baseUrl.TrimEnd('/');
        if (!baseUrl.EndsWith("/downloads", StringComparison.OrdinalIgnoreCase))
            baseUrl += "/downloads";
        return baseUrl;
    }
}
