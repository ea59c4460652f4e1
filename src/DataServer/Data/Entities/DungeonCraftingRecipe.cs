using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json;

namespace DataServer.Data.Entities;

/// <summary>
/// A crafting recipe definition - how to create an item from materials.
/// These are templates; actual crafted items track instance-specific rolled stats.
/// Recipes are shared across all characters/accounts - they are a global resource.
/// </summary>
[Table("dungeon_crafting_recipes")]
public class DungeonCraftingRecipe
{
    /// <summary>
    /// Ingredients, known recipes, scrolls and crafted items all refer to this int key.
    /// </summary>
    [Key]
    public int Id { get; set; }
    
    /// <summary>
    /// The crafting skill this recipe belongs to (Alchemy, Blacksmithing, etc.)
    /// </summary>
    public CraftingSkillType SkillType { get; set; }
    
    /// <summary>
    /// Display name for the recipe
    /// </summary>
    [Required]
    [MaxLength(64)]
    public string Name { get; set; } = "";
    
    /// <summary>
    /// Description shown in the recipe book UI
    /// </summary>
    [MaxLength(256)]
    public string Description { get; set; } = "";
    
    /// <summary>
    /// Minimum crafting skill level required to learn this recipe
    /// </summary>
    public int RequiredLevel { get; set; } = 1;
    
    /// <summary>
    /// The item definition ID that will be created
    /// </summary>
    public int OutputItemDefinitionId { get; set; }
    
    /// <summary>
    /// Navigation to the output item definition
    /// </summary>
    [ForeignKey("OutputItemDefinitionId")]
    public virtual DungeonItemDefinition? OutputItem { get; set; }
    
    /// <summary>
    /// How many items are created per craft
    /// </summary>
    public int OutputQuantity { get; set; } = 1;
    
    /// <summary>
    /// Tier of the crafted item (1-5). Higher tier = better quality, more XP.
    /// </summary>
    public int Tier { get; set; } = 1;
    
    /// <summary>
    /// Base experience granted for crafting this item
    /// </summary>
    public int BaseXp { get; set; } = 25;
    
    /// <summary>
    /// If true, this recipe starts known by all characters
    /// </summary>
    public bool IsBaseRecipe { get; set; } = false;
    
    /// <summary>
    /// If true, crafted items have randomized stat rolls within defined bounds
    /// </summary>
    public bool HasStatRolls { get; set; } = false;
    
    /// <summary>
    /// JSON array of possible stat types that can be rolled for this item.
    /// E.g., ["BonusStrength", "BonusArmor", "MaxHealth"]
    /// If empty and HasStatRolls is true,uses default based on item type.
    /// </summary>
    [MaxLength(1024)]
    public string? PossibleStatsJson { get; set; }
    
    /// <summary>
    /// Navigation to crafting materials (ingredients required)
    /// </summary>
    public virtual ICollection<DungeonCraftingRecipeIngredient> Ingredients { get; set; } = new List<DungeonCraftingRecipeIngredient>();
    
    /// <summary>
    /// Minimum player crafting level to get bonus output.
    /// </summary>
    public int BonusOutputMinLevel { get; set; } = 0;
    
    /// <summary>
    /// Chance (0.0-1.0) to get bonus output at minimum level.
    /// Chance increases from 0 to 1 linearly from MinLevel to MaxLevel.
    /// </summary>
    public float BonusOutputChanceAtMinLevel { get; set; } = 0f;
    
    /// <summary>
    /// Maximum player crafting level for bonus output (chance reaches 1.0).
    /// </summary>
    public int BonusOutputMaxLevel { get; set; } = 100;
    
    /// <summary>
    /// Quantity of bonus output if the roll succeeds.
    /// </summary>
    public int BonusOutputQuantity { get; set; } = 1;
    
    /// <summary>
    /// Optional bonus output item ID (additional item granted on success).
    /// If null, no bonus output.
    /// </summary>
    public int? BonusOutputItemDefinitionId { get; set; }
    
    /// <summary>
    /// If false, recipe is disabled and won't show up in crafting lists
    /// </summary>
    public bool IsEnabled { get; set; } = true;
    
