using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DataServer.Data.Entities;

/// <summary>
/// An instance of a crafted item with rolled stats.
/// Each crafted item gets its own unique instance with stats rolled at creation time.
/// Two players crafting the same recipe will get different stat rolls.
/// CraftedItems are shared across all player accounts - they are a global resource.
/// </summary>
[Table("dungeon_crafted_items")]
public class DungeonCraftedItem
{
    /// <summary>
    /// DungeonCharacterItemCraftedLink.CraftedItemId holds this key, so both must keep the ulong
    /// type.
    /// </summary>
    [Key]
    public ulong Id { get; set; }

    /// <summary>
    /// The base item definition this was crafted from.
    /// </summary>
    [Required]
    public int BaseItemDefinitionId { get; set; }
    
    /// <summary>
    /// The character who crafted this item. Null if crafted by admin or unknown.
    /// </summary>
    public ulong? CrafterId { get; set; }
    
    /// <summary>
    /// Name of the crafter (cached for display even if character is deleted)
    /// </summary>
    [MaxLength(32)]
    public string? CrafterName { get; set; }
    
    /// <summary>
    /// The crafting skill level of the crafter at time of creation.
    /// Affects stat roll quality.
    /// </summary>
    public int CraftingLevelAtCreation { get; set; } = 1;
    
    /// <summary>
    /// When this item was crafted.
    /// </summary>
    public DateTime CraftedAt { get; set; } = DateTime.UtcNow;
    
    /// <summary>
    /// The recipe used to create this item (for reference/analytics).
    /// May be null if recipe was deleted.
    /// </summary>
    public int? RecipeId { get; set; }
    
    // ===== ROLLED STATS =====
    // These are the actual stats this specific item instance has
    // They get copied to DungeonCharacterItem when equipped/added
    
    public int RolledBonusStrength { get; set; } = 0;
    /// <summary>
    /// Every rolled bonus defaults to 0, meaning no bonus, and each one counts toward
    /// TotalBonusValue.
    /// </summary>
    public int RolledBonusIntelligence { get; set; } = 0;
    public int RolledBonusWisdom { get; set; } = 0;
    public int RolledBonusEndurance { get; set; } = 0;
    public int RolledBonusDexterity { get; set; } = 0;
    public int RolledBonusHealth { get; set; } = 0;
    public int RolledBonusMana { get; set; } = 0;
    public int RolledBonusArmor { get; set; } = 0;
    public int RolledBonusMagicResist { get; set; } = 0;
    /// <summary>
    /// Min and max damage bonuses are rolled and stored separately; nothing here keeps the min at
    /// or below the max.
    /// </summary>
    public int RolledBonusMinDamage { get; set; } = 0;
    public int RolledBonusMaxDamage { get; set; } = 0;
    public int RolledBonusHealAmount { get; set; } = 0;
    public int RolledBonusManaRestore { get; set; } = 0;
    
    /// <summary>
    /// Quality rating from 0-100. Higher = better stat rolls.
    /// Based on crafting skill level at creation time.
    /// </summary>
    public int QualityRating { get; set; } = 50;
    
    /// <summary>
    /// Optional custom name given by the crafter.
    /// If null, use BaseItem.Name.
    /// </summary>
    [MaxLength(64)]
    public string? CustomName { get; set; }
    
    /// <summary>
    /// JSON array of ConsumableRevive rolls that were used to create this item.
    /// Useful for debugging/analytics.
    /// </summary>
    [MaxLength(1024)]
    public string? RollHistoryJson { get; set; }
    
    // ===== NAVIGATION PROPERTIES =====
    
    public virtual DungeonItemDefinition? BaseItemDefinition { get; set; }
    /// <summary>
    /// DisplayName reads BaseItemDefinition. When that is not loaded, the name becomes the quality
    /// prefix plus "Item", so a rating of 88 gives "Exceptional Item".
    /// </summary>
    public virtual DungeonCharacter? Crafter { get; set; }
    /// <summary>
    /// RecipeId is nullable, so this can be null even when loaded; the rolled stats do not depend
    /// on it.
    /// </summary>
    public virtual DungeonCraftingRecipe? Recipe { get; set; }
    
    // ===== COMPUTED PROPERTIES =====
    
    [NotMapped]
    public string DisplayName => 
        !string.IsNullOrEmpty(CustomName) ? CustomName : 
        QualityRating switch
        {
            >= 95 => "Masterwork ",
            >= 85 => "Exceptional ",
            >= 70 => "Fine ",
            >= 50 => "",
            >= 30 => "Crude ",
            _ => "Poor "
        } + (BaseItemDefinition?.Name ?? "Item");
    
    /// <summary>
    /// This is a plain sum of all thirteen bonuses, counting min and max damage separately. For
    /// example, Strength 3, Armor 5, MinDamage 2 and MaxDamage 4 give 14.
    /// </summary>
    [NotMapped]
    public int TotalBonusValue => 
        RolledBonusStrength + RolledBonusIntelligence + RolledBonusWisdom +
        RolledBonusEndurance + RolledBonusDexterity + RolledBonusHealth +
        RolledBonusMana + RolledBonusArmor + RolledBonusMagicResist +
        RolledBonusMinDamage + RolledBonusMaxDamage + RolledBonusHealAmount +
        RolledBonusManaRestore;
}
