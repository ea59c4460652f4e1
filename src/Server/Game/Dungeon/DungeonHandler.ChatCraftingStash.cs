/*
 * Handles disconnect cleanup, chat and system broadcasts, crafting requests, and the stash view
 * and withdrawal for connected players. Chat is routed by where the sender is: players inside a
 * dungeon reach the other players of that dungeon instance, and players outside a dungeon reach
 * every other session outside a dungeon. Every database handler opens its own DI scope for a fresh
 * GameDbContext, and replies go out through SendAsync with numeric packet ids. Crafting work is
 * delegated to _craftingHandler. Stash handlers first check the account role and, for withdrawal,
 * that the player is in the hub; a withdrawal then saves and re-sends both the inventory and stash
 * snapshots.
 */
using System.Collections.Concurrent;
using System.Text;
using DataServer.Data;
using DataServer.Data.Entities;
using DataServer.Data.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Server.Networking;
using Server.Networking.Handling;
using Server.Networking.Messages;

namespace Server.Game.Dungeon
{
    public sealed partial class DungeonHandler : IClientMessageHandler
    {
        /// <summary>
        /// JSON shape for a timed broadcast; every property has an explicit lowercase name, and a
        /// new instance defaults to type "system", an empty message and a duration of 10.
        /// </summary>
        private class BroadcastPayload
        {
            [System.Text.Json.Serialization.JsonPropertyName("timestamp")]
            public long Timestamp { get; set; }
            
            [System.Text.Json.Serialization.JsonPropertyName("type")]
            public string Type { get; set; } = "system";
            
            [System.Text.Json.Serialization.JsonPropertyName("message")]
            public string Message { get; set; } = "";
            
            [System.Text.Json.Serialization.JsonPropertyName("duration")]
            public int Duration { get; set; } = 10;
        }
        
        /// <summary>
        /// Only Command has an explicit JSON name; Timestamp has no attribute, so its JSON name
        /// follows whatever naming the serializer is set up with.
        /// </summary>
        private class CommandPayload
        {
            public long Timestamp { get; set; }
            
            [System.Text.Json.Serialization.JsonPropertyName("command")]
            public string Command { get; set; } = "";
        }
        
        /// <summary>
        /// Equipping and using items both address an inventory slot by its numeric index, while
        /// unequipping names the equipment slot as a string.
        /// </summary>
        private class EquipItemRequest
        {
            public int SlotIndex { get; set; }
        }
        
        private class UnequipItemRequest
        {
            public string Slot { get; set; } = "";
        }
        
        private class UseItemRequest
        {
            public int SlotIndex { get; set; }
        }
        
        /// <summary>
        /// TryRemove makes the cleanup run at most once per connection id, and removing the session
        /// first means later chat and broadcast loops no longer find this player.
        /// </summary>
        public void OnDisconnect(Guid connectionId)
        {
            // Clean up dungeon session
            if (_playerSessions.TryRemove(connectionId, out var session))
            {
                // The tracking task is discarded, not awaited, so OnDisconnect returns before it
                // finishes and any exception it raises is not observed here.
                _ = TrackPlayerDisconnectedAsync(session);
                
                // Only a player still inside a dungeon is pulled out; extracted is false, and
                // CancellationToken.None keeps the removal from being tied to a token of the
                // closing connection.
                if (session.CurrentDungeonId.HasValue)
                {
                    _ = RemoveFromDungeonAsync(session, extracted: false, CancellationToken.None);
                }
                _log.LogInformation("Dungeon session cleaned up for connection {Id}", connectionId);
            }
        }

