/*
 * Stores one stash slot for a character: which item definition, how many, which slot index and
 * when it was stored. StoredAt takes UTC on construction.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DataServer.Data.Entities;

[Table("dungeon_stash_items")]
public class DungeonStashItem
{
    [Key]
    public ulong Id { get; set; }

    public ulong CharacterId { get; set; }

    public int ItemDefinitionId { get; set; }

    public int Quantity { get; set; } = 1;

    public int SlotIndex { get; set; }

    public DateTime StoredAt { get; set; } = DateTime.UtcNow;

    public virtual DungeonCharacter? Character { get; set; }

    [ForeignKey(nameof(ItemDefinitionId))]
    public virtual DungeonItemDefinition? Definition { get; set; }
}
