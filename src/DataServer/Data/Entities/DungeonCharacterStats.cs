namespace DataServer.Data.Entities;

/// <summary>
/// Dungeon-specific stat calculations.
/// These do NOT affect Farm Survival character stats.
/// </summary>
public static class DungeonCharacterStats
{
    // Base movement speed
    private const float BaseSpeed = 100f;
    private const float DexSpeedModifier = 0.5f; // +0.5 per Dex point
    private const float MaxSpeed = 500f;

    /// <summary>
    /// Calculate max health based on Endurance.
    /// Base 50 + 10 per Endurance point.
    /// </summary>
    public static int GetMaxHealth(DungeonCharacter c) => 50 + (c.Endurance * 10);

    /// <summary>
    /// Calculate max mana based on Wisdom.
    /// Base 20 + 8 per Wisdom point.
    /// </summary>
    public static int GetMaxMana(DungeonCharacter c) => 20 + (c.Wisdom * 8);

    /// <summary>
    /// Calculate max stamina based on Endurance.
    /// Base 50 + 5 per Endurance point.
    /// </summary>
    public static int GetMaxStamina(DungeonCharacter c) => 50 + (c.Endurance * 5);

    /// <summary>
    /// XP multiplier based on Wisdom.
    /// +2% bonus per Wisdom point.
    /// </summary>
    public static float GetXpBonus(DungeonCharacter c) => 1f + (c.Wisdom * 0.02f);

    /// <summary>
    /// Movement speed based on Dexterity.
    /// Capped at MaxSpeed.
    /// </summary>
    public static float GetMoveSpeed(DungeonCharacter c) =>
        Math.Min(MaxSpeed, BaseSpeed + (c.Dexterity * DexSpeedModifier));

    /// <summary>
    /// Attack speed multiplier based on Dexterity.
    /// +2% per Dexterity point, multiplies weapon base speed.
    /// </summary>
    public static float GetAttackSpeed(DungeonCharacter c) =>
        1f + (c.Dexterity * 0.02f);

    /// <summary>
    /// Health regeneration rate.
    /// Base 1 HP/sec + bonus from Endurance.
    /// </summary>
    public static float GetRegenRate(DungeonCharacter c) =>
        1f + (c.Endurance * 0.1f);

    /// <summary>
    /// Get combat stats for damage calculation.
    /// Includes base stats + equipment bonuses.
    /// </summary>
    public static DungeonCharacterCombatStats GetCombatStats(DungeonCharacter c, List<DungeonItemDefinition>? equippedItems = null)
    {
        // Start from the character's own attributes. Equipment is added next so every derived
        // value uses the summed attributes.
        var stats = new DungeonCharacterCombatStats
        {
            Strength = c.Strength,
            Intelligence = c.Intelligence,
            Wisdom = c.Wisdom,
            Endurance = c.Endurance,
            Dexterity = c.Dexterity
        };

        // Add equipment bonuses
        if (equippedItems is not null)
        {
            // Bonuses simply add, with no cap here. An item listed twice counts twice.
            foreach (var item in equippedItems)
            {
                stats.Strength += item.BonusStrength;
                stats.Intelligence += item.BonusIntelligence;
                stats.Wisdom += item.BonusWisdom;
                stats.Endurance += item.BonusEndurance;
                stats.Dexterity += item.BonusDexterity;
                stats.BonusHealth += item.BonusHealth;
                stats.BonusMana += item.BonusMana;
                stats.Armor += item.Armor;
            }
        }

        // Calculate derived stats
        stats.MaxHealth = 50 + (stats.Endurance * 10) + stats.BonusHealth;
        // These repeat the single-stat formulas above but use equipment-adjusted attributes, so
        // changing a formula means changing both places.
        stats.MaxMana = 20 + (stats.Wisdom * 8) + stats.BonusMana;
        // Stamina gets no item bonus, while health and mana add BonusHealth and BonusMana.
        stats.MaxStamina = 50 + (stats.Endurance * 5);
        // Dexterity 40 gives 100 + 20 = 120. The 500 cap is reached at Dexterity 800.
        stats.MoveSpeed = Math.Min(MaxSpeed, BaseSpeed + (stats.Dexterity * DexSpeedModifier));
        stats.AttackSpeed = 1f + (stats.Dexterity * 0.02f);
        stats.RegenRate = 1f + (stats.Endurance * 0.1f);
        // Strength 10 gives 1 + 0.5 = 1.5 times physical damage; Intelligence scales spell damage
        // the same way.
        stats.PhysicalDamageMultiplier = 1f + (stats.Strength * 0.05f);
        stats.SpellDamageMultiplier = 1f + (stats.Intelligence * 0.05f);
        stats.XpBonus = 1f + (stats.Wisdom * 0.02f);

        return stats;
    }
}
