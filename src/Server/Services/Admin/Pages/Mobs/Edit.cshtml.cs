/*
 * Backs an admin page that creates, edits and duplicates a dungeon mob definition, and manages the
 * loot tables, abilities and animations attached to it. OnGetAsync loads either an existing mob
 * with its attachments or a blank mob filled with starting values, plus the enabled picker lists.
 * OnPostAsync rebuilds the resistance and sprite JSON from repeated form fields, then inserts,
 * copies or updates the row through GameDbContext. The Resistances and SpriteConfig properties
 * parse that JSON back for display. Each attachment handler writes one change and redirects to the
 * edit page for the same mob id, so OnGetAsync builds the next view.
 */
using DataServer.Data;
using DataServer.Data.Entities;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Server.Services.Admin.Pages.Mobs;

/// <summary>
/// Every handler works through the one injected GameDbContext. The list properties are filled per
/// request by the load helpers and are not bound from the form.
/// </summary>
public class EditModel : AdminPageModel
{
    private readonly GameDbContext _db;
    private readonly IConfiguration _config;

    public EditModel(GameDbContext db, IConfiguration config)
    {
        _db = db;
        _config = config;
    }

    /// <summary>
    /// BindProperty without SupportsGet binds only on posts, so OnPostAsync receives the fields
    /// posted under the "Mob." prefix, while OnGetAsync fills Mob itself.
    /// </summary>
    [BindProperty]
    public DungeonMobDefinition Mob { get; set; } = new();

    public string? Message { get; set; }
    public bool IsError { get; set; }
    public List<DungeonMobLootTable> MobLootTables { get; set; } = new();
    public List<DungeonLootTable> AllLootTables { get; set; } = new();
    public List<DamageResistanceType> ResistanceTypes { get; set; } = new();
    public List<MobAbilityAssignment> MobAbilities { get; set; } = new();
    public List<MobAbilityDefinition> AllAbilities { get; set; } = new();
    public List<MobAnimationAssignment> MobAnimations { get; set; } = new();
    public List<MobAnimationDefinition> AllAnimations { get; set; } = new();

    /// <summary>
    /// An Id of 0 means the entity has not been saved yet; OnPostAsync uses the same test to choose
    /// insert over update.
    /// </summary>
    public bool IsNew => Mob.Id == 0;
    /// <summary>
    /// Set only in OnGetAsync, so it stays empty when a post re-renders the page.
    /// </summary>
    public string CdnBaseUrl { get; set; } = "";

    // Parsed resistances for display
    public Dictionary<string, float> Resistances
    {
        get
        {
            try
            {
                // The JSON is parsed again on every read, and GetResistance reads it once per
                // call. A null column becomes "{}", and malformed JSON falls into the catch, so
                // both give an empty map instead of failing the render.
                return System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, float>>(Mob.ResistancesJson ?? "{}") ?? new();
            }
            catch
            {
                return new();
            }
        }
    }

    public float GetResistance(string damageType)
    {
        // Keys are stored lowercased by OnPostAsync, so the lookup matches only a lowercase type.
        // For example, stored {"fire":0.25} gives 0.25 for "fire" and 0 for "Fire" or "cold".
        return Resistances.TryGetValue(damageType, out var val) ? val : 0f;
    }

    // Parsed sprite config for display
    public MobSpriteConfig SpriteConfig
    {
        get
        {
            try
            {
                // A null or empty column gives a default MobSpriteConfig without calling the
                // parser.
                if (string.IsNullOrEmpty(Mob.SpriteConfigJson)) return new();
                // OnPostAsync writes the config with camelCase names, so a case-insensitive read
                // is needed to map them back onto the PascalCase properties.
                var options = new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                return System.Text.Json.JsonSerializer.Deserialize<MobSpriteConfig>(Mob.SpriteConfigJson, options) ?? new();
            }
            catch
            {
                return new();
            }
        }
    }

