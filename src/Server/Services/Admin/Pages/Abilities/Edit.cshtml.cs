/*
 * Backs an admin form that creates, edits and duplicates one mob ability definition through
 * GameDbContext. GET loads the record by id, or builds an unsaved enabled draft when no id is
 * given. POST reads the bound Ability from the form and branches on the submitted action and on
 * Ability.Id: duplicate inserts a copy, Id 0 inserts a new row, and anything else overwrites the
 * stored row. Both handlers fill the damage-type and summonable-mob lists first, because any path
 * that re-renders the page needs them.
 */
using DataServer.Data;
using DataServer.Data.Entities;
using DataServer.Data.Enums;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Server.Services.Admin.Pages.Abilities;

public class EditModel : AdminPageModel
{
    /// <summary>
    /// Entities read through this context stay tracked, so changes made to them are written by
    /// SaveChangesAsync.
    /// </summary>
    private readonly GameDbContext _db;

    public EditModel(GameDbContext db) => _db = db;

    /// <summary>
    /// Filled from the posted form fields on POST and replaced by the loaded or draft record on
    /// GET. An Id of 0 marks a record that is not yet in the database.
    /// </summary>
    [BindProperty]
    public MobAbilityDefinition Ability { get; set; } = new();

    public List<DamageResistanceType> DamageTypes { get; set; } = new();
    public List<DungeonMobDefinition> SummonableMobs { get; set; } = new();
    /// <summary>
    /// Number of assignment rows that point at this ability; it stays 0 for drafts and after a
    /// failed POST.
    /// </summary>
    public int AssignmentCount { get; set; }

    public string? Message { get; set; }
    public bool IsError { get; set; }

    /// <summary>
    /// If id is given but no row matches, Ability keeps its empty default with Id 0, so the next
    /// save creates a row instead of updating one.
    /// </summary>
    public async Task OnGetAsync(int? id)
    {
        await LoadLookups();

        if (id.HasValue)
        {
            var ability = await _db.MobAbilityDefinitions.FindAsync(id.Value);
            if (ability != null)
            {
                Ability = ability;
                AssignmentCount = await _db.MobAbilityAssignments
                    .CountAsync(a => a.AbilityDefinitionId == id.Value);
            }
        }
        else
        {
            // The key suffix is the tick count modulo 10000, e.g. ticks ending in ...812345 give
            // "new_ability_2345"; nothing here compares it against keys already stored.
            Ability = new MobAbilityDefinition
            {
                Key = "new_ability_" + (DateTime.UtcNow.Ticks % 10000),
                IsEnabled = true
            };
        }
    }

