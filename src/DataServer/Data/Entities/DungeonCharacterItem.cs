using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using DataServer.Data.Enums;

namespace DataServer.Data.Entities;

/// <summary>
/// Items in character's active inventory (max 20 slots, 5 columns x 4 rows).
/// Slots 0-3: Equipment row (display only)
/// Slots 4-19: Inventory grid (backpack)
/// </summary>
[Table("dungeon_character_items")]
public class DungeonCharacterItem
{
    /// <summary>
    /// EquipSlot is copied when the item is acquired, so a later change to the definition's
    /// EquipSlot leaves existing rows as they were.
    /// </summary>
    [Key]
    public ulong Id { get; set; }

    /// <summary>
    /// Foreign key to DungeonCharacter.Id, paired by name with the Character navigation.
    /// </summary>
    public ulong CharacterId { get; set; }

    /// <summary>Links to DungeonItemDefinition.Id</summary>
    public int ItemDefinitionId { get; set; }

    /// <summary>Inventory slot position 0-19</summary>
    public int SlotIndex { get; set; }

    /// <summary>Whether item is currently equipped</summary>
    public bool IsEquipped { get; set; } = false;

    /// <summary>
    /// Equipment slot this item is defined to equip in.
    /// Copied from DungeonItemDefinition.EquipSlot when acquired.
    /// Lets GetCharacterAsync find equipped items without joining item_definitions.
    /// </summary>
    public DungeonEquipmentSlot? EquipSlot { get; set; }

    /// <summary>Stack count (for consumables)</summary>
    public int Quantity { get; set; } = 1;

    /// <summary>
    /// Set in UTC when the object is built.
    /// </summary>
    public DateTime AcquiredAt { get; set; } = DateTime.UtcNow;

    // Navigation properties
    public virtual DungeonCharacter? Character { get; set; }

    /// <summary>
    /// Link to item definition.
    /// </summary>
    [ForeignKey(nameof(ItemDefinitionId))]
    public virtual DungeonItemDefinition? ItemDefinition { get; set; }
}