    /// <summary>
    /// Computed list of stat types that can be rolled (from JSON)
    /// </summary>
    [NotMapped]
    public List<string> PossibleStats
    {
        // The JSON is parsed on every read and a new list is returned, so changes to the result
        // never reach PossibleStatsJson. Hold the result when reading it repeatedly.
        get
        {
            // Null and empty JSON both give an empty list, indistinguishable from a JSON "[]".
            if (string.IsNullOrEmpty(PossibleStatsJson))
                return new List<string>();
            try
            {
                // The JSON literal null deserializes to null, which is also turned into an empty
                // list. For example, ["BonusArmor"] yields one entry.
                return JsonSerializer.Deserialize<List<string>>(PossibleStatsJson) ?? new List<string>();
            }
            catch
            {
                // Malformed JSON, or non-string elements such as [1,2], throw during parsing and
                // come out as an empty list instead of an error.
                return new List<string>();
            }
        }
    }
}

/// <summary>
/// Material requirement for a crafting recipe
/// </summary>
[Table("dungeon_crafting_recipe_ingredients")]
public class DungeonCraftingRecipeIngredient
{
    [Key]
    public int Id { get; set; }
    
    /// <summary>
    /// Together with the Recipe navigation below, this is the foreign key that fills
    /// DungeonCraftingRecipe.Ingredients.
    /// </summary>
    [Required]
    public int RecipeId { get; set; }
    
    [Required]
    public int ItemDefinitionId { get; set; }
    
    /// <summary>
    /// This defaults to 1, and the model sets no lower bound.
    /// </summary>
    public int Quantity { get; set; } = 1;
    
    /// <summary>
    /// Display order in the UI
    /// </summary>
    public int SlotOrder { get; set; } = 0;
    
    // Navigation properties
    public virtual DungeonCraftingRecipe Recipe { get; set; } = null!;
    /// <summary>
    /// This names ItemDefinitionId as the navigation's key, so renaming either one must keep them
    /// in step.
    /// </summary>
    [ForeignKey("ItemDefinitionId")]
    public virtual DungeonItemDefinition ItemDefinition { get; set; } = null!;
}

/// <summary>
/// Junction table tracking which recipes a specific character has learned.
/// </summary>
[Table("dungeon_character_known_recipes")]
public class DungeonCharacterKnownRecipe
{
    /// <summary>
    /// This is its own surrogate key, so the pair of CharacterId and RecipeId is not the key.
    /// </summary>
    [Key]
    public ulong Id { get; set; }
    
    [Required]
    public ulong CharacterId { get; set; }
    
    /// <summary>
    /// This is an int to match DungeonCraftingRecipe.Id.
    /// </summary>
    [Required]
    public int RecipeId { get; set; }
    
    /// <summary>
    /// When this recipe was learned
    /// </summary>
    public DateTime DiscoveredAt { get; set; } = DateTime.UtcNow;
    
    /// <summary>
    /// Number of times this recipe has been crafted (for achievements)
    /// </summary>
    public int TimesCrafted { get; set; } = 0;
    
    // Navigation properties
    public virtual DungeonCharacter Character { get; set; } = null!;
    public virtual DungeonCraftingRecipe Recipe { get; set; } = null!;
}

/// <summary>
/// Maps items that grant recipes when used (learning scrolls/books).
/// </summary>
[Table("dungeon_recipe_scrolls")]
public class DungeonRecipeScroll
{
    [Key]
    public int Id { get; set; }
    
    /// <summary>
    /// These are the scroll item and the recipe it teaches. Since neither id is the key, an item
    /// can map to several rows.
    /// </summary>
    [Required]
    public int ItemDefinitionId { get; set; }
    
    [Required]
    public int RecipeId { get; set; }
    
    // Navigation properties
    public virtual DungeonItemDefinition ItemDefinition { get; set; } = null!;
    /// <summary>
    /// null! only quiets the compiler; these navigations stay null until loaded.
    /// </summary>
    public virtual DungeonCraftingRecipe Recipe { get; set; } = null!;
}
