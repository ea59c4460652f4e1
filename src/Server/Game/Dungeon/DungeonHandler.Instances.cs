/*
 * Creates, joins, restores, respawns and persists dungeon instances for a player session. Create
 * builds a layout through GenerateLayoutAsync, wraps it in a DungeonSimulation and a
 * DungeonInstance, and stores that instance in _dungeons. Join looks the id up in _dungeons first;
 * otherwise it restores the instance from a DungeonPersistence row, which is then deleted. Both
 * paths end in AddPlayerToDungeonAsync, which puts a PlayerInstance into the simulation, marks the
 * session InDungeon and sends one S_DungeonEnter snapshot. PersistDungeonAsync writes the row that
 * the join path reads, and each refusal in create or join is sent as S_DungeonEnter with ok false
 * and an error code.
 */
using System.Collections.Concurrent;
using DataServer.Data;
using DataServer.Data.Entities;
using DataServer.Data.Enums;
using Server.Networking;
using Server.Networking.Handling;
using Server.Networking.Messages;

namespace Server.Game.Dungeon;

public sealed partial class DungeonHandler : IClientMessageHandler
{
    /// <summary>
    /// Handles a create request. The instance gets a fresh seed and layout and is stored in
    /// _dungeons before the creator is added, so the creator enters through the same
    /// AddPlayerToDungeonAsync path as a joiner.
    /// </summary>
    private async Task HandleDungeonCreate(IConnection connection, DungeonPlayerSession session, ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        // Can't create if already in dungeon
        if (session.State == PlayerState.InDungeon)
        {
            // The refusal reuses the enter message type, so the client learns of the failure from
            // ok false and the error code.
            await SendAsync(connection, MsgType.S_DungeonEnter, new { ok = false, error = "already_in_dungeon" }, ct);
            return;
        }

        var request = _ser.Deserialize<DungeonCreateRequest>(payload);
        // Out-of-range tiers are clamped rather than refused: a request for tier 0 becomes tier 1,
        // and a request for tier 15 becomes tier 10.
        var tier = Math.Clamp(request.Tier, 1, 10);

        // Determine creator's level bracket from their character level
        var playerLevel = session.Character.Level;
        // The bracket of the creator's own level is used only when the request asks for no custom
        // bracket.
        var (naturalBracketMin, naturalBracketMax) = DungeonInstance.GetLevelBracket(playerLevel);

        // Allow custom bracket selection if requested, but validate it's reasonable
        int bracketMin, bracketMax;
        // A BracketMin of zero or less means no custom choice. A positive value is treated as a
        // level and resolved through GetLevelBracket, so both ends of the bracket come from that
        // method and not from the request.
        if (request.BracketMin > 0)
        {
            // Player requested a custom bracket
            bracketMin = request.BracketMin;
            (bracketMin, bracketMax) = DungeonInstance.GetLevelBracket(bracketMin);

            // Validate the bracket is reasonable (within 50 levels of the player)
            if (Math.Abs(bracketMin - playerLevel) > 50)
            {
                // The distance test uses the resolved bracket minimum, not the requested value. If
                // it resolves to 81 for a level 30 player, 81 minus 30 is 51, which exceeds 50, so
                // the request is refused; a minimum of 80 would pass.
                await SendAsync(connection, MsgType.S_DungeonEnter, new {
                    ok = false,
                    error = "bracket_out_of_range",
                    message = $"You can only create dungeons for brackets within 50 levels of your level ({playerLevel})"
                }, ct);
                return;
            }
        }
        else
        {
            // Default to natural bracket
            bracketMin = naturalBracketMin;
            bracketMax = naturalBracketMax;
        }

        // The id is new for each create, so assigning it into _dungeons below adds an entry
        // instead of replacing one.
        var dungeonId = Guid.NewGuid();
        // Random.Shared.Next() returns a non-negative int. The seed is kept on the instance and
        // written to persistence, and the restore path passes it back into GenerateLayoutAsync.
        var seed = Random.Shared.Next();

        var (layout, layoutV2) = await GenerateLayoutAsync(seed, tier);

        // The simulation receives the bracket minimum rather than the creator's level, so a custom
        // bracket changes what the simulation is built with.
        var simulation = new DungeonSimulation(layout, tier, _mobDefinitions, bracketMin, _mobAbilityDefinitions, _mobSpriteConfigs);

        var instance = new DungeonInstance
        {
            Id = dungeonId,
            Tier = tier,
            Seed = seed,
            Simulation = simulation,
            CreatedAt = DateTime.UtcNow,
            LevelBracketMin = bracketMin,
            LevelBracketMax = bracketMax,
            CreatorLevel = playerLevel,
            CreatorCharacterId = session.CharacterId,
            CreatorName = session.Character.Name,
            LayoutV2 = layoutV2 // Store for sending tile sheets/objects to players
        };

        // Storing the instance before the creator is added lets joiners find it by id while the
        // creator's enter message is still being sent.
        _dungeons[dungeonId] = instance;

        _log.LogInformation(
            "Player {Name} (Level {Level}) created dungeon {Id} (tier {Tier}, bracket {Min}-{Max})",
            session.Character.Name, playerLevel, dungeonId, tier, bracketMin, bracketMax);

        // Automatically add the player to the instance they just created
        await AddPlayerToDungeonAsync(connection, session, instance, ct);
    }

