/*
 * Runs a player's gameplay inside dungeon runs and advances every run once per tick. Entering
 * joins a running match of the same tier and level bracket or generates a new run, places a
 * PlayerInstance in the first room and sends the full snapshot; leaving or using a portal removes
 * the player and sends hub state. Input handlers only set fields on the player or change
 * simulation collections, and the simulation acts on them on its next Tick. TickAll advances each
 * simulation, reacts to deaths and the Cleared phase, sends per-player state and drops runs left
 * empty for five minutes. The session's State, CurrentDungeonId and PlayerInstance are set
 * together, and the other handlers check them before touching _dungeons.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using DataServer.Data;
using DataServer.Data.Entities;
using DataServer.Data.Enums;
using Server.Networking;

namespace Server.Game.Dungeon;
using Server.Networking.Handling;
using Server.Networking.Messages;
using Server.Services;

public sealed partial class DungeonHandler : IClientMessageHandler
{
    // ============= DUNGEON HANDLERS =============

    private async Task HandleDungeonEnter(IConnection connection, DungeonPlayerSession session, ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        // A session already in a run is refused before the payload is read, so one player can
        // never sit in two simulations at once.
        if (session.State == PlayerState.InDungeon)
        {
            await SendAsync(connection, MsgType.S_DungeonEnter, new { ok = false, error = "already_in_dungeon" }, ct);
            return;
        }

        var request = _ser.Deserialize<DungeonEnterRequest>(payload);
        // Out-of-range tiers are pulled to the nearest limit: a request for 0 becomes tier 1 and a
        // request for 15 becomes tier 10.
        var tier = Math.Clamp(request.Tier, 1, 10);
        var playerLevel = session.Character.Level;

        // Calculate level bracket for this player
        var (bracketMin, bracketMax) = DungeonInstance.GetLevelBracket(playerLevel);

        // These stay null and Guid.Empty until the search below finds a joinable run or the block
        // after it creates one.
        DungeonInstance? instance = null;
        var dungeonId = Guid.Empty;

        // Find the first existing joinable dungeon that matches tier AND level bracket
        foreach (var (id, dungeon) in _dungeons)
        {
            // A run is joinable only if all of these hold: same tier, same bracket (compared by
            // its minimum), still Active, under 20 players, and its join window open.
            if (dungeon.Tier == tier &&
                dungeon.LevelBracketMin == bracketMin &&
                dungeon.Simulation.Phase == DungeonPhase.Active &&
                dungeon.Simulation.Players.Count < 20 &&
                dungeon.IsJoinWindowOpen)
            {
                // The loop picks whichever matching run the dictionary enumerates first, not
                // necessarily the oldest or fullest one.
                instance = dungeon;
                dungeonId = id;
                _log.LogInformation(
                    "Player {Name} joining existing dungeon {Id} (tier {Tier}, bracket {Min}-{Max}, {Players}/{Max} players)",
                    session.Character.Name, id, tier, bracketMin, bracketMax,
                    dungeon.Simulation.Players.Count, 20);
                // A run that already has players is joined as it is; only a run with nobody in it
                // gets its mobs respawned before the player arrives.
                if (dungeon.Simulation.Players.Count > 0) break;
                // Dungeon was empty: respawn all mobs
                RespawnAllMobs(dungeon);
                _log.LogInformation(
                    "Respawned all mobs in dungeon {Id} (was empty when player joined via Quick Join)", id);
                break;
            }
        }

        // Create a new dungeon if no joinable one found
        if (instance is null)
        {
            // The seed is kept on the instance and sent to the client with the layout.
            dungeonId = Guid.NewGuid();
            var seed = Random.Shared.Next();

            // The V2 layout can come back null; everything below that reads it checks for null
            // first.
            var (layout, layoutV2) = await GenerateLayoutAsync(seed, tier);

            // The simulation receives bracketMin rather than the creator's own level, so every run
            // in a bracket is built from the same value.
            var simulation = new DungeonSimulation(layout, tier, _mobDefinitions, bracketMin, _mobAbilityDefinitions, _mobSpriteConfigs);
            instance = new DungeonInstance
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
                LayoutV2 = layoutV2,
            };
            // The run is registered before the player is added, so a later enter in the same tier
            // and bracket can find it and join it.
            _dungeons[dungeonId] = instance;
            // The tracking task is discarded, so entering does not wait for it and its failures
            // are not seen here.
            _ = TrackDungeonCreatedAsync(instance);
            _log.LogInformation(
                "Player {Name} (Level {Level}) created new dungeon {Id} (tier {Tier}, bracket {Min}-{Max})",
                session.Character.Name, playerLevel, dungeonId, tier, bracketMin, bracketMax);
        }

        // Refreshing this stamp resets the five-minute empty timer that TickAll uses to drop the
        // run.
        instance.LastPlayerActivity = DateTime.UtcNow;

        // Get layout from instance
        var dungeonLayout = instance.Simulation.Layout;

        // Spawn in the first room
        var spawnRoom = dungeonLayout.Rooms[0];

        // Spawn is the room's center tile times 32 plus a jitter of -20 to 19 per axis: center
        // (5,3) gives X in 140..179 and Y in 76..115. Health and mana carry over from the
        // character's saved values, while stamina always starts full.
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
            Intelligence = session.Character.Intelligence,
        };

        // The player is added before the snapshot is built, so the players list sent below
        // includes the entering player.
        instance.Simulation.Players[session.CharacterId] = player;
        session.State = PlayerState.InDungeon;
        session.CurrentDungeonId = dungeonId;
        session.PlayerInstance = player;

        // Build tile sheets and visual tiles for V2 dungeons
        object? tileSheets = null;
        object? visualTiles = null;
        object? placedObjects = null;

        _log.LogInformation(
            "LayoutV2 is null: {IsNull}, TileDetails count: {Count}",
            instance.LayoutV2 == null,
            instance.LayoutV2?.TileDetails?.Count ?? 0);

        if (instance.LayoutV2 != null && instance.LayoutV2.TileDetails.Count > 0)
        {
            // Sheets, visual tiles and placed objects are sent only when LayoutV2 has at least one
            // tile detail; otherwise all three fields go out as null.
            tileSheets = instance.LayoutV2.TileMapSheets.Select(s => new
            {
                id = s.Id, path = s.CdnPath, tileW = s.TileWidth, tileH = s.TileHeight,
                sheetW = s.SheetWidth, sheetH = s.SheetHeight, cols = s.Columns
            }).ToArray();

            visualTiles = instance.LayoutV2.TileDetails.Select(t => new
            {
                x = t.X, y = t.Y, tid = t.TileDefinitionId, sid = t.SheetId, frame = t.FrameIndex,
                l = t.Layer, r = t.Rotation, fx = t.FlipX, fy = t.FlipY
            }).ToArray();

            // When Objects is null or empty, placedObjects stays null even though tiles and sheets
            // are sent.
            if (instance.LayoutV2.Objects?.Count > 0)
            {
                placedObjects = instance.LayoutV2.Objects.Select(o => new
                {
                    x = o.X, y = o.Y,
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

            _log.LogInformation(
                "Sending {SheetCount} sheets, {TileCount} visual tiles, {ObjectCount} objects to client",
                instance.LayoutV2.TileMapSheets.Count, instance.LayoutV2.TileDetails.Count, instance.LayoutV2.Objects?.Count ?? 0);
        }

        // Send enriched response with layout, visual tiles, and other players
        await SendAsync(connection, MsgType.S_DungeonEnter, new
        {
            ok = true,
            dungeonId = dungeonId.ToString(),
            tier = instance.Tier,
            seed = instance.Seed,
            width = dungeonLayout.Width,
            height = dungeonLayout.Height,
            tilesRLE = dungeonLayout.SerializeTilesRLE(),
            spawn = new { x = player.X, y = player.Y },
            players = instance.Simulation.Players.Values.Select(p => new
            {
                id = p.CharacterId,
                name = p.CharacterName,
                x = p.X,
                y = p.Y
            }),
            mobs = instance.Simulation.Mobs.Values.Select(m => new
            {
                id = m.Id,
                name = m.Name,
                x = m.X,
                y = m.Y,
                health = m.Health,
                maxHealth = m.MaxHealth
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
            tileSheets = tileSheets,
            visualTiles = visualTiles,
            placedObjects = placedObjects
        }, ct);
    }

    private async Task HandleDungeonLeave(IConnection connection, DungeonPlayerSession session, CancellationToken ct)
    {
        // A leave request from a session that is not in a run is dropped without any reply.
        if (session.State != PlayerState.InDungeon || !session.CurrentDungeonId.HasValue)
        {
            return;
        }

        // The flag is false here and true after a portal exit; RemoveFromDungeonAsync decides what
        // that difference means.
        await RemoveFromDungeonAsync(session, false, ct);
        await SendAsync(connection, (int)GameOpCode.HubState, GetHubState(session.Character), ct);
    }

    // ============= INPUT HANDLERS =============

    private void HandleInputMove(DungeonPlayerSession session, ReadOnlyMemory<byte> payload)
    {
        // This handler is guarded only by PlayerInstance, and each call overwrites the previous
        // input, so only the latest input before a tick counts.
        if (session.PlayerInstance == null) return;

        var moveInput = _ser.Deserialize<MoveInput>(payload);

        session.PlayerInstance.InputX = moveInput.Dx;
        session.PlayerInstance.InputY = moveInput.Dy;
        session.PlayerInstance.Rotation = moveInput.AimAngle;
    }

    private void HandleInputAttack(DungeonPlayerSession session, ReadOnlyMemory<byte> payload)
    {
        if (session.PlayerInstance == null) return;

        // Auto-target: find nearest alive mob within attack range
        if (session.State != PlayerState.InDungeon || !session.CurrentDungeonId.HasValue) return;
        if (!_dungeons.TryGetValue(session.CurrentDungeonId.Value, out var instance)) return;

        var attackInput = _ser.Deserialize<AttackInput>(payload);
        var player = session.PlayerInstance;

        MobInstance? nearest = null;
        float nearestDist = float.MaxValue;

        // A mob is a candidate if it is within 60 units and within 0.8 rad (about 46 degrees) of
        // the aim on either side; the nearest candidate wins. Example: with the player at (0,0)
        // and aim 0, a mob at (30,30) is 42.4 away at 0.785 rad and is taken, while a mob at
        // (0,50) is 1.571 rad off and is skipped.
        foreach (var mob in instance.Simulation.Mobs.Values.Where(m => m.IsAlive))
        {
            float dx = mob.X - player.X;
            float dy = mob.Y - player.Y;
            float dist = MathF.Sqrt(dx * dx + dy * dy);
            if (dist > 60f) continue;

            // Check facing direction - mob must be within ~45 degrees of aim angle
            float angleToMob = MathF.Atan2(dy, dx);
            // Without normalizing, aim 3.0 and a mob at -3.0 rad would differ by 6.0; wrapped, the
            // difference is 0.283 and the mob counts as in front.
            float angleDiff = MathF.Abs(NormalizeAngle(angleToMob - attackInput.AimAngle));
            if (angleDiff > 0.8f) continue; // ~45 degrees

            if (dist < nearestDist)
            {
                nearestDist = dist;
                nearest = mob;
            }
        }

        // When no mob qualifies, AttackTargetId and WantsToAttack keep whatever values they had
        // before.
        if (nearest != null)
        {
            player.AttackTargetId = (ulong)nearest.Id;
            player.WantsToAttack = true;
        }
    }

    /// <summary>
    /// Whole turns are added or removed until the angle lies in [-π, π]: 4.0 becomes 4.0 - 6.283 =
    /// -2.283. A very large finite input takes one loop pass per turn.
    /// </summary>
    private static float NormalizeAngle(float angle)
    {
        while (angle > MathF.PI) angle -= 2 * MathF.PI;
        while (angle < -MathF.PI) angle += 2 * MathF.PI;
        return angle;
    }

    private void HandleInputPickup(DungeonPlayerSession session, ReadOnlyMemory<byte> payload)
    {
        if (session.State != PlayerState.InDungeon || !session.CurrentDungeonId.HasValue) return;
        if (!_dungeons.TryGetValue(session.CurrentDungeonId.Value, out var instance)) return;

        var pickupInput = _ser.Deserialize<PickupInput>(payload);

        // TryRemove lets only one pickup of an item succeed; a repeated or concurrent request for
        // the same id finds nothing and does nothing.
        if (instance.Simulation.DroppedItems.TryRemove((int)pickupInput.ItemId, out var item))
        {
            _log.LogDebug("Player {Name} picked up item {ItemId}", session.Character.Name, item.ItemDefinitionId);
        }
    }

    private void HandleInputChest(DungeonPlayerSession session, ReadOnlyMemory<byte> payload)
    {
        if (session.State != PlayerState.InDungeon || !session.CurrentDungeonId.HasValue) return;
        if (!_dungeons.TryGetValue(session.CurrentDungeonId.Value, out var instance)) return;

        var chestInput = _ser.Deserialize<ChestInput>(payload);

        // Opening only sets a flag and works once; requests for an already opened or unknown chest
        // are ignored.
        if (instance.Simulation.Chests.TryGetValue((int)chestInput.ChestId, out var chest) && !chest.IsOpened)
        {
            chest.IsOpened = true;
            _log.LogDebug("Player {Name} opened chest {ChestId}", session.Character.Name, chest.Id);
        }
    }

    private async Task HandlePortalUse(IConnection connection, DungeonPlayerSession session, ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        if (session.State != PlayerState.InDungeon || !session.CurrentDungeonId.HasValue) return;
        if (!_dungeons.TryGetValue(session.CurrentDungeonId.Value, out var dungeon)) return;

        // This payload is read as UTF-8 JSON with System.Text.Json instead of _ser; malformed JSON
        // throws JsonException out of this handler.
        var json = System.Text.Encoding.UTF8.GetString(payload.Span);
        var request = System.Text.Json.JsonSerializer.Deserialize<PortalUseRequest>(json);

        if (request is null) return;

        if (!dungeon.Simulation.Portals.TryGetValue(request.PortalId, out var portal))
        {
            _log.LogWarning("Player {Name} tried to use non-existent portal {Id}", session.Character.Name, request.PortalId);
            return;
        }

        if (!portal.IsActive)
        {
            _log.LogWarning("Player {Name} tried to use inactive portal {Id}", session.Character.Name, request.PortalId);
            return;
        }

        var player = session.PlayerInstance;
        if (player is null) return;

        // The player must be within 64 units of the portal: at (100,100) with the portal at
        // (140,150) the distance is about 64.03, so the request is refused.
        var dx = player.X - portal.X;
        var dy = player.Y - portal.Y;
        var dist = MathF.Sqrt(dx * dx + dy * dy);
        if (dist > 64f)
        {
            _log.LogDebug("Player {Name} too far from portal ({Dist})", session.Character.Name, dist);
            return;
        }

        _log.LogInformation("Player {Name} using exit portal", session.Character.Name);

        // The portal message goes out before removal, so the client gets the portal type before
        // the hub state that follows.
        await SendAsync(connection, 454, new
        {
            portalId = portal.Id,
            type = portal.Type.ToString().ToLower()
        }, ct);

        // Passing true marks this removal as a portal exit, unlike a plain leave.
        await RemoveFromDungeonAsync(session, true, ct);
        await SendAsync(connection, (int)GameOpCode.HubState, GetHubState(session.Character), ct);
    }

    // ============= HOTBAR =============

    private async Task HandleHotbarAssign(IConnection connection, DungeonPlayerSession session, ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        var json = System.Text.Encoding.UTF8.GetString(payload.Span);
        var request = System.Text.Json.JsonSerializer.Deserialize<HotbarAssignRequest>(json);

        if (request is null) return;
        // Hotbar slots run 0-7 and inventory slots 0-29; requests outside these ranges are dropped
        // without a reply.
        if (request.HotbarSlot is < 0 or >= 8) return;
        if (request.InventorySlot is < 0 or >= 30) return;

        // The scope gives this call its own GameDbContext, which is disposed when the method
        // returns.
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<GameDbContext>();

        // Validate inventory slot has a consumable
        var invItem = await db.Set<DungeonCharacterItem>()
            .FirstOrDefaultAsync(i => i.CharacterId == session.CharacterId &&
                                       i.SlotIndex == request.InventorySlot &&
                                       !i.IsEquipped, ct);

        // The consumable check runs only when an unequipped item is in the slot; an empty slot, or
        // one holding only an equipped item, is still assigned.
        if (invItem is not null)
        {
            var itemDef = await db.Set<DungeonItemDefinition>()
                .FirstOrDefaultAsync(d => d.Id == invItem.ItemDefinitionId, ct);
            if (itemDef is null || itemDef.Type != ItemType.Consumable)
            {
                _log.LogDebug("Cannot assign non-consumable item to hotbar");
                return;
            }
        }

        // Assign hotbar slot
        var existingEntry = await db.Set<DungeonBeltItem>()
            .FirstOrDefaultAsync(b => b.CharacterId == session.CharacterId &&
                                       b.SlotIndex == request.HotbarSlot, ct);

        // Each character has at most one belt row per hotbar slot, so an existing row is pointed
        // at the new inventory slot instead of adding another row. Nothing stops the same
        // inventory slot from being assigned to several hotbar slots.
        if (existingEntry is not null)
        {
            existingEntry.InventorySlotIndex = request.InventorySlot;
        }
        else
        {
            var newEntry = new DungeonBeltItem
            {
                CharacterId = session.CharacterId,
                SlotIndex = request.HotbarSlot,
                InventorySlotIndex = request.InventorySlot,
            };
            db.Set<DungeonBeltItem>().Add(newEntry);
        }

        // Changes are committed before the inventory is re-sent to the client.
        await db.SaveChangesAsync(ct);

        // Refresh client state by re-sending inventory
        await HandleInventoryRequest(connection, session, ct);
        _log.LogDebug("Player {Name} assigned inventory slot {InvSlot} to hotbar slot {HotbarSlot}",
            session.Character.Name, request.InventorySlot, request.HotbarSlot);
    }

    // ============= TICK =============

    private void TickAll(object? state)
    {
        // The tick counter is advanced first; escape timing below compares session.EscapeStartTick
        // against this new value.
        _currentTick++;
        ProcessPendingBroadcasts();
        _broadcastService.SetActiveConnectionCount(_playerSessions.Count);

        // Each run is wrapped in its own try, so an exception in one run is logged and the
        // remaining runs still tick.
        foreach (var (dungeonId, instance) in _dungeons)
        {
            try
            {
                var result = instance.Simulation.Tick(_currentTick);

                // Handle death events
                if (result.DeathEvents is not null)
                {
                    foreach (var death in result.DeathEvents)
                    {
                        // Only mob deaths caused by a player start loot processing and the boss
                        // check; mob deaths from any other source are ignored here. The boss check
                        // depends on the dead mob still being in Mobs after Tick.
                        if (death.EntityType == EntityType.Mob && death.KillerType == EntityType.Player)
                        {
                            // Mob was killed by player
                            _ = ProcessMobDeathLootAsync(instance, death);

                            // Check if this was a boss
                            if (instance.Simulation.Mobs.TryGetValue(death.EntityId, out var killedMob) &&
                                killedMob.Type == MobType.Boss)
                            {
                                instance.BossKilled = true;
                                _log.LogInformation("Boss killed in dungeon {Id}! Dungeon is now cleared.", dungeonId);
                            }
                        }
                        else if (death.EntityType == EntityType.Player)
                        {
                            // Player died - transfer loot
                            _ = ProcessPlayerDeathLootTransferAsync(instance, death);
                        }
                    }
                }

                // Handle dungeon phase transitions
                var sessionsInDungeon = _playerSessions.Values
                    .Where(s => s.CurrentDungeonId == dungeonId && s.State == PlayerState.InDungeon)
                    .ToList();

                // ClearedHandled makes the cleared notice go out once. The continue skips escape,
                // state sending and cleanup for this run on that tick only; later ticks fall
                // through to the normal handling.
                if (result.Phase == DungeonPhase.Cleared && !instance.ClearedHandled)
                {
                    // First tick Cleared: notify clients
                    instance.ClearedHandled = true;
                    foreach (var session in sessionsInDungeon)
                    {
                        _ = HandleDungeonClearedAsync(session);
                    }
                    continue;
                }

                // Normal handling: check escape and state for each player
                foreach (var session in sessionsInDungeon)
                {
                    // Example: an escape started at tick 1000 completes on tick 1400 or later. The
                    // escape check comes before the death check, so a dead player whose escape
                    // time is up still completes the escape.
                    if (session.IsEscaping && _currentTick - session.EscapeStartTick >= 400) // 20 seconds at 20 ticks/s
                    {
                        _ = CompleteEscapeAsync(session);
                    }
                    else if (session.PlayerInstance is { IsAlive: false })
                    {
                        // Dead players are sent no state. Until the death handler changes the
                        // session, this branch fires again on every tick.
                        _ = HandlePlayerDeathAsync(session);
                    }
                    else
                    {
                        _ = SendDungeonStateAsync(session, result);
                    }
                }

                // Track player activity
                if (sessionsInDungeon.Count > 0)
                {
                    // The activity stamp is refreshed on every tick that has players, so the empty
                    // timer only starts after the last player leaves.
                    instance.LastPlayerActivity = DateTime.UtcNow;
                }

                if (sessionsInDungeon.Count == 0)
                {
                    // Cleanup empty dungeons after 5 minutes
                    var timeSinceActive = DateTime.UtcNow - instance.LastPlayerActivity;
                    // An uncleared, unpersisted run is persisted and dropped; a boss-killed run is
                    // dropped without persisting. An unpersisted run that is already persisted but
                    // not cleared matches neither branch and stays in the map.
                    if (!instance.BossKilled && !instance.IsPersisted && timeSinceActive.TotalMinutes >= 5)
                    {
                        // Persist dungeon as not cleared after 5 minutes empty
                        _ = PersistDungeonAsync(instance, CancellationToken.None);
                        // Persisting is started without waiting, and the run leaves the map right
                        // away, so a new enter cannot join it while it is being saved.
                        _dungeons.TryRemove(dungeonId, out _);
                        _ = TrackDungeonDestroyedAsync(dungeonId);
                        _log.LogInformation("Dungeon {Id} persisted after 10 minutes empty", dungeonId);
                    }
                    else if (instance.BossKilled && timeSinceActive.TotalMinutes >= 5)
                    {
                        // Remove cleared dungeon after 5 minutes empty
                        _dungeons.TryRemove(dungeonId, out _);
                        _ = TrackDungeonDestroyedAsync(dungeonId);
                        _log.LogInformation("Cleared dungeon {Id} removed after 5 minutes empty", dungeonId);
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is logged with the run id, and the loop moves on to the next run.
                _log.LogError(ex, "Error ticking dungeon {DungeonId}", dungeonId);
            }
        }
    }

    private void ProcessPendingBroadcasts()
    {
        // A queued asset refresh sends every connected player the manifest that 320 answers with.
        if (_broadcastService.IsAssetRefreshPending())
        {
            // The flag is cleared before sending, and the connection list is copied with ToList,
            // so sessions added during the send are not included.
            _broadcastService.ClearAssetRefresh();
            _ = SendAssetManifestAsync(_playerSessions.Values.Select(s => s.Connection).ToList(), CancellationToken.None);
        }

        var broadcasts = _broadcastService.GetPendingBroadcasts();
        // With no broadcasts queued, nothing is logged and the method returns.
        if (broadcasts.Count == 0) return;

        _log.LogInformation("Processing {Count} pending broadcasts, {PlayerCount} players online", broadcasts.Count, _playerSessions.Count);

        foreach (var broadcast in broadcasts)
        {
            foreach (var session in _playerSessions.Values)
            {
                _log.LogDebug("Sending broadcast to player session {ConnectionId}", session.ConnectionId);
                // Each broadcast goes to every session, whether in the hub or in a run. Sends are
                // started without waiting, so this loop does not block the tick on slow
                // connections.
                _ = SendAsync(session.Connection, 600, new
                {
                    message = broadcast.Message,
                    type = broadcast.Type
                }, CancellationToken.None);
            }
            _log.LogInformation("Broadcast sent to {Count} players: [{Type}] {Message}", _playerSessions.Count, broadcast.Type, broadcast.Message);
        }
    }
}