    public async Task OnGetAsync(int? id)
    {
        // The configuration key wins when present; otherwise a fixed default base is used.
        CdnBaseUrl = _config["Cdn:BaseUrl"] ?? "https://assets.example";
        
        await LoadPickersAsync();

        if (id.HasValue)
        {
            var mob = await _db.DungeonMobDefinitions.FindAsync(id.Value);
            // When an id is given but no row matches, Mob stays a blank entity with Id 0, none of
            // the starting values below, and empty attachment lists.
            if (mob != null)
            {
                Mob = mob;
                // Each mapping comes with its loot table and that table's entries, ordered by the
                // mapping's Priority.
                MobLootTables = await _db.DungeonMobLootTables
                    .Include(m => m.LootTable)
                    .ThenInclude(t => t.Entries)
                    .Where(m => m.MobDefinitionId == id.Value)
                    .OrderBy(m => m.Priority)
                    .ToListAsync();

                await LoadAssignmentsAsync(id.Value);
            }
        }
        else
        {
            // These starting values fill the form only for a new mob; nothing is saved until the
            // form is posted.
            Mob.IsEnabled = true;
            Mob.MinTier = 1;
            Mob.MaxTier = 99;
            Mob.BaseHealth = 50;
            Mob.BasePhysicalDamage = 5;
            Mob.DamageTypeKey = "physical";
            Mob.MoveSpeed = 60;
            Mob.AttackRange = 40;
            Mob.AttackSpeed = 1.0f;
            Mob.AggroRange = 150;
            Mob.LeashRange = 400;
            Mob.HealthPerTier = 1.2f;
            Mob.DamagePerTier = 1.15f;
            Mob.ArmorPerTier = 1.1f;
            Mob.BaseXp = 10;
            Mob.XpPerTier = 1.25f;
            Mob.TintColor = "#ffffff";
            Mob.Scale = 1.0f;
            Mob.AnimationSpeed = 8f;
        }
    }

    /// <summary>
    /// The picker lists the page renders, loaded on get and again before any post renders the page.
    /// </summary>
    private async Task LoadPickersAsync()
    {
        AllLootTables = await _db.DungeonLootTables
            .Where(t => t.IsEnabled)
            .OrderBy(t => t.Name)
            .ToListAsync();

        ResistanceTypes = await _db.DamageResistanceTypes
            .Where(r => r.IsEnabled)
            .OrderBy(r => r.SortOrder)
            .ToListAsync();

        AllAbilities = await _db.MobAbilityDefinitions
            .Where(a => a.IsEnabled)
            .OrderBy(a => a.Name)
            .ToListAsync();

        // Include fills SpriteSheet on each animation, and the ordering sorts by sheet name, then
        // by animation key within a sheet.
        AllAnimations = await _db.MobAnimationDefinitions
            .Include(a => a.SpriteSheet)
            .Where(a => a.IsEnabled)
            .OrderBy(a => a.SpriteSheet.Name)
            .ThenBy(a => a.Key)
            .ToListAsync();
    }

    /// <summary>
    /// Loads the mob's ability and animation assignments with their definitions, ordered by ability
    /// Name and animation Key. A mob id with no rows gives empty lists.
    /// </summary>
    private async Task LoadAssignmentsAsync(int mobId)
    {
        MobAbilities = await _db.MobAbilityAssignments
            .Include(a => a.AbilityDefinition)
            .Where(a => a.MobDefinitionId == mobId)
            .OrderBy(a => a.AbilityDefinition.Name)
            .ToListAsync();

        MobAnimations = await _db.MobAnimationAssignments
            .Include(a => a.AnimationDefinition).ThenInclude(d => d.SpriteSheet)
            .Where(a => a.MobDefinitionId == mobId)
            .OrderBy(a => a.AnimationDefinition.Key)
            .ToListAsync();
    }