    /// <summary>
    /// Generates a dungeon's layout from its seed and tier: on creation (312 and quick-join), and
    /// again on restore.
    /// </summary>
    private async Task<(DungeonLayout Layout, DungeonLayoutV2? LayoutV2)> GenerateLayoutAsync(int seed, int tier)
    {
        // Generate NEW V3 dungeon with per-tile control (fallback to V2, then V1)
        DungeonLayoutV2? layoutV2 = null;
        DungeonLayout layout;

        // The attempts run in order: DungeonGeneratorV3, then DungeonGeneratorV2, then the static
        // DungeonGenerator. A V3 result with zero TileDetails also drops to V2. When a V2 or V3
        // generator succeeds, the same object fills both elements of the returned tuple.
        try
        {
            // Create a scope for the DbContext (singleton handler needs scoped services)
            using var scope = _scopeFactory.CreateScope();
            // Each attempt opens its own scope, disposed when its block ends, so the DbContext
            // lives only for that generation.
            var db = scope.ServiceProvider.GetRequiredService<GameDbContext>();
            var generator = new DungeonGeneratorV3(db, seed, tier);
            layoutV2 = await generator.GenerateAsync();

            // Validate that we actually got tiles from the database
            if (layoutV2.TileDetails.Count == 0)
            {
                // The V2 retry reuses the same scope and DbContext. If it throws, the outer catch
                // below still runs and tries V2 once more in a new scope.
                _log.LogWarning("V3 generator produced no tiles, falling back to V2");
                var generatorV2 = new DungeonGeneratorV2(db, seed, tier);
                layoutV2 = await generatorV2.GenerateAsync();
            }

            // Both tuple elements now refer to one object, so callers that store LayoutV2 and pass
            // layout to the simulation share that layout.
            layout = layoutV2; // DungeonLayoutV2 extends DungeonLayout
            _log.LogInformation("Generated dungeon - {RoomCount} rooms, {TileCount} visual tiles",
                layoutV2.Rooms.Count, layoutV2.TileDetails?.Count ?? 0);
        }
        catch (Exception ex)
        {
            // This catch receives any exception from the try, whether it came from V3 or from the
            // in-scope V2 retry.
            _log.LogWarning(ex, "Dungeon generator failed, falling back to V2");
            try
            {
                using var scope = _scopeFactory.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<GameDbContext>();
                var generatorV2 = new DungeonGeneratorV2(db, seed, tier);
                layoutV2 = await generatorV2.GenerateAsync();
                layout = layoutV2;
            }
            catch (Exception ex2)
            {
                _log.LogWarning(ex2, "V2 generator also failed, using V1");
                // V1 needs no database and is the last resort. Its exceptions are not caught here;
                // they reach the caller, where the restore path turns them into null.
                layout = DungeonGenerator.Generate(seed, tier);
            }
        }

        return (layout, layoutV2);
    }

