/*
 * Describes one dungeon item template stored in dungeon_item_definitions: requirements, flat stat
 * bonuses, roll ranges, weapon, armor and consumable values, visuals and an equipment slot.
 * DungeonCharacterStats.GetCombatStats adds the flat bonuses and Armor of every equipped
 * definition into a character's combat stats. Resistance maps are stored as JSON strings, and
 * unmapped dictionary properties convert them on each access.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json;
using DataServer.Data.Enums;

namespace DataServer.Data.Entities;

[Table("dungeon_item_definitions")]
public class DungeonItemDefinition
{
    [Key]
    public int Id { get; set; }

    [Required]
    [MaxLength(64)]
    public string Name { get; set; } = "";

    [MaxLength(256)]
    public string Description { get; set; } = "";

    public ItemType Type { get; set; }

    public ItemRarity Rarity { get; set; } = ItemRarity.Common;

    // === Equipment Requirements ===

    public int RequiredStrength { get; set; } = 0;
    public int RequiredIntelligence { get; set; } = 0;
    public int RequiredWisdom { get; set; } = 0;
    public int RequiredDexterity { get; set; } = 0;
    public int RequiredLevel { get; set; } = 1;

    // === Stat Bonuses ===

    public int BonusStrength { get; set; } = 0;
    /// <summary>
    /// Each point summed from equipped items adds 0.05 to SpellDamageMultiplier in GetCombatStats.
    /// </summary>
    public int BonusIntelligence { get; set; } = 0;
    /// <summary>
    /// Each point adds 8 max mana and 0.02 to the XP multiplier.
    /// </summary>
    public int BonusWisdom { get; set; } = 0;
    /// <summary>
    /// Each point adds 10 max health, 5 max stamina and 0.1 regen, so 3 endurance gives +30 health.
    /// </summary>
    public int BonusEndurance { get; set; } = 0;
    /// <summary>
    /// Each point adds 0.5 move speed, with move speed capped at 500 overall, and 0.02 attack
    /// speed.
    /// </summary>
    public int BonusDexterity { get; set; } = 0;
    /// <summary>
    /// Added flat after endurance scaling: 2 endurance plus 15 here gives 50 + 20 + 15 = 85 max
    /// health.
    /// </summary>
    public int BonusHealth { get; set; } = 0;
    public int BonusMana { get; set; } = 0;

    // === Stat Ranges (for random loot) ===

    public int MinBonusStrength { get; set; } = 0;
    public int MaxBonusStrength { get; set; } = 0;
    public int MinBonusIntelligence { get; set; } = 0;
    public int MaxBonusIntelligence { get; set; } = 0;
    public int MinBonusWisdom { get; set; } = 0;
    public int MaxBonusWisdom { get; set; } = 0;
    public int MinBonusEndurance { get; set; } = 0;
    public int MaxBonusEndurance { get; set; } = 0;
    public int MinBonusDexterity { get; set; } = 0;
    public int MaxBonusDexterity { get; set; } = 0;
    public int MinBonusHealth { get; set; } = 0;
    public int MaxBonusHealth { get; set; } = 0;
    public int MinBonusMana { get; set; } = 0;
    public int MaxBonusMana { get; set; } = 0;

    // === Weapon Stats ===

    public int MinMinDamage { get; set; } = 0;
    public int MaxMinDamage { get; set; } = 0;
    public int MinMaxDamage { get; set; } = 0;
    public int MaxMaxDamage { get; set; } = 0;

    /// <summary>Armor rating range.</summary>
    public int MinArmor { get; set; } = 0;
    public int MaxArmor { get; set; } = 0;

    public int MinDamage { get; set; } = 0;
    public int MaxDamage { get; set; } = 0;
    public float AttackRange { get; set; } = 0f; // 0 = melee

    [MaxLength(32)]
    public string DamageTypeKey { get; set; } = "physical";

    // === Armor Stats ===

    public int Armor { get; set; } = 0;

    // === Consumable Stats ===

    public int HealAmount { get; set; } = 0;
    public int ManaRestore { get; set; } = 0;
    public int StaminaRestore { get; set; } = 0;
    public int BuffDuration { get; set; } = 0; // Seconds, 0 = instant

    /// <summary>
    /// Buff resistances by type key, stored as JSON.
    /// </summary>
    [NotMapped]
    public Dictionary<string, float> BuffResistances
    {
        get
        {
            // Deserializes on every read and returns a new dictionary, so changes to the returned
            // object are lost unless it is assigned back. Malformed JSON or a JSON null gives an
            // empty dictionary.
            try { return System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, float>>(BuffResistancesJson) ?? new(); }
            catch { return new(); }
        }
        // Overwrites the whole JSON text, which the column caps at 1024 characters.
        set => BuffResistancesJson = System.Text.Json.JsonSerializer.Serialize(value);
    }

    [MaxLength(1024)]
    public string BuffResistancesJson { get; set; } = "{}";

    public bool IsTeleportScroll { get; set; } = false;

    // === Spell/Scroll ===

    /// <summary>If set, using this item teaches the linked spell definition.</summary>
    public int? TeachesSpellId { get; set; } = null;

    // === Stackable ===

    public bool Stackable { get; set; } = false;
    /// <summary>
    /// Defaults to 1, and Stackable defaults to false, so a new definition is a single item per
    /// stack.
    /// </summary>
    public int MaxStack { get; set; } = 1;

    // === Visuals ===

    public int SpriteId { get; set; } = 0;

    /// <summary>Per-type resistances, stored as JSON.</summary>
    [NotMapped]
    public Dictionary<string, float> Resistances
    {
        get
        {
            // Parses on every read, the same as BuffResistances, so mutate a copy and assign it
            // back to keep changes.
            try { return System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, float>>(ResistancesJson) ?? new(); }
            catch { return new(); }
        }
        set => ResistancesJson = System.Text.Json.JsonSerializer.Serialize(value);
    }

    [MaxLength(1024)]
    public string ResistancesJson { get; set; } = "{}";

    [MaxLength(256)]
    public string? SpritePath { get; set; }

    [MaxLength(16)]
    public string? TintColor { get; set; }

    // === Equipment Slot ===

    public DungeonEquipmentSlot? EquipSlot { get; set; }

    public bool IsEnabled { get; set; } = true;
}
