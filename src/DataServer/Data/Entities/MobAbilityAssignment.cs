using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DataServer.Data.Entities;

/// <summary>
/// Join row between a mob and an ability, so one ability can be shared across mobs with per-mob
/// phase, cooldown, damage, priority and HP-window settings. Its IsEnabled flag is separate from
/// the ability's own.
/// </summary>
[Table("dungeon_mob_ability_assignments")]
public class MobAbilityAssignment
{
    [Key]
    public int Id { get; set; }

    public int MobDefinitionId { get; set; }
    [ForeignKey("MobDefinitionId")]
    public DungeonMobDefinition? MobDefinition { get; set; }

    public int AbilityDefinitionId { get; set; }
    [ForeignKey("AbilityDefinitionId")]
    public MobAbilityDefinition? AbilityDefinition { get; set; }

    /// <summary>
    /// Phase index (0=default, 1=phase 2, 2=phase 3, etc.). Lets bosses use different abilities per phase.
    /// </summary>
    public int Phase { get; set; } = 0;

    /// <summary>
    /// Override cooldown. If null, uses the definition's default cooldown.
    /// </summary>
    public float? CooldownOverride { get; set; }

    /// <summary>
    /// Override damage. If null, uses the definition's damage.
    /// </summary>
    public int? DamageOverride { get; set; }

    /// <summary>
    /// Priority override. If null, uses the definition's Priority.
    /// </summary>
    public int? PriorityOverride { get; set; }

    /// <summary>
    /// Min HP % for this ability to be usable. null = no min.
    /// </summary>
    public float? MinHpPercent { get; set; }

    /// <summary>
    /// Max HP % for this ability to be usable. null = no max.
    /// </summary>
    public float? MaxHpPercent { get; set; }

    public bool IsEnabled { get; set; } = true;
}