    public async Task<IActionResult> OnPostAsync(string action)
    {
        // Page() can return from several points below, and the page renders these lists.
        await LoadPickersAsync();
        // Uses the Id bound from the form; for a new mob it is 0.
        await LoadAssignmentsAsync(Mob.Id);

        // Handle checkbox for IsEnabled
        Mob.IsEnabled = Request.Form.ContainsKey("Mob.IsEnabled");
        // Null Description and TintColor are replaced before the values are copied into the new or
        // existing row.
        Mob.Description ??= "";
        Mob.TintColor ??= "#ffffff";

        // Build resistances JSON from form
        var resistances = new Dictionary<string, float>();
        // The names and values arrive as parallel repeated fields paired by index. For example,
        // names ["Fire ", "", "cold"] with values ["0.25", "0.5", "x"] give {"fire":0.25}: the
        // blank name and the unparsable value are dropped. A repeated name keeps its last value.
        var names = Request.Form["resist_name[]"].ToArray();
        var values = Request.Form["resist_value[]"].ToArray();
        // Stops at the shorter array, so an unpaired trailing name or value is ignored.
        for (int i = 0; i < names.Length && i < values.Length; i++)
        {
            var name = names[i]?.Trim().ToLower();
            if (!string.IsNullOrEmpty(name) && float.TryParse(values[i], out var val))
            {
                resistances[name] = val;
            }
        }
        // Always overwritten, so an empty form stores "{}" rather than keeping the old
        // resistances.
        Mob.ResistancesJson = System.Text.Json.JsonSerializer.Serialize(resistances);

        // Build sprite config JSON from form
        var spriteConfig = new MobSpriteConfig();
        
        // Parse frame dimensions
        if (int.TryParse(Request.Form["sprite_frameWidth"], out var fw)) spriteConfig.FrameWidth = fw;
        // A field that is missing or not an integer leaves the MobSpriteConfig default in place.
        if (int.TryParse(Request.Form["sprite_frameHeight"], out var fh)) spriteConfig.FrameHeight = fh;
        if (int.TryParse(Request.Form["sprite_fps"], out var fps)) spriteConfig.Fps = fps;
        
        // Parse sprite entries
        var spriteKeys = Request.Form["sprite_key[]"].ToArray();
        // Keys, paths and frame counts are paired by index. Loop ticks are matched by key value,
        // not by position.
        var spritePaths = Request.Form["sprite_path[]"].ToArray();
        var spriteFrames = Request.Form["sprite_frames[]"].ToArray();
        var spriteLoops = Request.Form["sprite_loop[]"].ToArray();
        
        // A row needs both a key and a path; rows beyond the shorter of the two arrays are
        // ignored.
        for (int i = 0; i < spriteKeys.Length && i < spritePaths.Length; i++)
        {
            var key = spriteKeys[i]?.Trim();
            var path = spritePaths[i]?.Trim();
            if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(path))
            {
                // A repeated key overwrites the earlier row in both Sprites and Animations, so the
                // last row wins.
                spriteConfig.Sprites[key] = path;
                
                // Parse frame count and loop for this animation
                var frames = (i < spriteFrames.Length && int.TryParse(spriteFrames[i], out var f)) ? f : 8;
                // A key whose row was not ticked as looping is stored with Loop false, and its
                // frame count falls back to 8 when the frames array is shorter or the value is not
                // an integer.
                // The form's one blank row is last and posts its loop tick as "new".
                var loop = spriteLoops.Contains(key) || (spriteLoops.Contains("new") && i == spriteKeys.Length - 1); // Check if this key was marked as looping
                // For example, key "walk" with frames "6" and "walk" among the loop ticks stores
                // Frames 6, Loop true.
                spriteConfig.Animations[key] = new MobSpriteConfig.SpriteAnimation { Frames = frames, Loop = loop };
            }
        }
        
