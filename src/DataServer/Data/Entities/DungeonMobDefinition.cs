using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using DataServer.Data.Enums;

namespace DataServer.Data.Entities;

[Table("dungeon_mob_definitions")]
public class DungeonMobDefinition
{
    [Key]
    public int Id { get; set; }

    [Required]
    [MaxLength(64)]
    public string Name { get; set; } = "";

    [MaxLength(256)]
    public string Description { get; set; } = "";

    public MobType Type { get; set; } = MobType.Normal;
    public MobCategory Category { get; set; } = MobCategory.Undead;
    public MobBehavior Behavior { get; set; } = MobBehavior.Aggressive;

    // === Tier Scaling ===

    public int MinTier { get; set; } = 1;
    /// <summary>
    /// GetStatsForBracket does not check this range and scales any bracket it is given.
    /// </summary>
    public int MaxTier { get; set; } = 99;

    // === Base Stats (modified by tier scaling) ===

    public int BaseHealth { get; set; } = 50;
    public int BaseMana { get; set; } = 0;

    // === Damage ===

    public int BasePhysicalDamage { get; set; } = 5;
    public int BaseMagicDamage { get; set; } = 0;

    // === Resistances ===

    public int BaseArmor { get; set; } = 0;
    public int BaseMagicResist { get; set; } = 0;
    [MaxLength(32)]
    public string DamageTypeKey { get; set; } = "physical";

    // === Movement & Combat ===

    public float MoveSpeed { get; set; } = 60f;
    public float AttackRange { get; set; } = 40f;
    public float AttackSpeed { get; set; } = 1f; // Attacks per second
    public float AggroRange { get; set; } = 150f;
    public float LeashRange { get; set; } = 400f;

    // === Ranged-Specific Behavior ===
    public float PreferredRange { get; set; } = 40f;
    public float FleeThreshold { get; set; } = 0f;
    public float CallForHelpRadius { get; set; } = 0f;
    public ICollection<MobAbilityAssignment> AbilityAssignments { get; set; } = new List<MobAbilityAssignment>();

    // === Tier Scaling Multipliers ===

    public float HealthPerTier { get; set; } = 1.2f;
    public float DamagePerTier { get; set; } = 1.15f;
    public float ArmorPerTier { get; set; } = 1.1f;

    // === XP Reward ===

    public int BaseXp { get; set; } = 10;
    public float XpPerTier { get; set; } = 1.25f;

    // === Loot Table Reference ===
    public int LootTableId { get; set; } = 0;
    public float DropChanceMultiplier { get; set; } = 1f;

    // === Phases (stored as JSON) ===

    /// <summary>
    /// Phase configurations as JSON list. Each entry: HpThreshold, Behavior, PhaseMessage, SpeedMultiplier, DamageMultiplier.
    /// </summary>
    [MaxLength(2048)]
    public string? PhasesJson { get; set; }

    /// <summary>
    /// Deserialized phase list. Not mapped to DB.
    /// </summary>
    [NotMapped]
    public List<MobPhaseConfig>? Phases
    {
        get
        {
            // Empty and unreadable JSON both read as null, so callers cannot tell "no phases" from
            // bad data.
            if (string.IsNullOrEmpty(PhasesJson)) return null;
            try { return System.Text.Json.JsonSerializer.Deserialize<List<MobPhaseConfig>>(PhasesJson); }
            catch { return null; }
        }
        // Assigning null clears the column. The serialized list must fit 2048 characters.
        set => PhasesJson = value != null
            ? System.Text.Json.JsonSerializer.Serialize(value)
            : null;
    }

    // === Resistances (per-type, stored as JSON) ===

    [MaxLength(1024)]
    public string ResistancesJson { get; set; } = "{}";

    [NotMapped]
    public Dictionary<string, float> Resistances
    {
        get
        {
            try { return System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, float>>(ResistancesJson) ?? new(); }
            catch { return new(); }
        }
        set => ResistancesJson = System.Text.Json.JsonSerializer.Serialize(value);
    }

    /// <summary>
    /// Sprite/animation config as JSON.
    /// </summary>
    [MaxLength(8192)]
    public string? SpriteConfigJson { get; set; }

    /// <summary>
    /// Deserialized sprite config. Not mapped to DB.
    /// </summary>
    [NotMapped]
    public Dictionary<string, object>? SpriteConfig
    {
        get
        {
            // Read-only view. With System.Text.Json, values typed as object come back as
            // JsonElement, not as primitives.
            if (string.IsNullOrEmpty(SpriteConfigJson)) return null;
            try { return System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(SpriteConfigJson); }
            catch { return null; }
        }
    }

    [MaxLength(16)]
    public string TintColor { get; set; } = "#ffffff";
    public float Scale { get; set; } = 1f;
    public float AnimationSpeed { get; set; } = 8f;

    public bool IsEnabled { get; set; } = true;

    /// <summary>
    /// Calculate combat stats for a level bracket. Every 10 levels is one tier, scaling by 15% per tier.
    /// </summary>
    public DungeonMobCombatStats GetStatsForBracket(int bracketMin)
    {
        // Brackets 1–10 give tier 1, 11 gives tier 2, and 25 gives tier 3. Zero or negative input
        // clamps to tier 1.
        int tier = Math.Max(1, (bracketMin - 1) / 10 + 1);
        // This 15% compounding is fixed. The *PerTier fields are applied once as flat multipliers,
        // not raised to the tier.
        double tierScale = Math.Pow(1.15, tier - 1);

        // Even at tier 1 each *PerTier multiplier applies. BaseHealth 50 with HealthPerTier 1.2
        // gives 60, and at tier 3 gives 50 × 1.2 × 1.3225 = 79 after truncation.
        return new DungeonMobCombatStats
        {
            MaxHealth = (int)(BaseHealth * HealthPerTier * tierScale),
            PhysicalDamage = (int)(BasePhysicalDamage * DamagePerTier * tierScale),
            MagicDamage = (int)(BaseMagicDamage * DamagePerTier * tierScale),
            Armor = (int)(BaseArmor * ArmorPerTier * tierScale),
            MoveSpeed = MoveSpeed,
            AttackRange = AttackRange,
            AttackSpeed = AttackSpeed,
            AggroRange = AggroRange,
            LeashRange = LeashRange,
            XpReward = (int)(BaseXp * XpPerTier * tierScale),
            Resistances = Resistances,
            DamageTypeKey = DamageTypeKey
        };
    }
}

/// <summary>
/// Defines a behavioral phase for boss mobs. When HP drops below HpThreshold,
/// the mob transitions to a new behavior with optional combat modifiers.
/// </summary>
public class MobPhaseConfig
{
    public float HpThreshold { get; set; }
    public MobBehavior Behavior { get; set; }
    public string? PhaseMessage { get; set; }
    /// <summary>
    /// Under default System.Text.Json options, keys must match these property names exactly. An
    /// entry without these keys keeps the multiplier 1.
    /// </summary>
    public float SpeedMultiplier { get; set; } = 1f;
    public float DamageMultiplier { get; set; } = 1f;
}
