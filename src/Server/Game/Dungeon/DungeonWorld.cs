/*
 * Plain mutable data types for the runtime state of a dungeon instance: players, their status
 * effects, portals, projectiles, hazard zones, and the event records gathered into a TickResult.
 * Only PlayerInstance holds logic. It derives its crowd-control flags and a speed multiplier from
 * its StatusEffects list. An effect counts only while its Duration is above zero, so an expired
 * effect that is still in the list has no influence.
 */
using System.Collections.Concurrent;

namespace Server.Game.Dungeon;

/// <summary>
/// Mutable runtime state for one player character inside a dungeon instance.
/// Tracks position, health, combat state, and active effects.
/// </summary>
public class PlayerInstance
{
    /// <summary>Character ID</summary>
    public ulong CharacterId { get; set; }

    /// <summary>Character display name</summary>
    public string CharacterName { get; set; } = "";

    // --- Position ---
    public float X { get; set; }
    public float Y { get; set; }
    public float Rotation { get; set; }

    // --- Health/Resources ---
    public float Health { get; set; }
    public float MaxHealth { get; set; }
    public float Mana { get; set; }
    public float MaxMana { get; set; }
    public float Stamina { get; set; }
    public float MaxStamina { get; set; }

    // --- Stats ---
    public int Strength { get; set; }
    public int Intelligence { get; set; }
    public int Wisdom { get; set; }
    public int Endurance { get; set; }
    public int Dexterity { get; set; }
    public int Armor { get; set; }
    public float MoveSpeed { get; set; } = 100f;
    public float AttackSpeed { get; set; } = 1f;

    // --- Combat ---
    public string WeaponDamageTypeKey { get; set; } = "physical";
    public Dictionary<string, float> Resistances { get; set; } = new();
    public bool IsInCombat { get; set; }
    public int XpGained { get; set; }
    public int MobsKilled { get; set; }
    public int PlayersKilled { get; set; }

    // --- Timing ---
    public long LastAttackTick { get; set; }
    public long LastCombatTick { get; set; }

    // --- Input (from client) ---
    public float InputX { get; set; }
    public float InputY { get; set; }
    public bool WantsToAttack { get; set; }
    /// <summary>
    /// Nullable, so "no target chosen" is kept apart from a target whose id is 0.
    /// </summary>
    public ulong? AttackTargetId { get; set; }

    // --- Status Effects ---
    public List<PlayerStatusEffect> StatusEffects { get; set; } = new();

    /// <summary>
    /// A stored flag, not derived from Health, so a Health of zero does not by itself make IsAlive
    /// false; a new instance starts alive.
    /// </summary>
    public bool IsAlive { get; set; } = true;
    /// <summary>
    /// Each flag rescans the whole list on every read. EffectType is matched by exact,
    /// case-sensitive string equality, so an effect typed "Stun" would not stun. An entry whose
    /// Duration is zero or negative is ignored even though it stays in the list.
    /// </summary>
    public bool IsStunned => StatusEffects.Any(e => e.EffectType == "stun" && e.Duration > 0);
    public bool IsRooted => StatusEffects.Any(e => e.EffectType == "root" && e.Duration > 0);
    public bool IsFeared => StatusEffects.Any(e => e.EffectType == "fear" && e.Duration > 0);
    public bool IsSilenced => StatusEffects.Any(e => e.EffectType == "silence" && e.Duration > 0);

    /// <summary>
    /// Multiplies the Modifier of every active "slow" effect, so slows stack multiplicatively. For
    /// example, slows of 0.5 and 0.8 give 0.4, and no slows give 1.0. A Modifier above 1 would
    /// raise the result.
    /// </summary>
    public float GetSpeedModifier()
    {
        float modifier = 1.0f;
        foreach (var effect in StatusEffects.Where(e => e.EffectType == "slow" && e.Duration > 0))
        {
            modifier *= effect.Modifier;
        }
        return modifier;
    }
}

