using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DataServer.Data.Entities;

/// <summary>
/// Links a player's character inventory/equipment items to their corresponding crafted item instances.
/// This allows each character item to have unique rolled stats while also supporting stacking for non-unique items.
/// </summary>
[Table("dungeon_character_item_crafted_link")]
public class DungeonCharacterItemCraftedLink
{
    [Key]
    public ulong Id { get; set; }
    
    /// <summary>
    /// Reference to the character's item in their inventory/equipment
    /// </summary>
    [Required]
    public ulong CharacterItemId { get; set; }
    
    /// <summary>
    /// Reference to the crafted item instance with unique stat rolls
    /// </summary>
    [Required]
    public ulong CraftedItemId { get; set; }
    
    // Navigation properties
    public virtual DungeonCharacterItem CharacterItem { get; set; } = null!;
    
    /// <summary>
    /// null! only quiets the compiler; both navigations stay null until loaded, so use
    /// CraftedItemId when only the id is needed.
    /// </summary>
    public virtual DungeonCraftedItem CraftedItem { get; set; } = null!;
}
