using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DataServer.Data.Entities;

/// <summary>
/// Loot table for mobs and chests.
/// Defines what items can drop and with what probability.
/// </summary>
[Table("loot_tables")]
public class LootTable
{
    [Key]
    public int Id { get; set; }

    /// <summary>Display name</summary>
    [MaxLength(64)]
    public string Name { get; set; } = "";

    /// <summary>Source type this table is for</summary>
    public LootSourceType SourceType { get; set; }

    /// <summary>Minimum dungeon tier for this table</summary>
    public int MinTier { get; set; } = 1;

    /// <summary>Loot entries</summary>
    public virtual ICollection<LootTableEntry> Entries { get; set; } = new List<LootTableEntry>();
}

/// <summary>
/// Single entry in a loot table.
/// </summary>
[Table("loot_table_entries")]
public class LootTableEntry
{
    /// <summary>
    /// Weight is relative to the other entries: weights 100 and 300 are picked 1 time in 4 and 3 in
    /// 4. DropChance is a separate 0-1 fraction, where 0.1 means 10%.
    /// </summary>
    [Key]
    public int Id { get; set; }

    /// <summary>
    /// Foreign key to LootTable.Id, paired by name with the LootTable navigation.
    /// </summary>
    public int LootTableId { get; set; }
    public int ItemDefinitionId { get; set; }

    /// <summary>Drop chance (0.0-1.0)</summary>
    public float DropChance { get; set; } = 0.1f;

    /// <summary>Minimum quantity</summary>
    public int MinQuantity { get; set; } = 1;

    /// <summary>Maximum quantity</summary>
    public int MaxQuantity { get; set; } = 1;

    /// <summary>Weight for weighted random selection</summary>
    public int Weight { get; set; } = 100;

    // Navigation
    public virtual LootTable? LootTable { get; set; }
}
