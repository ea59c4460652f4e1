/*
 * Defines a spell template row with its requirements, mana cost, cooldown, damage, healing, area,
 * utility flags and visuals. DungeonLearnedSpell rows refer to it through SpellDefinitionId, and
 * item definitions can link to it through TeachesSpellId.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using DataServer.Data.Enums;

namespace DataServer.Data.Entities;

[Table("dungeon_spell_definitions")]
public class DungeonSpellDefinition
{
    [Key]
    public int Id { get; set; }

    [Required]
    [MaxLength(64)]
    public string Name { get; set; } = "";

    [MaxLength(256)]
    public string Description { get; set; } = "";

    public SpellType Type { get; set; }

    // === Requirements ===

    public int RequiredWisdom { get; set; } = 1;
    /// <summary>
    /// RequiredWisdom defaults to 1, unlike the other requirements, which default to 0 apart from
    /// RequiredLevel.
    /// </summary>
    public int RequiredIntelligence { get; set; } = 0;
    public int RequiredLevel { get; set; } = 1;

    // === Costs ===

    public int ManaCost { get; set; } = 10;
    public float Cooldown { get; set; } = 1f; // Seconds

    // === Effects ===

    public int BaseDamage { get; set; } = 0;
    public int BaseHealing { get; set; } = 0;
    public float Range { get; set; } = 100f;
    public float AreaOfEffect { get; set; } = 0f; // 0 = single target

    // === Utility ===

    public bool IsTeleport { get; set; } = false;
    public bool IsShield { get; set; } = false;
    public int ShieldAmount { get; set; } = 0;

    // === Visuals ===

    public int SpriteId { get; set; } = 0;

    /// <summary>
    /// Hex colour string with no length limit attribute, unlike the 16-character TintColor on
    /// items.
    /// </summary>
    public string EffectColor { get; set; } = "#ffffff";

    public bool IsEnabled { get; set; } = true;
}
