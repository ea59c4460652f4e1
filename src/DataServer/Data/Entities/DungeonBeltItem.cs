using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DataServer.Data.Entities;

/// <summary>
/// Quick slots for consumables during dungeon play.
/// Items are COPIED from main inventory for use during runs.
/// Lost when character dies.
/// Supports 5 belt rows, toggled based on character level.
/// </summary>
[Table("dungeon_belt_items")]
public class DungeonBeltItem
{
    /// <summary>
    /// Row is SlotIndex / 8 and column is SlotIndex % 8, so slot 19 is row 2, column 3. Forty slots
    /// give five rows of eight.
    /// </summary>
    [Key]
    public ulong Id { get; set; }

    /// <summary>
    /// Joined to DungeonCharacter through the [ForeignKey] on Character.
    /// </summary>
    [Required]
    public ulong CharacterId { get; set; }

    /// <summary>
    /// Belt slot index 0-39 (across all 5 rows).
    /// Row 0: 0-7, Row 1: 8-15, Row 2: 16-23, Row 3: 24-31, Row 4: 32-39.
    /// </summary>
    [Required]
    public int SlotIndex { get; set; }

    /// <summary>
    /// Index in main inventory array this belt slot references.
    /// Used for consumption tracking - when item is used, we update inventory.
    /// </summary>
    public int InventorySlotIndex { get; set; }

    // Navigation property
    [ForeignKey(nameof(CharacterId))]
    public virtual DungeonCharacter? Character { get; set; }
}
