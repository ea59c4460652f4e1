/*
 * Serves a player's inventory, equipment and consumable requests against the database, and builds
 * the per-tick dungeon state and the hub-return messages for a session. Each request handler opens
 * its own DI scope and GameDbContext, loads rows by session.CharacterId, changes and saves them,
 * then calls HandleInventoryRequest to push a fresh snapshot. Leaving a dungeon by escape,
 * clearing or death goes through RemoveFromDungeonAsync. That call takes the player out of the
 * simulation, adds the run's XP, kills and vitals to the character through
 * SaveCharacterStateAsync, and resets the session to the hub before the hub state is sent. Every
 * message sent here goes through SendAsync, which logs send failures instead of throwing.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using DataServer.Data.Entities;
using DataServer.Data.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Server.Networking;
using Server.Networking.Handling;
using Server.Networking.Messages;
using GameDbContext = DataServer.Data.GameDbContext;

namespace Server.Game.Dungeon;

public sealed partial class DungeonHandler : IClientMessageHandler
{
    /// <summary>
    /// Builds the whole inventory view and sends it as InventoryData: a 30-slot grid, an 8-slot
    /// hotbar and an equipment map keyed by client slot name. The equip and use handlers call it
    /// after saving, so the client always gets the committed state.
    /// </summary>
    private  async Task HandleInventoryRequest(IConnection connection, DungeonPlayerSession session, CancellationToken ct)
    {
        // A new scope per call keeps the DbContext limited to this request; it is disposed when
        // the method returns.
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<GameDbContext>();

        var inventoryItems = await db.Set<DungeonCharacterItem>()
            .Where(i => i.CharacterId == session.CharacterId)
            .ToListAsync(ct);

        // All definitions are fetched in one query for the distinct ids; e.g. three potion rows of
        // definition 5 and a sword of definition 9 give {5, 9}.
        var itemDefIds = inventoryItems.Select(i => i.ItemDefinitionId).Distinct().ToList();
        var itemDefs = await db.Set<DungeonItemDefinition>()
            .Where(d => itemDefIds.Contains(d.Id))
            .ToDictionaryAsync(d => d.Id, ct);

        // Inventory items (non-equipped)
        var items = new object[30];
        // Equipped items are left out of the grid and handled in the equipment loop below.
        foreach (var invItem in inventoryItems.Where(i => !i.IsEquipped))
        {
            // A row with a slot outside 0..29 or without a loaded definition leaves its cell null,
            // so the client sees an empty slot. If two rows share a slot, the later one in query
            // order wins.
            if (invItem.SlotIndex >= 0 && invItem.SlotIndex < 30 &&
                itemDefs.TryGetValue(invItem.ItemDefinitionId, out var def))
            {
                // Grid entries carry quantity and the consumable fields (heal, mana restore,
                // sprite, tint); equipment entries further down do not.
                items[invItem.SlotIndex] = new
                {
                    id = invItem.Id,
                    itemDefinitionId = def.Id,
                    name = def.Name,
                    description = def.Description,
                    type = def.Type.ToString(),
                    rarity = def.Rarity.ToString(),
                    quantity = invItem.Quantity,
                    minDamage = def.MinDamage,
                    maxDamage = def.MaxDamage,
                    armor = def.Armor,
                    bonusHealth = def.BonusHealth,
                    bonusMana = def.BonusMana,
                    healAmount = def.HealAmount,
                    manaRestore = def.ManaRestore,
                    spritePath = def.SpritePath,
                    tintColor = def.TintColor
                };
            }
        }



        // Hotbar/Belt
        var hotbarItems = await db.Set<DungeonBeltItem>()
            .Where(b => b.CharacterId == session.CharacterId)
            .OrderBy(b => b.SlotIndex)
            .ToListAsync(ct);

        // Hotbar cells without a belt row stay null and serialize as empty.
        var hotbar = new object[8];
        foreach (var belt in hotbarItems)
        {
            // Belt rows outside 0..7 are dropped.
            if (belt.SlotIndex >= 0 && belt.SlotIndex < 8)
            {
                // A hotbar cell only points at an inventory grid slot; it carries no item data of
                // its own.
                hotbar[belt.SlotIndex] = new { inventorySlot = belt.InventorySlotIndex };
            }
        }

        // Equipment
        var equipment = new Dictionary<string, object?>();
        foreach (var equippedItem in inventoryItems.Where(i => i.IsEquipped))
        {
            if (itemDefs.TryGetValue(equippedItem.ItemDefinitionId, out var def))
            {
                // Maps the slot enum to the client's key names. Any slot not listed becomes
                // "unknown", and all such items share that one key.
                string slotName = equippedItem.EquipSlot switch
                {
                    DungeonEquipmentSlot.MainHand => "weapon",
                    DungeonEquipmentSlot.OffHand => "offhand",
                    DungeonEquipmentSlot.Head => "helm",
                    DungeonEquipmentSlot.Chest => "chest",
                    DungeonEquipmentSlot.Legs => "legs",
                    DungeonEquipmentSlot.Boots => "boots",
                    DungeonEquipmentSlot.Gloves => "gloves",
                    DungeonEquipmentSlot.Accessory1 => "ring1",
                    DungeonEquipmentSlot.Accessory2 => "ring2",
                    _ => "unknown"
                };

                // Index assignment replaces an earlier entry for the same key instead of throwing
                // on duplicates.
                equipment[slotName] = new
                {
                    id = equippedItem.Id,
                    itemDefinitionId = def.Id,
                    name = def.Name,
                    description = def.Description,
                    type = def.Type.ToString(),
                    rarity = def.Rarity.ToString(),
                    minDamage = def.MinDamage,
                    maxDamage = def.MaxDamage,
                    armor = def.Armor,
                    bonusHealth = def.BonusHealth,
                    bonusMana = def.BonusMana
                };
            }
        }

        // The anonymous object is turned into bytes by SendAsync through _ser, with null cells
        // kept in the arrays.
        await SendAsync(connection, (int)GameOpCode.InventoryData, new
        {
            items,
            equipment,
            hotbar
        }, ct);
    }

    /// <summary>
    /// Equips the unequipped item in the requested grid slot. Any item already in the target equip
    /// slot goes back to the grid, and both changes are saved together. The payload is UTF-8 JSON;
    /// malformed JSON makes Deserialize throw, while a JSON null simply returns.
    /// </summary>
    private async Task HandleEquipItem(IConnection connection, DungeonPlayerSession session, ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        string json = System.Text.Encoding.UTF8.GetString(payload.Span);
        var request = System.Text.Json.JsonSerializer.Deserialize<EquipItemRequest>(json);
        if (request == null) return;

        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<GameDbContext>();

        // The item is found by grid slot and owner, not by id. Include loads the definition needed
        // to choose the equip slot.
        var item = await db.Set<DungeonCharacterItem>()
            .Include(i => i.ItemDefinition)
            .FirstOrDefaultAsync(i =>
                i.CharacterId == session.CharacterId &&
                i.SlotIndex == request.SlotIndex &&
                !i.IsEquipped, ct);

        // A missing item or definition ends the request with no reply and no inventory refresh.
        if (item?.ItemDefinition == null) return;

        var equipSlot = GetEquipSlotForItem(item.ItemDefinition);
        if (equipSlot == null)
        {
            _log.LogWarning("Cannot equip item {ItemName} - no valid equip slot", item.ItemDefinition.Name);
            return;
        }

        // If several rows claim the slot, only the first one found is moved back to the grid.
        var existingEquipped = await db.Set<DungeonCharacterItem>()
            .FirstOrDefaultAsync(i =>
                i.CharacterId == session.CharacterId &&
                i.IsEquipped &&
                i.EquipSlot == equipSlot, ct);

        if (existingEquipped != null)
        {
            existingEquipped.IsEquipped = false;
            existingEquipped.EquipSlot = null;

            // The item being equipped is left out of the used list because it moves off the grid
            // below.
            var usedSlots = await db.Set<DungeonCharacterItem>()
                .Where(i => i.CharacterId == session.CharacterId && !i.IsEquipped && i.Id != item.Id)
                .Select(i => i.SlotIndex)
                .ToListAsync(ct);

            // Picks the lowest grid slot with no unequipped item, e.g. used {0, 1, 3} gives 2. The
            // item being equipped leaves the grid below, so its slot counts as free and the
            // displaced item may land on it.
            existingEquipped.SlotIndex = Enumerable.Range(0, 30).FirstOrDefault(s => !usedSlots.Contains(s));
        }

        // SlotIndex -1 takes the item off the grid, so later slot-based lookups such as the one
        // above can no longer find it.
        item.IsEquipped = true;
        item.EquipSlot = equipSlot;
        item.SlotIndex = -1;

        // One SaveChangesAsync commits both the unequip of the old item and the equip of the new
        // one.
        await db.SaveChangesAsync(ct);

        await HandleInventoryRequest(connection, session, ct);
    }

    /// <summary>
    /// Uses one consumable from the requested grid slot. Its heal and mana amounts are applied to
    /// the live PlayerInstance and capped at the maximum; e.g. health 80, max 100 and a heal of 50
    /// give 100. Then one unit is removed from the stack.
    /// </summary>
    private async Task HandleUseItem(IConnection connection, DungeonPlayerSession session, ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        string json = System.Text.Encoding.UTF8.GetString(payload.Span);
        var request = System.Text.Json.JsonSerializer.Deserialize<UseItemRequest>(json);
        if (request == null) return;

        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<GameDbContext>();

        var item = await db.Set<DungeonCharacterItem>()
            .Include(i => i.ItemDefinition)
            .FirstOrDefaultAsync(i =>
                i.CharacterId == session.CharacterId &&
                i.SlotIndex == request.SlotIndex &&
                !i.IsEquipped, ct);

        if (item?.ItemDefinition == null) return;
        // Any non-consumable ends the request silently.
        if (item.ItemDefinition.Type != ItemType.Consumable) return;

        // With no PlayerInstance, the effects are skipped but the quantity below is still reduced
        // and saved.
        if (session.PlayerInstance != null)
        {
            if (item.ItemDefinition.HealAmount > 0)
            {
                session.PlayerInstance.Health = Math.Min(
                    session.PlayerInstance.Health + item.ItemDefinition.HealAmount,
                    session.PlayerInstance.MaxHealth);
            }

            if (item.ItemDefinition.ManaRestore > 0)
            {
                session.PlayerInstance.Mana = Math.Min(
                    session.PlayerInstance.Mana + item.ItemDefinition.ManaRestore,
                    session.PlayerInstance.MaxMana);
            }
        }

        // The stat changes live only on the in-memory PlayerInstance; only the item row change is
        // saved here. A stack of 1 drops to 0 and its row is deleted.
        item.Quantity--;
        if (item.Quantity <= 0)
        {
            db.Set<DungeonCharacterItem>().Remove(item);
        }

        await db.SaveChangesAsync(ct);

        await HandleInventoryRequest(connection, session, ct);
    }

    /// <summary>
    /// Picks the equip slot for a definition. Weapons and armor use the definition's own slot when
    /// set, and otherwise MainHand or Chest. Accessories always map to Accessory1. Every other type
    /// gives null, which makes HandleEquipItem refuse the equip.
    /// </summary>
    private DungeonEquipmentSlot? GetEquipSlotForItem(DungeonItemDefinition item)
    {
          return  item.Type switch
        {
            ItemType.Weapon => item.EquipSlot ?? DungeonEquipmentSlot.MainHand,
            ItemType.Armor => item.EquipSlot ?? DungeonEquipmentSlot.Chest,
            ItemType.Accessory => DungeonEquipmentSlot.Accessory1,
            _ => null
        };
    }

    /// <summary>
    /// Sends one session the current simulation snapshot, with this tick's damage and death events
    /// when a TickResult is given. The session must have a CurrentDungeonId: the null-forgiving
    /// .Value throws if it has none.
    /// </summary>
    private async Task SendDungeonStateAsync(DungeonPlayerSession session, TickResult? tickResult)
    {
        var dungeon = _dungeons.GetValueOrDefault(session.CurrentDungeonId!.Value);
        // A dungeon id with no entry in _dungeons sends nothing.
        if (dungeon == null) return;

        var sim = dungeon.Simulation;





        // The Select projections are lazy and only run when SendAsync serializes the object.
        // Player vitals are cast to int, which truncates, e.g. 99.7 becomes 99. Only living mobs,
        // active portals and loot chests owned by this character are listed. Each mob's
        // SpriteConfigJson is parsed so it nests as JSON rather than a string. The exit tile
        // becomes the centre of a 32-unit cell; e.g. tile (3, 5) gives (112, 176).
        var state = new
        {
            tick = _currentTick,
            phase = sim.Phase.ToString().ToLower(),


            players = sim.Players.Values.Select(p => new
            {
                id = p.CharacterId,
                name = p.CharacterName,
                x = p.X,
                y = p.Y,
                rotation = p.Rotation,
                health = (int)p.Health,
                maxHealth = (int)p.MaxHealth,
                mana = (int)p.Mana,
                maxMana = (int)p.MaxMana,
                stamina = (int)p.Stamina,
                maxStamina = (int)p.MaxStamina,
                isAlive = p.IsAlive,
                isInCombat = p.IsInCombat
            }),

            mobs = sim.Mobs.Values.Where(m => m.IsAlive).Select(m => new
            {
                id = m.Id,
                name = m.Name,
                x = m.X,
                y = m.Y,
                rotation = m.Rotation,
                health = m.Health,
                maxHealth = m.MaxHealth,
                state = m.State.ToString().ToLower(),
                spriteConfig = string.IsNullOrEmpty(m.SpriteConfigJson)
                    ? null
                    : System.Text.Json.JsonSerializer.Deserialize<object>(m.SpriteConfigJson),
                tintColor = m.TintColor,
                scale = m.Scale
            }),

            chests = sim.Chests.Values.Select(c => new
            {
                id = c.Id,
                x = c.X,
                y = c.Y,
                opened = c.IsOpened
            }),

            droppedItems = sim.DroppedItems.Values.Select(i => new
            {
                id = i.Id,
                itemDefinitionId = i.ItemDefinitionId,
                quantity = i.Quantity,
                x = i.X,
                y = i.Y
            }),

            portals = sim.Portals.Values.Where(p => p.IsActive).Select(p => new
            {
                id = p.Id,
                x = p.X,
                y = p.Y,
                type = p.Type.ToString().ToLower()
            }),

            lootChests = sim.LootChests.Values
                .Where(c => c.OwnerCharacterId == session.CharacterId)
                .Select(c => new
                {
                    id = c.Id,
                    x = c.X,
                    y = c.Y,
                    itemCount = c.Items.Count,
                    gold = c.Gold,
                    isOpen = c.IsOpen
                }),

            events = tickResult == null ? null : new
            {
                damage = tickResult.DamageEvents.Select(e => new
                {
                    sourceType = e.SourceType.ToString().ToLower(),
                    sourceId = e.SourceId,
                    targetType = e.TargetType.ToString().ToLower(),
                    targetId = e.TargetId,
                    damage = e.Damage
                }),
                deaths = tickResult.DeathEvents.Select(e => new
                {
                    entityType = e.EntityType.ToString().ToLower(),
                    entityId = e.EntityId,
                    entityName = e.EntityName,
                    killerType = e.KillerType.ToString().ToLower(),
                    killerId = e.KillerId,
                    killerName = e.KillerName,
                    xp = e.XpReward
                })
            },

            exitPosition = sim.Layout.ExitPosition.HasValue ? new
            {
                x = sim.Layout.ExitPosition.Value.X * 32 + 16,
                y = sim.Layout.ExitPosition.Value.Y * 32 + 16
            } : null
        };

        // CancellationToken.None means this send cannot be cancelled by a request token; failures
        // are only logged inside SendAsync.
        await SendAsync(session.Connection, (int)GameOpCode.S_DungeonState, state, CancellationToken.None);
    }

    /// <summary>
    /// Finishes an escape. It tells the client extraction has started and removes the player as
    /// extracted, which keeps current health and mana and counts a completed dungeon. It then sends
    /// the hub state built from the updated character.
    /// </summary>
    private async Task CompleteEscapeAsync(DungeonPlayerSession session)
    {
        // The flag is cleared first, although RemoveFromDungeonAsync also clears it.
        session.IsEscaping = false;


        await SendAsync(session.Connection, (int)GameOpCode.S_ExtractionStarted, new { }, CancellationToken.None);

        await RemoveFromDungeonAsync(session, extracted: true, CancellationToken.None);

        await SendAsync(session.Connection, (int)GameOpCode.HubState, GetHubState(session.Character), CancellationToken.None);
    }

    /// <summary>
    /// Sends a final S_DungeonState with only a phase and a message, waits two seconds so the
    /// client can show it, then removes the player as extracted and returns them to the hub.
    /// </summary>
    private async Task HandleDungeonClearedAsync(DungeonPlayerSession session)
    {
        _log.LogInformation("Dungeon cleared! Returning player {Name} to hub", session.Character.Name);
        await SendAsync(session.Connection, (int)GameOpCode.S_DungeonState, new { phase = "cleared", message = "Dungeon cleared! All enemies defeated." }, CancellationToken.None);

        // The delay takes no token, so it always runs its full two seconds, and the session stays
        // in the dungeon until it ends.
        await Task.Delay(2000);

        await RemoveFromDungeonAsync(session, extracted: true, CancellationToken.None);
        await SendAsync(session.Connection, (int)GameOpCode.HubState, GetHubState(session.Character), CancellationToken.None);
    }

    /// <summary>
    /// Removes the player as not extracted, then saves the character again with full health and
    /// mana. This second save also covers the case where the player was not found in the simulation
    /// and SaveCharacterStateAsync never ran.
    /// </summary>
    private async Task HandlePlayerDeathAsync(DungeonPlayerSession session)
    {
        await RemoveFromDungeonAsync(session, extracted: false, CancellationToken.None);

        session.Character.CurrentHealth = DungeonCharacterStats.GetMaxHealth(session.Character);
        session.Character.CurrentMana = DungeonCharacterStats.GetMaxMana(session.Character);

        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<GameDbContext>();

        // The session's character is not tracked by this fresh context. Attach plus Modified makes
        // EF write every column of the row.
        db.Attach(session.Character);
        db.Entry(session.Character).State = EntityState.Modified;
        await db.SaveChangesAsync();

        await SendAsync(session.Connection, (int)GameOpCode.HubState, GetHubState(session.Character), CancellationToken.None);
    }



    /// <summary>
    /// Takes the session out of its dungeon and saves the run's results. It does nothing when the
    /// session is in no dungeon. Only a call whose TryRemove returns the player saves stats, so the
    /// same run's results are not added again by a later removal. The session fields are reset even
    /// when the dungeon is already gone.
    /// </summary>
    private async Task RemoveFromDungeonAsync(DungeonPlayerSession session, bool extracted, CancellationToken ct)
    {
        if (session.CurrentDungeonId == null) return;

        if (_dungeons.TryGetValue(session.CurrentDungeonId.Value, out var dungeon))
        {
            dungeon.Simulation.Players.TryRemove(session.CharacterId, out var player);


            if (player != null)
            {
                await SaveCharacterStateAsync(session.Character, player, extracted, ct);
            }
        }

        session.State = PlayerState.InHub;
        session.CurrentDungeonId = null;
        session.PlayerInstance = null;
        session.IsEscaping = false;
    }




    /// <summary>
    /// Adds the run's XP and kill counts to the character, sets health and mana by outcome, applies
    /// level-ups and overwrites the database row. The character object is changed in place, so
    /// callers see the new values right after.
    /// </summary>
    private async Task SaveCharacterStateAsync(DungeonCharacter character, PlayerInstance player, bool extracted, CancellationToken ct)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<GameDbContext>();

        character.Experience += player.XpGained;
        character.TotalKills += player.MobsKilled;
        character.PlayersKilled += player.PlayersKilled;

        if (extracted)
        {
            character.DungeonsCompleted++;
            // An extracted player keeps their in-run vitals, truncated to int; a death restores
            // both to the maximum.
            character.CurrentHealth = (int)player.Health;
            character.CurrentMana = (int)player.Mana;
        }
        else
        {
            character.TotalDeaths++;
            character.CurrentHealth = DungeonCharacterStats.GetMaxHealth(character);
            character.CurrentMana = DungeonCharacterStats.GetMaxMana(character);
        }

        // Levels keep rising while total experience reaches the next threshold, each giving 5 stat
        // points; e.g. a level-3 character crossing the thresholds for 4 and 5 ends at level 5
        // with 10 more points.
        while (character.Experience >= LevelSystem.GetTotalXpForLevel(character.Level + 1))
        {
            character.Level++;
            character.UnspentStatPoints += 5;


        }

        character.LastPlayedAt = DateTime.UtcNow;

        // As in HandlePlayerDeathAsync, the untracked character is attached and marked Modified so
        // the whole row is written.
        db.Attach(character);
        db.Entry(character).State = EntityState.Modified;
        await db.SaveChangesAsync(ct);

        _log.LogInformation("Saved character {Name}: Level {Level}, XP {Xp}, Extracted={Extracted}",
            character.Name, character.Level, character.Experience, extracted);
    }

    /// <summary>
    /// Builds the hub payload from the stored character. Max health, mana and stamina are computed
    /// from the attributes each time rather than read from stored fields. xpNext comes from
    /// GetXpForLevel, a different call from the GetTotalXpForLevel threshold used when leveling.
    /// </summary>
    private object GetHubState(DungeonCharacter character)
    {
        return new
        {
            character = new
            {
                id = character.Id,
                name = character.Name,
                level = character.Level,
                xp = character.Experience,
                xpNext = LevelSystem.GetXpForLevel(character.Level + 1),
                unspentPoints = character.UnspentStatPoints,
                strength = character.Strength,
                intelligence = character.Intelligence,
                wisdom = character.Wisdom,
                endurance = character.Endurance,
                dexterity = character.Dexterity,
                maxHealth = DungeonCharacterStats.GetMaxHealth(character),
                maxMana = DungeonCharacterStats.GetMaxMana(character),
                maxStamina = DungeonCharacterStats.GetMaxStamina(character),
                gold = character.Gold
            }
        };
    }

    /// <summary>
    /// Serializes the payload, wraps the bytes in a ServerMessage with the opcode, serializes that
    /// wrapper and writes it to the connection.
    /// </summary>
    private async Task SendAsync(IConnection connection, int opCode, object payload, CancellationToken ct)
    {
        try
        {
            byte[] payloadBytes = _ser.Serialize(payload);

            var msg = new ServerMessage(opCode, payloadBytes);
            byte[] wire = _ser.Serialize(msg);

            await connection.SendAsync(wire, ct);
        }
        catch (Exception ex)
        {
            // Every exception, cancellation included, is logged and swallowed. Callers therefore
            // go on with their next steps, such as removal from the dungeon, even when the client
            // never got the message.
            _log.LogWarning(ex, "Failed to send message to connection {Id}", connection.Id);
        }
    }

    /// <summary>
    /// Sends an Error opcode whose body is a single message field.
    /// </summary>
    private async Task SendErrorAsync(IConnection connection, string error, CancellationToken ct)
    {
        await SendAsync(connection, (int)GameOpCode.Error, new { message = error }, ct);
    }
}
