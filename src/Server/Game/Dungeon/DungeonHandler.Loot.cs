/*
 * Moves loot between dungeon entities when they die and manages the chests that hold whatever does
 * not fit in a bag. A player's death strips their bag items and a tenth of their gold into a
 * carried-loot record. That record goes either onto the killing mob, to be paid out when that mob
 * dies, or straight to the killing player. Loot headed for a player goes through
 * AddLootToInventoryWithOverflowAsync, and what comes back as overflow is written to a database
 * chest and mirrored in the simulation's LootChests map. Chest message handlers then let only the
 * owner, standing near it, open the chest, take items slot by slot and close it, and an emptied
 * chest is marked empty and dropped from the map.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using StackExchange.Redis;
using DataServer.Data;
using DataServer.Data.Entities;
using Server.Networking;
using Server.Networking.Handling;

namespace Server.Game.Dungeon
{
    public sealed partial class DungeonHandler : IClientMessageHandler
    {
        /// <summary>
        /// Turns a mob death into loot for the killer: freshly generated drops plus everything the
        /// mob took from players it killed. It returns without giving anything if the mob is no
        /// longer in the simulation or the killer id matches no session here.
        /// </summary>
        private async Task ProcessMobDeathLootAsync(DungeonInstance dungeon, DeathEvent death)
        {
            // Any exception is logged and swallowed, so a loot failure does not escape this
            // method.
            try
            {
                // Get mob info
                if (!dungeon.Simulation.Mobs.TryGetValue(death.EntityId, out var mob))
                    return;
                
                // Get killer session
                var killerSession = _playerSessions.Values.FirstOrDefault(s => (long)s.CharacterId == death.KillerId);
                if (killerSession == null)
                    return;
                
                // Generate loot from mob
                var loot = _lootService.GenerateMobLoot(mob.DefinitionId, dungeon.Tier, 1f);
                var allItems = new List<LootDrop>(loot);
                long totalGold = 0;
                
                // Check if mob was carrying loot from dead players
                if (mob.HasCarriedLoot)
                {
                    _log.LogInformation("Mob {MobName} was carrying loot from {Count} player kills", 
                        mob.Name, mob.CarriedPlayerLoot.Count);
                    
                    using var scope = _scopeFactory.CreateScope();
                    var db = scope.ServiceProvider.GetRequiredService<GameDbContext>();
                    
                    foreach (var carried in mob.CarriedPlayerLoot)
                    {
                        // Example: two carried records with 50 and 30 gold give totalGold 80.
                        totalGold += carried.Gold;
                        
                        foreach (var item in carried.Items)
                        {
                            // This runs one database query per carried item, and an item whose
                            // definition no longer exists is dropped.
                            var itemDef = await db.Set<DungeonItemDefinition>().FirstOrDefaultAsync(d => d.Id == item.ItemDefinitionId);
                            if (itemDef != null)
                            {
                                allItems.Add(new LootDrop
                                {
                                    ItemDefinitionId = item.ItemDefinitionId,
                                    Item = itemDef,
                                    Quantity = item.Quantity
                                });
                            }
                        }
                    }
                    
                    // Clear carried loot
                    mob.CarriedPlayerLoot.Clear();
                }
                
                // When nothing was generated and nothing was carried, there is no inventory call,
                // no popup and no chest.
                if (allItems.Count == 0 && totalGold == 0)
                    return;
                
                // Add loot to player inventory
                var (addedItems, overflowItems, overflowGold) = await AddLootToInventoryWithOverflowAsync(killerSession, allItems, totalGold);
                
                // Send loot popup for added items
                if (addedItems.Count > 0)
                {
                    // The popup shows only the items that fit; overflow is announced by the chest
                    // message instead.
                    await SendLootPopupAsync(killerSession, addedItems);
                }
                
                // If any overflow (items or gold), spawn a loot chest at the mob's position
                if (overflowItems.Count > 0 || overflowGold > 0)
                {
                    // The overflow chest sits at the mob's position and is owned by the killer. It
                    // records the mob definition and no victim character.
                    await SpawnLootChestAsync(dungeon, killerSession, overflowItems, overflowGold,
                        mob.X, mob.Y, null, mob.DefinitionId);
                }
                
                // The logged gold is what reached the inventory: with totalGold 80 and
                // overflowGold 20 it reports 60.
                _log.LogDebug("Player {Player} received {Count} items and {Gold} gold from {Mob}", 
                    killerSession.Character.Name, addedItems.Count, totalGold - overflowGold, mob.Name);
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Error processing loot for mob death");
            }
        }
        
        /// <summary>
        /// Called when a player dies - handles loot transfer to killer.
        /// The victim loses all bag items and 10% of their gold, which go to the killer.
        /// </summary>
        private async Task ProcessPlayerDeathLootTransferAsync(DungeonInstance dungeon, DeathEvent death)
        {
            try
            {
                // Find victim session
                var victimSession = _playerSessions.Values.FirstOrDefault(s => (long)s.CharacterId == death.EntityId);
                if (victimSession == null)
                    return;

                // Taken from the cached character before the first await: the death handling saves
                // that character whole, and may do so before this method resumes.
                long goldToTransfer = (long)(victimSession.Character.Gold * 0.1);
                victimSession.Character.Gold -= goldToTransfer;

                using var scope = _scopeFactory.CreateScope();
                var gameDb = scope.ServiceProvider.GetRequiredService<GameDbContext>();
                
                // Get victim's loot (non-equipped items, plus 10% gold)
                var victimInventory = await gameDb.Set<DungeonCharacterItem>()
                    .Include(i => i.ItemDefinition)
                    .Where(i => i.CharacterId == victimSession.CharacterId && !i.IsEquipped)
                    .ToListAsync();
                
                // The tracked row's Gold is overwritten below from the already reduced cached
                // value, so the saved row matches the session.
                var victim = await gameDb.DungeonCharacters.FindAsync(victimSession.CharacterId);
                if (victim == null)
                    return;
                
                // Calculate loot to transfer (10% of gold, all bag items)
                var lootItems = victimInventory.Select(i => new CarriedLootItem
                {
                    ItemDefinitionId = i.ItemDefinitionId,
                    Quantity = i.Quantity
                }).ToList();
                
                // The carried record holds only definition ids and quantities, so it stays usable
                // after the victim's rows are deleted. Its consumers look the definitions up
                // again.
                var carriedLoot = new CarriedLoot
                {
                    VictimCharacterId = victimSession.CharacterId,
                    VictimName = victim.Name,
                    Items = lootItems,
                    Gold = goldToTransfer
                };
                
                // Remove items from victim's inventory (they lose all bag items)
                gameDb.Set<DungeonCharacterItem>().RemoveRange(victimInventory);
                
                // Take 10% gold from victim
                victim.Gold = victimSession.Character.Gold;
                
                // One save both deletes the bag rows and writes the reduced gold. The deleted
                // entities stay in memory with their included ItemDefinition, and the loss
                // notification reads names and rarities from them.
                await gameDb.SaveChangesAsync();
                
                // Send death loot lost notification to victim
                await SendDeathLootLostNotificationAsync(victimSession, victimInventory, goldToTransfer);
                
                // KillerType and KillerId are logged for every killer kind, but only Mob and
                // Player killers below receive the loot.
                _log.LogInformation("Player {Victim} died to {KillerType} {KillerId}. Lost {ItemCount} items and {Gold} gold",
                    victim.Name, death.KillerType, death.KillerId, victimInventory.Count, goldToTransfer);
                
                // Transfer loot to killer
                if (death.KillerType == EntityType.Mob)
                {
                    // Mob carries the loot until it is killed
                    if (dungeon.Simulation.Mobs.TryGetValue(death.KillerId, out var killerMob))
                    {
                        // Records are appended rather than replaced, so a mob that kills several
                        // players carries all their records until ProcessMobDeathLootAsync pays
                        // them out and clears the list.
                        killerMob.CarriedPlayerLoot.Add(carriedLoot);
                        _log.LogInformation("Mob {MobName} is now carrying loot from {Victim}", killerMob.Name, victim.Name);
                    }
                }
                else if (death.KillerType == EntityType.Player)
                {
                    // Player gets loot added to their inventory immediately
                    var killerSession = _playerSessions.Values.FirstOrDefault(s => (long)s.CharacterId == death.KillerId);
                    // If the killing player has no session here, the loot is handed to no one.
                    if (killerSession != null)
                    {
                        // The victim's position becomes the chest position for any overflow.
                        // Without a PlayerInstance it falls back to (0, 0).
                        await TransferPlayerLootToPlayerAsync(dungeon, killerSession, carriedLoot,
                            victimSession.PlayerInstance?.X ?? 0, victimSession.PlayerInstance?.Y ?? 0);
                    }
                }
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Error processing player death loot transfer");
            }
        }
        
        /// <summary>
        /// Gives a victim's carried loot straight to the killing player, resolving each definition
        /// by id. Anything that does not fit goes into a chest at the given position, tagged with
        /// the victim's character id. It has no try/catch of its own, so failures reach the
        /// caller's handler.
        /// </summary>
        private async Task TransferPlayerLootToPlayerAsync(DungeonInstance dungeon, DungeonPlayerSession killer, 
            CarriedLoot loot, float x, float y)
        {
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<GameDbContext>();
            
            // Convert to LootDrop format
            var lootDrops = new List<LootDrop>();
            foreach (var item in loot.Items)
            {
                // Items whose definition is missing are skipped, but the final log still counts
                // them in loot.Items.Count.
                var itemDef = await db.Set<DungeonItemDefinition>().FirstOrDefaultAsync(d => d.Id == item.ItemDefinitionId);
                if (itemDef != null)
                {
                    lootDrops.Add(new LootDrop
                    {
                        ItemDefinitionId = item.ItemDefinitionId,
                        Item = itemDef,
                        Quantity = item.Quantity
                    });
                }
            }
            
            // Try to add to inventory
            var (addedItems, overflowItems, overflowGold) = await AddLootToInventoryWithOverflowAsync(killer, lootDrops, loot.Gold);
            
            // Send loot popup for added items
            if (addedItems.Count > 0)
            {
                await SendLootPopupAsync(killer, addedItems);
            }
            
            // If any overflow (items or gold), spawn a loot chest
            if (overflowItems.Count > 0 || overflowGold > 0)
            {
                await SpawnLootChestAsync(dungeon, killer, overflowItems, overflowGold, x, y, loot.VictimCharacterId, null);
            }
            
            // The counts and gold here are the full carried amounts, including any part that went
            // to the chest.
            _log.LogInformation("Player {Killer} received loot from killing {Victim}: {Items} items, {Gold} gold",
                killer.Character.Name, loot.VictimName, loot.Items.Count, loot.Gold);
        }
        
        /// <summary>
        /// Each item must have its ItemDefinition loaded, which the Include in the player-death
        /// query provides.
        /// </summary>
        private async Task SendDeathLootLostNotificationAsync(DungeonPlayerSession victim, 
            List<DungeonCharacterItem> lostItems, long lostGold)
        {
            var itemsData = lostItems.Select(i => new
            {
                i.ItemDefinition.Name,
                i.Quantity,
                Rarity = i.ItemDefinition.Rarity.ToString()
            });
            
            // Example message for three items and 5 gold: "You died and lost 3 items and 5 gold!"
            await SendAsync(victim.Connection, MessageOpcode.DungeonDeathLootLost, new
            {
                items = itemsData,
                gold = lostGold,
                message = $"You died and lost {lostItems.Count} items and {lostGold} gold!"
            }, CancellationToken.None);
        }
        
        /// <summary>
        /// Saves an overflow chest, registers its in-memory counterpart and notifies the owner. The
        /// mob caller passes only a mob definition id, and the player caller passes only a victim
        /// character id.
        /// </summary>
        private async Task SpawnLootChestAsync(DungeonInstance dungeon, DungeonPlayerSession owner, 
            List<LootDrop> items, long gold, float x, float y, ulong? victimCharacterId, int? victimMobId)
        {
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<GameDbContext>();
            
            // Create death chest in database
            var deathChest = new DeathChest
            {
                DungeonInstanceId = dungeon.Id,
                OwnerCharacterId = owner.CharacterId,
                VictimCharacterId = victimCharacterId,
                VictimMobDefinitionId = victimMobId,
                X = x,
                Y = y,
                GoldAmount = gold,
                CreatedAt = DateTime.UtcNow
            };
            
            db.DeathChests.Add(deathChest);
            // The first save inserts the chest so that deathChest.Id holds its key before the item
            // rows reference it.
            await db.SaveChangesAsync();
            
            // Add items to chest
            int slotIndex = 0;
            // Slots are numbered 0, 1, 2 and so on in list order. The in-memory items below use
            // the same Select index, so a slot number points to the same item in both stores.
            foreach (var item in items)
            {
                var chestItem = new DeathChestItem
                {
                    DeathChestId = deathChest.Id,
                    ItemDefinitionId = item.ItemDefinitionId,
                    Quantity = item.Quantity,
                    SlotIndex = slotIndex++
                };
                db.DeathChestItems.Add(chestItem);
            }
            
            // The second save writes all the item rows together.
            await db.SaveChangesAsync();
            
            // Create in-memory representation
            var lootChest = new LootChestInstance
            {
                Id = dungeon.Simulation.GetNextLootChestId(),
                DatabaseId = deathChest.Id,
                X = x,
                Y = y,
                OwnerCharacterId = owner.CharacterId,
                Gold = gold,
                Items = items.Select((item, idx) => new LootChestItem
                {
                    SlotIndex = idx,
                    ItemDefinitionId = item.ItemDefinitionId,
                    Quantity = item.Quantity
                }).ToList()
            };
            
            // Clients see and send back the in-memory id from GetNextLootChestId. DatabaseId links
            // the chest to its saved row for later updates.
            dungeon.Simulation.LootChests.TryAdd(lootChest.Id, lootChest);
            
            // Notify owner that chest appeared
            await SendAsync(owner.Connection, MessageOpcode.DungeonLootChestAppeared, new
            {
                chestId = lootChest.Id,
                x = lootChest.X,
                y = lootChest.Y,
                itemCount = lootChest.Items.Count,
                gold = lootChest.Gold,
                message = "A loot chest appeared with your overflow items!"
            }, CancellationToken.None);
            
            _log.LogInformation("Spawned loot chest {ChestId} for player {Player} with {Items} items and {Gold} gold at ({X}, {Y})",
                lootChest.Id, owner.Character.Name, items.Count, gold, x, y);
        }
        
        /// <summary>
        /// Adds loot with no gold and discards the three-part result, so overflow items on this
        /// path are neither put in a chest nor reported.
        /// </summary>
        private async Task AddLootToInventoryAsync(DungeonPlayerSession session, List<LootDrop> loot)
        {
            await AddLootToInventoryWithOverflowAsync(session, loot, 0);
        }
        
        /// <summary>
        /// Sends the owner a 100-slot view of a chest. It replies with an error when the chest is
        /// missing, belongs to someone else or is more than 96 units away. A bad payload or a
        /// session outside a known dungeon is ignored without a reply.
        /// </summary>
        private async Task HandleLootChestOpen(IConnection connection, DungeonPlayerSession session, ReadOnlyMemory<byte> payload, CancellationToken ct)
        {
            // The payload is UTF-8 JSON, and a literal null body yields null and ends the request.
            var request = JsonSerializer.Deserialize<LootChestOpenRequest>(Encoding.UTF8.GetString(payload.Span));
            if (request == null) return;
            
            if (!session.CurrentDungeonId.HasValue || !_dungeons.TryGetValue(session.CurrentDungeonId.Value, out var dungeon))
                return;
            
            if (!dungeon.Simulation.LootChests.TryGetValue(request.ChestId, out var chest))
            {
                await SendErrorAsync(connection, "Chest not found", ct);
                return;
            }
            
            if (chest.OwnerCharacterId != session.CharacterId)
            {
                await SendErrorAsync(connection, "This chest doesn't belong to you", ct);
                return;
            }
            
            // Check proximity
            if (session.PlayerInstance != null)
            {
                // This is the straight-line distance: offsets of 60 and 80 give 100, which is over
                // 96 and refused. The check is skipped when the player has no instance.
                var dist = MathF.Sqrt(MathF.Pow(session.PlayerInstance.X - chest.X, 2) + MathF.Pow(session.PlayerInstance.Y - chest.Y, 2));
                if (dist > 96f)
                {
                    await SendErrorAsync(connection, "Too far from chest", ct);
                    return;
                }
            }
            
            // The chest is marked open before the item lookup, and HandleLootChestClose clears the
            // flag.
            chest.IsOpen = true;
            
            // Get item definitions for icons
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<GameDbContext>();
            
            // Distinct ids let a single query fetch every needed definition into a dictionary
            // keyed by id.
            var itemDefIds = chest.Items.Select(i => i.ItemDefinitionId).Distinct().ToList();
            var itemDefs = await db.Set<DungeonItemDefinition>()
                .Where(d => itemDefIds.Contains(d.Id))
                .ToDictionaryAsync(d => d.Id, ct);
            
            // A fixed 100-entry array is indexed by SlotIndex. Empty slots, and items whose
            // definition was not found, stay null, so the client receives the gaps in place.
            var chestItems = new object[100];
            foreach (var item in chest.Items)
            {
                if (itemDefs.TryGetValue(item.ItemDefinitionId, out var def))
                {
                    chestItems[item.SlotIndex] = new
                    {
                        slotIndex = item.SlotIndex,
                        definitionId = def.Id,
                        name = def.Name,
                        description = def.Description,
                        type = def.Type.ToString(),
                        rarity = def.Rarity.ToString(),
                        quantity = item.Quantity,
                        spritePath = def.SpritePath,
                        tintColor = def.TintColor
                    };
                }
            }
            
            await SendAsync(connection, MessageOpcode.DungeonLootChestOpen, new
            {
                chestId = chest.Id,
                gold = chest.Gold,
                items = chestItems,
                slots = 100
            }, ct);
        }
        
        /// <summary>
        /// Moves one chest slot into the owner's bag while keeping the in-memory chest, the bag
        /// rows and the chest item rows in step. The dungeon, ownership and 96-unit checks match
        /// opening, but a missing chest or wrong owner is ignored without an error.
        /// </summary>
        private async Task HandleLootChestTakeItem(IConnection connection, DungeonPlayerSession session, ReadOnlyMemory<byte> payload, CancellationToken ct)
        {
            var request = JsonSerializer.Deserialize<LootChestTakeItemRequest>(Encoding.UTF8.GetString(payload.Span));
            if (request == null) return;
            
            if (!session.CurrentDungeonId.HasValue || !_dungeons.TryGetValue(session.CurrentDungeonId.Value, out var dungeon))
                return;
            
            if (!dungeon.Simulation.LootChests.TryGetValue(request.ChestId, out var chest))
                return;
            
            if (chest.OwnerCharacterId != session.CharacterId)
                return;
            
            // Check proximity
            if (session.PlayerInstance != null)
            {
                var dist = MathF.Sqrt(MathF.Pow(session.PlayerInstance.X - chest.X, 2) + MathF.Pow(session.PlayerInstance.Y - chest.Y, 2));
                if (dist > 96f)
                {
                    await SendErrorAsync(connection, "Too far from chest", ct);
                    return;
                }
            }
            
            // Remove from in-memory chest first so a slot can only be taken once
            LootChestItem? chestItem;
            // Lookup and removal happen under a lock on the Items list, so two takes of the same
            // slot cannot both get it. The second one sees null and gets "Item not found in
            // chest".
            lock (chest.Items)
            {
                chestItem = chest.Items.FirstOrDefault(i => i.SlotIndex == request.SlotIndex);
                if (chestItem != null)
                    chest.Items.Remove(chestItem);
            }
            if (chestItem == null)
            {
                await SendErrorAsync(connection, "Item not found in chest", ct);
                return;
            }
            
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<GameDbContext>();
            
            var taken = false;
            // Any exit before taken = true puts the item back in the finally, whether from a
            // missing definition, a full bag or an exception. Those early returns also skip the
            // empty check and view refresh below.
            try
            {
                var itemDef = await db.Set<DungeonItemDefinition>().FirstOrDefaultAsync(d => d.Id == chestItem.ItemDefinitionId, ct);
                if (itemDef == null) return;
                
                // Find free slot in player inventory
                var existingItems = await db.Set<DungeonCharacterItem>()
                    .Where(i => i.CharacterId == session.CharacterId && !i.IsEquipped)
                    .ToListAsync(ct);
                
                var usedSlots = existingItems.Select(i => i.SlotIndex).ToHashSet();
                int targetSlot = request.TargetSlotIndex;
                
                // The bag has 30 slots, numbered 0 to 29. A free requested slot is used as is;
                // otherwise the first free slot is chosen. Example: with {0, 1, 3} used, a request
                // for 1 gives slot 2, and with all 30 used the result is -1.
                if (targetSlot >= 0 && targetSlot < 30 && !usedSlots.Contains(targetSlot))
                {
                    // Use specified slot
                }
                else
                {
                    targetSlot = -1;
                    for (int i = 0; i < 30; i++)
                    {
                        if (!usedSlots.Contains(i))
                        {
                            targetSlot = i;
                            break;
                        }
                    }
                }
                
                if (targetSlot < 0)
                {
                    await SendErrorAsync(connection, "Inventory full", ct);
                    return;
                }
                
                // Add to player inventory
                var newItem = new DungeonCharacterItem
                {
                    CharacterId = session.CharacterId,
                    ItemDefinitionId = chestItem.ItemDefinitionId,
                    Quantity = chestItem.Quantity,
                    SlotIndex = targetSlot
                };
                // This row is not saved yet; the save below commits it together with the chest
                // item update.
                db.Set<DungeonCharacterItem>().Add(newItem);
                
                // Update database chest item
                var dbChestItem = await db.DeathChestItems
                    .FirstOrDefaultAsync(i => i.DeathChestId == chest.DatabaseId && i.SlotIndex == request.SlotIndex && !i.IsTaken, ct);
                if (dbChestItem != null)
                {
                    dbChestItem.IsTaken = true;
                    dbChestItem.TakenAt = DateTime.UtcNow;
                }
                
                await db.SaveChangesAsync(ct);
                // This is set only after the save succeeds, so the item stays out of the in-memory
                // chest only once the database holds the change.
                taken = true;
            }
            finally
            {
                if (!taken)
                {
                    // Put the item back into the chest if it was not taken
                    lock (chest.Items)
                    {
                        chest.Items.Add(chestItem);
                    }
                }
            }
            
            // Check if chest is empty
            await CheckAndRemoveEmptyChestAsync(db, dungeon, chest, session, ct);
            
            // Refresh player's inventory view
            await HandleInventoryRequest(connection, session, ct);
            
            // Also refresh chest view
            if (!chest.IsEmpty)
            {
                // The take request's payload is reused and read as an open request to get the
                // chest id again. The full chest view is then resent with the taken slot now null.
                await HandleLootChestOpen(connection, session, payload, ct);
            }
        }
        
        /// <summary>
        /// Clears the open flag, but only for the owner. A bad payload, an unknown dungeon, a
        /// missing chest or another player's request changes nothing. Nothing in it awaits, so it
        /// finishes synchronously.
        /// </summary>
        private async Task HandleLootChestClose(IConnection connection, DungeonPlayerSession session, ReadOnlyMemory<byte> payload, CancellationToken ct)
        {
            var request = JsonSerializer.Deserialize<LootChestCloseRequest>(Encoding.UTF8.GetString(payload.Span));
            if (request == null) return;
            
            if (!session.CurrentDungeonId.HasValue || !_dungeons.TryGetValue(session.CurrentDungeonId.Value, out var dungeon))
                return;
            
            if (dungeon.Simulation.LootChests.TryGetValue(request.ChestId, out var chest))
            {
                if (chest.OwnerCharacterId == session.CharacterId)
                {
                    chest.IsOpen = false;
                }
            }
        }
        
        /// <summary>
        /// Acts only when the chest reports empty. It marks the database row with a time, tells the
        /// owner, and drops the chest from LootChests so later open or take requests for that id
        /// fail the lookup. It uses the caller's context, which already holds the take's saved
        /// changes.
        /// </summary>
        private async Task CheckAndRemoveEmptyChestAsync(GameDbContext db, DungeonInstance dungeon, 
            LootChestInstance chest, DungeonPlayerSession owner, CancellationToken ct)
        {
            if (chest.IsEmpty)
            {
                // Mark as empty in database
                var dbChest = await db.DeathChests.FindAsync(new object[] { chest.DatabaseId }, ct);
                // The owner is still notified and the chest still removed when the database row is
                // not found.
                if (dbChest != null)
                {
                    dbChest.IsEmpty = true;
                    dbChest.EmptiedAt = DateTime.UtcNow;
                    await db.SaveChangesAsync(ct);
                }
                
                // Notify owner
                await SendAsync(owner.Connection, MessageOpcode.DungeonLootChestEmptied, new { LootChestId = chest.Id }, ct);
                
                // Remove from simulation
                dungeon.Simulation.LootChests.TryRemove(chest.Id, out _);
                
                _log.LogInformation("Loot chest {ChestId} emptied and removed", chest.Id);
            }
        }
    }
}