    /// <summary>
    /// Handles a join by id. An in-memory instance is checked for capacity, clearance and
    /// emptiness. Otherwise a persisted row is restored, stored in _dungeons and deleted from the
    /// database. A level outside the bracket is only logged and never refused, on either path.
    /// </summary>
    private async Task HandleDungeonJoin(IConnection connection, DungeonPlayerSession session, ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        // Can't join if already in dungeon
        if (session.State == PlayerState.InDungeon)
        {
            await SendAsync(connection, MsgType.S_DungeonEnter, new { ok = false, error = "already_in_dungeon" }, ct);
            return;
        }

        var request = _ser.Deserialize<DungeonJoinRequest>(payload);

        // DungeonId arrives as a string, and any text that does not parse as a Guid is refused
        // before any lookup.
        if (!Guid.TryParse(request.DungeonId, out var dungeonId))
        {
            await SendAsync(connection, MsgType.S_DungeonEnter, new { ok = false, error = "invalid_dungeon_id" }, ct);
            return;
        }

        var playerLevel = session.Character.Level;

        // Check in-memory dungeons first
        if (_dungeons.TryGetValue(dungeonId, out var instance))
        {
            // Validate level bracket
            if (!instance.IsLevelInBracket(playerLevel))
            {
                // Allow joining anyway but log it
                _log.LogInformation(
                    "Player {Name} (Level {Level}) joining dungeon outside their bracket ({Min}-{Max})",
                    session.Character.Name, playerLevel, instance.LevelBracketMin, instance.LevelBracketMax);
            }

            // At most 20 players are allowed, so the 21st is refused. This test runs before the
            // cleared test, so a full dungeon whose boss is dead reports dungeon_full.
            if (instance.Simulation.Players.Count >= 20)
            {
                await SendAsync(connection, MsgType.S_DungeonEnter, new { ok = false, error = "dungeon_full" }, ct);
                return;
            }

            // Check if dungeon is cleared - don't allow entry
            if (instance.BossKilled)
            {
                await SendAsync(connection, MsgType.S_DungeonEnter, new { ok = false, error = "dungeon_cleared" }, ct);
                return;
            }

            // Check if dungeon is empty - respawn all mobs for new wave
            if (instance.Simulation.Players.Count == 0)
            {
                // The respawn runs only when nobody is inside, so it cannot bring mobs back around
                // players who are still in the dungeon.
                RespawnAllMobs(instance);
                _log.LogInformation("Respawned all mobs in dungeon {Id} (was empty when player joined)", dungeonId);
            }

            await AddPlayerToDungeonAsync(connection, session, instance, ct);
            return;
        }

        // Check persisted dungeons in database
        using var scope = _scopeFactory.CreateScope();
        // The scope and DbContext are created only on this miss path and are disposed when the
        // method returns.
        var db = scope.ServiceProvider.GetRequiredService<GameDbContext>();

        // FindAsync looks the row up by primary key. A row exists only if PersistDungeonAsync
        // saved one and no join has yet removed it.
        var persisted = await db.Set<DungeonPersistence>()
            .FindAsync(new object[] { dungeonId }, ct);

        if (persisted == null)
        {
            await SendAsync(connection, MsgType.S_DungeonEnter, new { ok = false, error = "dungeon_not_found" }, ct);
            return;
        }

        if (persisted.IsCleared)
        {
            await SendAsync(connection, MsgType.S_DungeonEnter, new { ok = false, error = "dungeon_cleared" }, ct);
            return;
        }

        // Validate level bracket for persisted dungeons
        if (playerLevel < persisted.LevelBracketMin || playerLevel > persisted.LevelBracketMax)
        {
            _log.LogInformation(
                "Player {Name} (Level {Level}) joining persisted dungeon outside their bracket ({Min}-{Max})",
                session.Character.Name, playerLevel, persisted.LevelBracketMin, persisted.LevelBracketMax);
        }

        // Restore dungeon from persisted data
        instance = await RestoreDungeonFromPersistenceAsync(persisted, ct);
        // Null means the restore threw and the error was logged. The row is not removed in that
        // case, so a later join can try again.
        if (instance == null)
        {
            await SendAsync(connection, MsgType.S_DungeonEnter, new { ok = false, error = "restore_failed" }, ct);
            return;
        }

        // The restored instance is stored in memory before the row is deleted, which matches the
        // IsPersisted false that the restore set on it.
        _dungeons[dungeonId] = instance;

        // Remove from persistence (it's now active)
        db.Set<DungeonPersistence>().Remove(persisted);
        // Saving deletes the row. From here the dungeon exists only in _dungeons until
        // PersistDungeonAsync writes it again.
        await db.SaveChangesAsync(ct);

        await AddPlayerToDungeonAsync(connection, session, instance, ct);
    }

