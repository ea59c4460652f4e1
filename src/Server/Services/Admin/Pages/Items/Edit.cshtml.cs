/*
 * Backs an admin form for creating, editing and duplicating dungeon item definitions stored
 * through GameDbContext. A GET loads the enabled resistance types and either the requested item or
 * a new one with starter defaults. A POST binds the form into Item and fills in what binding
 * leaves unset: unchecked checkboxes, null strings, and the two resistance arrays serialized to
 * JSON. It then checks the name and takes one of three paths: insert a copy and redirect to it,
 * insert a new row and redirect to it, or copy every field onto the tracked row and save. Save
 * errors are shown on the page rather than thrown.
 */
using DataServer.Data;
using DataServer.Data.Entities;
using DataServer.Data.Enums;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace Server.Services.Admin.Pages.Items;

public class EditModel : AdminPageModel
{
    private readonly GameDbContext _db;
    
    /// <summary>
    /// Filled from posted form fields on POST only. On GET it is replaced by the loaded row, or
    /// left as a new instance that gets the defaults set in OnGetAsync.
    /// </summary>
    [BindProperty]
    public DungeonItemDefinition Item { get; set; } = new();
    /// <summary>
    /// Enabled resistance types in SortOrder. Both handlers reload it because the page is rebuilt
    /// on every response, including validation failures.
    /// </summary>
    public List<DamageResistanceType> ResistanceTypes { get; set; } = new();
    /// <summary>
    /// Default asset base. Each handler overrides it with the CDN_BASE_URL environment variable
    /// when that is set and non-empty.
    /// </summary>
    public string CdnBaseUrl { get; set; } = "https://assets.gamestudio.example";
    
    public EditModel(GameDbContext db)
    {
        _db = db;
    }
    
    /// <summary>
    /// Views onto the current Item, so after an update they reflect the saved entity rather than
    /// the posted copy.
    /// </summary>
    public Dictionary<string, float> ItemResistances => Item.Resistances;
    public Dictionary<string, float> BuffResistances => Item.BuffResistances;
    
    /// <summary>
    /// An Id of zero marks an unsaved item, and the same test chooses insert over update in
    /// OnPostAsync.
    /// </summary>
    public bool IsNew => Item.Id == 0;
    
    /// <summary>
    /// Status text shown after a POST; IsError tells the page whether it reports a failure.
    /// </summary>
    public string Message { get; set; }
    public bool IsError { get; set; }

    /// <summary>
    /// A null id gives a blank create form. An id with no matching row leaves Item as a new
    /// instance without the starter defaults below, so IsNew is true.
    /// </summary>
    public async Task OnGetAsync(int? id)
    {
        // CDN base URL from environment
        var cdnUrl = Environment.GetEnvironmentVariable("CDN_BASE_URL");
        if (!string.IsNullOrEmpty(cdnUrl)) CdnBaseUrl = cdnUrl;
            
        ResistanceTypes = await _db.DamageResistanceTypes.Where(r => r.IsEnabled).OrderBy(r => r.SortOrder).ToListAsync();
        
        if (id.HasValue)
        {
            var item = await _db.DungeonItemDefinitions.FindAsync(id.Value);
            if (item != null) Item = item;
        }
        else
        {
            // Starter values for a new item: enabled, level 1, stack size 1.
            Item.IsEnabled = true;
            Item.RequiredLevel = 1;
            Item.MaxStack = 1;
        }
    }