    /// <summary>
    /// action is the value of the submitted button. Any outcome that does not redirect re-renders
    /// this page with Message and IsError.
    /// </summary>
    public async Task<IActionResult> OnPostAsync(string action)
    {
        await LoadLookups();
        // Form binding can leave an empty description as null, so it is stored as an empty string
        // instead.
        Ability.Description ??= "";

        try
        {
            // Duplicating needs a saved record; with Id 0 the request falls through to the create
            // branch.
            if (action == "duplicate" && Ability.Id > 0)
            {
                // The copy is built from the posted values rather than the stored row. It gets
                // "(Copy)" and "_copy" suffixes, is always enabled, and leaves Id and timestamps
                // unset.
                var newAbility = new MobAbilityDefinition
                {
                    Name = Ability.Name + " (Copy)",
                    Key = Ability.Key + "_copy",
                    Description = Ability.Description,
                    AbilityType = Ability.AbilityType,
                    Targeting = Ability.Targeting,
                    BaseDamage = Ability.BaseDamage,
                    DamagePerTier = Ability.DamagePerTier,
                    DamageTypeKey = Ability.DamageTypeKey,
                    Range = Ability.Range,
                    AoeRadius = Ability.AoeRadius,
                    ConeAngle = Ability.ConeAngle,
                    Cooldown = Ability.Cooldown,
                    CastTime = Ability.CastTime,
                    AnimationDuration = Ability.AnimationDuration,
                    ProjectileSpeed = Ability.ProjectileSpeed,
                    ProjectileSprite = Ability.ProjectileSprite,
                    EffectDuration = Ability.EffectDuration,
                    DotDamagePerTick = Ability.DotDamagePerTick,
                    DotTickInterval = Ability.DotTickInterval,
                    SpeedModifier = Ability.SpeedModifier,
                    DisplacementDistance = Ability.DisplacementDistance,
                    SummonMobId = Ability.SummonMobId,
                    SummonCount = Ability.SummonCount,
                    StatModifier = Ability.StatModifier,
                    AffectedStat = Ability.AffectedStat,
                    HpThresholdBelow = Ability.HpThresholdBelow,
                    HpThresholdAbove = Ability.HpThresholdAbove,
                    MinTargetsInRange = Ability.MinTargetsInRange,
                    Priority = Ability.Priority,
                    ManaCost = Ability.ManaCost,
                    AnimationKey = Ability.AnimationKey,
                    SoundEffectKey = Ability.SoundEffectKey,
                    VisualEffectKey = Ability.VisualEffectKey,
                    IsEnabled = true
                };
                _db.MobAbilityDefinitions.Add(newAbility);
                await _db.SaveChangesAsync();
                // SaveChangesAsync fills in the generated Id, so the redirect opens the new copy
                // for editing.
                return RedirectToPage(new { id = newAbility.Id });
            }

            if (Ability.Id == 0)
            {
                Ability.CreatedAt = DateTime.UtcNow;
                Ability.UpdatedAt = DateTime.UtcNow;
                _db.MobAbilityDefinitions.Add(Ability);
                await _db.SaveChangesAsync();
                Message = $"Ability '{Ability.Name}' created.";
                // Redirects to GET with the Id generated by SaveChangesAsync, so the page reloads
                // as an edit of the saved row.
                return RedirectToPage(new { id = Ability.Id });
            }

            // The tracked row is loaded and overwritten property by property instead of attaching
            // the bound object, so CreatedAt keeps its stored value.
            var existing = await _db.MobAbilityDefinitions.FindAsync(Ability.Id);
            if (existing == null) { Message = "Ability not found."; IsError = true; return Page(); }

            existing.Name = Ability.Name;
            existing.Key = Ability.Key;
            existing.Description = Ability.Description;
            existing.AbilityType = Ability.AbilityType;
            existing.Targeting = Ability.Targeting;
            existing.BaseDamage = Ability.BaseDamage;
            existing.DamagePerTier = Ability.DamagePerTier;
            existing.DamageTypeKey = Ability.DamageTypeKey;
            existing.Range = Ability.Range;
            existing.AoeRadius = Ability.AoeRadius;
            existing.ConeAngle = Ability.ConeAngle;
            existing.Cooldown = Ability.Cooldown;
            existing.CastTime = Ability.CastTime;
            existing.AnimationDuration = Ability.AnimationDuration;
            existing.ProjectileSpeed = Ability.ProjectileSpeed;
            existing.ProjectileSprite = Ability.ProjectileSprite;
            existing.EffectDuration = Ability.EffectDuration;
            existing.DotDamagePerTick = Ability.DotDamagePerTick;
            existing.DotTickInterval = Ability.DotTickInterval;
            existing.SpeedModifier = Ability.SpeedModifier;
            existing.DisplacementDistance = Ability.DisplacementDistance;
            existing.SummonMobId = Ability.SummonMobId;
            existing.SummonCount = Ability.SummonCount;
            existing.StatModifier = Ability.StatModifier;
            existing.AffectedStat = Ability.AffectedStat;
            existing.HpThresholdBelow = Ability.HpThresholdBelow;
            existing.HpThresholdAbove = Ability.HpThresholdAbove;
            existing.MinTargetsInRange = Ability.MinTargetsInRange;
            existing.Priority = Ability.Priority;
            existing.ManaCost = Ability.ManaCost;
            existing.AnimationKey = Ability.AnimationKey;
            existing.SoundEffectKey = Ability.SoundEffectKey;
            existing.VisualEffectKey = Ability.VisualEffectKey;
            existing.IsEnabled = Ability.IsEnabled;
            existing.UpdatedAt = DateTime.UtcNow;
            await _db.SaveChangesAsync();

            Message = "Ability updated.";
            // The count is recomputed because this path re-renders the page directly instead of
            // redirecting to GET.
            AssignmentCount = await _db.MobAbilityAssignments.CountAsync(a => a.AbilityDefinitionId == Ability.Id);
        }
        catch (Exception ex)
        {
            // Any exception from the steps above, such as a failed save, becomes an error message
            // on the re-rendered page.
            Message = "Error: " + ex.Message;
            IsError = true;
        }

        return Page();
    }

    /// <summary>
    /// Damage types are sorted by display name, and only enabled mobs, sorted by name, are offered
    /// as summon targets.
    /// </summary>
    private async Task LoadLookups()
    {
        DamageTypes = await _db.DamageResistanceTypes.OrderBy(d => d.DisplayName).ToListAsync();
        SummonableMobs = await _db.DungeonMobDefinitions.Where(m => m.IsEnabled)
            .OrderBy(m => m.Name).ToListAsync();
    }
}