        /// <summary>
        /// Chat goes out as packet 261 with type "normal", so the client tells it apart from system
        /// messages only by that type field.
        /// </summary>
        private async Task HandleChatSend(IConnection connection, DungeonPlayerSession session,
            ReadOnlyMemory<byte> payload, CancellationToken ct)
        {
            var json = Encoding.UTF8.GetString(payload.Span);
            // The payload is decoded as UTF-8 and parsed with System.Text.Json directly; malformed
            // JSON makes Deserialize throw, so nothing is sent.
            var request = System.Text.Json.JsonSerializer.Deserialize<ChatSendRequest>(json);
            
            if (request == null || string.IsNullOrWhiteSpace(request.Message))
                return;
            
            // Trimming happens before the length cap, so a message with 250 visible characters
            // plus padding keeps its first 200 characters after the padding is removed.
            var message = request.Message.Trim();
            
            // Limit message length
            if (message.Length > 200)
                message = message.Substring(0, 200);
            
            // A session without a loaded character still chats, under the name "Unknown".
            var senderName = session.Character?.Name ?? "Unknown";
            
            // Dungeon chat goes only to that instance's simulation players, so players in other
            // dungeons or in the hub never see it.
            if (session.CurrentDungeonId.HasValue && _dungeons.TryGetValue(session.CurrentDungeonId.Value, out var dungeon))
            {
                foreach (var player in dungeon.Simulation.Players.Values)
                {
                    // Each recipient is found by scanning all sessions for a matching CharacterId,
                    // so the cost grows with players times sessions.
                    var targetSession = _playerSessions.Values.Where(p => p.CharacterId == player.CharacterId).FirstOrDefault();
                    // A player whose connection just closed has no session left; the others still get the message.
                    if (targetSession == null) continue;
                    // Sends are awaited one at a time in loop order, so each recipient is reached
                    // only after the previous send completes.
                    await SendAsync(targetSession.Connection, 261,
                        new { sender = senderName, message, type = "normal" }, ct);
                }
            }
            else
            {
                // Hub chat goes to every session without a dungeon id, and the sender is one of
                // them, so the sender receives their own message back.
                foreach (var playerSession in _playerSessions.Values.Where(p => !p.CurrentDungeonId.HasValue))
                {
                    await SendAsync(playerSession.Connection, 261,
                        new { sender = senderName, message, type = "normal" }, ct);
                }
            }
            
            _log.LogDebug("Chat from {Player}: {Message}", senderName, message);
        }

        /// <summary>
        /// Reaches only the players of one dungeon instance, using the same session lookup as
        /// dungeon chat, with sender "System" and type "system" on packet 261.
        /// </summary>
        private async Task BroadcastSystemMessage(DungeonInstance dungeon, string message, CancellationToken ct)
        {
            foreach (var player in dungeon.Simulation.Players.Values)
            {
                var session = _playerSessions.Values.Where(p => p.CharacterId == player.CharacterId).FirstOrDefault();
                if (session == null) continue;
                await SendAsync(session.Connection, 261,
                    new { sender = "System", message, type = "system" }, ct);
            }
        }

        /// <summary>
        /// Broadcast a system message to ALL connected players (not just in a dungeon).
        /// </summary>
        private async Task BroadcastGlobalSystemMessage(string message, CancellationToken ct)
        {
            // Unlike the dungeon-scoped broadcast, this loop reaches every session, whether in a
            // dungeon or in the hub.
            foreach (var session in _playerSessions.Values)
            {
                await SendAsync(session.Connection, 261,
                    new { sender = "System", message, type = "system" }, ct);
            }
        }

        // ===================
        // Crafting Handlers
        // ===================
        
        private async Task HandleCraftingSkillsRequest(IConnection connection, DungeonPlayerSession session, CancellationToken ct)
        {
            // The scope owns the GameDbContext and disposes it when the method returns, so no
            // context is shared between requests.
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<GameDbContext>();
            
            var skills = await _craftingHandler.GetAllCraftingSkillsAsync(db, session.CharacterId);
            
            // Skill types are cast to int for the dictionary keys, so the client receives numeric
            // keys with level, xp, xpForNext and totalCrafted for each skill.
            var skillsData = skills.ToDictionary(
                kvp => (int)kvp.Key,
                kvp => new
                {
                    level = kvp.Value.Level,
                    xp = kvp.Value.Experience,
                    xpForNext = kvp.Value.ExperienceForNextLevel,
                    totalCrafted = kvp.Value.TotalItemsCrafted
                }
            );
            
            await SendAsync(connection, 331,
                new { skills = skillsData }, ct);
        }
        