/// <summary>
/// EffectType is the string the PlayerInstance flags compare against. Modifier defaults to 1, so a
/// slow created without one leaves the speed product unchanged.
/// </summary>
public class PlayerStatusEffect
{
    public string EffectType { get; set; } = "";
    public float Duration { get; set; }
    public float Modifier { get; set; } = 1f;
    public float TickInterval { get; set; }
    public float NextTickIn { get; set; }
    public int DamagePerTick { get; set; }
    public int SourceMobId { get; set; }
}

/// <summary>
/// A portal to transition between levels.
/// </summary>
public class PortalInstance
{
    public int Id { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public PortalType Type { get; set; }
    public bool IsActive { get; set; } = true;
}

/// <summary>
/// A projectile spawned by a mob ability, tracked per-tick.
/// </summary>
public class ProjectileInstance
{
    public int Id { get; set; }
    public int SourceMobId { get; set; }
    public int AbilityId { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public float VelocityX { get; set; }
    public float VelocityY { get; set; }
    public float Speed { get; set; }
    public float TargetX { get; set; }
    public float TargetY { get; set; }
    public int Damage { get; set; }
    public string DamageTypeKey { get; set; } = "physical";
    public float MaxRange { get; set; } = 500f;
    public float AoeRadius { get; set; }
    public string SpriteKey { get; set; } = "projectile_default";
    public float DistanceTraveled { get; set; }
}

/// <summary>
/// A ground hazard zone spawned as an AoE.
/// </summary>
public class HazardZone
{
    public int Id { get; set; }
    public int SourceMobId { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public float Radius { get; set; }
    public int DamagePerTick { get; set; }
    public string DamageTypeKey { get; set; } = "fire";
    public float TickInterval { get; set; }
    public float NextTickIn { get; set; }
    public float Duration { get; set; }
    public string VisualKey { get; set; } = "hazard_default";
}

/// <summary>
/// Set by the tick to signal the dungeon service to broadcast an ability animation.
/// </summary>
public class AbilityEvent
{
    public EntityType SourceType { get; set; }
    public int SourceId { get; set; }
    public string AbilityKey { get; set; } = "";
    public float TargetX { get; set; }
    public float TargetY { get; set; }
    /// <summary>
    /// Nullable, so an event may carry only the TargetX/TargetY point without naming a target
    /// entity.
    /// </summary>
    public int? TargetId { get; set; }
    public string AnimationKey { get; set; } = "attack";
}

/// <summary>
/// Result of a single combat tick, containing events to broadcast.
/// </summary>
public class TickResult
{
    /// <summary>
    /// Every list starts empty rather than null, so a consumer can iterate a TickResult with
    /// nothing in it without checking.
    /// </summary>
    public List<DamageEvent> DamageEvents { get; set; } = new();
    public List<DeathEvent> DeathEvents { get; set; } = new();
    public List<AbilityEvent> AbilityEvents { get; set; } = new();
    public DungeonPhase Phase { get; set; }
}

/// <summary>
/// A damage event to broadcast to clients.
/// </summary>
public class DamageEvent
{
    public EntityType SourceType { get; set; }
    public int SourceId { get; set; }
    public EntityType TargetType { get; set; }
    public int TargetId { get; set; }
    public int Damage { get; set; }
    public string DamageTypeKey { get; set; } = "physical";
    public bool WasResisted { get; set; }
    public bool WasWeakness { get; set; }
    public bool WasImmune { get; set; }
}

/// <summary>
/// A death event to broadcast to clients.
/// </summary>
public class DeathEvent
{
    public EntityType EntityType { get; set; }
    public int EntityId { get; set; }
    public EntityType KillerType { get; set; }
    public int KillerId { get; set; }
    public string EntityName { get; set; } = "";
    public string KillerName { get; set; } = "";
    public int XpReward { get; set; }
}
