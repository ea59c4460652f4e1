using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using DataServer.Data.Enums;

namespace DataServer.Data.Entities;

/// <summary>
/// Reusable ability template assigned to mobs through MobAbilityAssignment. Name and Key are both
/// required, up to 64 characters each.
/// </summary>
[Table("dungeon_mob_abilities")]
public class MobAbilityDefinition
{
    [Key]
    public int Id { get; set; }

    [Required]
    [MaxLength(64)]
    public string Name { get; set; } = "";

    [MaxLength(256)]
    public string Description { get; set; } = "";

    [Required]
    [MaxLength(64)]
    public string Key { get; set; } = "";
    /// <summary>
    /// Defaults describe a single-target melee hit: range 40, no AoE or cone, 5-second cooldown and
    /// no cast time.
    /// </summary>
    public MobAbilityType AbilityType { get; set; } = MobAbilityType.MeleeAttack;
    public MobAbilityTargeting Targeting { get; set; } = MobAbilityTargeting.CurrentTarget;
    public int BaseDamage { get; set; } = 10;
    /// <summary>
    /// Same default as DungeonMobDefinition.DamagePerTier.
    /// </summary>
    public float DamagePerTier { get; set; } = 1.15f;
    [MaxLength(32)]
    public string DamageTypeKey { get; set; } = "physical";
    public float Range { get; set; } = 40f;
    public float AoeRadius { get; set; } = 0f;
    public float ConeAngle { get; set; } = 0f;
    public float Cooldown { get; set; } = 5f;
    public float CastTime { get; set; } = 0f;
    /// <summary>
    /// Separate from CastTime. It defaults to half a second even when CastTime is 0.
    /// </summary>
    public float AnimationDuration { get; set; } = 0.5f;

    [MaxLength(32)]
    public string AnimationKey { get; set; } = "attack";

    // === Projectile-specific ===

    /// <summary>Projectile sprite.</summary>
    [MaxLength(256)]
    public string? ProjectileSprite { get; set; }
    public float ProjectileSpeed { get; set; } = 300f;

    // === Summon-specific ===

    /// <summary>Which mob definition to summon.</summary>
    public int? SummonMobId { get; set; }
    public int SummonCount { get; set; } = 1;

    // === Debuff / Buff ===

    /// <summary>Which stat to modify.</summary>
    [MaxLength(32)]
    public string? AffectedStat { get; set; }
    /// <summary>Multiplier applied to the affected stat.</summary>
    public float StatModifier { get; set; } = 1f;
    /// <summary>How long the effect lasts after being applied (seconds).</summary>
    public float EffectDuration { get; set; } = 3f;

    // === DoT-specific ===

    public int DotDamagePerTick { get; set; } = 5;
    public float DotTickInterval { get; set; } = 1f;

    // === Snare-specific ===

    /// <summary>Speed multiplier on target (0.5 = half speed).</summary>
    public float SpeedModifier { get; set; } = 0.5f;

    // === Displacement ===

    /// <summary>Knockback/knockup distance in pixels.</summary>
    public float DisplacementDistance { get; set; } = 100f;

    // === Conditional triggers ===

    /// <summary>
    /// Only usable when mob's CurrentHp / MaxHp is below this threshold (0-1).
    /// null = no HP restriction.
    /// </summary>
    public float? HpThresholdBelow { get; set; }
    /// <summary>
    /// Only usable when mob's CurrentHp / MaxHp is above this threshold (0-1).
    /// null = no HP restriction.
    /// </summary>
    public float? HpThresholdAbove { get; set; }

    // === AI Trigger ===

    public int Priority { get; set; } = 1;

    /// <summary>
    /// Minimum number of valid targets within Range required for this ability to trigger.
    /// null = no requirement.
    /// </summary>
    public int? MinTargetsInRange { get; set; }

    // === Effects ===

    /// <summary>Sound effect key (e.g. "sfx/roar").</summary>
    [MaxLength(64)]
    public string? SoundEffectKey { get; set; }
    /// <summary>Visual effect sprite key (e.g. "vfx/charge_up").</summary>
    [MaxLength(64)]
    public string? VisualEffectKey { get; set; }

    // === Mana cost ===
    public int ManaCost { get; set; } = 0;

    public bool IsEnabled { get; set; } = true;

    /// <summary>
    /// Both timestamps are set when the object is constructed. Nothing in this class refreshes
    /// UpdatedAt afterwards.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