    /// <summary>
    /// Builds the player's simulation entity from the character, ties the session to the instance,
    /// and sends the full world snapshot. The layout must contain at least one room, because the
    /// spawn point is taken from Rooms[0].
    /// </summary>
    private async Task AddPlayerToDungeonAsync(IConnection connection, DungeonPlayerSession session, DungeonInstance instance, CancellationToken ct)
    {
        // Create player instance in simulation
        var layout = instance.Simulation.Layout;
        var spawnRoom = layout.Rooms[0]; // Spawn in first room

        // Room centres are in tiles and multiplied by 32 to give pixels, and
        // Random.Shared.Next(-20, 20) returns -20 to 19. A centre at tile 10 therefore places the
        // player between 300 and 339 pixels on that axis. Health and mana carry over from the
        // character, while stamina starts at its maximum.
        var player = new PlayerInstance
        {
            CharacterId = session.CharacterId,
            CharacterName = session.Character.Name,
            X = spawnRoom.CenterX * 32 + Random.Shared.Next(-20, 20),
            Y = spawnRoom.CenterY * 32 + Random.Shared.Next(-20, 20),
            Health = session.Character.CurrentHealth,
            MaxHealth = DungeonCharacterStats.GetMaxHealth(session.Character),
            Mana = session.Character.CurrentMana,
            MaxMana = DungeonCharacterStats.GetMaxMana(session.Character),
            Stamina = DungeonCharacterStats.GetMaxStamina(session.Character),
            MaxStamina = DungeonCharacterStats.GetMaxStamina(session.Character),
            MoveSpeed = DungeonCharacterStats.GetMoveSpeed(session.Character),
            AttackSpeed = DungeonCharacterStats.GetAttackSpeed(session.Character),
            Strength = session.Character.Strength,
            Intelligence = session.Character.Intelligence
        };

        // The indexer replaces any existing entry for the same character id instead of throwing.
        instance.Simulation.Players[session.CharacterId] = player;
        // Marks player activity on the instance each time a player is added.
        instance.LastPlayerActivity = DateTime.UtcNow;
        // The session is marked InDungeon before the snapshot is sent, so any create or join that
        // follows is refused with already_in_dungeon.
        session.State = PlayerState.InDungeon;
        session.CurrentDungeonId = instance.Id;
        session.PlayerInstance = player;

        // Send dungeon init with all mobs, chests, portals, tiles (RLE compressed)
        // All coordinates are in PIXELS for rendering
        // Include tile map sheets and visual tiles if using V2 layout
        object? tileSheets = null;
        // These stay null unless the layout has visual tiles, and they are sent as null fields in
        // that case.
        object? visualTiles = null;
        object? placedObjects = null;

        // The V2 visual data is sent only when the layout has at least one tile detail. A null
        // LayoutV2, or one with an empty tile list, leaves all three fields null.
        if (instance.LayoutV2 != null && instance.LayoutV2.TileDetails.Count > 0)
        {
            // Each sheet is sent with short keys, and the client reaches the image through the
            // CdnPath field.
            tileSheets = instance.LayoutV2.TileMapSheets.Select(s => new
            {
                id = s.Id,
                path = s.CdnPath,
                tileW = s.TileWidth,
                tileH = s.TileHeight,
                sheetW = s.SheetWidth,
                sheetH = s.SheetHeight,
                cols = s.Columns
            }).ToArray();

            visualTiles = instance.LayoutV2.TileDetails.Select(t => new
            {
                x = t.X,
                y = t.Y,
                tid = t.TileDefinitionId,
                sid = t.SheetId,
                frame = t.FrameIndex,
                l = t.Layer,
                r = t.Rotation,
                fx = t.FlipX,
                fy = t.FlipY
            }).ToArray();

            // Serialize placed objects (containers, traps, decorations, etc.)
            if (instance.LayoutV2.Objects?.Count > 0)
            {
                // Objects may be null, so placedObjects remains null when the list is null or
                // empty.
                placedObjects = instance.LayoutV2.Objects.Select(o => new
                {
                    x = o.X,
                    y = o.Y,
                    id = o.ObjectTemplateId,
                    name = o.Name,
                    type = o.Type,
                    sheetId = o.SpriteSheetId,
                    frame = o.FrameIndex,
                    blocks = o.BlocksMovement,
                    interact = o.IsInteractable,
                    trap = o.IsTrap,
                    damage = o.TrapDamage,
                    loot = o.LootTableId
                }).ToArray();
            }

            _log.LogInformation("Sending {SheetCount} sheets, {TileCount} visual tiles, {ObjectCount} objects to client",
                instance.LayoutV2.TileMapSheets.Count, instance.LayoutV2.TileDetails.Count, instance.LayoutV2.Objects?.Count ?? 0);
        }

        // The players list includes the newly added player, because it was stored before this
        // point. Mobs are filtered to IsAlive and portals to IsActive, while every chest is sent
        // with its opened flag. Enum values go out as lower-case names, and spriteConfig is parsed
        // from its JSON text so it is embedded as an object rather than a string.
        await SendAsync(connection, MsgType.S_DungeonEnter, new
        {
            ok = true,
            dungeonId = instance.Id.ToString(),
            tier = instance.Tier,
            seed = instance.Seed,
            // Include level bracket info for the client
            levelBracket = new { min = instance.LevelBracketMin, max = instance.LevelBracketMax },
            width = layout.Width,
            height = layout.Height,
            tilesRLE = layout.SerializeTilesRLE(),
            spawn = new { x = player.X, y = player.Y },
            players = instance.Simulation.Players.Values.Select(p => new
            {
                id = p.CharacterId,
                name = p.CharacterName,
                x = p.X,
                y = p.Y
            }),
            mobs = instance.Simulation.Mobs.Values.Where(m => m.IsAlive).Select(m => new
            {
                id = m.Id,
                name = m.Name,
                x = m.X,
                y = m.Y,
                rotation = m.Rotation,
                health = m.Health,
                maxHealth = m.MaxHealth,
                state = m.State.ToString().ToLower(),
                spriteConfig = string.IsNullOrEmpty(m.SpriteConfigJson) ? null : System.Text.Json.JsonSerializer.Deserialize<object>(m.SpriteConfigJson),
                tintColor = m.TintColor,
                scale = m.Scale
            }),
            chests = instance.Simulation.Chests.Values.Select(c => new
            {
                id = c.Id,
                x = c.X,
                y = c.Y,
                type = c.Type.ToString().ToLower(),
                opened = c.IsOpened
            }),
            portals = instance.Simulation.Portals.Values.Where(p => p.IsActive).Select(p => new
            {
                id = p.Id,
                x = p.X,
                y = p.Y,
                type = p.Type.ToString().ToLower()
            }),
            tileSheets,
            visualTiles,
            placedObjects
        }, ct);

        _log.LogInformation(
            "Player {Name} (Level {Level}) joined dungeon {Id}",
            session.Character.Name, session.Character.Level, instance.Id);
    }

