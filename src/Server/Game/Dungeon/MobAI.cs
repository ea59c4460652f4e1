/*
 * Drives every mob's per-tick decisions inside a dungeon simulation. UpdateMob is the single entry
 * point: it ticks cooldowns and status effects, applies HP-based phase changes, finishes or
 * continues a cast, then dispatches on Behavior to a routine. Each routine picks a player target,
 * keeps the mob leashed to its spawn, and sets State, TargetId, facing and a directional animation
 * name. The routines share movement helpers that step along a unit vector and test each axis
 * against sim.CanMoveTo, and an out-of-combat wander loop that also regenerates health. All
 * per-mob state lives on MobInstance; the class itself holds only a shared Random.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Server.Game.Dungeon;

namespace Server.Game.Dungeon
{
    public static class MobAI
    {
        /// <summary>
        /// One generator shared by every mob, used for wander delays, angles and distances.
        /// </summary>
        private static readonly Random _rng = new();

        /// <summary>
        /// Called once per mob per simulation tick with elapsed seconds. Cooldowns and status
        /// effects tick first so damage over time can kill before anything else runs. Phase checks
        /// come before the cast and behaviour steps, so a new Behavior applies this same tick.
        /// StateTime grows before the behaviour routines read it.
        /// </summary>
        public static void UpdateMob(MobInstance mob, DungeonSimulation sim, float deltaTime)
        {
            // A dead or stunned mob returns before any other step of the tick.
            if (!mob.IsAlive || mob.IsStunned) return;

            // Update ability cooldowns
            UpdateCooldowns(mob, deltaTime);

            // Update status effects
            UpdateStatusEffects(mob, sim, deltaTime);
            // A damage-over-time tick in UpdateStatusEffects may have just set IsAlive to false.
            // Stopping here keeps a dead mob from moving or finishing a cast.
            if (!mob.IsAlive) return;

            // Check phase transitions
            CheckPhaseTransition(mob);

            // Update state time
            mob.StateTime += deltaTime;

            // Handle casting
            if (mob.CastingAbility != null)
            {
                // While a cast is in progress the behaviour switch is skipped, so the mob neither
                // moves nor retargets. Example: CastTimeRemaining 0.08 with 0.05 s ticks goes to
                // 0.03, then -0.02, and fires on the second tick.
                mob.CastTimeRemaining -= deltaTime;
                if (mob.CastTimeRemaining <= 0f)
                {
                    ExecuteAbility(mob, mob.CastingAbility, sim);
                    // After executing, the cast is cleared and the mob reset to Idle with
                    // StateTime 0, so the next tick goes through the behaviour switch again.
                    mob.CastingAbility = null;
                    mob.State = MobState.Idle;
                    mob.StateTime = 0f;
                }
                return;
            }

            // Update based on behavior
            switch (mob.Behavior)
            {
                case DataServer.Data.Enums.MobBehavior.Aggressive:
                    UpdateAggressive(mob, sim, deltaTime);
                    break;
                case DataServer.Data.Enums.MobBehavior.Defensive:
                    UpdateDefensive(mob, sim, deltaTime);
                    break;
                case DataServer.Data.Enums.MobBehavior.Ranged:
                    UpdateRanged(mob, sim, deltaTime);
                    break;
                case DataServer.Data.Enums.MobBehavior.Skirmisher:
                    UpdateSkirmisher(mob, sim, deltaTime);
                    break;
                case DataServer.Data.Enums.MobBehavior.Tank:
                    UpdateTank(mob, sim, deltaTime);
                    break;
                case DataServer.Data.Enums.MobBehavior.Assassin:
                    UpdateAssassin(mob, sim, deltaTime);
                    break;
                case DataServer.Data.Enums.MobBehavior.Healer:
                    UpdateHealer(mob, sim, deltaTime);
                    break;
                case DataServer.Data.Enums.MobBehavior.Patrol:
                    UpdatePatrol(mob, sim, deltaTime);
                    break;
                case DataServer.Data.Enums.MobBehavior.Pack:
                    UpdatePack(mob, sim, deltaTime);
                    break;
                case DataServer.Data.Enums.MobBehavior.Summoner:
                    UpdateSummoner(mob, sim, deltaTime);
                    break;
                // Any behaviour not listed falls back to the aggressive routine.
                default:
                    UpdateAggressive(mob, sim, deltaTime);
                    break;
            }
        }

        #region Behavior Implementations

        /// <summary>
        /// Aggressive: Always targets nearest player, attacks immediately
        /// </summary>
        private static void UpdateAggressive(MobInstance mob, DungeonSimulation sim, float deltaTime)
        {
            // Nearest living player inside AggroRange. With none, the mob drops into idle
            // wandering, which also regenerates health.
            var target = FindNearestPlayer(mob, sim);
            if (target == null)
            {
                UpdateIdleWander(mob, sim, deltaTime);
                return;
            }

            var distanceToTarget = GetDistance(mob.X, mob.Y, target.X, target.Y);
            var distanceFromSpawn = GetDistance(mob.X, mob.Y, mob.SpawnX, mob.SpawnY);

            // Check leash range
            if (distanceFromSpawn > mob.Stats.LeashRange)
            {
                // The leash is measured from the mob's own position to its spawn, not from the
                // player. Once past LeashRange the mob walks home and drops TargetId instead of
                // attacking.
                ReturnToSpawn(mob, sim, deltaTime);
                return;
            }

            mob.TargetId = target.CharacterId;
            mob.UpdateFacingDirection(target.X, target.Y);
            // CombatTime is only accumulated here and in UpdateRanged; ReturnToSpawn zeroes it on
            // arrival.
            mob.CombatTime += deltaTime;

            // Attacking only sets State and animation; this class applies no damage.
            if (distanceToTarget <= mob.Stats.AttackRange)
            {
                mob.State = MobState.Attacking;
                mob.CurrentAnimation = mob.GetDirectionalAnimation("attack");
            }
            else
            {
                mob.State = MobState.Chasing;
                mob.CurrentAnimation = mob.GetDirectionalAnimation("walk");
                // Step length is MoveSpeed per second times deltaTime, so 100 units/s over a 0.05
                // s tick gives a 5-unit step.
                MoveToward(mob, target.X, target.Y, mob.Stats.MoveSpeed * deltaTime, sim);
            }
        }

        /// <summary>
        /// Defensive: Only attacks if player gets too close to spawn, guards area
        /// </summary>
        private static void UpdateDefensive(MobInstance mob, DungeonSimulation sim, float deltaTime)
        {
            // Example with AggroRange 200 and LeashRange 300: a player counts as a threat only if
            // within 200 of the mob and within 150 of spawn. The mob then pursues at 70% speed but
            // heads home once it is more than 150 from spawn.
            var target = FindNearestPlayer(mob, sim);
            var distanceFromSpawn = GetDistance(mob.X, mob.Y, mob.SpawnX, mob.SpawnY);

            // Only act if player is within a smaller guard radius
            if (target != null)
            {
                var playerDistToSpawn = GetDistance(target.X, target.Y, mob.SpawnX, mob.SpawnY);
                var playerDistToMe = GetDistance(mob.X, mob.Y, target.X, target.Y);

                // Player near spawn = threat
                if (playerDistToSpawn <= mob.Stats.AggroRange * 0.75f)
                {
                    // Stay somewhat close to spawn
                    if (distanceFromSpawn > mob.Stats.LeashRange * 0.5f)
                    {
                        ReturnToSpawn(mob, sim, deltaTime);
                        return;
                    }

                    mob.TargetId = target.CharacterId;
                    mob.UpdateFacingDirection(target.X, target.Y);

                    if (playerDistToMe <= mob.Stats.AttackRange)
                    {
                        mob.State = MobState.Attacking;
                        mob.CurrentAnimation = mob.GetDirectionalAnimation("attack");
                    }
                    else
                    {
                        // Slower pursuit
                        mob.State = MobState.Chasing;
                        // This branch sets no walk animation, so the last chosen animation stays.
                        MoveToward(mob, target.X, target.Y, mob.Stats.MoveSpeed * 0.7f * deltaTime, sim);
                    }
                    return;
                }
            }

            // No threat - minimal wandering
            mob.TargetId = null;
            // A guard more than 80 units from spawn walks back, which keeps it near its post.
            UpdateIdleWander(mob, sim, deltaTime, 80f); // Small wander radius
        }

        /// <summary>
        /// Ranged: Maintains distance, kites away from close approaches
        /// </summary>
        private static void UpdateRanged(MobInstance mob, DungeonSimulation sim, float deltaTime)
        {
            var target = FindNearestPlayer(mob, sim);
            if (target == null)
            {
                UpdateIdleWander(mob, sim, deltaTime);
                return;
            }

            var distanceToTarget = GetDistance(mob.X, mob.Y, target.X, target.Y);
            var distanceFromSpawn = GetDistance(mob.X, mob.Y, mob.SpawnX, mob.SpawnY);

            if (distanceFromSpawn > mob.Stats.LeashRange)
            {
                ReturnToSpawn(mob, sim, deltaTime);
                return;
            }

            mob.TargetId = target.CharacterId;
            mob.UpdateFacingDirection(target.X, target.Y);
            mob.CombatTime += deltaTime;

            // The 120 fallback applies only when PreferredRange is zero or negative; MobInstance
            // defaults it to 40. With 120: under 60 the mob kites away, over 156 it approaches,
            // and between 60 and 156 it attacks.
            var preferredRange = mob.PreferredRange > 0 ? mob.PreferredRange : 120f;

            // Too close - back away
            if (distanceToTarget < preferredRange * 0.5f)
            {
                mob.State = MobState.Kiting;
                mob.CurrentAnimation = mob.GetDirectionalAnimation("walk");
                // Backing away uses full move speed. MoveAwayFrom does not update Rotation or
                // StuckTime.
                MoveAwayFrom(mob, target.X, target.Y, mob.Stats.MoveSpeed * deltaTime, sim);
            }
            // Too far but in range - approach slightly
            else if (distanceToTarget > preferredRange * 1.3f && distanceToTarget <= mob.Stats.LeashRange)
            {
                // The approach only fires while the target is also within LeashRange of the mob. A
                // target farther than that falls to the attack branch.
                mob.State = MobState.Chasing;
                mob.CurrentAnimation = mob.GetDirectionalAnimation("walk");
                MoveToward(mob, target.X, target.Y, mob.Stats.MoveSpeed * deltaTime, sim);
            }
            // Good range - attack
            else
            {
                // Attacking is chosen by the preferred-range band alone; Stats.AttackRange is not
                // consulted here.
                mob.State = MobState.Attacking;
                mob.CurrentAnimation = mob.GetDirectionalAnimation("attack");
            }
        }

        /// <summary>
        /// Skirmisher: Combines ranged and melee, switches between both
        /// </summary>
        private static void UpdateSkirmisher(MobInstance mob, DungeonSimulation sim, float deltaTime)
        {
            var target = FindNearestPlayer(mob, sim);
            if (target == null)
            {
                UpdateIdleWander(mob, sim, deltaTime);
                return;
            }

            var distanceToTarget = GetDistance(mob.X, mob.Y, target.X, target.Y);
            var distanceFromSpawn = GetDistance(mob.X, mob.Y, mob.SpawnX, mob.SpawnY);

            // Check flee threshold
            if (mob.FleeThreshold > 0 && mob.HpPercent <= mob.FleeThreshold)
            {
                // The flee check runs before the leash check, so a low-HP skirmisher keeps running
                // at 130% speed even past LeashRange. Example: FleeThreshold 0.25 with Health 200
                // of 1000 gives HpPercent 0.2, so the mob flees.
                mob.State = MobState.Fleeing;
                mob.CurrentAnimation = mob.GetDirectionalAnimation("walk");
                MoveAwayFrom(mob, target.X, target.Y, mob.Stats.MoveSpeed * 1.3f * deltaTime, sim);
                return;
            }

            if (distanceFromSpawn > mob.Stats.LeashRange)
            {
                ReturnToSpawn(mob, sim, deltaTime);
                return;
            }

            mob.TargetId = target.CharacterId;
            mob.UpdateFacingDirection(target.X, target.Y);

            // Alternate between approach and retreat based on time
            var cyclePhase = mob.StateTime % 4.0f; // 4 second cycle

            // StateTime modulo 4 splits time into 2 s of pressing in and 2 s of backing off.
            // StateTime 5.3 gives 1.3 (press in); 6.5 gives 2.5 (back off). Anything that resets
            // StateTime restarts the cycle, including phase changes, cast completion and wander
            // transitions.
            if (cyclePhase < 2.0f)
            {
                // Close in and melee
                if (distanceToTarget <= mob.Stats.AttackRange)
                {
                    mob.State = MobState.Attacking;
                    mob.CurrentAnimation = mob.GetDirectionalAnimation("attack");
                }
                else
                {
                    mob.State = MobState.Chasing;
                    // Closes in at 120% speed; no walk animation is set in this branch.
                    MoveToward(mob, target.X, target.Y, mob.Stats.MoveSpeed * 1.2f * deltaTime, sim);
                }
            }
            else
            {
                // Kite back for ranged
                mob.State = MobState.Kiting;
                mob.CurrentAnimation = mob.GetDirectionalAnimation("walk");
                MoveAwayFrom(mob, target.X, target.Y, mob.Stats.MoveSpeed * deltaTime, sim);
            }
        }

        /// <summary>
        /// Tank: Slow, lumbering pursuit, small wander radius
        /// </summary>
        private static void UpdateTank(MobInstance mob, DungeonSimulation sim, float deltaTime)
        {
            var target = FindNearestPlayer(mob, sim);
            if (target == null)
            {
                // Tanks wander less
                UpdateIdleWander(mob, sim, deltaTime, 50f);
                return;
            }

            var distanceFromSpawn = GetDistance(mob.X, mob.Y, mob.SpawnX, mob.SpawnY);

            if (distanceFromSpawn > mob.Stats.LeashRange)
            {
                ReturnToSpawn(mob, sim, deltaTime);
                return;
            }

            var distanceToTarget = GetDistance(mob.X, mob.Y, target.X, target.Y);

            mob.TargetId = target.CharacterId;
            mob.UpdateFacingDirection(target.X, target.Y);

            if (distanceToTarget <= mob.Stats.AttackRange)
            {
                mob.State = MobState.Attacking;
                mob.CurrentAnimation = mob.GetDirectionalAnimation("attack");
            }
            else
            {
                // Slow, lumbering pursuit
                mob.State = MobState.Chasing;
                mob.CurrentAnimation = mob.GetDirectionalAnimation("walk");
                // Pursuit runs at 60% of MoveSpeed. Leash and attack-range rules otherwise match
                // the aggressive routine.
                MoveToward(mob, target.X, target.Y, mob.Stats.MoveSpeed * 0.6f * deltaTime, sim);
            }
        }

        /// <summary>
        /// Assassin: Targets low HP players, high burst
        /// </summary>
        private static void UpdateAssassin(MobInstance mob, DungeonSimulation sim, float deltaTime)
        {
            // Find player with lowest HP percentage
            var target = sim.Players.Values
                .Where(p => p.IsAlive)
                .Where(p => GetDistance(mob.X, mob.Y, p.X, p.Y) <= mob.Stats.AggroRange)
                .OrderBy(p => p.Health / p.MaxHealth)
                .FirstOrDefault();

            // The target is the living player within AggroRange with the smallest
            // Health-to-MaxHealth ratio, not the nearest. Ties keep the order in which sim.Players
            // enumerates them.
            if (target == null)
            {
                UpdateIdleWander(mob, sim, deltaTime);
                return;
            }

            var distanceToTarget = GetDistance(mob.X, mob.Y, target.X, target.Y);
            var distanceFromSpawn = GetDistance(mob.X, mob.Y, mob.SpawnX, mob.SpawnY);

            if (distanceFromSpawn > mob.Stats.LeashRange)
            {
                ReturnToSpawn(mob, sim, deltaTime);
                return;
            }

            mob.TargetId = target.CharacterId;
            mob.UpdateFacingDirection(target.X, target.Y);

            if (distanceToTarget <= mob.Stats.AttackRange)
            {
                mob.State = MobState.Attacking;
                mob.CurrentAnimation = mob.GetDirectionalAnimation("attack");
            }
            else
            {
                // Fast sprint to target
                mob.State = MobState.Chasing;
                mob.CurrentAnimation = mob.GetDirectionalAnimation("walk");
                // Sprints at 130% of MoveSpeed.
                MoveToward(mob, target.X, target.Y, mob.Stats.MoveSpeed * 1.3f * deltaTime, sim);
            }
        }

        /// <summary>
        /// Healer: Stays back, heals nearby allies, flees from melee
        /// </summary>
        private static void UpdateHealer(MobInstance mob, DungeonSimulation sim, float deltaTime)
        {
            // Find wounded ally first
            var woundedAlly = sim.Mobs.Values
                .Where(m => m.IsAlive && m.Id != mob.Id)
                .Where(m => GetDistance(mob.X, mob.Y, m.X, m.Y) <= 150f)
                .Where(m => m.HpPercent < 0.7f)
                .OrderBy(m => m.HpPercent)
                .FirstOrDefault();

            // The ally search covers other living mobs within 150 units below 70% HP, most wounded
            // first. The healer's own HP is not part of this search.
            if (woundedAlly != null)
            {
                // Check if we can heal
                var healAbility = mob.Abilities
                    .Where(a => a.Definition.AbilityType == DataServer.Data.Enums.MobAbilityType.HealAlly 
                             || a.Definition.AbilityType == DataServer.Data.Enums.MobAbilityType.HealAoe)
                    .FirstOrDefault(a => a.IsAvailable(mob.HpPercent));

                // IsAvailable is checked against the healer's own HpPercent, so an ability's
                // Min/MaxHpPercent window refers to the caster, not the ally. This routine only
                // sets Healing and faces the ally; it starts no cast and sets no TargetId.
                if (healAbility != null)
                {
                    mob.State = MobState.Healing;
                    mob.UpdateFacingDirection(woundedAlly.X, woundedAlly.Y);
                    mob.CurrentAnimation = mob.GetDirectionalAnimation("cast");
                    return;
                }
            }

            // Find nearest player to avoid
            var threat = FindNearestPlayer(mob, sim);
            if (threat != null)
            {
                var distanceToPlayer = GetDistance(mob.X, mob.Y, threat.X, threat.Y);
                // The avoid range falls back to 150 only when PreferredRange is zero or negative.
                var avoidRange = mob.PreferredRange > 0 ? mob.PreferredRange : 150f;

                // Under avoidRange the healer backs off. At or beyond it, Attacking is set only if
                // AttackRange reaches that far; otherwise State is left as it was. Neither branch
                // sets an animation.
                if (distanceToPlayer < avoidRange)
                {
                    mob.State = MobState.Kiting;
                    MoveAwayFrom(mob, threat.X, threat.Y, mob.Stats.MoveSpeed * deltaTime, sim);
                }
                else if (distanceToPlayer <= mob.Stats.AttackRange)
                {
                    // Defensive basic attack if needed
                    mob.State = MobState.Attacking;
                }
            }
            else
            {
                UpdateIdleWander(mob, sim, deltaTime);
            }
        }

        /// <summary>
        /// Patrol: Wanders a wide area, calls for help when engaging
        /// </summary>
        private static void UpdatePatrol(MobInstance mob, DungeonSimulation sim, float deltaTime)
        {
            // Check for combat first
            var target = FindNearestPlayer(mob, sim);
            // The help call happens once per engagement; HasCalledForHelp is cleared only on a
            // tick with no player in aggro range. CallForHelp runs before UpdateAggressive sets
            // TargetId, so allies are handed whatever target the mob held at the start of this
            // tick.
            if (target != null)
            {
                // Call for help
                if (!mob.HasCalledForHelp)
                {
                    CallForHelp(mob, sim);
                }
                // After the call, the full aggressive routine runs, including its leash check.
                UpdateAggressive(mob, sim, deltaTime);
                return;
            }

            // Reset help flag when not in combat
            mob.HasCalledForHelp = false;

            // Wide wander radius
            UpdateIdleWander(mob, sim, deltaTime, 150f);
        }

        /// <summary>
        /// Pack: Calls for help when entering combat, moves in packs
        /// </summary>
        private static void UpdatePack(MobInstance mob, DungeonSimulation sim, float deltaTime)
        {
            var target = FindNearestPlayer(mob, sim);
            if (target != null)
            {
                // First to aggro calls for help
                if (!mob.HasCalledForHelp)
                {
                    // Same single-call pattern as Patrol, followed by aggressive pursuit.
                    CallForHelp(mob, sim);
                }
                UpdateAggressive(mob, sim, deltaTime);
                return;
            }

            mob.HasCalledForHelp = false;
            // Uses the default wander radius, unlike Patrol's wider 150.
            UpdateIdleWander(mob, sim, deltaTime);
        }

        /// <summary>
        /// Summoner: Stays back, summons minions, casts debuffs
        /// </summary>
        private static void UpdateSummoner(MobInstance mob, DungeonSimulation sim, float deltaTime)
        {
            var target = FindNearestPlayer(mob, sim);
            if (target == null)
            {
                UpdateIdleWander(mob, sim, deltaTime);
                return;
            }

            // This routine has no leash check, so kiting is not bounded by distance from spawn.
            var distanceToTarget = GetDistance(mob.X, mob.Y, target.X, target.Y);
            // With the 200 fallback, the summoner backs away whenever a player is closer than 100.
            var preferredRange = mob.PreferredRange > 0 ? mob.PreferredRange : 200f;

            mob.TargetId = target.CharacterId;
            mob.UpdateFacingDirection(target.X, target.Y);

            // Stay far back
            if (distanceToTarget < preferredRange * 0.5f)
            {
                mob.State = MobState.Kiting;
                MoveAwayFrom(mob, target.X, target.Y, mob.Stats.MoveSpeed * deltaTime, sim);
            }
            else
            {
                // Summon or cast debuffs
                mob.State = MobState.Summoning;
                // Summoning is only a state and a cast animation here; no ability is started.
                mob.CurrentAnimation = mob.GetDirectionalAnimation("cast");
            }
        }

        #endregion

        #region Movement Helpers

        /// <summary>
        /// A wanderRadius of 0 means max(0.6 × LeashRange, 100). LeashRange 300 gives 180;
        /// LeashRange 120 gives 100. Beyond the radius the mob walks home instead of wandering.
        /// </summary>
        private static void UpdateIdleWander(MobInstance mob, DungeonSimulation sim, float deltaTime, float wanderRadius = 0f)
        {
            if (wanderRadius <= 0f)
                wanderRadius = Math.Max(mob.Stats.LeashRange * 0.6f, 100f);

            var distanceFromSpawn = GetDistance(mob.X, mob.Y, mob.SpawnX, mob.SpawnY);

            if (distanceFromSpawn > wanderRadius)
            {
                ReturnToSpawn(mob, sim, deltaTime);
                return;
            }

            // Regenerate health when out of combat
            if (mob.Health < mob.MaxHealth)
            {
                // Regenerates 2% of MaxHealth per second, truncated to int each tick. MaxHealth
                // 1000 at 0.05 s adds 1; MaxHealth 400 adds 0.4, which truncates to 0.
                mob.Health = Math.Min(mob.MaxHealth, mob.Health + (int)(mob.MaxHealth * 0.02f * deltaTime));
            }

            // Idle or Returning state - check if we should wander
            if (mob.State == MobState.Idle || mob.State == MobState.Returning)
            {
                // Start wandering if idle for a bit
                if (mob.StateTime >= 1.5 + _rng.NextDouble() * 2.0)
                {
                    // Pick a random wander target, up to 8 attempts
                    var foundTarget = false;
                    // The idle delay above is re-rolled each tick between 1.5 and 3.5 s. Each
                    // attempt picks a point at a random angle around spawn, not around the current
                    // position, at a distance of 40 to 40 + radius/2 (radius 180 gives 40 to 130).
                    // The first point CanMoveTo accepts wins. After 8 failures the mob stays put
                    // and tries again next tick.
                    for (int attempt = 0; attempt < 8; attempt++)
                    {
                        var wanderAngle = (float)(_rng.NextDouble() * Math.PI * 2.0);
                        var randomDist = 40f + (float)(_rng.NextDouble() * wanderRadius * 0.5);

                        var newWanderX = mob.SpawnX + MathF.Cos(wanderAngle) * randomDist;
                        var newWanderY = mob.SpawnY + MathF.Sin(wanderAngle) * randomDist;

                        if (sim.CanMoveTo(newWanderX, newWanderY))
                        {
                            mob.WanderTargetX = newWanderX;
                            mob.WanderTargetY = newWanderY;
                            foundTarget = true;
                            break;
                        }
                    }

                    if (foundTarget)
                    {
                        // Walking to a wander point reuses Chasing. As a result, the else branch
                        // below treats any state other than Idle or Returning as walking to
                        // WanderTarget, including Attacking or Kiting left over from combat.
                        mob.State = MobState.Chasing; // Use chasing state to walk to a point
                        mob.StateTime = 0;
                        mob.UpdateFacingDirection(mob.WanderTargetX, mob.WanderTargetY);
                        mob.CurrentAnimation = mob.GetDirectionalAnimation("walk");
                    }
                }
            }
            else
            {
                // Wandering / Walking state
                var distToWander = GetDistance(mob.X, mob.Y, mob.WanderTargetX, mob.WanderTargetY);
                // Within 20 units counts as arrived. After 10 s of walking the mob gives up and
                // idles.
                if (distToWander < 20f || mob.StateTime > 10f)
                {
                    // Arrived or stuck for too long, relax to idle
                    mob.State = MobState.Idle;
                    mob.StateTime = 0;
                    mob.CurrentAnimation = mob.GetDirectionalAnimation("idle");
                }
                else
                {
                    // Keep walking to wander target
                    mob.UpdateFacingDirection(mob.WanderTargetX, mob.WanderTargetY);
                    mob.CurrentAnimation = mob.GetDirectionalAnimation("walk");
                    // Wandering moves at 30% of MoveSpeed.
                    MoveToward(mob, mob.WanderTargetX, mob.WanderTargetY, mob.Stats.MoveSpeed * 0.3f * deltaTime, sim);
                }
            }
        }

        /// <summary>
        /// Within 20 units of spawn the mob counts as home. Otherwise it walks back at full speed
        /// and regenerates 5% of MaxHealth per second, truncated per tick; MaxHealth 2000 at 0.05 s
        /// adds 5.
        /// </summary>
        private static void ReturnToSpawn(MobInstance mob, DungeonSimulation sim, float deltaTime)
        {
            var distance = GetDistance(mob.X, mob.Y, mob.SpawnX, mob.SpawnY);

            if (distance < 20f)
            {
                // Arrived at spawn
                mob.State = MobState.Idle;
                mob.TargetId = null;
                mob.CombatTime = 0;
                mob.StateTime = 0;
                // The wander target is zeroed on arrival; the next successful wander pick
                // overwrites it.
                mob.WanderTargetX = 0;
                mob.WanderTargetY = 0;
                mob.CurrentAnimation = mob.GetDirectionalAnimation("idle");
            }
            else
            {
                // Move back to spawn
                mob.State = MobState.Returning;
                mob.TargetId = null;
                mob.UpdateFacingDirection(mob.SpawnX, mob.SpawnY);
                mob.CurrentAnimation = mob.GetDirectionalAnimation("walk");
                MoveToward(mob, mob.SpawnX, mob.SpawnY, mob.Stats.MoveSpeed * deltaTime, sim);

                // Regenerate health while walking back
                if (mob.Health < mob.MaxHealth)
                {
                    mob.Health = Math.Min(mob.MaxHealth, mob.Health + (int)(mob.MaxHealth * 0.05f * deltaTime));
                }
            }
        }

        private static void CallForHelp(MobInstance mob, DungeonSimulation sim)
        {
            // The flag is set before the search, so a caller does not repeat the call on later
            // ticks until its behaviour routine clears the flag.
            mob.HasCalledForHelp = true;

            // Find nearby mobs and aggro them
            var helpRange = mob.Stats.AggroRange * 1.5f;
            // The help radius is 1.5 × AggroRange (AggroRange 200 gives 300), measured from the
            // caller to each other living mob.
            var nearbyMobs = sim.Mobs.Values
                .Where(m => m.IsAlive && m.Id != mob.Id)
                .Where(m => GetDistance(mob.X, mob.Y, m.X, m.Y) <= helpRange);

            foreach (var ally in nearbyMobs)
            {
                // Only allies with no target of their own are pulled in. If the caller's TargetId
                // is null, no ally changes.
                if (mob.TargetId != null && ally.TargetId == null)
                {
                    ally.TargetId = mob.TargetId;
                    ally.State = MobState.Chasing;
                }
            }
        }

        private static void MoveToward(MobInstance mob, float targetX, float targetY, float speed, DungeonSimulation sim)
        {
            // A rooted mob neither moves nor turns.
            if (mob.IsRooted) return;

            var dx = targetX - mob.X;
            var dy = targetY - mob.Y;
            var dist = MathF.Sqrt(dx * dx + dy * dy);
            // Closer than 1 unit the mob stays put; this avoids dividing by a near-zero length.
            if (dist < 1f) return;

            // Rotation is in radians from Atan2 and is only updated by this helper.
            mob.Rotation = MathF.Atan2(dy, dx);

            var moveX = (dx / dist) * speed;
            var moveY = (dy / dist) * speed;

            var newX = mob.X + moveX;
            var newY = mob.Y + moveY;

            // Each axis is tested separately, so a mob blocked on one axis still slides along the
            // other. Every blocked axis adds a fixed 0.05 to StuckTime, regardless of deltaTime.
            if (sim.CanMoveTo(newX, mob.Y))
                mob.X = newX;
            else
                mob.StuckTime += 0.05f;

            if (sim.CanMoveTo(mob.X, newY))
                mob.Y = newY;
            else
                mob.StuckTime += 0.05f;

            // StuckTime passes 1 after about 20 blocked-axis checks, for example 11 ticks with
            // both axes blocked (1.1). Successful moves do not reset it, so scattered blocks add
            // up.
            if (mob.StuckTime > 1f)
            {
                TryUnstick(mob, sim);
                mob.StuckTime = 0f;
            }
        }

        private static void MoveAwayFrom(MobInstance mob, float targetX, float targetY, float speed, DungeonSimulation sim)
        {
            if (mob.IsRooted) return;

            var dx = mob.X - targetX;
            var dy = mob.Y - targetY;
            var dist = MathF.Sqrt(dx * dx + dy * dy);
            // A mob standing on the point it flees from has no direction to move, so it stays.
            if (dist < 1f) return;

            var moveX = (dx / dist) * speed;
            var moveY = (dy / dist) * speed;

            var newX = mob.X + moveX;
            var newY = mob.Y + moveY;

            if (sim.CanMoveTo(newX, mob.Y))
                mob.X = newX;
            if (sim.CanMoveTo(mob.X, newY))
                mob.Y = newY;
        }

        private static void TryUnstick(MobInstance mob, DungeonSimulation sim)
        {
            // Probes 16 units right, then left, then +y and -y, and shifts the mob half the probe
            // distance (8 units) toward the first free spot. Only the probed point is tested, not
            // the 8-unit destination. If nothing is free, the mob stays and the caller still
            // resets StuckTime.
            var offsets = new[] { 16f, -16f };
            foreach (var offset in offsets)
            {
                if (sim.CanMoveTo(mob.X + offset, mob.Y))
                {
                    mob.X += offset * 0.5f;
                    return;
                }
            }

            foreach (var offset in offsets)
            {
                if (sim.CanMoveTo(mob.X, mob.Y + offset))
                {
                    mob.Y += offset * 0.5f;
                    return;
                }
            }
        }

        #endregion

        #region Ability System

        private static void ExecuteAbility(MobInstance mob, MobAbilityState ability, DungeonSimulation sim)
        {
            // The cooldown restarts when the cast completes, not when it starts.
            ability.CooldownRemaining = ability.Definition.Cooldown;
            mob.Mana -= ability.Definition.ManaCost;
            // No effect beyond cooldown, mana and animation is applied here. The next behaviour
            // update may replace this animation.
            mob.CurrentAnimation = mob.GetDirectionalAnimation(ability.Definition.AnimationKey);
        }

        private static void UpdateCooldowns(MobInstance mob, float deltaTime)
        {
            foreach (var ability in mob.Abilities)
            {
                // A cooldown can end slightly negative (0.02 - 0.05 = -0.03). IsAvailable treats
                // any value of 0 or below as ready.
                if (ability.CooldownRemaining > 0)
                    ability.CooldownRemaining -= deltaTime;
            }
        }

        private static void UpdateStatusEffects(MobInstance mob, DungeonSimulation sim, float deltaTime)
        {
            // Expired effects are collected and removed after the loop, because removing from a
            // List while enumerating it with foreach throws.
            var expiredEffects = new List<MobStatusEffect>();

            foreach (var effect in mob.StatusEffects)
            {
                effect.Duration -= deltaTime;

                // Damage over time
                if (effect.DamagePerTick > 0)
                {
                    // An effect with NextTickIn 0 fires on its first update. After a tick, the
                    // timer resets to TickInterval and leftover time is dropped: TickInterval 1,
                    // NextTickIn 0.03 and a 0.05 s tick fire once and leave 1.0.
                    effect.NextTickIn -= deltaTime;
                    if (effect.NextTickIn <= 0)
                    {
                        mob.Health -= effect.DamagePerTick;
                        effect.NextTickIn = effect.TickInterval;

                        // Health is clamped at 0 and the mob marked dead; the loop still processes
                        // the remaining effects.
                        if (mob.Health <= 0)
                        {
                            mob.Health = 0;
                            mob.IsAlive = false;
                            mob.State = MobState.Dead;
                        }
                    }
                }

                // An effect whose duration runs out this update still gets its final damage tick
                // before removal.
                if (effect.Duration <= 0)
                    expiredEffects.Add(effect);
            }

            foreach (var expired in expiredEffects)
                mob.StatusEffects.Remove(expired);
        }

        private static void CheckPhaseTransition(MobInstance mob)
        {
            if (mob.Phases == null || mob.Phases.Count == 0) return;

            // Phases are scanned from last to first, and the first match wins. With thresholds
            // [0.75, 0.5, 0.25], HP 0.4 and CurrentPhase 0, index 2 fails (0.4 > 0.25) and index 1
            // matches, giving CurrentPhase 2 with Phases[1].Behavior; phase 1 is skipped.
            for (int i = mob.Phases.Count - 1; i >= 0; i--)
            {
                var phase = mob.Phases[i];
                // CurrentPhase only increases here, so regaining HP never reverts a phase.
                if (mob.HpPercent <= phase.HpThreshold && mob.CurrentPhase < i + 1)
                {
                    mob.CurrentPhase = i + 1;
                    mob.Behavior = phase.Behavior;
                    mob.StateTime = 0; // Reset state timer
                    break;
                }
            }
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Only living players within AggroRange are considered, closest first. Returns null when
        /// none qualify; ties keep sim.Players enumeration order.
        /// </summary>
        private static PlayerInstance? FindNearestPlayer(MobInstance mob, DungeonSimulation sim)
        {
            return sim.Players.Values
                .Where(p => p.IsAlive)
                .Where(p => GetDistance(mob.X, mob.Y, p.X, p.Y) <= mob.Stats.AggroRange)
                .OrderBy(p => GetDistance(mob.X, mob.Y, p.X, p.Y))
                .FirstOrDefault();
        }

        /// <summary>
        /// Straight-line Euclidean distance; (0,0) to (3,4) gives 5.
        /// </summary>
        private static float GetDistance(float x1, float y1, float x2, float y2)
        {
            var dx = x2 - x1;
            var dy = y2 - y1;
            return MathF.Sqrt(dx * dx + dy * dy);
        }

        #endregion
    }
}