        private async Task HandleCraftingRecipesRequest(IConnection connection, DungeonPlayerSession session, CancellationToken ct)
        {
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<GameDbContext>();
            
            var recipes = await _craftingHandler.GetKnownRecipesAsync(db, session.CharacterId);
            
            // Get all item IDs we need to fetch
            var itemDefIds = recipes.SelectMany(r => r.Ingredients.Select(i => i.ItemDefinitionId))
                .Concat(recipes.Select(r => r.OutputItemDefinitionId))
                .Concat(recipes.Where(r => r.BonusOutputItemDefinitionId.HasValue).Select(r => r.BonusOutputItemDefinitionId!.Value))
                .Distinct()
                .ToList();
            
            // One query loads all the definitions that are needed, rather than one lookup per
            // recipe or ingredient.
            var itemDefs = await db.DungeonItemDefinitions
                .Where(d => itemDefIds.Contains(d.Id))
                .ToDictionaryAsync(d => d.Id, ct);
            
            // Build response with all needed fields
            var recipesData = recipes.Select(r => new
            {
                id = r.Id,
                name = r.Name,
                description = r.Description,
                skillType = (int)r.SkillType,
                requiredLevel = r.RequiredLevel,
                tier = r.Tier,
                outputItemDefinitionId = r.OutputItemDefinitionId,
                outputName = itemDefs.TryGetValue(r.OutputItemDefinitionId, out var outDef) ? outDef.Name : "Unknown",
                outputQuantity = r.OutputQuantity,
                hasStatRolls = r.HasStatRolls,
                bonusOutputName = r.BonusOutputItemDefinitionId.HasValue && itemDefs.TryGetValue(r.BonusOutputItemDefinitionId.Value, out var bonusDef) ? bonusDef.Name : null,
                bonusOutputMinLevel = r.BonusOutputMinLevel,
                ingredients = r.Ingredients.Select(i => new
                {
                    itemDefinitionId = i.ItemDefinitionId,
                    itemName = itemDefs.TryGetValue(i.ItemDefinitionId, out var inDef) ? inDef.Name : "Unknown",
                    quantity = i.Quantity
                }).ToList()
            });
            
            await SendAsync(connection, 333,
                new { recipes = recipesData }, ct);
        }
        
        /// <summary>
        /// Handles two modes: discovery, when Discover is set and ingredients are given, and normal
        /// crafting of a known recipe by RecipeId.
        /// </summary>
        private async Task HandleCraftingAttempt(IConnection connection, DungeonPlayerSession session, ReadOnlyMemory<byte> payload, CancellationToken ct)
        {
            // A payload that deserializes to null is dropped without any reply.
            var request = _ser.Deserialize<CraftingAttemptRequest>(payload);
            if (request == null)
                return;
            
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<GameDbContext>();
            // The character is loaded up front because normal crafting needs the entity, and a
            // missing character ends the request with a failure on packet 335.
            var character = await db.DungeonCharacters.FindAsync(new object[] { session.CharacterId }, ct);
            
            if (character == null)
            {
                await SendAsync(connection, 335,
                    new { success = false, error = "Character not found" }, ct);
                return;
            }
            
            // Check if this is a recipe discovery attempt (ingredients provided)
            if (request.Discover && request.Ingredients != null && request.Ingredients.Count > 0)
            {
                var ingredients = request.Ingredients.Select(i => (i.ItemDefinitionId, i.Quantity)).ToList();
                // The requested skill type is passed as a nullable enum, so a null SkillType stays
                // null.
                var skillFilter = (CraftingSkillType?)request.SkillType;
                
                var (recipe, alreadyKnown, error) = await _craftingHandler.TryDiscoverRecipeAsync(
                    db, session.CharacterId, ingredients, skillFilter);
                
                // The result has three outcomes: no recipe matched, a recipe the character already
                // knows, or a newly discovered one.
                if (recipe == null)
                {
                    // No recipe found - materials may be consumed
                    var (materialsLost, lostItems) = await _craftingHandler.TryConsumeMaterialsOnFailedDiscoveryAsync(
                        db, session.CharacterId, ingredients);
                    
                    string errorMsg = error ?? "No recipe found for these ingredients";
                    if (materialsLost)
                    {
                        // Lost item names are joined with ", " and appended on a new line after
                        // the base error text.
                        errorMsg += $"\nMaterials lost: {string.Join(", ", lostItems)}";
                    }
                    else
                    {
                        errorMsg += "\nMaterials saved!";
                    }
                    
                    await SendAsync(connection, 335,
                        new { success = false, error = errorMsg, materialsLost, lostItems }, ct);
                    return;
                }
                else if (alreadyKnown)
                {
                    await SendAsync(connection, 335,
                        new { success = false, error = "You already know this recipe!", recipeName = recipe.Name }, ct);
                    return;
                }
                else
                {
                    // New recipe discovered! Notify the player
                    await SendAsync(connection, 337,
                        new { id = recipe.Id, name = recipe.Name, skillType = (int)recipe.SkillType }, ct);
                    
                    await SendAsync(connection, 335,
                        new { success = true, discovered = true, recipeName = recipe.Name }, ct);
                    return;
                }
            }
            
            // Normal crafting - recipe already known
            var result = await _craftingHandler.CraftItemAsync(db, session.CharacterId, request.RecipeId, character);
            
            if (result.Success)
            {
                await SendAsync(connection, 335,
                    new
                    {
                        success = true,
                        outputName = result.OutputItem?.Name ?? "Unknown",
                        quantity = result.OutputQuantity,
                        xpGained = result.XpGained,
                        newSkillLevel = result.NewSkillLevel,
                        leveledUp = result.LeveledUp,
                        gotBonusOutput = result.GotBonusOutput,
                        slotIndex = result.SlotIndex,
                        rollResults = result.RollResults.Select(r => new { stat = r.Stat, value = r.Value }),
                        qualityRating = result.CraftedItem?.QualityRating
                    }, ct);
                
                // If leveled up, send separate notification
                if (result.LeveledUp)
                {
                    // The skill type is read by reloading the recipe by request.RecipeId within
                    // the same context; the ! means a null recipe here would throw.
                    await SendAsync(connection, 336,
                        new
                        {
                            skillType = (int)(await db.DungeonCraftingRecipes.FindAsync(new object[] { request.RecipeId }, ct))!.SkillType,
                            newLevel = result.NewSkillLevel
                        }, ct);
                }
            }
            else
            {
                // On failure the client gets only the handler's error message.
                await SendAsync(connection, 335,
                    new { success = false, error = result.ErrorMessage }, ct);
            }
        }

