/*
 * Backs the create-and-edit form for one object template. Both handlers first load the enabled
 * sprite sheets, the enabled loot tables and all damage types, so the form's choices exist even
 * when a failed post shows the page again. GET fills the bound Object from the database when an id
 * is given, or seeds defaults for a new one. POST either inserts the bound Object or copies its
 * fields onto the stored row, then saves and redirects back here with the id. The CDN helpers turn
 * stored sprite paths into image URLs under the configured base.
 */
using DataServer.Data;
using DataServer.Data.Entities;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Server.Services.Admin.Pages.DungeonBuilder;

public class ObjectEditModel : AdminPageModel
{
    private readonly GameDbContext _db;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _config;

    [BindProperty]
    public ObjectTemplate Object { get; set; } = new();

    public List<TileMapSheet> SpriteSheets { get; set; } = new();
    public List<DungeonLootTable> LootTables { get; set; } = new();
    public List<DamageResistanceType> DamageTypes { get; set; } = new();
    public List<string> CdnImages { get; set; } = new();

    public ObjectEditModel(GameDbContext db, Microsoft.Extensions.Configuration.IConfiguration config)
    {
        _db = db;
        _config = config;
    }

    public string CdnBaseUrl => NormalizeCdnBaseUrl(_config["Cdn:BaseUrl"]);

    /// <summary>
    /// A blank Cdn:BaseUrl falls back to a built-in host, and trailing slashes are dropped.
    /// "/downloads" is then appended unless the base already ends that way in any letter case, so a
    /// base ending in "/assets/" becomes one ending in "/assets/downloads".
    /// </summary>
    private string NormalizeCdnBaseUrl(string? baseUrl)
    {
        baseUrl = string.IsNullOrWhiteSpace(baseUrl) ? "https://assets.cdn.example" : baseUrl;
        baseUrl = baseUrl.TrimEnd('/');
        if (!baseUrl.EndsWith("/downloads", StringComparison.OrdinalIgnoreCase))
            baseUrl += "/downloads";
        return baseUrl;
    }

    public string? Message { get; set; }
    public bool IsError { get; set; }

    public async Task OnGetAsync(int? id)
    {
        await LoadReferenceData();
        
        if (id.HasValue)
        {
            // SpriteSheet is included so the form can show the current sheet. An unknown id leaves
            // Object as a fresh instance with none of the defaults below.
            var obj = await _db.ObjectTemplates.Include(o => o.SpriteSheet).FirstOrDefaultAsync(o => o.Id == id.Value);
            if (obj != null)
            {
                Object = obj;
            }
        }
        else
        {
            // These defaults apply only to a new template: enabled, weight 100, a 1x1 footprint
            // and a single looping frame at 8 fps.
            Object.IsEnabled = true;
            Object.Weight = 100;
            Object.Width = 1;
            Object.Height = 1;
            Object.AnimationFps = 8;
            Object.AnimationFrameCount = 1;
            Object.AnimationLoops = true;
        }
    }

