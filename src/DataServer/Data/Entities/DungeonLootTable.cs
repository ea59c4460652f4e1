/*
 * Defines a named loot table whose Entries list the items it can drop; mob links and chest loot
 * state refer to it by Id.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using DataServer.Data.Enums;

namespace DataServer.Data.Entities;

[Table("dungeon_loot_tables")]
public class DungeonLootTable
{
    [Key]
    public int Id { get; set; }

    [Required]
    [MaxLength(64)]
    public string Name { get; set; } = "";

    [MaxLength(256)]
    public string Description { get; set; } = "";

    public int MinTier { get; set; } = 1;
    public int MaxTier { get; set; } = 99;

    public float DropChanceMultiplier { get; set; } = 1f;
    public int MinDrops { get; set; } = 1;
    public int MaxDrops { get; set; } = 3;
    public bool GuaranteedDrop { get; set; } = false;

    public bool IsEnabled { get; set; } = true;

    /// <summary>
    /// Starts as an empty list, so a table with no entries loaded enumerates as empty instead of
    /// null.
    /// </summary>
    public ICollection<DungeonLootTableEntry> Entries { get; set; } = new List<DungeonLootTableEntry>();
}
