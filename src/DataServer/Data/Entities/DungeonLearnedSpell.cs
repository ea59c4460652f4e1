/*
 * Records one spell a dungeon character has learned, linking the character id to a spell
 * definition through SpellDefinitionId. LearnedAt takes the UTC time when the object is
 * constructed.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DataServer.Data.Entities;

[Table("dungeon_learned_spells")]
public class DungeonLearnedSpell
{
    [Key]
    public ulong Id { get; set; }

    public ulong CharacterId { get; set; }

    public int SpellDefinitionId { get; set; }

    public DateTime LearnedAt { get; set; } = DateTime.UtcNow;

    /// <summary>Spell level.</summary>
    public int SpellLevel { get; set; } = 1;

    public virtual DungeonCharacter? Character { get; set; }

    [ForeignKey(nameof(SpellDefinitionId))]
    public virtual DungeonSpellDefinition? Definition { get; set; }
}