    /// <summary>
    /// Restore a dungeon from persisted database data.
    /// Regenerates the layout from seed and respawns all mobs (fresh start).
    /// </summary>
    private async Task<DungeonInstance?> RestoreDungeonFromPersistenceAsync(DungeonPersistence persisted, CancellationToken ct)
    {
        // MobStateJson is never read back; only the chest opened flags are applied. A restored
        // dungeon therefore starts with the mobs DungeonSimulation creates from the layout. Any
        // exception, including one passed up from the V1 generator, is logged and becomes null.
        try
        {
            // Regenerate layout from seed with the chain that created it (mobs already in DB have this layout)
            var (layout, layoutV2) = await GenerateLayoutAsync(persisted.Seed, persisted.Tier);

            // Create simulation and respawn all mobs (fresh wave)
            // Pass mobSpriteConfigs to ensure sprite configs are applied on restore
            var simulation = new DungeonSimulation(layout, persisted.Tier, _mobDefinitions, persisted.LevelBracketMin, _mobAbilityDefinitions, _mobSpriteConfigs);

            _log.LogInformation(
                "Dungeon {Id} restored with all mobs respawned (was persisted with {MobCount} mob states)",
                persisted.Id, string.IsNullOrEmpty(persisted.MobStateJson) ? (object)0 : "saved");

            // Optionally restore chest states
            if (!string.IsNullOrEmpty(persisted.ChestStateJson))
            {
                // Saved chests are matched by id against the regenerated simulation, and saved ids
                // with no matching chest are ignored.
                var chestStates = System.Text.Json.JsonSerializer.Deserialize<List<PersistedChestState>>(persisted.ChestStateJson);
                if (chestStates != null)
                {
                    foreach (var chestState in chestStates)
                    {
                        if (simulation.Chests.TryGetValue(chestState.Id, out var chest))
                        {
                            chest.IsOpened = chestState.IsOpened;
                        }
                    }
                }
            }

            // IsPersisted is false because the saved row is about to be deleted.
            var instance = new DungeonInstance
            {
                Id = persisted.Id,
                Tier = persisted.Tier,
                Seed = persisted.Seed,
                Simulation = simulation,
                CreatedAt = persisted.CreatedAt,
                LevelBracketMin = persisted.LevelBracketMin,
                LevelBracketMax = persisted.LevelBracketMax,
                CreatorLevel = persisted.CreatorLevel,
                CreatorCharacterId = persisted.CreatorCharacterId,
                CreatorName = persisted.CreatorName,
                BossKilled = persisted.BossKilled,
                LayoutV2 = layoutV2,
                IsPersisted = false,
                LastPlayerActivity = DateTime.UtcNow
            };

            _log.LogInformation(
                "Restored dungeon {Id} from persistence with fresh mobs",
                persisted.Id);

            return instance;
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to restore dungeon {Id} from persistence", persisted.Id);
            return null;
        }
    }

