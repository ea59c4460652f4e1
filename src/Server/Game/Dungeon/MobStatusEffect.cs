namespace Server.Game.Dungeon;

/// <summary>
/// Status effect (buff/debuff) applied to a mob
/// </summary>
public class MobStatusEffect
{
    public string EffectType { get; set; } = ""; // e.g. "stun", "slow", "root", "silence"
    public float Duration { get; set; }
    /// <summary>
    /// Slow modifiers from several effects are multiplied together by MobInstance.GetSpeedModifier.
    /// </summary>
    public float Modifier { get; set; } = 1.0f; // For slow: 0.5 = 50% speed
    public float TickInterval { get; set; }
    public float NextTickIn { get; set; }
    /// <summary>
    /// 0 means no damage over time. Damage uses TickInterval and NextTickIn in seconds.
    /// </summary>
    public int DamagePerTick { get; set; }
    public ulong SourcePlayerId { get; set; }
}