    /// <summary>
    /// action comes from the submitted form. Only "duplicate" is handled specially; any other
    /// value, including null, saves Item.
    /// </summary>
    public async Task<IActionResult> OnPostAsync(string action)
    {
        var cdnUrl = Environment.GetEnvironmentVariable("CDN_BASE_URL");
        if (!string.IsNullOrEmpty(cdnUrl)) CdnBaseUrl = cdnUrl;
            
        // Loaded before any early return, so a redisplayed page still has its resistance list.
        ResistanceTypes = await _db.DamageResistanceTypes.Where(r => r.IsEnabled).OrderBy(r => r.SortOrder).ToListAsync();
        
        // Checkbox handling for unchecked boxes (Razor doesn't send unchecked checkboxes)
        Item.IsEnabled = Request.Form.ContainsKey("Item.IsEnabled");
        // A box counts as checked whenever its key is present, whatever value it carries.
        Item.Stackable = Request.Form.ContainsKey("Item.Stackable");
        Item.IsTeleportScroll = Request.Form.ContainsKey("Item.IsTeleportScroll");
        
        // Handle nullable strings
        Item.Description ??= "";
        // Null values get these fallbacks, so a tint that was not bound is stored as #ffffff.
        Item.SpritePath ??= "";
        Item.TintColor ??= "#ffffff";
        
        // Parse damage resistances from form array
        var resistances = new Dictionary<string, float>();
        // Names and values arrive as parallel arrays matched by position. The loop stops at the
        // shorter array, so an extra name or value is ignored.
        var resistNames = Request.Form["resist_name[]"].ToArray();
        var resistValues = Request.Form["resist_value[]"].ToArray();
        for (int i = 0; i < resistNames.Length && i < resistValues.Length; i++)
        {
            // Keys are trimmed and lower-cased, and rows with a blank name or a value
            // float.TryParse rejects are dropped. A later duplicate overwrites an earlier one:
            // names [" Fire", "FIRE"] with values ["10", "25"] give {"fire": 25}.
            var name = resistNames[i]?.Trim().ToLower();
            if (!string.IsNullOrEmpty(name) && float.TryParse(resistValues[i], out var value))
            {
                resistances[name] = value;
            }
        }
        // Stored as a JSON object of name to value, for example {"fire":25}. An empty form gives
        // {}.
        Item.ResistancesJson = System.Text.Json.JsonSerializer.Serialize(resistances);
        
        // Parse buff damage resistances from form array
        var buffResistances = new Dictionary<string, float>();
        // Same parsing as the damage resistances, applied to the buff field pairs.
        var buffResistNames = Request.Form["buff_resist_name[]"].ToArray();
        var buffResistValues = Request.Form["buff_resist_value[]"].ToArray();
        for (int i = 0; i < buffResistNames.Length && i < buffResistValues.Length; i++)
        {
            var name = buffResistNames[i]?.Trim().ToLower();
            if (!string.IsNullOrEmpty(name) && float.TryParse(buffResistValues[i], out var value))
            {
                buffResistances[name] = value;
            }
        }
        Item.BuffResistancesJson = System.Text.Json.JsonSerializer.Serialize(buffResistances);
        
        // Checked after parsing, so the redrawn error page shows the normalized values.
        if (string.IsNullOrWhiteSpace(Item.Name))
        {
            Message = "Name is required.";
            IsError = true;
            return Page();
        }
        
        try
        {
            // Handle Duplicate
            if (action == "duplicate")
            {
                // The copy takes the posted values, not the stored ones, so unsaved edits go into
                // the copy and the original row stays unchanged. Id is left unset for the database
                // to assign. Fields not listed here are not carried over.
                var newItem = new DataServer.Data.Entities.DungeonItemDefinition
                {
                    Name = Item.Name + " (Copy)", Description = Item.Description, Type = Item.Type,
                    Rarity = Item.Rarity, EquipSlot = Item.EquipSlot,
                    RequiredStrength = Item.RequiredStrength, RequiredIntelligence = Item.RequiredIntelligence,
                    RequiredWisdom = Item.RequiredWisdom, RequiredDexterity = Item.RequiredDexterity,
                    RequiredLevel = Item.RequiredLevel,
                    BonusStrength = Item.BonusStrength, BonusIntelligence = Item.BonusIntelligence,
                    BonusWisdom = Item.BonusWisdom, BonusEndurance = Item.BonusEndurance,
                    BonusDexterity = Item.BonusDexterity, BonusHealth = Item.BonusHealth,
                    BonusMana = Item.BonusMana,
                    MinBonusStrength = Item.MinBonusStrength, MaxBonusStrength = Item.MaxBonusStrength,
                    MinBonusIntelligence = Item.MinBonusIntelligence, MaxBonusIntelligence = Item.MaxBonusIntelligence,
                    MinBonusWisdom = Item.MinBonusWisdom, MaxBonusWisdom = Item.MaxBonusWisdom,
                    MinBonusEndurance = Item.MinBonusEndurance, MaxBonusEndurance = Item.MaxBonusEndurance,
                    MinBonusDexterity = Item.MinBonusDexterity, MaxBonusDexterity = Item.MaxBonusDexterity,
                    MinBonusHealth = Item.MinBonusHealth, MaxBonusHealth = Item.MaxBonusHealth,
                    MinBonusMana = Item.MinBonusMana, MaxBonusMana = Item.MaxBonusMana,
                    MinMinDamage = Item.MinMinDamage, MaxMinDamage = Item.MaxMinDamage,
                    MinMaxDamage = Item.MinMaxDamage, MaxMaxDamage = Item.MaxMaxDamage,
                    MinArmor = Item.MinArmor, MaxArmor = Item.MaxArmor,
                    MinDamage = Item.MinDamage, MaxDamage = Item.MaxDamage,
                    AttackRange = Item.AttackRange,
                    DamageTypeKey = Item.DamageTypeKey,
                    Armor = Item.Armor,
                    HealAmount = Item.HealAmount, ManaRestore = Item.ManaRestore,
                    StaminaRestore = Item.StaminaRestore, BuffDuration = Item.BuffDuration,
                    IsTeleportScroll = Item.IsTeleportScroll,
                    Stackable = Item.Stackable, MaxStack = Item.MaxStack,
                    SpritePath = Item.SpritePath, TintColor = Item.TintColor,
                    ResistancesJson = Item.ResistancesJson,
                    BuffResistancesJson = Item.BuffResistancesJson,
                    IsEnabled = Item.IsEnabled
                };
                _db.DungeonItemDefinitions.Add(newItem);
                await _db.SaveChangesAsync();
                // Opens the copy's own edit page using the Id assigned by the save.
                return RedirectToPage("/Items/Edit", new { id = newItem.Id });
            }
            
            // A zero Id means a new item. A non-zero posted Id is looked up again, and the edit
            // goes onto the loaded row.
            if (Item.Id == 0)
            {
                _db.DungeonItemDefinitions.Add(Item);
                await _db.SaveChangesAsync();
                Message = $"Item '{Item.Name}' created with ID {Item.Id}";
                // Redirecting to the new Id's edit URL means a browser refresh does not repost the
                // create.
                return RedirectToPage("/Items/Edit", new { id = Item.Id });
            }
            else
            {
                // The posted Item is not attached. Updating goes through the tracked entity, so
                // fields not copied below keep their stored values.
                var existing = await _db.DungeonItemDefinitions.FindAsync(Item.Id);
                if (existing == null)
                {
                    // An Id with no row, for example one deleted since the form was loaded, is
                    // reported rather than inserted.
                    Message = "Item not found.";
                    IsError = true;
                    return Page();
                }
                
                existing.Name = Item.Name; existing.Description = Item.Description;
                existing.Type = Item.Type; existing.Rarity = Item.Rarity; existing.EquipSlot = Item.EquipSlot;
                existing.RequiredStrength = Item.RequiredStrength;
                existing.RequiredIntelligence = Item.RequiredIntelligence;
                existing.RequiredWisdom = Item.RequiredWisdom;
                existing.RequiredDexterity = Item.RequiredDexterity;
                existing.RequiredLevel = Item.RequiredLevel;
                existing.BonusStrength = Item.BonusStrength; existing.BonusIntelligence = Item.BonusIntelligence;
                existing.BonusWisdom = Item.BonusWisdom; existing.BonusEndurance = Item.BonusEndurance;
                existing.BonusDexterity = Item.BonusDexterity;
                existing.BonusHealth = Item.BonusHealth; existing.BonusMana = Item.BonusMana;
                
                existing.MinBonusStrength = Item.MinBonusStrength;
                existing.MaxBonusStrength = Item.MaxBonusStrength;
                existing.MinBonusIntelligence = Item.MinBonusIntelligence;
                existing.MaxBonusIntelligence = Item.MaxBonusIntelligence;
                existing.MinBonusWisdom = Item.MinBonusWisdom;
                existing.MaxBonusWisdom = Item.MaxBonusWisdom;
                existing.MinBonusEndurance = Item.MinBonusEndurance;
                existing.MaxBonusEndurance = Item.MaxBonusEndurance;
                existing.MinBonusDexterity = Item.MinBonusDexterity;
                existing.MaxBonusDexterity = Item.MaxBonusDexterity;
                existing.MinBonusHealth = Item.MinBonusHealth;
                existing.MaxBonusHealth = Item.MaxBonusHealth;
                existing.MinBonusMana = Item.MinBonusMana;
                existing.MaxBonusMana = Item.MaxBonusMana;
                existing.MinMinDamage = Item.MinMinDamage;
                existing.MaxMinDamage = Item.MaxMinDamage;
                existing.MinMaxDamage = Item.MinMaxDamage;
                existing.MaxMaxDamage = Item.MaxMaxDamage;
                existing.MinArmor = Item.MinArmor;
                existing.MaxArmor = Item.MaxArmor;
                existing.MinDamage = Item.MinDamage;
                existing.MaxDamage = Item.MaxDamage;
                existing.AttackRange = Item.AttackRange;
                existing.DamageTypeKey = Item.DamageTypeKey;
                existing.Armor = Item.Armor;
                existing.HealAmount = Item.HealAmount; existing.ManaRestore = Item.ManaRestore;
                existing.StaminaRestore = Item.StaminaRestore; existing.BuffDuration = Item.BuffDuration;
                existing.IsTeleportScroll = Item.IsTeleportScroll;
                existing.Stackable = Item.Stackable; existing.MaxStack = Item.MaxStack;
                existing.SpritePath = Item.SpritePath; existing.TintColor = Item.TintColor;
                existing.ResistancesJson = Item.ResistancesJson;
                existing.BuffResistancesJson = Item.BuffResistancesJson;
                existing.IsEnabled = Item.IsEnabled;
                await _db.SaveChangesAsync();
                
                // Item now points at the saved entity, so the redisplayed page shows what was
                // stored.
                Item = existing;
                Message = "Changes saved successfully.";
            }
        }
        catch (Exception ex)
        {
            // Any exception from the try block, such as a failed save, becomes the page message,
            // and the form is redrawn with the posted values.
            Message = "Error: " + ex.Message;
            IsError = true;
        }
        
        // Reached after an update or a caught error; both redisplay the form instead of
        // redirecting.
        return Page();
    }
}
