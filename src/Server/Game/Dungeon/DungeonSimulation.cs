/*
 * Runs one dungeon instance on the server. The constructor builds mobs, chests and an exit portal
 * from a DungeonLayout, and each Tick call advances mobs, projectiles, hazard zones and players by
 * one TickDelta step. Entities sit in concurrent dictionaries keyed by id and are placed in
 * pixels: a tile becomes tile * 32 + 16, its centre, and a pixel maps back by dividing by 32.
 * Within a tick, MobAI runs first and can trigger abilities that hit players, spawn projectiles or
 * hazards, or add status effects. Player movement, attacks and regeneration come after that.
 * Damage, death and ability events collect in per-tick lists that Tick clears at its start and
 * copies into its TickResult.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using DataServer.Data.Entities;
using DataServer.Data.Enums;

namespace Server.Game.Dungeon;

/// <summary>
/// Main server-side simulation for a dungeon instance.
/// Runs at 20 ticks/second and handles player movement, mob AI, and combat.
/// </summary>
public class DungeonSimulation
{
    /// <summary>
    /// Every time conversion in this class uses this rate. Cooldowns in seconds become tick counts
    /// by multiplying by it, and the 5-second regen delay becomes 100 ticks.
    /// </summary>
    public const int TicksPerSecond = 20;
    /// <summary>
    /// Seconds per tick (0.05). Timers and per-second speeds are scaled by this each tick, so 200
    /// px/s moves 10 px per tick.
    /// </summary>
    public const float TickDelta = 1f / TicksPerSecond;

    public DungeonLayout Layout { get; }
    public int Tier { get; }
    public int BracketMin { get; }
    /// <summary>
    /// Starts Active. Once Tick sets Cleared, every later Tick returns early with only the phase.
    /// </summary>
    public DungeonPhase Phase { get; private set; } = DungeonPhase.Active;

    /// <summary>
    /// Keyed by character id; events and death records cast this id to int.
    /// </summary>
    public ConcurrentDictionary<ulong, PlayerInstance> Players { get; } = new();
    /// <summary>
    /// Keyed by layout spawn id. Nothing in this class removes a mob: killing one only flags it,
    /// which is what the all-dead completion check in Tick counts.
    /// </summary>
    public ConcurrentDictionary<int, MobInstance> Mobs { get; } = new();
    public ConcurrentDictionary<int, ChestInstance> Chests { get; } = new();
    public ConcurrentDictionary<int, DroppedItem> DroppedItems { get; } = new();
    public ConcurrentDictionary<int, PortalInstance> Portals { get; } = new();
    public ConcurrentDictionary<int, LootChestInstance> LootChests { get; } = new();
    public ConcurrentDictionary<int, ProjectileInstance> Projectiles { get; } = new();
    public ConcurrentDictionary<int, HazardZone> HazardZones { get; } = new();
    /// <summary>
    /// These counters start at 1 and the getters below post-increment them, so the first call
    /// returns 1 and the next returns 2.
    /// </summary>
    private int _nextLootChestId = 1;
    private int _nextProjectileId = 1;
    private int _nextHazardId = 1;
    
    public int GetNextLootChestId() => _nextLootChestId++;
    public int GetNextProjectileId() => _nextProjectileId++;
    public int GetNextHazardId() => _nextHazardId++;

    /// <summary>
    /// SelectMobDefinition filters every entry in this map on each spawn.
    /// </summary>
    private readonly Dictionary<int, DungeonMobDefinition> _mobDefinitions;
    /// <summary>
    /// When this is null, every mob gets only the generated basic attack.
    /// </summary>
    private readonly Dictionary<int, MobAbilityDefinition>? _abilityDefinitions;
    /// <summary>
    /// Sprite overrides keyed by mob definition id; null or empty entries fall back to the
    /// definition's own JSON.
    /// </summary>
    private readonly Dictionary<int, string?>? _spriteConfigs;
    /// <summary>
    /// Reused every tick. Tick clears them first and returns copies, so events from one tick never
    /// appear in the next.
    /// </summary>
    private readonly List<DamageEvent> _pendingDamageEvents = [];
    private readonly List<DeathEvent> _pendingDeathEvents = [];
    private readonly List<AbilityEvent> _pendingAbilityEvents = [];

    private int _nextDroppedItemId = 1;
    /// <summary>
    /// Tick sets this from the caller's counter. Attack cooldowns, combat timestamps and the regen
    /// delay are all measured against it.
    /// </summary>
    public long CurrentTick { get; private set; }

    /// <summary>
    /// The dictionaries are kept by reference, not copied. Mobs, then chests, then the exit portal
    /// are built from Layout during construction.
    /// </summary>
    public DungeonSimulation(DungeonLayout layout, int tier, Dictionary<int, DungeonMobDefinition> mobDefinitions, int bracketMin = 1,
        Dictionary<int, MobAbilityDefinition>? abilityDefinitions = null,
        Dictionary<int, string?>? mobSpriteConfigs = null)
    {
        Layout = layout;
        Tier = tier;
        BracketMin = bracketMin;
        _mobDefinitions = mobDefinitions;
        _abilityDefinitions = abilityDefinitions;
        _spriteConfigs = mobSpriteConfigs;

        SpawnMobs();
        InitializeChests();
        SpawnExitPortal();
    }
    
    /// <summary>
    /// Places the single exit portal, always id 1, in Layout.Rooms[0]. It tries three sets of spots
    /// in order: four near-corner tiles that do not touch walkable ground outside the room, then
    /// eight tiles three steps from the centre, then the centre itself. With no rooms it places
    /// nothing.
    /// </summary>
    private void SpawnExitPortal()
    {
        if (Layout.Rooms.Count == 0) return;
        
        // Spawn portal in entrance room
        var entranceRoom = Layout.Rooms[0];
        
        // Find a good non-center position in the entrance
        int roomInnerLeft = entranceRoom.X + 1;
        // The inner bounds drop the one-tile border. A room at X = 10 with Width = 12 gives inner
        // columns 11 to 20, so the corner candidates sit at columns 12 and 19.
        int roomInnerRight = entranceRoom.X + entranceRoom.Width - 2;
        int roomInnerTop = entranceRoom.Y + 1;
        int roomInnerBottom = entranceRoom.Y + entranceRoom.Height - 2;
        
        (int x, int y)[] positions = 
        [
            (roomInnerLeft + 1, roomInnerTop + 1),
            (roomInnerRight - 1, roomInnerTop + 1),
            (roomInnerLeft + 1, roomInnerBottom - 1),
            (roomInnerRight - 1, roomInnerBottom - 1),
        ];
        
        // A corner is taken only if it is walkable and no tile in its 3x3 block is a walkable tile
        // outside the room. This keeps the portal off tiles next to an opening.
        foreach (var (px, py) in positions)
        {
            if (Layout.IsWalkable(px, py))
            {
                bool hasOpenNeighbor = false;
                for (int dx = -1; dx <= 1 && !hasOpenNeighbor; dx++)
                {
                    for (int dy = -1; dy <= 1 && !hasOpenNeighbor; dy++)
                    {
                        int nx = px + dx, ny = py + dy;
                        // The test uses the full room rectangle, border included, so only tiles
                        // beyond the room count as open neighbours.
                        bool inRoom = nx >= entranceRoom.X && nx < entranceRoom.X + entranceRoom.Width &&
                                      ny >= entranceRoom.Y && ny < entranceRoom.Y + entranceRoom.Height;
                        if (!inRoom && Layout.IsWalkable(nx, ny))
                        {
                            hasOpenNeighbor = true;
                        }
                    }
                }
                
                if (!hasOpenNeighbor)
                {
                    // Tile to pixel centre: column 12 becomes 12 * 32 + 16 = 400.
                    var portal = new PortalInstance
                    {
                        Id = 1,
                        X = px * 32 + 16,
                        Y = py * 32 + 16,
                        Type = PortalType.Exit,
                        IsActive = true,
                    };
                    Portals[portal.Id] = portal;
                    return;
                }
            }
        }

        // Fallback: try positions with greater distance from center
        (int x, int y)[] fallbackOffsets = 
        [
            (-3, -3), (3, -3), (-3, 3), (3, 3),
            (-3, 0), (3, 0), (0, -3), (0, 3),
        ];
        
        // These fallback spots skip the neighbour check. The first walkable one wins, diagonal
        // offsets before axis-aligned ones.
        foreach (var (dx, dy) in fallbackOffsets)
        {
            int testX = entranceRoom.CenterX + dx;
            int testY = entranceRoom.CenterY + dy;
            if (Layout.IsWalkable(testX, testY))
            {
                var portal = new PortalInstance
                {
                    Id = 1,
                    X = testX * 32 + 16,
                    Y = testY * 32 + 16,
                    Type = PortalType.Exit,
                    IsActive = true,
                };
                Portals[portal.Id] = portal;
                return;
            }
        }
        
        // Last resort: center
        var defaultPortal = new PortalInstance
        {
            Id = 1,
            X = entranceRoom.CenterX * 32 + 16,
            Y = entranceRoom.CenterY * 32 + 16,
            Type = PortalType.Exit,
            IsActive = true,
        };
        // Placed without any walkability check once every earlier candidate has failed.
        Portals[defaultPortal.Id] = defaultPortal;
    }

    private void SpawnMobs()
    {
        // Seeded from the layout, so the same seed, definitions and spawn list repeat the same mob
        // picks and starting idle timers.
        var rng = new Random(Layout.Seed);

        foreach (var spawn in Layout.MobSpawns)
        {
            // A spawn with no matching definition is skipped and gets no mob.
            var mobDef = SelectMobDefinition(spawn.MobType, rng);
            if (mobDef == null) continue;

            // Health and combat stats come from the BracketMin bracket, while Mana below uses the
            // definition's base value whatever the bracket.
            var bracketStats = mobDef.GetStatsForBracket(BracketMin);

            // Get sprite config - first check spawn cache, then fall back to definition
            string? spriteConfig = null;
            // A cached entry wins only when it exists and is non-empty. Otherwise the definition's
            // SpriteConfigJson is used, which may itself be null.
            if (_spriteConfigs != null && _spriteConfigs.TryGetValue(mobDef.Id, out var cachedConfig) && !string.IsNullOrEmpty(cachedConfig))
            {
                spriteConfig = cachedConfig;
            }
            else
            {
                spriteConfig = mobDef.SpriteConfigJson;
            }

            // Position and spawn point are both the spawn tile's pixel centre. StateTime draws a
            // random 0 to 3 second offset, so mobs start with different idle timers.
            var mob = new MobInstance
            {
                Id = spawn.Id,
                DefinitionId = mobDef.Id,
                Name = mobDef.Name,
                X = spawn.X * 32 + 16,
                Y = spawn.Y * 32 + 16,
                SpawnX = spawn.X * 32 + 16,
                SpawnY = spawn.Y * 32 + 16,
                Health = bracketStats.MaxHealth,
                MaxHealth = bracketStats.MaxHealth,
                Mana = mobDef.BaseMana,
                MaxMana = mobDef.BaseMana,
                Stats = bracketStats,
                State = MobState.Idle,
                StateTime = (float)(rng.NextDouble() * 3),
                SpriteConfigJson = spriteConfig,
                TintColor = mobDef.TintColor,
                Scale = mobDef.Scale,
                Type = mobDef.Type,
                Behavior = mobDef.Behavior,
                PreferredRange = mobDef.PreferredRange,
                FleeThreshold = mobDef.FleeThreshold,
                Phases = mobDef.Phases,
                CurrentAnimation = "idle_down",
                FacingDirection = "down",
            };

            // Load abilities from definition
            if (_abilityDefinitions != null && mobDef.AbilityAssignments != null)
            {
                // Disabled assignments are skipped, and so are ability ids missing from the
                // definitions map. A set PriorityOverride replaces the ability's own priority.
                foreach (var assignment in mobDef.AbilityAssignments.Where(a => a.IsEnabled))
                {
                    if (_abilityDefinitions.TryGetValue(assignment.AbilityDefinitionId, out var abilityDef))
                    {
                        mob.Abilities.Add(new MobAbilityState
                        {
                            AbilityId = abilityDef.Id,
                            Definition = abilityDef,
                            CooldownRemaining = 0,
                            Priority = assignment.PriorityOverride ?? abilityDef.Priority,
                            Phase = assignment.Phase,
                            MinHpPercent = assignment.MinHpPercent,
                            MaxHpPercent = assignment.MaxHpPercent,
                        });
                    }
                }
            }

            // If no abilities loaded, create a basic attack
            if (mob.Abilities.Count == 0)
            {
                // Fallback melee attack built from bracket stats. Its cooldown is the inverse of
                // AttackSpeed, so 2 attacks per second gives 0.5 s.
                mob.Abilities.Add(new MobAbilityState
                {
                    AbilityId = 0,
                    Definition = new MobAbilityDefinition
                    {
                        Id = 0,
                        Name = "Basic Attack",
                        Key = "basic_attack",
                        AbilityType = MobAbilityType.MeleeAttack,
                        BaseDamage = bracketStats.PhysicalDamage,
                        Range = bracketStats.AttackRange,
                        Cooldown = 1f / bracketStats.AttackSpeed,
                        AnimationKey = "attack",
                        DamageTypeKey = bracketStats.DamageTypeKey,
                    },
                    CooldownRemaining = 0,
                    Priority = 1,
                });
            }

            // Indexer assignment, so a repeated spawn id replaces the earlier mob.
            Mobs[spawn.Id] = mob;
        }
    }

    /// <summary>
    /// Each chest is created closed at its tile's pixel centre, keyed by spawn id; a repeated id
    /// replaces the earlier chest.
    /// </summary>
    private void InitializeChests()
    {
        foreach (var spawn in Layout.ChestSpawns)
        {
            var chest = new ChestInstance
            {
                Id = spawn.Id,
                X = spawn.X * 32 + 16,
                Y = spawn.Y * 32 + 16,
                Type = spawn.ChestType,
                IsOpened = false,
            };
            Chests[spawn.Id] = chest;
        }
    }

    /// <summary>
    /// Picks one random definition for a spawn. A candidate must be enabled, have Tier within
    /// MinTier..MaxTier, and match the spawn type. Boss spawns take Boss mobs, Elite spawns take
    /// Elite or Miniboss, and all other spawns take Normal or Swarm.
    /// </summary>
    private DungeonMobDefinition? SelectMobDefinition(DungeonMobSpawnType spawnType, Random rng)
    {
        var available = _mobDefinitions.Values
            .Where(m => m.IsEnabled && m.MinTier <= Tier && m.MaxTier >= Tier)
            .ToList();

        // With no tier-valid definition at all, the spawn gets no mob.
        if (available.Count == 0) return null;

        // Filter by spawn type
        List<DungeonMobDefinition> candidates = spawnType switch
        {
            DungeonMobSpawnType.Boss => available.Where(m => m.Type == MobType.Boss).ToList(),
            DungeonMobSpawnType.Elite => available.Where(m => m.Type == MobType.Elite || m.Type == MobType.Miniboss).ToList(),
            _ => available.Where(m => m.Type == MobType.Normal || m.Type == MobType.Swarm).ToList(),
        };

        // When no definition matches the type, any enabled definition with MinTier at or below
        // Tier is allowed, ignoring MaxTier and type. A Boss spawn can therefore get a Normal mob.
        // This wider set contains every tier-valid definition, so it is non-empty here.
        if (candidates.Count == 0)
        {
            candidates = _mobDefinitions.Values
                .Where(m => m.IsEnabled && m.MinTier <= Tier)
                .ToList();
        }

        // rng.Next(n) returns 0..n-1, a uniform pick. Each call advances the shared seeded
        // generator, so spawn order affects later picks.
        return candidates.Count > 0 ? candidates[rng.Next(candidates.Count)] : null;
    }

    /// <summary>
    /// Run a single tick of the simulation.
    /// </summary>
    public TickResult Tick(long tick)
    {
        // CurrentTick is updated even when the dungeon is no longer active.
        CurrentTick = tick;

        if (Phase != DungeonPhase.Active)
        {
            return new TickResult { Phase = Phase };
        }

        _pendingDamageEvents.Clear();
        _pendingDeathEvents.Clear();
        _pendingAbilityEvents.Clear();

        // Update mobs
        foreach (var mob in Mobs.Values.Where(m => m.IsAlive))
        {
            // MobAI sets the mob's state and target; this loop then performs the attack that the
            // state calls for.
            MobAI.UpdateMob(mob, this, TickDelta);

            // Check if mob is attacking player
            if (mob.State == MobState.Attacking && mob.TargetId.HasValue)
            {
                // The attack gate is counted in ticks. AttackSpeed 0.8 gives a 1.25 s cooldown,
                // which is (long)(1.25 * 20) = 25 ticks since LastAttackTick. The cast truncates,
                // so 0.7 per second gives 28 ticks rather than 28.57.
                var attackCooldown = 1f / mob.Stats.AttackSpeed;
                if (CurrentTick - mob.LastAttackTick >= (long)(attackCooldown * TicksPerSecond))
                {
                    if (Players.TryGetValue(mob.TargetId.Value, out var targetPlayer) && targetPlayer.IsAlive)
                    {
                        ProcessMobAbility(mob, targetPlayer);
                    }
                    // Stamped even when the target is gone or dead, or the chosen ability is out
                    // of range. The mob then waits a full cooldown before it tries again.
                    mob.LastAttackTick = CurrentTick;
                }
            }
        }

        // Update projectiles
        UpdateProjectiles();

        // Update hazard zones
        UpdateHazardZones();

        // Update players
        foreach (var player in Players.Values.Where(p => p.IsAlive))
        {
            // Players update after mobs, projectiles and hazards. A player killed earlier this
            // tick fails the IsAlive filter and neither moves nor attacks.
            UpdatePlayer(player);
        }

        // Check dungeon completion
        if (Mobs.Values.All(m => !m.IsAlive))
        {
            // All returns true on an empty set, so a dungeon with no mobs clears on its first
            // tick. The check runs after player attacks, so a killing blow clears the dungeon in
            // the same tick.
            Phase = DungeonPhase.Cleared;
            SpawnExit();
        }

        // Copies are needed because the pending lists are cleared and reused on the next tick.
        return new TickResult
        {
            DamageEvents = new List<DamageEvent>(_pendingDamageEvents),
            DeathEvents = new List<DeathEvent>(_pendingDeathEvents),
            AbilityEvents = new List<AbilityEvent>(_pendingAbilityEvents),
            Phase = Phase,
        };
    }

    /// <summary>
    /// Selects one ability and applies it to the target. Candidates must pass IsAvailable at the
    /// mob's current HP percent and either have Phase 0 (any phase) or match CurrentPhase. The
    /// highest Priority wins, and because OrderByDescending is stable, ties keep their order in
    /// Abilities.
    /// </summary>
    private void ProcessMobAbility(MobInstance mob, PlayerInstance target)
    {
        // Find best available ability based on priority and conditions
        var hpPercent = mob.HpPercent;
        var availableAbility = mob.Abilities
            .Where(a => a.IsAvailable(hpPercent))
            .Where(a => a.Phase == 0 || a.Phase == mob.CurrentPhase)
            .OrderByDescending(a => a.Priority)
            .FirstOrDefault();

        if (availableAbility == null) return;

        // Check range
        var distance = Distance(mob.X, mob.Y, target.X, target.Y);
        // A Range of 0 or less means unlimited. Out of range, it returns before setting a cooldown
        // or emitting an event.
        if (availableAbility.Definition.Range > 0 && distance > availableAbility.Definition.Range)
            return;

        // Apply cooldown
        availableAbility.CooldownRemaining = availableAbility.Definition.Cooldown;

        // Emit ability event for client
        _pendingAbilityEvents.Add(new AbilityEvent
        {
            SourceType = EntityType.Mob,
            SourceId = mob.Id,
            AbilityKey = availableAbility.Definition.Key,
            AnimationKey = availableAbility.Definition.AnimationKey,
            TargetX = target.X,
            TargetY = target.Y,
            TargetId = (int)target.CharacterId,
        });

        // Process based on ability type
        switch (availableAbility.Definition.AbilityType)
        {
            // Ability types not listed in this switch only emit the ability event above.
            case MobAbilityType.MeleeAttack:
            case MobAbilityType.Cleave:
                ProcessMeleeAbility(mob, availableAbility.Definition, target);
                break;

            // Projectiles deal no damage now; they hit on contact in UpdateProjectiles.
            case MobAbilityType.ProjectileSingle:
            case MobAbilityType.ProjectileAoe:
                SpawnProjectile(mob, availableAbility.Definition, target);
                break;

            // Both types are handled as a circle of AoeRadius centred on the target's position at
            // cast time.
            case MobAbilityType.GroundAoe:
            case MobAbilityType.ConeAttack:
                ProcessAoeAbility(mob, availableAbility.Definition, target.X, target.Y);
                break;

            case MobAbilityType.Poison:
            case MobAbilityType.Bleed:
            case MobAbilityType.Burn:
                ApplyDotToPlayer(mob, availableAbility.Definition, target);
                break;

            case MobAbilityType.Stun:
            case MobAbilityType.Fear:
            case MobAbilityType.Root:
            case MobAbilityType.Slow:
                ApplyStatusToPlayer(availableAbility.Definition, target);
                break;

            case MobAbilityType.Knockback:
                ApplyKnockback(mob, availableAbility.Definition, target);
                break;

            case MobAbilityType.Pull:
                ApplyPull(mob, availableAbility.Definition, target);
                break;

            // The zone is placed where the target stands and damages over time in
            // UpdateHazardZones.
            case MobAbilityType.HazardZone:
                SpawnHazardZone(mob, availableAbility.Definition, target.X, target.Y);
                break;
        }
    }

    /// <summary>
    /// The damage type defaults to "physical" when null. For Cleave, extra targets are measured
    /// from the mob, not from the primary target, and the primary target is excluded by CharacterId
    /// so it is hit only once.
    /// </summary>
    private void ProcessMeleeAbility(MobInstance mob, MobAbilityDefinition ability, PlayerInstance target)
    {
        var baseDamage = ability.BaseDamage;
        var damageType = ability.DamageTypeKey ?? "physical";

        var damageResult = CombatCalculator.CalculateMobToPlayerDamage(mob, target, damageType, baseDamage, target.Resistances);
        ApplyDamageToPlayer(mob, target, damageResult.FinalDamage, damageType, damageResult.WasResisted, damageResult.WasWeakness);

        // Cleave - damage additional targets in range
        if (ability.AbilityType == MobAbilityType.Cleave && ability.AoeRadius > 0)
        {
            foreach (var otherPlayer in Players.Values.Where(p => p.IsAlive && p.CharacterId != target.CharacterId))
            {
                var dist = Distance(mob.X, mob.Y, otherPlayer.X, otherPlayer.Y);
                if (dist <= ability.AoeRadius)
                {
                    var cleaveResult = CombatCalculator.CalculateMobToPlayerDamage(mob, otherPlayer, damageType, baseDamage, otherPlayer.Resistances);
                    ApplyDamageToPlayer(mob, otherPlayer, cleaveResult.FinalDamage, damageType, cleaveResult.WasResisted, cleaveResult.WasWeakness);
                }
            }
        }
    }

    /// <summary>
    /// The projectile stores its damage and type at cast time. Its velocity aims at where the
    /// target stood then, so it flies straight and does not follow the player.
    /// </summary>
    private void SpawnProjectile(MobInstance mob, MobAbilityDefinition ability, PlayerInstance target)
    {
        var projectile = new ProjectileInstance
        {
            Id = GetNextProjectileId(),
            SourceMobId = mob.Id,
            AbilityId = ability.Id,
            X = mob.X,
            Y = mob.Y,
            TargetX = target.X,
            TargetY = target.Y,
            Speed = ability.ProjectileSpeed,
            Damage = ability.BaseDamage,
            DamageTypeKey = ability.DamageTypeKey,
            AoeRadius = ability.AoeRadius,
            SpriteKey = ability.ProjectileSprite ?? "projectile_default",
        };

        // Calculate velocity
        var dx = target.X - mob.X;
        var dy = target.Y - mob.Y;
        var dist = MathF.Sqrt(dx * dx + dy * dy);
        // If the mob and the target share a position, the velocity is not assigned here.
        if (dist > 0)
        {
            projectile.VelocityX = (dx / dist) * ability.ProjectileSpeed;
            projectile.VelocityY = (dy / dist) * ability.ProjectileSpeed;
        }

        Projectiles[projectile.Id] = projectile;
    }

    /// <summary>
    /// Each tick every projectile moves by velocity * TickDelta and adds to its travelled distance.
    /// It is removed after more than 500 px, on touching a living player, or when its pixel lands
    /// on an unwalkable tile.
    /// </summary>
    private void UpdateProjectiles()
    {
        var toRemove = new List<int>();

        foreach (var projectile in Projectiles.Values)
        {
            projectile.X += projectile.VelocityX * TickDelta;
            projectile.Y += projectile.VelocityY * TickDelta;
            projectile.DistanceTraveled += MathF.Sqrt(projectile.VelocityX * projectile.VelocityX + 
                                                       projectile.VelocityY * projectile.VelocityY) * TickDelta;

            // Check if too far traveled
            if (projectile.DistanceTraveled > 500f)
            {
                // At a speed of 200 px/s a projectile adds 10 px per tick and passes 500 px on its
                // 51st tick.
                toRemove.Add(projectile.Id);
                continue;
            }

            // Check collision with players
            foreach (var player in Players.Values.Where(p => p.IsAlive))
            {
                // A player within 20 px counts as a hit. The break means only the first such
                // player found is struck.
                var dist = Distance(projectile.X, projectile.Y, player.X, player.Y);
                if (dist < 20f) // Hit
                {
                    // An AoE projectile explodes at its own position, damaging every living player
                    // within its radius, the touched player included.
                    if (projectile.AoeRadius > 0)
                    {
                        // AoE explosion
                        ProcessAoeAbilityAtLocation(projectile, projectile.X, projectile.Y);
                    }
                    else
                    {
                        // Single target
                        if (Mobs.TryGetValue(projectile.SourceMobId, out var sourceMob))
                        {
                            // A single-target hit needs the source mob still in Mobs. Otherwise
                            // the projectile is consumed without dealing damage.
                            var damageResult = CombatCalculator.CalculateMobToPlayerDamage(sourceMob, player, projectile.DamageTypeKey, projectile.Damage, player.Resistances);
                            ApplyDamageToPlayer(sourceMob, player, damageResult.FinalDamage, projectile.DamageTypeKey, damageResult.WasResisted, damageResult.WasWeakness);
                        }
                    }
                    toRemove.Add(projectile.Id);
                    break;
                }
            }

            // Check collision with walls
            if (!CanMoveTo(projectile.X, projectile.Y))
            {
                // Walls set off AoE projectiles as well; single-target ones just vanish.
                if (projectile.AoeRadius > 0)
                {
                    ProcessAoeAbilityAtLocation(projectile, projectile.X, projectile.Y);
                }
                toRemove.Add(projectile.Id);
            }
        }

        foreach (var id in toRemove)
        {
            // Removal waits until the pass ends. TryRemove ignores an id that is already gone.
            Projectiles.TryRemove(id, out _);
        }
    }

    /// <summary>
    /// Each living player within AoeRadius of the point takes separately calculated damage using
    /// their own resistances.
    /// </summary>
    private void ProcessAoeAbility(MobInstance mob, MobAbilityDefinition ability, float targetX, float targetY)
    {
        foreach (var player in Players.Values.Where(p => p.IsAlive))
        {
            var dist = Distance(targetX, targetY, player.X, player.Y);
            if (dist <= ability.AoeRadius)
            {
                var damageResult = CombatCalculator.CalculateMobToPlayerDamage(mob, player, ability.DamageTypeKey, ability.BaseDamage, player.Resistances);
                ApplyDamageToPlayer(mob, player, damageResult.FinalDamage, ability.DamageTypeKey, damageResult.WasResisted, damageResult.WasWeakness);
            }
        }
    }

    /// <summary>
    /// The explosion needs the source mob in Mobs; without it, nothing is damaged.
    /// </summary>
    private void ProcessAoeAbilityAtLocation(ProjectileInstance projectile, float x, float y)
    {
        if (Mobs.TryGetValue(projectile.SourceMobId, out var sourceMob))
        {
            foreach (var player in Players.Values.Where(p => p.IsAlive))
            {
                var dist = Distance(x, y, player.X, player.Y);
                if (dist <= projectile.AoeRadius)
                {
                    var damageResult = CombatCalculator.CalculateMobToPlayerDamage(sourceMob, player, projectile.DamageTypeKey, projectile.Damage, player.Resistances);
                    ApplyDamageToPlayer(sourceMob, player, damageResult.FinalDamage, projectile.DamageTypeKey, damageResult.WasResisted, damageResult.WasWeakness);
                }
            }
        }
    }

    /// <summary>
    /// Deals optional upfront damage, then adds a timed damage-over-time effect. Each cast adds a
    /// new entry, so repeated casts stack instead of refreshing. The first tick lands one
    /// DotTickInterval after the effect is applied.
    /// </summary>
    private void ApplyDotToPlayer(MobInstance mob, MobAbilityDefinition ability, PlayerInstance target)
    {
        // Initial damage
        if (ability.BaseDamage > 0)
        {
            var damageResult = CombatCalculator.CalculateMobToPlayerDamage(mob, target, ability.DamageTypeKey, ability.BaseDamage, target.Resistances);
            ApplyDamageToPlayer(mob, target, damageResult.FinalDamage, ability.DamageTypeKey, damageResult.WasResisted, damageResult.WasWeakness);
        }

        // Add DOT status effect
        var effectType = ability.AbilityType switch
        {
            MobAbilityType.Poison => "poison",
            MobAbilityType.Bleed => "bleed",
            MobAbilityType.Burn => "burn",
            _ => "dot",
        };

        target.StatusEffects.Add(new PlayerStatusEffect
        {
            EffectType = effectType,
            Duration = ability.EffectDuration,
            TickInterval = ability.DotTickInterval,
            NextTickIn = ability.DotTickInterval,
            DamagePerTick = ability.DotDamagePerTick,
            SourceMobId = mob.Id,
        });
    }

    /// <summary>
    /// Adds a timed effect carrying only its type, duration and SpeedModifier; no damage is dealt.
    /// </summary>
    private void ApplyStatusToPlayer(MobAbilityDefinition ability, PlayerInstance target)
    {
        var effectType = ability.AbilityType switch
        {
            MobAbilityType.Stun => "stun",
            MobAbilityType.Slow => "slow",
            MobAbilityType.Root => "root",
            MobAbilityType.Fear => "fear",
            MobAbilityType.Silence => "silence",
            _ => "debuff",
        };

        target.StatusEffects.Add(new PlayerStatusEffect
        {
            EffectType = effectType,
            Duration = ability.EffectDuration,
            Modifier = ability.SpeedModifier,
        });
    }

    /// <summary>
    /// Pushes the player directly away from the mob by DisplacementDistance. A player 100 px from
    /// the mob with a displacement of 64 ends up 164 px away, unless a wall blocks one of the axes.
    /// </summary>
    private void ApplyKnockback(MobInstance mob, MobAbilityDefinition ability, PlayerInstance target)
    {
        // Damage first
        if (ability.BaseDamage > 0)
        {
            var damageResult = CombatCalculator.CalculateMobToPlayerDamage(mob, target, ability.DamageTypeKey, ability.BaseDamage, target.Resistances);
            ApplyDamageToPlayer(mob, target, damageResult.FinalDamage, ability.DamageTypeKey, damageResult.WasResisted, damageResult.WasWeakness);
        }

        // Push player away
        var dx = target.X - mob.X;
        var dy = target.Y - mob.Y;
        var dist = MathF.Sqrt(dx * dx + dy * dy);
        if (dist > 0)
        {
            var newX = target.X + (dx / dist) * ability.DisplacementDistance;
            var newY = target.Y + (dy / dist) * ability.DisplacementDistance;
            // X and Y are tested separately so the player can slide along a wall. Only the
            // destination tile is tested, not the path between.
            if (CanMoveTo(newX, target.Y)) target.X = newX;
            if (CanMoveTo(target.X, newY)) target.Y = newY;
        }
    }

    /// <summary>
    /// Pulls the player toward the mob along the line between them.
    /// </summary>
    private void ApplyPull(MobInstance mob, MobAbilityDefinition ability, PlayerInstance target)
    {
        // Pull player toward mob
        var dx = mob.X - target.X;
        var dy = mob.Y - target.Y;
        var dist = MathF.Sqrt(dx * dx + dy * dy);
        if (dist > 0)
        {
            // Keeps a 30 px gap. At 200 px with displacement 100 the player moves 100 px; at 50 px
            // only 20 px; at 30 px or closer there is no pull.
            var pullDist = Math.Min(ability.DisplacementDistance, dist - 30f); // Don't pull onto mob
            if (pullDist > 0)
            {
                var newX = target.X + (dx / dist) * pullDist;
                var newY = target.Y + (dy / dist) * pullDist;
                if (CanMoveTo(newX, target.Y)) target.X = newX;
                if (CanMoveTo(target.X, newY)) target.Y = newY;
            }
        }
    }

    /// <summary>
    /// The zone copies its values from the ability at cast time and deals its first damage one
    /// DotTickInterval after it appears.
    /// </summary>
    private void SpawnHazardZone(MobInstance mob, MobAbilityDefinition ability, float x, float y)
    {
        var hazard = new HazardZone
        {
            Id = GetNextHazardId(),
            SourceMobId = mob.Id,
            X = x,
            Y = y,
            Radius = ability.AoeRadius,
            DamagePerTick = ability.DotDamagePerTick,
            TickInterval = ability.DotTickInterval,
            Duration = ability.EffectDuration,
            NextTickIn = ability.DotTickInterval,
            DamageTypeKey = ability.DamageTypeKey,
            VisualKey = ability.VisualEffectKey ?? "hazard_default",
        };

        HazardZones[hazard.Id] = hazard;
    }

    private void UpdateHazardZones()
    {
        var toRemove = new List<int>();

        foreach (var hazard in HazardZones.Values)
        {
            hazard.Duration -= TickDelta;
            hazard.NextTickIn -= TickDelta;

            // Expiry is checked before damage, so a zone whose final interval ends together with
            // its duration deals no last tick.
            if (hazard.Duration <= 0)
            {
                toRemove.Add(hazard.Id);
                continue;
            }

            // Tick damage
            if (hazard.NextTickIn <= 0)
            {
                // The timer is reset to the full interval, so any overshoot is dropped. With 0.5 s
                // intervals, damage lands about every 10 ticks.
                hazard.NextTickIn = hazard.TickInterval;

                MobInstance? sourceMob = null;
                // If the source mob is missing, sourceMob stays null and raw damage applies below.
                Mobs.TryGetValue(hazard.SourceMobId, out sourceMob);

                foreach (var player in Players.Values.Where(p => p.IsAlive))
                {
                    var dist = Distance(hazard.X, hazard.Y, player.X, player.Y);
                    if (dist <= hazard.Radius)
                    {
                        if (sourceMob != null)
                        {
                            var damageResult = CombatCalculator.CalculateMobToPlayerDamage(sourceMob, player, hazard.DamageTypeKey, hazard.DamagePerTick, player.Resistances);
                            ApplyDamageToPlayer(sourceMob, player, damageResult.FinalDamage, hazard.DamageTypeKey, damageResult.WasResisted, damageResult.WasWeakness);
                        }
                        else
                        {
                            // Without a source mob the damage bypasses the calculator and
                            // resistances. The event reports source id 0, and a death names the
                            // killer "Hazard".
                            ApplyDamageToPlayer(null, player, hazard.DamagePerTick, hazard.DamageTypeKey, false, false);
                        }
                    }
                }
            }
        }

        foreach (var id in toRemove)
        {
            HazardZones.TryRemove(id, out _);
        }
    }

    /// <summary>
    /// Every mob-caused hit goes through here: it subtracts damage, marks combat (which restarts
    /// the 5 s regen delay), and records an event. At zero or less health it clamps to 0, flags the
    /// player dead and records a death. It does not check IsAlive itself, so each caller filters
    /// for living players.
    /// </summary>
    private void ApplyDamageToPlayer(MobInstance? mob, PlayerInstance player, int damage, string? damageTypeKey, bool wasResisted, bool wasWeakness)
    {
        player.Health -= damage;
        player.IsInCombat = true;
        player.LastCombatTick = CurrentTick;

        _pendingDamageEvents.Add(new DamageEvent
        {
            SourceType = EntityType.Mob,
            SourceId = mob?.Id ?? 0,
            TargetType = EntityType.Player,
            TargetId = (int)player.CharacterId,
            Damage = damage,
            DamageTypeKey = damageTypeKey,
            WasResisted = wasResisted,
            WasWeakness = wasWeakness,
        });

        if (player.Health <= 0)
        {
            player.Health = 0;
            player.IsAlive = false;

            _pendingDeathEvents.Add(new DeathEvent
            {
                EntityType = EntityType.Player,
                EntityId = (int)player.CharacterId,
                EntityName = player.CharacterName,
                KillerType = EntityType.Mob,
                KillerId = mob?.Id ?? 0,
                KillerName = mob?.Name ?? "Hazard",
            });
        }
    }

    /// <summary>
    /// Status effects run first, so a damage-over-time tick can kill the player before they move or
    /// attack. Rooted or feared players ignore input, but fear movement has its own check and runs
    /// even while rooted.
    /// </summary>
    private void UpdatePlayer(PlayerInstance player)
    {
        // Process status effects first
        UpdatePlayerStatusEffects(player);

        // Stunned or dead players can't act
        if (player.IsStunned || !player.IsAlive) return;

        // CC status effects
        if (!player.IsRooted && !player.IsFeared)
        {
            // Process movement
            if (player.InputX != 0 || player.InputY != 0)
            {
                // Step per tick is MoveSpeed * modifier * 0.05. With MoveSpeed 150 and modifier 1,
                // that is 7.5 px per unit of input.
                var speedModifier = player.GetSpeedModifier();
                var speed = player.MoveSpeed * speedModifier * TickDelta;
                var newX = player.X + player.InputX * speed;
                var newY = player.Y + player.InputY * speed;

                // Testing X first and then Y, with the updated X, lets a blocked axis leave the
                // other axis free, which gives sliding along walls.
                if (CanMoveTo(newX, player.Y)) player.X = newX;
                if (CanMoveTo(player.X, newY)) player.Y = newY;

                if (player.InputX != 0 || player.InputY != 0)
                {
                    // Rotation is in radians, from the input direction.
                    player.Rotation = MathF.Atan2(player.InputY, player.InputX);
                }
            }
        }

        // Fear causes player to move away from the closest mob
        if (player.IsFeared)
        {
            // Find closest mob and move away
            var closestMob = Mobs.Values
                .Where(m => m.IsAlive)
                .OrderBy(m => Distance(player.X, player.Y, m.X, m.Y))
                .FirstOrDefault();

            // Fear moves the player away from the nearest living mob at 1.2 × MoveSpeed, ignoring
            // speed modifiers. MoveSpeed 150 gives 9 px per tick.
            if (closestMob != null)
            {
                var dx = player.X - closestMob.X;
                var dy = player.Y - closestMob.Y;
                var dist = MathF.Sqrt(dx * dx + dy * dy);
                if (dist > 0)
                {
                    var fearSpeed = player.MoveSpeed * 1.2f * TickDelta;
                    var newX = player.X + (dx / dist) * fearSpeed;
                    var newY = player.Y + (dy / dist) * fearSpeed;
                    if (CanMoveTo(newX, player.Y)) player.X = newX;
                    if (CanMoveTo(player.X, newY)) player.Y = newY;
                }
            }
        }

        // Process attack
        if (!player.IsStunned && player.WantsToAttack && player.AttackTargetId.HasValue)
        {
            // WantsToAttack is cleared after one attempt, whether it hit, was out of range, or the
            // target was missing. It stays set while there is no target id.
            TryPlayerAttack(player, player.AttackTargetId.Value);
            player.WantsToAttack = false;
        }

        // Passive regen when out of combat
        if (CurrentTick - player.LastCombatTick > TicksPerSecond * 5) // 5 seconds out of combat
        {
            // Applies once more than 100 ticks have passed since combat. Each tick adds 0.5
            // health, 0.3 mana and 1 stamina (10, 6 and 20 per second), each capped at its
            // maximum.
            player.IsInCombat = false;
            player.Health = Math.Min(player.MaxHealth, player.Health + 0.5f);
            player.Mana = Math.Min(player.MaxMana, player.Mana + 0.3f);
            player.Stamina = Math.Min(player.MaxStamina, player.Stamina + 1f);
        }
    }

    /// <summary>
    /// Every effect loses TickDelta of duration each tick. Effects with DamagePerTick above 0 also
    /// count down to their next damage tick, but only while the player is alive.
    /// </summary>
    private void UpdatePlayerStatusEffects(PlayerInstance player)
    {
        var toRemove = new List<PlayerStatusEffect>();

        foreach (var effect in player.StatusEffects)
        {
            effect.Duration -= TickDelta;

            // Process DOT damage
            if (effect.DamagePerTick > 0 && player.IsAlive)
            {
                effect.NextTickIn -= TickDelta;
                if (effect.NextTickIn <= 0)
                {
                    player.Health -= effect.DamagePerTick;
                    player.IsInCombat = true;
                    player.LastCombatTick = CurrentTick;
                    // The timer resets to the full interval, dropping any overshoot.
                    effect.NextTickIn = effect.TickInterval;

                    // Damage-over-time ticks skip resistances. The event's DamageTypeKey is the
                    // effect name, such as "poison", rather than an ability damage type.
                    _pendingDamageEvents.Add(new DamageEvent
                    {
                        SourceType = EntityType.Mob,
                        SourceId = effect.SourceMobId,
                        TargetType = EntityType.Player,
                        TargetId = (int)player.CharacterId,
                        Damage = effect.DamagePerTick,
                        DamageTypeKey = effect.EffectType,
                    });

                    if (player.Health <= 0)
                    {
                        player.Health = 0;
                        player.IsAlive = false;
                        
                        string killerName = "DOT";
                        // The killer is named after the source mob if it is still in Mobs,
                        // otherwise "DOT".
                        if (Mobs.TryGetValue(effect.SourceMobId, out var dotMob))
                            killerName = dotMob.Name;
                            
                        _pendingDeathEvents.Add(new DeathEvent
                        {
                            EntityType = EntityType.Player,
                            EntityId = (int)player.CharacterId,
                            EntityName = player.CharacterName,
                            KillerType = EntityType.Mob,
                            KillerId = effect.SourceMobId,
                            KillerName = killerName,
                        });
                    }
                }
            }

            // Expiry is checked after damage, so an effect still deals its damage in the tick it
            // runs out.
            if (effect.Duration <= 0)
            {
                toRemove.Add(effect);
            }
        }

        // Removal comes after the loop because List<T> throws if it is modified during foreach.
        foreach (var effect in toRemove)
        {
            player.StatusEffects.Remove(effect);
        }
    }

    /// <summary>
    /// A single melee swing at a mob. It needs a living target within 60 px, about two tiles.
    /// </summary>
    private void TryPlayerAttack(PlayerInstance player, ulong targetId)
    {
        // The ulong target id is cast to the int key used by Mobs.
        if (!Mobs.TryGetValue((int)targetId, out var mob) || !mob.IsAlive)
            return;

        var distance = Distance(player.X, player.Y, mob.X, mob.Y);
        if (distance > 60f) return; // Out of melee range

        var damageType = player.WeaponDamageTypeKey ?? "physical";
        // Strength 25 gives 10 + (int)12.5 = 22 base damage before the calculator.
        var baseDamage = 10 + (int)(player.Strength * 0.5f);

        var damageResult = CombatCalculator.CalculatePlayerToMobDamage(player, mob, damageType, baseDamage);

        // An immune target gets a zero-damage event. The player is not marked as in combat, so
        // regeneration is not delayed.
        if (damageResult.WasImmune)
        {
            _pendingDamageEvents.Add(new DamageEvent
            {
                SourceType = EntityType.Player,
                SourceId = (int)player.CharacterId,
                TargetType = EntityType.Mob,
                TargetId = mob.Id,
                Damage = 0,
                DamageTypeKey = damageType,
                WasImmune = true,
            });
            return;
        }

        // Only after a hit does the player enter combat, which restarts their regen delay.
        mob.Health -= damageResult.FinalDamage;
        player.IsInCombat = true;
        player.LastCombatTick = CurrentTick;

        _pendingDamageEvents.Add(new DamageEvent
        {
            SourceType = EntityType.Player,
            SourceId = (int)player.CharacterId,
            TargetType = EntityType.Mob,
            TargetId = mob.Id,
            Damage = damageResult.FinalDamage,
            DamageTypeKey = damageType,
            WasResisted = damageResult.WasResisted,
            WasWeakness = damageResult.WasWeakness,
        });

        // A killed mob stays in Mobs, flagged dead. Its XpReward is credited to this player and
        // echoed in the death event.
        if (mob.Health <= 0)
        {
            mob.Health = 0;
            mob.IsAlive = false;
            mob.State = MobState.Dead;

            player.XpGained += mob.Stats.XpReward;
            player.MobsKilled++;

            _pendingDeathEvents.Add(new DeathEvent
            {
                EntityType = EntityType.Mob,
                EntityId = mob.Id,
                EntityName = mob.Name,
                KillerType = EntityType.Player,
                KillerId = (int)player.CharacterId,
                KillerName = player.CharacterName,
                XpReward = mob.Stats.XpReward,
            });
        }
        else
        {
            // A surviving mob is switched to Damaged here, after MobAI has already run this tick.
            mob.State = MobState.Damaged;
        }
    }

    /// <summary>
    /// Picks the last Boss room, or failing that the last room, and stores its centre as
    /// ExitPosition. The position is in tile coordinates, not pixels. With no rooms, ExitPosition
    /// is left unchanged.
    /// </summary>
    private void SpawnExit()
    {
        if (Layout.Rooms.Count > 0)
        {
            var exitRoom = Layout.Rooms.LastOrDefault(r => r.Type == DungeonRoomType.Boss) ?? Layout.Rooms[^1];
            Layout.ExitPosition = new DungeonPoint(exitRoom.CenterX, exitRoom.CenterY);
        }
    }

    /// <summary>
    /// Check if a position is walkable.
    /// </summary>
    public bool CanMoveTo(float x, float y)
    {
        // Pixels are divided by the 32 px tile size and truncated, so x = 100 gives 3.125 and tile
        // 3.
        var tx = (int)(x / 32f);
        var ty = (int)(y / 32f);
        return Layout.IsWalkable(tx, ty);
    }

    /// <summary>
    /// Steps the mob toward a point at speed px/s, one tick's worth at a time.
    /// </summary>
    private void MoveToward(MobInstance mob, float targetX, float targetY, float speed)
    {
        var dx = targetX - mob.X;
        var dy = targetY - mob.Y;
        var dist = MathF.Sqrt(dx * dx + dy * dy);

        // Within 1 px the mob does not move and its rotation is left as it was.
        if (dist < 1f) return;

        var moveSpeed = speed * TickDelta;
        // The step is clamped to the remaining distance, so the mob lands on the target instead of
        // overshooting. At speed 100 (5 px per tick) and 3 px away, it moves exactly 3 px.
        if (moveSpeed > dist) moveSpeed = dist;

        var newX = mob.X + (dx / dist) * moveSpeed;
        var newY = mob.Y + (dy / dist) * moveSpeed;

        if (CanMoveTo(newX, mob.Y)) mob.X = newX;
        if (CanMoveTo(mob.X, newY)) mob.Y = newY;

        // Rotation faces the target even when walls blocked both axes.
        mob.Rotation = MathF.Atan2(dy, dx);
    }

    /// <summary>
    /// Straight-line distance in pixels, used for every range, hit and radius check in this class.
    /// </summary>
    private static float Distance(float x1, float y1, float x2, float y2)
    {
        var dx = x2 - x1;
        var dy = y2 - y1;
        return MathF.Sqrt(dx * dx + dy * dy);
    }
}
