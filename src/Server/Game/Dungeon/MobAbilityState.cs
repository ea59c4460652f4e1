using DataServer.Data.Entities;

namespace Server.Game.Dungeon;

/// <summary>
/// Runtime state of a mob's ability
/// </summary>
public class MobAbilityState
{
    public MobAbilityDefinition Definition { get; set; } = null!;
    public int AbilityId { get; set; }
    public float CooldownRemaining { get; set; }
    public int Priority { get; set; }

    public int Phase { get; set; } = 0;

    // HP threshold restrictions (triggered when HP is within range)
    public float? MinHpPercent { get; set; }
    public float? MaxHpPercent { get; set; }

    /// <summary>
    /// Both HP bounds are inclusive fractions: Min 0.2 and Max 0.5 allow use from 20% to 50% HP. A
    /// null bound applies no limit.
    /// </summary>
    public bool IsAvailable(float currentHpPercent)
    {
        // Any cooldown at or below zero counts as ready.
        if (CooldownRemaining > 0) return false;
        if (MinHpPercent.HasValue && currentHpPercent < MinHpPercent.Value) return false;
        if (MaxHpPercent.HasValue && currentHpPercent > MaxHpPercent.Value) return false;
        return true;
    }
}
