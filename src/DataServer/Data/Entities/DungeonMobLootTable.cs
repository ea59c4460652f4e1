using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DataServer.Data.Entities;

/// <summary>
/// Join row letting one mob use several loot tables, each with its own priority and roll chance.
/// This is separate from DungeonMobDefinition.LootTableId.
/// </summary>
[Table("dungeon_mob_loot_tables")]
public class DungeonMobLootTable
{
    [Key]
    public int Id { get; set; }

    public int MobDefinitionId { get; set; }
    [ForeignKey("MobDefinitionId")]
    public DungeonMobDefinition? MobDefinition { get; set; }

    public int LootTableId { get; set; }
    [ForeignKey("LootTableId")]
    public DungeonLootTable? LootTable { get; set; }

    /// <summary>
    /// Priority determines evaluation order when multiple loot tables exist for one mob.
    /// </summary>
    public int Priority { get; set; } = 0;

    /// <summary>
    /// Probability (0.0 - 1.0) that this specific loot table is rolled.
    /// </summary>
    public float RollChance { get; set; } = 1f;
}