    public async Task<IActionResult> OnPostAsync()
    {
        await LoadReferenceData();
        
        if (!ModelState.IsValid)
        {
            IsError = true;
            Message = "Please fix validation errors.";
            return Page();
        }

        Object.UpdatedAt = DateTime.UtcNow;

        // An Id of 0 marks a template posted from a form opened without an id. The insert sets
        // CreatedAt, and on save EF Core writes the generated key back into Object.Id, which the
        // redirect then uses.
        if (Object.Id == 0)
        {
            Object.CreatedAt = DateTime.UtcNow;
            _db.ObjectTemplates.Add(Object);
            Message = "Object template created!";
        }
        else
        {
            // Edits go onto the tracked stored row instead of attaching the posted object.
            // CreatedAt and any property not copied below keep their stored values, so a property
            // added to ObjectTemplate needs its own line here or its edits are dropped.
            var existing = await _db.ObjectTemplates.FindAsync(Object.Id);
            if (existing == null)
            {
                IsError = true;
                Message = "Object not found.";
                return Page();
            }

            existing.Name = Object.Name;
            existing.Description = Object.Description;
            existing.Type = Object.Type;
            existing.Tags = Object.Tags;
            existing.Biome = Object.Biome;
            existing.SpriteSheetId = Object.SpriteSheetId;
            existing.FrameIndex = Object.FrameIndex;
            existing.SpritePath = Object.SpritePath;
            existing.Width = Object.Width;
            existing.Height = Object.Height;
            existing.OffsetX = Object.OffsetX;
            existing.OffsetY = Object.OffsetY;
            existing.ZIndex = Object.ZIndex;
            existing.BlocksMovement = Object.BlocksMovement;
            existing.BlocksProjectiles = Object.BlocksProjectiles;
            existing.BlocksLineOfSight = Object.BlocksLineOfSight;
            existing.BlockedCellsJson = Object.BlockedCellsJson;
            existing.IsAnimated = Object.IsAnimated;
            existing.AnimationFrameCount = Object.AnimationFrameCount;
            existing.AnimationFps = Object.AnimationFps;
            existing.AnimationLoops = Object.AnimationLoops;
            existing.AnimationStatesJson = Object.AnimationStatesJson;
            existing.DefaultState = Object.DefaultState;
            existing.IsInteractable = Object.IsInteractable;
            existing.TriggeredByWalk = Object.TriggeredByWalk;
            existing.InteractionType = Object.InteractionType;
            existing.InteractionState = Object.InteractionState;
            existing.InteractionCooldown = Object.InteractionCooldown;
            existing.RequiredItemId = Object.RequiredItemId;
            existing.LootTableId = Object.LootTableId;
            existing.GoldAmount = Object.GoldAmount;
            existing.XpReward = Object.XpReward;
            existing.IsDestructible = Object.IsDestructible;
            existing.Health = Object.Health;
            existing.DestroyedState = Object.DestroyedState;
            existing.DestroyedLootTableId = Object.DestroyedLootTableId;
            existing.Damage = Object.Damage;
            existing.DamageTypeKey = Object.DamageTypeKey;
            existing.TriggerDelay = Object.TriggerDelay;
            existing.ResetTime = Object.ResetTime;
            existing.Weight = Object.Weight;
            existing.MinTier = Object.MinTier;
            existing.MaxTier = Object.MaxTier;
            existing.MaxPerRoom = Object.MaxPerRoom;
            existing.Placement = Object.Placement;
            existing.IsEnabled = Object.IsEnabled;
            existing.UpdatedAt = DateTime.UtcNow;

            Message = "Changes saved!";
        }

        await _db.SaveChangesAsync();
        // Redirecting after the save means a browser refresh repeats a GET rather than the post.
        return RedirectToPage(new { id = Object.Id });
    }

    /// <summary>
    /// Disabled sprite sheets and loot tables are filtered out, so an object that already points at
    /// one will not find it in these lists. Damage types are listed unfiltered, ordered by display
    /// name.
    /// </summary>
    private async Task LoadReferenceData()
    {
        SpriteSheets = await _db.TileMapSheets
            .Where(s => s.IsEnabled)
            .OrderBy(s => s.Name)
            .ToListAsync();

        LootTables = await _db.DungeonLootTables
            .Where(t => t.IsEnabled)
            .OrderBy(t => t.Name)
            .ToListAsync();

        DamageTypes = await _db.DamageResistanceTypes
            .OrderBy(d => d.DisplayName)
            .ToListAsync();
    }

    /// <summary>
    /// A null or empty path gives an empty string. Otherwise leading slashes are trimmed and the
    /// path is joined with one slash, so "/a/b.png" becomes the base followed by "/a/b.png".
    /// </summary>
    public string GetCdnUrl(string? path)
    {
        if (string.IsNullOrEmpty(path)) return "";
        var baseUrl = CdnBaseUrl;
        if (!baseUrl.EndsWith("/downloads")) baseUrl += "/downloads";
        return baseUrl + "/" + path.TrimStart('/');
    }
}
