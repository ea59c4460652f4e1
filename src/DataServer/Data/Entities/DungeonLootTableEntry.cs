/*
 * Links one item definition to one loot table, with the drop odds, weight and quantity range for
 * that item.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DataServer.Data.Entities;

[Table("dungeon_loot_table_entries")]
public class DungeonLootTableEntry
{
    [Key]
    public int Id { get; set; }

    public int LootTableId { get; set; }

    /// <summary>
    /// Both navigation properties resolve through the foreign key names given in their attributes.
    /// </summary>
    [ForeignKey("LootTableId")]
    public DungeonLootTable? LootTable { get; set; }

    public int ItemDefinitionId { get; set; }

    [ForeignKey("ItemDefinitionId")]
    public DungeonItemDefinition? ItemDefinition { get; set; }

    public float DropChance { get; set; } = 0.1f; // 0.0 - 1.0
    /// <summary>
    /// MinQuantity and MaxQuantity both default to 1, so a new entry describes exactly one item.
    /// </summary>
    public int MinQuantity { get; set; } = 1;
    public int MaxQuantity { get; set; } = 1;
    public int Weight { get; set; } = 100;
    public bool Guaranteed { get; set; } = false;

    public float DropChancePerTier { get; set; } = 0f;

    public float MaxDropChance { get; set; } = 1.0f;
}
