namespace DataServer.Data.Entities;

/// <summary>
/// Runtime combat stats calculated for a mob from its definition.
/// </summary>
public class DungeonMobCombatStats
{
    public int MaxHealth { get; set; }
    public int PhysicalDamage { get; set; }
    public int MagicDamage { get; set; }
    public int Armor { get; set; }
    public Dictionary<string, float> Resistances { get; set; } = new();
    public string DamageTypeKey { get; set; } = "physical";
    public float MoveSpeed { get; set; }
    public float AttackRange { get; set; }
    public float AttackSpeed { get; set; }
    public float AggroRange { get; set; }
    public float LeashRange { get; set; }
    public int XpReward { get; set; }

    /// <summary>
    /// Calculate damage after mob's armor and resistances.
    /// </summary>
    public int CalculateDamage(int rawDamage, string damageTypeKey)
    {
        float damage = rawDamage;

        // Apply armor (percentage reduction)
        if (Armor > 0)
        {
            // Armor 100 halves damage and armor 300 removes 75%. The reduction approaches but
            // never reaches 100%.
            float armorReduction = (float)Armor / (Armor + 100);
            damage *= (1f - armorReduction);
        }

        // Apply resistance by type
        if (Resistances.TryGetValue(damageTypeKey, out float resistance))
        {
            // Resistance can be negative (vulnerability) or positive (resistance)
            if (resistance >= 1f) return 0; // Immune
            // A negative resistance raises damage: -0.5 multiplies it by 1.5.
            damage *= (1f - resistance);
        }

        // Anything short of immunity deals at least 1, even for zero or negative raw damage. Only
        // immunity returns 0.
        return Math.Max(1, (int)damage);
    }
}
