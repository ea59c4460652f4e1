/*
 * Turns combat inputs into whole-number damage for both directions of a dungeon fight, and answers
 * related gear questions. Player-to-mob damage is scaled up by Strength or Intelligence, then cut
 * by mob armor and mob resistance. Mob-to-player damage is cut by player armor, a capped
 * resistance and a flat Endurance amount. The resistance map taken by the mob-to-player method
 * matches what CalculatePlayerTotalResistances builds. Other helpers sum gear armor, pick weapon
 * damage and check equip requirements.
 */
using DataServer.Data.Entities;

namespace Server.Game.Dungeon;

public static class CombatCalculator
{


    /// <summary>
    /// Calculate damage when a PLAYER attacks a MOB
    /// </summary>
    public static DamageResult CalculatePlayerToMobDamage(
        PlayerInstance player,
        MobInstance mob,
        string damageTypeKey,
        int baseDamage)
    {
        var damage = (float)baseDamage;

        // Apply player stat bonuses (5% per stat point)
        var statBonus = damageTypeKey == "physical" ? player.Strength : player.Intelligence;
        // Any key other than "physical" uses Intelligence. For example, base 20 with Intelligence
        // 10 gives 20 * 1.5 = 30.
        damage *= 1f + statBonus * 0.05f;

        // Armor reduction: Armor / (Armor + 100)
        var armorReduction = mob.Stats.Armor / (float)(mob.Stats.Armor + 100);
        // Armor 100 gives a reduction of 0.5, which halves damage. For positive armor the
        // reduction approaches 1 but never reaches it.
        damage *= 1f - armorReduction;

        // Resistance/Weakness
        var resistance = 0f;
        if (mob.Stats.Resistances.TryGetValue(damageTypeKey, out var resValue))
        {
            resistance = resValue;

            // Immunity (100%)
            if (resistance >= 1.0f)
            {
                return new DamageResult
                {
                    FinalDamage = 0,
                    WasResisted = true,
                    WasImmune = true,
                    DamageTypeKey = damageTypeKey
                };
            }

            // A negative resistance means weakness and raises damage. For example, -0.5 multiplies
            // damage by 1.5.
            damage *= 1f - resistance;
        }

        // The cast truncates, so 7.9 becomes 7. Any hit that is not immune then deals at least 1.
        var finalDamage = Math.Max(1, (int)damage);

        return new DamageResult
        {
            FinalDamage = finalDamage,
            WasResisted = resistance > 0f,
            WasWeakness = resistance < 0f,
            DamageTypeKey = damageTypeKey
        };
    }

    /// <summary>
    /// Calculate damage when a MOB attacks a PLAYER
    /// </summary>
    public static DamageResult CalculateMobToPlayerDamage(
        MobInstance mob,
        PlayerInstance player,
        string damageTypeKey,
        int baseDamage,
        Dictionary<string, float> playerTotalResistances)
    {
        var damage = (float)baseDamage;

        // Player armor reduction
        var armorReduction = player.Armor / (float)(player.Armor + 100);
        damage *= 1f - armorReduction;

        // Player resistance (armor + innate resistances)
        var resistance = 0f;
        if (playerTotalResistances.TryGetValue(damageTypeKey, out var resValue))
        {
            resistance = resValue;
        }

        // Only the upper bound is capped. Negative values pass through unchanged and increase
        // damage.
        resistance = Math.Min(resistance, 0.75f); // cap resistance

        if (resistance != 0f)
        {
            damage *= 1f - resistance;
        }



        // Player endurance flat damage reduction (0.5 per point)
         var enduranceReduction = player.Endurance * 0.5f;
        // For example, damage 10 with Endurance 30 gives 10 - 15 = -5, which is clamped to 1.
        damage = Math.Max(1, damage - enduranceReduction);

        var finalDamage = Math.Max(1, (int)damage);

        return new DamageResult
        {
            FinalDamage = finalDamage,
            WasResisted = resistance > 0f,
            WasWeakness = resistance < 0f,
            DamageTypeKey = damageTypeKey
        };
    }

    /// <summary>
    /// Calculate player's total resistances from gear + innate
    /// </summary>
    public static Dictionary<string, float> CalculatePlayerTotalResistances(
        Dictionary<string, float> innateResistances,
        List<DungeonItemDefinition> equippedItems)
    {
        // The copy leaves the caller's innate map unchanged. Gear then adds to the same key:
        // innate fire 0.2 plus an item's 0.3 gives 0.5. Totals can exceed the 0.75 cap, which is
        // applied only in CalculateMobToPlayerDamage.
        var total = new Dictionary<string, float>(innateResistances);

        foreach (var item in equippedItems)
        {
            foreach (var kvp in item.Resistances)
            {
                if (total.ContainsKey(kvp.Key))
                    total[kvp.Key] += kvp.Value;
                else
                    total[kvp.Key] = kvp.Value;
            }
        }

        return total;
    }

    /// <summary>
    /// Calculate player's total armor from gear
    /// </summary>
    public static int CalculatePlayerTotalArmor(List<DungeonItemDefinition> equippedItems)
    {
        // An empty list gives 0.
        return equippedItems.Sum(item => item.Armor);
    }

    /// <summary>
    /// Get player's weapon damage (from weapon or default)
    /// </summary>
    public static (int MinDamage, int MaxDamage, string DamageType) GetPlayerWeaponDamage(
        PlayerInstance player,
        DungeonItemDefinition? weapon)
    {
        if (weapon == null)
        {
            // Unarmed damage
            var minDmg = 1 + (int)(player.Strength * 0.5f);
            var maxDmg = 3 + (int)(player.Strength * 0.5f);
            return (minDmg, maxDmg, "physical");
        }

        return (weapon.MinDamage, weapon.MaxDamage, weapon.DamageTypeKey);
    }

    /// <summary>
    /// Check if character can equip item
    /// </summary>
    public static (bool CanEquip, string? Reason) CanEquipItem(DungeonCharacter character, DungeonItemDefinition item)
    {
        // Checks run in a fixed order, and only the first failing requirement's reason is
        // returned.
        if (character.Level < item.RequiredLevel)
            return (false, $"Requires level {item.RequiredLevel}");
        if (character.Strength < item.RequiredStrength)
            return (false, $"Requires {item.RequiredStrength} STR");
        if (character.Intelligence < item.RequiredIntelligence)
            return (false, $"Requires {item.RequiredIntelligence} INT");
        if (character.Wisdom < item.RequiredWisdom)
            return (false, $"Requires {item.RequiredWisdom} WIS");
        if (character.Dexterity < item.RequiredDexterity)
            return (false, $"Requires {item.RequiredDexterity} DEX");

        return (true, null);
    }
}

/// <summary>
/// WasImmune is set only on the player-to-mob immunity path. WasCritical is not set anywhere in
/// this class.
/// </summary>
public class DamageResult
{
    public int FinalDamage { get; set; }
    public string DamageTypeKey { get; set; } = "physical";
    public bool WasResisted { get; set; }
    public bool WasWeakness { get; set; }
    public bool WasImmune { get; set; }
    public bool WasCritical { get; set; }
}