        // ===================
        // Stash Handlers (VIP only)
        // ===================
        
        private async Task HandleStashRequest(IConnection connection, DungeonPlayerSession session, CancellationToken ct)
        {
            // Sends the character's stash ordered by slot index, together with the STASH_SLOTS
            // capacity, after the role check.
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<GameDbContext>();
            
            // Check VIP status
            var account = await db.Accounts.FindAsync(new object[] { session.AccountId }, ct);
            // Roles are compared by enum order, so every role at or above VipUser passes; a
            // missing account is refused like a non-VIP one.
            if (account == null || account.Role < AccountRole.VipUser)
            {
                await SendAsync(connection, PacketId.UiAlertResponse,
                    new { success = false, error = "vip_required", message = "Stash is a VIP feature. Upgrade your account to access it!" }, ct);
                return;
            }
            
            // Get stash items
            var stashItems = await db.DungeonStashItems
                .Where(s => s.CharacterId == session.CharacterId)
                .Include(s => s.Definition)
                .OrderBy(s => s.SlotIndex)
                .ToListAsync(ct);
            
            // A stash row without a loaded definition is sent with definition null, and type and
            // rarity are sent as enum names rather than numbers.
            await SendAsync(connection, 611,
                new { slots = STASH_SLOTS, items = stashItems.Select(s => new {
                    id = s.Id,
                    slotIndex = s.SlotIndex,
                    itemDefinitionId = s.ItemDefinitionId,
                    quantity = s.Quantity,
                    storedAt = s.StoredAt,
                    definition = s.Definition == null ? null : new {
                        id = s.Definition.Id,
                        name = s.Definition.Name,
                        description = s.Definition.Description,
                        type = s.Definition.Type.ToString(),
                        rarity = s.Definition.Rarity.ToString(),
                        spritePath = s.Definition.SpritePath,
                        stackable = s.Definition.Stackable,
                        maxStack = s.Definition.MaxStack
                    }
                })}, ct);
        }
        