    /// <summary>
    /// Respawn all mobs in a dungeon when it becomes empty.
    /// This gives returning players a fresh experience.
    /// Mobs carrying player loot are preserved instead of respawning.
    /// </summary>
    private void RespawnAllMobs(DungeonInstance instance)
    {
        // Preserve mobs that have carried player loot
        var preservedMobs = instance.Simulation.Mobs.Values
            .Where(m => m.HasCarriedLoot)
            .ToDictionary(m => m.Id, m => m);

        // preservedMobs holds each mob with HasCarriedLoot, keyed by id, and is built before the
        // live collection is cleared.
        if (preservedMobs.Count > 0)
        {
            _log.LogInformation(
                "Preserving {Count} mobs with carried player loot during respawn",
                preservedMobs.Count);
        }

        // Regenerate mobs from the instance's own layout (V3/V2 maps are not what V1 makes of the seed)
        var layout = instance.Simulation.Layout;

        // Create fresh simulation's mobs
        var tempSimulation = new DungeonSimulation(layout, instance.Tier, _mobDefinitions, instance.LevelBracketMin, _mobAbilityDefinitions, _mobSpriteConfigs);

        // Merge: add new mobs unless preserved has same ID, then preserved takes priority
        instance.Simulation.Mobs.Clear();

        // Add fresh mobs (skip if ID matches a preserved mob)
        foreach (var mob in tempSimulation.Mobs)
        {
            // Only the ids produced by the fresh simulation are visited. A preserved mob is
            // therefore kept only when its id matches one of them, and it then replaces the fresh
            // mob with that id, keeping its current state.
            if (preservedMobs.TryGetValue(mob.Key, out var preserved))
            {
                // This ID is preserved, use the preserved mob instead
                instance.Simulation.Mobs.TryAdd(mob.Key, preserved);
            }
            else
            {
                instance.Simulation.Mobs.TryAdd(mob.Key, mob.Value);
            }
        }

        // Reset chests
        foreach (var chest in instance.Simulation.Chests.Values)
        {
            // Every chest is closed again, whatever state was restored or reached before.
            chest.IsOpened = false;
        }

        // Reset exit portal
        foreach (var portal in instance.Simulation.Portals.Values)
        {
            // Exit portals are active again, as in a new dungeon. Every other portal keeps its current state.
            if (portal.Type == PortalType.Exit)
            {
                // Only exit portals are switched back on; other portals keep the state they had.
                portal.IsActive = true;
            }
        }

        // The logged count is the size of the rebuilt collection, which includes the preserved
        // mobs that were kept.
        _log.LogDebug("Respawned {MobCount} mobs in dungeon {Id} (preserved {PreservedCount} with loot)",
            instance.Simulation.Mobs.Count, instance.Id, preservedMobs.Count);
    }