        // Only set sprite config if we have sprites
        if (spriteConfig.Sprites.Any())
        {
            // The camelCase names written here are read back by SpriteConfig through its
            // case-insensitive option.
            Mob.SpriteConfigJson = System.Text.Json.JsonSerializer.Serialize(spriteConfig, new System.Text.Json.JsonSerializerOptions 
            { 
                PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase 
            });
        }
        else
        {
            // With no complete sprite rows the column is cleared, and SpriteConfig then shows a
            // default config.
            Mob.SpriteConfigJson = null;
        }

        // Validation runs after both JSON columns are rebuilt, so the re-rendered page shows the
        // posted resistances and sprites through Mob.
        if (string.IsNullOrWhiteSpace(Mob.Name))
        {
            Message = "Name is required.";
            IsError = true;
            return Page();
        }

        try
        {
            // Duplication inserts a new row from the posted values whatever Mob.Id is, and leaves
            // the source row unchanged. Only the listed scalar and JSON fields are copied; loot
            // tables and ability or animation assignments stay with the source mob.
            if (action == "duplicate")
            {
                // Create a copy with "(Copy)" appended
                var newMob = new DungeonMobDefinition
                {
                    Name = $"{Mob.Name} (Copy)",
                    Description = Mob.Description ?? "",
                    Type = Mob.Type,
                    Category = Mob.Category,
                    MinTier = Mob.MinTier,
                    MaxTier = Mob.MaxTier,
                    BaseHealth = Mob.BaseHealth,
                    BaseMana = Mob.BaseMana,
                    BasePhysicalDamage = Mob.BasePhysicalDamage,
                    BaseMagicDamage = Mob.BaseMagicDamage,
                    BaseArmor = Mob.BaseArmor,
                    BaseMagicResist = Mob.BaseMagicResist,
                    MoveSpeed = Mob.MoveSpeed,
                    AttackRange = Mob.AttackRange,
                    AttackSpeed = Mob.AttackSpeed,
                    AggroRange = Mob.AggroRange,
                    LeashRange = Mob.LeashRange,
                    HealthPerTier = Mob.HealthPerTier,
                    DamagePerTier = Mob.DamagePerTier,
                    ArmorPerTier = Mob.ArmorPerTier,
                    BaseXp = Mob.BaseXp,
                    XpPerTier = Mob.XpPerTier,
                    TintColor = Mob.TintColor,
                    Scale = Mob.Scale,
                    AnimationSpeed = Mob.AnimationSpeed,
                    SpriteConfigJson = Mob.SpriteConfigJson,
                    ResistancesJson = Mob.ResistancesJson,
                    Behavior = Mob.Behavior,
                    PreferredRange = Mob.PreferredRange,
                    FleeThreshold = Mob.FleeThreshold,
                    CallForHelpRadius = Mob.CallForHelpRadius,
                    IsEnabled = Mob.IsEnabled
                };
                _db.DungeonMobDefinitions.Add(newMob);
                await _db.SaveChangesAsync();
                // SaveChangesAsync has filled the new row's generated Id, and the redirect opens
                // it through OnGetAsync.
                return RedirectToPage("/Mobs/Edit", new { id = newMob.Id });
            }
            if (Mob.Id == 0)
            {
                // Adds the bound entity itself, so its generated Id is available once
                // SaveChangesAsync returns.
                _db.DungeonMobDefinitions.Add(Mob);
                await _db.SaveChangesAsync();
                Message = $"Mob '{Mob.Name}' created. Now assign loot tables below.";
                // Reload as edit mode
                return RedirectToPage("/Mobs/Edit", new { id = Mob.Id });
            }
            else
            {
                // Loads the tracked row so only the fields copied below change; properties not
                // listed keep their stored values.
                var existing = await _db.DungeonMobDefinitions.FindAsync(Mob.Id);
                if (existing == null)
                {
                    Message = "Mob not found.";
                    IsError = true;
                    return Page();
                }

                existing.Name = Mob.Name;
                existing.Description = Mob.Description;
                existing.Type = Mob.Type;
                existing.Category = Mob.Category;
                existing.MinTier = Mob.MinTier;
                existing.MaxTier = Mob.MaxTier;
                existing.BaseHealth = Mob.BaseHealth;
                existing.BaseMana = Mob.BaseMana;
                existing.BasePhysicalDamage = Mob.BasePhysicalDamage;
                existing.BaseMagicDamage = Mob.BaseMagicDamage;
                existing.BaseArmor = Mob.BaseArmor;
                existing.BaseMagicResist = Mob.BaseMagicResist;
                existing.MoveSpeed = Mob.MoveSpeed;
                existing.AttackRange = Mob.AttackRange;
                existing.AttackSpeed = Mob.AttackSpeed;
                existing.AggroRange = Mob.AggroRange;
                existing.LeashRange = Mob.LeashRange;
                existing.Behavior = Mob.Behavior;
                existing.PreferredRange = Mob.PreferredRange;
                existing.FleeThreshold = Mob.FleeThreshold;
                existing.CallForHelpRadius = Mob.CallForHelpRadius;
                existing.HealthPerTier = Mob.HealthPerTier;
                existing.DamagePerTier = Mob.DamagePerTier;
                existing.ArmorPerTier = Mob.ArmorPerTier;
                existing.BaseXp = Mob.BaseXp;
                existing.XpPerTier = Mob.XpPerTier;
                existing.TintColor = Mob.TintColor;
                existing.Scale = Mob.Scale;
                existing.AnimationSpeed = Mob.AnimationSpeed;
                existing.SpriteConfigJson = Mob.SpriteConfigJson;
                existing.ResistancesJson = Mob.ResistancesJson;
                existing.IsEnabled = Mob.IsEnabled;

                await _db.SaveChangesAsync();
                // The page then shows the tracked row as stored rather than the bound copy.
                Mob = existing;
                
                // The loot mappings are reloaded here because the loads at the top of this handler
                // do not fill MobLootTables.
                MobLootTables = await _db.DungeonMobLootTables
                    .Include(m => m.LootTable)
                    .ThenInclude(t => t.Entries)
                    .Where(m => m.MobDefinitionId == Mob.Id)
                    .OrderBy(m => m.Priority)
                    .ToListAsync();
                    
                Message = "Changes saved successfully.";
            }
        }
        catch (Exception ex)
        {
            // Any exception from the insert, copy or update is shown on the page instead of
            // propagating, and the handler falls through to Page().
            Message = $"Error: {ex.Message}";
            IsError = true;
        }