        /// <summary>
        /// Moves items from one stash slot into the unequipped inventory, stacking first and
        /// otherwise using the first free slot, then re-sends both views.
        /// </summary>
        private async Task HandleStashWithdraw(IConnection connection, DungeonPlayerSession session, ReadOnlyMemory<byte> payload, CancellationToken ct)
        {
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<GameDbContext>();
            
            // Check VIP status
            var account = await db.Accounts.FindAsync(new object[] { session.AccountId }, ct);
            // The VIP check comes before the hub check, so a non-VIP player in a dungeon gets the
            // vip_required error.
            if (account == null || account.Role < AccountRole.VipUser)
            {
                await SendAsync(connection, PacketId.UiAlertResponse,
                    new { success = false, error = "vip_required", message = "Stash is a VIP feature." }, ct);
                return;
            }
            
            // Check if player is in hub (not in dungeon)
            if (session.State != PlayerState.InHub)
            {
                await SendAsync(connection, PacketId.UiAlertResponse,
                    new { success = false, error = "not_in_hub", message = "You must be in the hub to access your stash." }, ct);
                return;
            }
            
            var request = _ser.Deserialize<StashWithdrawRequest>(payload);
            var stashSlot = request.StashSlot;
            // A zero or negative requested quantity is treated as 1.
            var quantity = request.Quantity > 0 ? request.Quantity : 1;
            
            // Get stash item
            var stashItem = await db.DungeonStashItems
                .Include(s => s.Definition)
                .FirstOrDefaultAsync(s => s.CharacterId == session.CharacterId && s.SlotIndex == stashSlot, ct);
            
            // The lookup is keyed by character and stash slot index, so another character's slot
            // number cannot reach this row.
            if (stashItem == null)
            {
                await SendAsync(connection, PacketId.UiAlertResponse,
                    new { success = false, error = "item_not_found", message = "Item not found in stash." }, ct);
                return;
            }
            
            // Limit quantity to what's in stash
            quantity = Math.Min(quantity, stashItem.Quantity);
            
            // Find empty inventory slot or stackable slot
            var invItems = await db.DungeonCharacterItems
                .Where(i => i.CharacterId == session.CharacterId && !i.IsEquipped)
                .Include(i => i.ItemDefinition)
                .ToListAsync(ct);
            
            // Try to stack with existing items first
            DataServer.Data.Entities.DungeonCharacterItem? targetItem = null;
            // Stacking is tried only for stackable definitions; the target is the first unequipped
            // stack of the same definition below its MaxStack, or below 99 when no definition is
            // loaded.
            if (stashItem.Definition?.Stackable == true)
            {
                targetItem = invItems.FirstOrDefault(i => 
                    i.ItemDefinitionId == stashItem.ItemDefinitionId &&
                    i.Quantity < (i.ItemDefinition?.MaxStack ?? 99));
            }
            
            if (targetItem != null)
            {
                // Add to existing stack
                var maxAdd = (stashItem.Definition?.MaxStack ?? 99) - targetItem.Quantity;
                // The room left is capped by the stash definition's MaxStack; with MaxStack 20, an
                // existing stack of 15 and a request of 8, maxAdd is 5 and toAdd is 5, so 3 stay
                // in the stash rather than going to a new slot.
                var toAdd = Math.Min(quantity, maxAdd);
                targetItem.Quantity += toAdd;
                stashItem.Quantity -= toAdd;
                
                // The stash row is deleted only once it is emptied.
                if (stashItem.Quantity <= 0)
                    db.DungeonStashItems.Remove(stashItem);
            }
            else
            {
                // Find empty slot (0-29)
                var usedSlots = invItems.Select(c => c.SlotIndex).ToHashSet();
                var emptySlot = -1;
                // Free slots are searched from 0 to 29; equipped items were filtered out of
                // invItems, so their SlotIndex values do not count as used here.
                for (int i = 0; i < 30; i++)
                {
                    if (!usedSlots.Contains(i))
                    {
                        emptySlot = i;
                        break;
                    }
                }
                
                // A full inventory ends the request before anything is changed, so the stash is
                // left as it was.
                if (emptySlot < 0)
                {
                    await SendAsync(connection, PacketId.UiAlertResponse,
                        new { success = false, error = "inventory_full", message = "Your inventory is full!" }, ct);
                    return;
                }
                
                // Create new inventory item
                var newItem = new DungeonCharacterItem
                {
                    CharacterId = session.CharacterId,
                    ItemDefinitionId = stashItem.ItemDefinitionId,
                    Quantity = quantity,
                    SlotIndex = emptySlot
                };
                // The whole clamped quantity goes into a single new inventory row in the first
                // free slot.
                db.DungeonCharacterItems.Add(newItem);
                
                // Remove from stash
                stashItem.Quantity -= quantity;
                // Here the stash loses the full clamped quantity, because all of it was placed in
                // the new row.
                if (stashItem.Quantity <= 0)
                    db.DungeonStashItems.Remove(stashItem);
            }
            
            // One SaveChangesAsync commits the inventory and stash changes together, so they are
            // written in the same save.
            await db.SaveChangesAsync(ct);
            
            // The success alert is sent before the refresh packets, so the client learns of the
            // withdrawal before its views update.
            await SendAsync(connection, PacketId.UiAlertResponse,
                new { success = true, message = "Item withdrawn from stash." }, ct);
            
            // Refresh inventory and stash
            await HandleInventoryRequest(connection, session, ct);
            // The stash refresh opens its own scope and repeats the VIP check before it sends the
            // updated stash, which follows the inventory refresh.
            await HandleStashRequest(connection, session, ct);
        }
    }
}