    /// <summary>
    /// Persist a dungeon to the database for later restoration.
    /// </summary>
    private async Task PersistDungeonAsync(DungeonInstance instance, CancellationToken ct)
    {
        // Instances already saved, and those whose boss is dead, are skipped. Cleared dungeons are
        // therefore not written, just as the join path refuses rows with IsCleared set.
        if (instance.IsPersisted || instance.BossKilled)
            return;

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<GameDbContext>();

            // Serialize mob states
            var mobStates = instance.Simulation.Mobs.Values.Select(m => new PersistedMobState
            {
                Id = m.Id,
                DefinitionId = m.DefinitionId,
                X = m.X,
                Y = m.Y,
                Health = m.Health,
                IsAlive = m.IsAlive
            }).ToList();

            // Serialize chest states
            var chestStates = instance.Simulation.Chests.Values.Select(c => new PersistedChestState
            {
                Id = c.Id,
                IsOpened = c.IsOpened
            }).ToList();

            // Mob and chest lists are stored as JSON text in the row, and the restore path reads
            // back only the chest list.
            var persisted = new DungeonPersistence
            {
                Id = instance.Id,
                Tier = instance.Tier,
                Seed = instance.Seed,
                LevelBracketMin = instance.LevelBracketMin,
                LevelBracketMax = instance.LevelBracketMax,
                CreatorCharacterId = instance.CreatorCharacterId,
                CreatorName = instance.CreatorName,
                CreatorLevel = instance.CreatorLevel,
                CreatedAt = instance.CreatedAt,
                LastActivity = instance.LastPlayerActivity,
                PersistedAt = DateTime.UtcNow,
                BossKilled = instance.BossKilled,
                MobStateJson = System.Text.Json.JsonSerializer.Serialize(mobStates),
                ChestStateJson = System.Text.Json.JsonSerializer.Serialize(chestStates)
            };

            // This is an insert, not an update. The IsPersisted check above prevents a second
            // insert of the same Id from this instance.
            db.Set<DungeonPersistence>().Add(persisted);
            await db.SaveChangesAsync(ct);

            // The flag is set only after the save succeeds. If the save fails, the catch logs it
            // and leaves the flag false, so a later call tries again.
            instance.IsPersisted = true;

            _log.LogInformation("Persisted dungeon {Id} to database", instance.Id);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to persist dungeon {Id}", instance.Id);
        }
    }

    /// <summary>
    /// Sends one S_LootPopup listing each drop, with its item fields copied from l.Item, so every
    /// LootDrop must carry a non-null Item.
    /// </summary>
    private async Task SendLootPopupAsync(DungeonPlayerSession session, List<LootDrop> loot)
    {
        var lootData = loot.Select(l => new
        {
            id = l.ItemDefinitionId,
            name = l.Item.Name,
            description = l.Item.Description,
            type = l.Item.Type.ToString(),
            rarity = l.Item.Rarity.ToString(),
            quantity = l.Quantity,
            spritePath = l.Item.SpritePath,
            tintColor = l.Item.TintColor,
            armor = l.Item.Armor,
            minDamage = l.Item.MinDamage,
            maxDamage = l.Item.MaxDamage,
            bonusHealth = l.Item.BonusHealth,
            bonusMana = l.Item.BonusMana,
            healAmount = l.Item.HealAmount,
            manaRestore = l.Item.ManaRestore
        });

        // CancellationToken.None means this send does not depend on any caller's cancellation, and
        // the method takes no token of its own.
        await SendAsync(session.Connection, MsgType.S_LootPopup, new { items = lootData }, CancellationToken.None);
    }
}