        return Page();
    }

    /// <summary>
    /// Stores the posted ids, priority and chance as they are, then redirects so OnGetAsync reloads
    /// the mapping list.
    /// </summary>
    public async Task<IActionResult> OnPostAddLootAsync(int mobId, int lootTableId, int priority, float rollChance)
    {
        var mapping = new DungeonMobLootTable
        {
            MobDefinitionId = mobId,
            LootTableId = lootTableId,
            Priority = priority,
            RollChance = rollChance
        };
        _db.DungeonMobLootTables.Add(mapping);
        await _db.SaveChangesAsync();

        return RedirectToPage("/Mobs/Edit", new { id = mobId });
    }

    public async Task<IActionResult> OnPostRemoveLootAsync(int mappingId, int mobId)
    {
        // An unknown mapping id changes nothing, and the redirect still returns to the given mob.
        var mapping = await _db.DungeonMobLootTables.FindAsync(mappingId);
        if (mapping != null)
        {
            _db.DungeonMobLootTables.Remove(mapping);
            await _db.SaveChangesAsync();
        }

        return RedirectToPage("/Mobs/Edit", new { id = mobId });
    }

    // =====================================================================
    // Ability Assignments
    // =====================================================================

    public async Task<IActionResult> OnPostAddAbilityAsync(int mobId, int abilityId, int priority, int phase)
    {
        // Check if already assigned
        var existing = await _db.MobAbilityAssignments
            .FirstOrDefaultAsync(a => a.MobDefinitionId == mobId && a.AbilityDefinitionId == abilityId);
        if (existing != null)
        {
            // TempData carries the message across the redirect to the next request.
            TempData["Error"] = "This ability is already assigned to this mob.";
            return RedirectToPage("/Mobs/Edit", new { id = mobId });
        }

        // A priority of 0 or below is stored as null, meaning no override.
        var assignment = new MobAbilityAssignment
        {
            MobDefinitionId = mobId,
            AbilityDefinitionId = abilityId,
            PriorityOverride = priority > 0 ? priority : null,
            Phase = phase,
            IsEnabled = true
        };
        _db.MobAbilityAssignments.Add(assignment);
        await _db.SaveChangesAsync();

        return RedirectToPage("/Mobs/Edit", new { id = mobId });
    }

    public async Task<IActionResult> OnPostRemoveAbilityAsync(int assignmentId, int mobId)
    {
        // An unknown id is ignored; the redirect happens either way.
        var assignment = await _db.MobAbilityAssignments.FindAsync(assignmentId);
        if (assignment != null)
        {
            _db.MobAbilityAssignments.Remove(assignment);
            await _db.SaveChangesAsync();
        }

        return RedirectToPage("/Mobs/Edit", new { id = mobId });
    }

    public async Task<IActionResult> OnPostToggleAbilityAsync(int assignmentId, int mobId)
    {
        var assignment = await _db.MobAbilityAssignments.FindAsync(assignmentId);
        if (assignment != null)
        {
            // Flips the stored flag instead of taking a value from the form, so each post reverses
            // the current state.
            assignment.IsEnabled = !assignment.IsEnabled;
            await _db.SaveChangesAsync();
        }

        return RedirectToPage("/Mobs/Edit", new { id = mobId });
    }

    // =====================================================================
    // Animation Assignments
    // =====================================================================

    public async Task<IActionResult> OnPostAddAnimationAsync(int mobId, int animationId, string overrideKey, int priority)
    {
        // The duplicate check uses only the mob and animation pair, so a second assignment is
        // refused even when its override key differs.
        var existing = await _db.MobAnimationAssignments
            .FirstOrDefaultAsync(a => a.MobDefinitionId == mobId && a.AnimationDefinitionId == animationId);
        if (existing != null)
        {
            TempData["Error"] = "This animation is already assigned to this mob.";
            return RedirectToPage("/Mobs/Edit", new { id = mobId });
        }

        // A blank or whitespace override key is stored as null. The assignment starts enabled.
        var assignment = new MobAnimationAssignment
        {
            MobDefinitionId = mobId,
            AnimationDefinitionId = animationId,
            OverrideKey = string.IsNullOrWhiteSpace(overrideKey) ? null : overrideKey,
            Priority = priority,
            IsEnabled = true
        };
        _db.MobAnimationAssignments.Add(assignment);
        await _db.SaveChangesAsync();

        return RedirectToPage("/Mobs/Edit", new { id = mobId });
    }

    public async Task<IActionResult> OnPostRemoveAnimationAsync(int assignmentId, int mobId)
    {
        // A missing assignment is skipped without an error message.
        var assignment = await _db.MobAnimationAssignments.FindAsync(assignmentId);
        if (assignment != null)
        {
            _db.MobAnimationAssignments.Remove(assignment);
            await _db.SaveChangesAsync();
        }

        return RedirectToPage("/Mobs/Edit", new { id = mobId });
    }

    public async Task<IActionResult> OnPostToggleAnimationAsync(int assignmentId, int mobId)
    {
        var assignment = await _db.MobAnimationAssignments.FindAsync(assignmentId);
        if (assignment != null)
        {
            // Each post reverses the current flag, as in the ability toggle.
            assignment.IsEnabled = !assignment.IsEnabled;
            await _db.SaveChangesAsync();
        }

        return RedirectToPage("/Mobs/Edit", new { id = mobId });
    }
}
