/*
 * Holds the mutable runtime state of one spawned mob: position and spawn point, health and mana,
 * combat stats, AI fields that MobAI reads and writes each tick, abilities, status effects,
 * visuals and loot taken from players. Computed properties derive the HP fraction and
 * crowd-control flags from StatusEffects. The helper methods turn a target position into a
 * four-way facing and an animation name of the form base_direction.
 */
using DataServer.Data.Entities;
using DataServer.Data.Enums;

namespace Server.Game.Dungeon;

/// <summary>
/// Runtime instance of a mob in a dungeon instance
/// </summary>
public class MobInstance
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public int DefinitionId { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public float Rotation { get; set; }
    public float SpawnX { get; set; }
    public float SpawnY { get; set; }
    public int Health { get; set; }
    public int MaxHealth { get; set; }
    public int Mana { get; set; }
    public int MaxMana { get; set; }
    public bool IsAlive { get; set; } = true;
    public DungeonMobCombatStats Stats { get; set; } = new();

    // AI State
    public MobState State { get; set; } = MobState.Idle;
    /// <summary>
    /// CheckPhaseTransition overwrites this when an HP phase is entered.
    /// </summary>
    public MobBehavior Behavior { get; set; } = MobBehavior.Aggressive;
    public MobType Type { get; set; }
    public List<MobPhaseConfig>? Phases { get; set; }
    /// <summary>
    /// 0 means no phase entered yet; entering Phases[i] stores i + 1.
    /// </summary>
    public int CurrentPhase { get; set; } = 0;
    public ulong? TargetId { get; set; }
    public long LastAttackTick { get; set; }
    /// <summary>
    /// Seconds in the current state; reset on state transitions and phase changes, and it drives
    /// the Skirmisher's 4 s cycle.
    /// </summary>
    public float StateTime { get; set; }
    public float LastX { get; set; }
    public float LastY { get; set; }
    /// <summary>
    /// Grows by 0.05 per blocked axis in MoveToward and triggers an unstick attempt past 1.
    /// </summary>
    public float StuckTime { get; set; }

    // Abilities
    public List<MobAbilityState> Abilities { get; set; } = new();
    /// <summary>
    /// While set, MobAI skips the behaviour routines until CastTimeRemaining reaches 0.
    /// </summary>
    public MobAbilityState? CastingAbility { get; set; }
    public float CastTimeRemaining { get; set; }

    // Status Effects
    public List<MobStatusEffect> StatusEffects { get; set; } = new();

    // Animations
    public string CurrentAnimation { get; set; } = "idle";
    public string FacingDirection { get; set; } = "down"; // "down", "up", "left", "right"

    // Advanced AI State
    public bool HasCalledForHelp { get; set; }
    /// <summary>
    /// ReturnToSpawn resets the wander target to (0, 0) on arrival.
    /// </summary>
    public float WanderTargetX { get; set; }
    public float WanderTargetY { get; set; }
    public List<(float x, float y)>? PatrolPath { get; set; }
    public int PatrolIndex { get; set; }
    public int EnrageStacks { get; set; }
    public float CombatTime { get; set; }

    // Visual Customization
    public string? SpriteConfigJson { get; set; }
    public string TintColor { get; set; } = "#ffffff";
    public float Scale { get; set; } = 1.0f;

    // Carried player loot
    public List<CarriedLoot> CarriedPlayerLoot { get; set; } = new();
    public bool HasCarriedLoot => CarriedPlayerLoot.Count > 0;

    // Computed Properties
    public float HpPercent => MaxHealth > 0 ? (float)Health / MaxHealth : 0;
    /// <summary>
    /// Only effects with time left count, so a stun at Duration 0 that has not yet been removed no
    /// longer stuns.
    /// </summary>
    public bool IsStunned => StatusEffects.Any(e => e.EffectType == "stun" && e.Duration > 0);
    public bool IsRooted => StatusEffects.Any(e => e.EffectType == "root" && e.Duration > 0);
    public bool IsSilenced => StatusEffects.Any(e => e.EffectType == "silence" && e.Duration > 0);
    /// <summary>
    /// AI routines use their own fallbacks only when this is 0 or less, so this default of 40 is
    /// what they normally read.
    /// </summary>
    public float PreferredRange { get; set; } = 40f;
    /// <summary>
    /// 0 disables fleeing, since the Skirmisher checks FleeThreshold &gt; 0 first.
    /// </summary>
    public float FleeThreshold { get; set; } = 0f;

    /// <summary>
    /// Get current movement speed modifier from effects
    /// </summary>
    public float GetSpeedModifier()
    {
        float modifier = 1f;
        foreach (var slow in StatusEffects.Where(e => e.EffectType == "slow"))
        {
            // Slows multiply together: two slows of 0.5 and 0.8 give 0.4. Duration is not checked
            // here.
            modifier *= slow.Modifier;
        }
        return modifier;
    }

    /// <summary>
    /// Update facing direction based on target position
    /// </summary>
    public void UpdateFacingDirection(float targetX, float targetY)
    {
        var dx = targetX - X;
        var dy = targetY - Y;

        // Ties in magnitude choose the vertical direction, and dx = dy = 0 gives "up".
        if (Math.Abs(dx) > Math.Abs(dy))
        {
            FacingDirection = dx > 0 ? "right" : "left";
        }
        else
        {
            // Positive dy maps to "down", so y grows downward on screen.
            FacingDirection = dy > 0 ? "down" : "up";
        }
    }

    /// <summary>
    /// Get the appropriate animation name based on state and direction
    /// </summary>
    public string GetDirectionalAnimation(string baseAnim)
    {
        // Example: "walk" while facing left gives "walk_left".
        return $"{baseAnim}_{FacingDirection}";
    }
}
