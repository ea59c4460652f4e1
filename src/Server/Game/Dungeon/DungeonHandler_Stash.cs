/*
 * Moves an unequipped item from a character's dungeon inventory into their stash. It either merges
 * the item into an existing stack of the same definition or places it in a chosen or first free
 * stash slot. Requests are refused with a UI alert unless the account is VIP or above and the
 * player is in the hub. All entity edits go through one scoped GameDbContext and are committed by
 * a single SaveChangesAsync, after which the handler sends a success alert and calls
 * HandleInventoryRequest and HandleStashRequest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using DataServer.Data;
using DataServer.Data.Entities;
using Server.Networking;

namespace Server.Game.Dungeon
{
    public sealed partial class DungeonHandler
    {
        // ════════════════════════════════════════════════════════════
        //  STASH: DEPOSIT
        // ════════════════════════════════════════════════════════════

        private async Task HandleStashDeposit(IConnection connection,
            DungeonPlayerSession session, ReadOnlyMemory<byte> payload, CancellationToken ct)
        {
            // A fresh scope per request gives this call its own GameDbContext, disposed when the
            // method returns.
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<GameDbContext>();

            var account = await db.Accounts.FindAsync(new object[] { session.AccountId }, ct);
            // The comparison relies on the enum's ordering: any role ordered at or above VipUser
            // passes, and a missing account is refused like a non-VIP.
            if (account is null || account.Role < AccountRole.VipUser)
            {
                await SendAsync(connection, PacketId.UiAlertResponse,
                    new { success = false, error = "vip_required", message = "Stash is a VIP feature." }, ct);
                return;
            }

            if (session.State != PlayerState.InHub)
            {
                await SendAsync(connection, PacketId.UiAlertResponse,
                    new { success = false, error = "not_in_hub", message = "You must be in the hub to access your stash." }, ct);
                return;
            }

            var req = _ser.Deserialize<StashDepositRequest>(payload);
            int inventorySlot = req.InventorySlot;
            // A zero or negative requested quantity becomes one; for example, Quantity 0 deposits
            // 1 item.
            int quantity = req.Quantity > 0 ? req.Quantity : 1;
            int targetSlot = req.TargetSlot;

            // Only the upper bound is checked, because any negative target slot means the slot is
            // picked automatically below.
            if (targetSlot >= STASH_SLOTS)
            {
                await SendAsync(connection, PacketId.UiAlertResponse,
                    new { success = false, error = "invalid_slot", message = "Invalid stash slot." }, ct);
                return;
            }

            // Find inventory item
            var invItem = await db.DungeonCharacterItems
                .Include(i => i.ItemDefinition)
                .FirstOrDefaultAsync(i => i.CharacterId == session.CharacterId
                                       && i.SlotIndex == inventorySlot
                                       && !i.IsEquipped, ct);

            // Equipped items are filtered out by the query, so an equipped item in the requested
            // slot is reported as item_not_found.
            if (invItem is null)
            {
                await SendAsync(connection, PacketId.UiAlertResponse,
                    new { success = false, error = "item_not_found", message = "Item not found in inventory." }, ct);
                return;
            }

            // Find free stash slot if target not specified
            if (targetSlot < 0)
            {
                var usedSlots = await db.DungeonStashItems
                    .Where(s => s.CharacterId == session.CharacterId)
                    .Select(s => s.SlotIndex)
                    .ToListAsync(ct);

                for (int i = 0; i < STASH_SLOTS; i++)
                {
                    // This picks the lowest free index; for example, with slots 0, 1 and 3 used,
                    // targetSlot becomes 2.
                    if (!usedSlots.Contains(i)) { targetSlot = i; break; }
                }

                // A full stash is still accepted when the item is stackable and a stack of the
                // same definition exists, which leaves targetSlot negative; that case always takes
                // the merge branch, so the new-item branch never sees a negative slot.
                if (targetSlot < 0
                    && !(invItem.ItemDefinition?.Stackable == true
                         && await db.DungeonStashItems.AnyAsync(s => s.CharacterId == session.CharacterId
                                                                  && s.ItemDefinitionId == invItem.ItemDefinitionId, ct)))
                {
                    await SendAsync(connection, PacketId.UiAlertResponse,
                        new { success = false, error = "stash_full", message = "Your stash is full!" }, ct);
                    return;
                }
            }

            // Cap quantity
            quantity = Math.Min(quantity, invItem.Quantity);

            // Stack logic: if item is stackable and same def, add to existing stash item
            DungeonStashItem? existing = null;
            // A merge adds only up to the stack limit, which is 99 when no MaxStack is available,
            // and the rest stays in inventory; for example, with MaxStack 20, 15 already stashed
            // and 10 deposited, 5 move and 5 remain.
            if (invItem.ItemDefinition?.Stackable == true)
            {
                // Only the first matching stash row is used as the merge target.
                existing = await db.DungeonStashItems
                    .Include(s => s.Definition)
                    .FirstOrDefaultAsync(s => s.CharacterId == session.CharacterId
                                           && s.ItemDefinitionId == invItem.ItemDefinitionId, ct);

                if (existing is not null)
                {
                    int maxStack = invItem.ItemDefinition?.MaxStack ?? 99;
                    int space = maxStack - existing.Quantity;
                    int toAdd = Math.Min(quantity, space);
                    if (toAdd > 0)
                    {
                        existing.Quantity += toAdd;
                        invItem.Quantity -= toAdd;
                        // Inventory rows that reach zero are deleted rather than kept with a
                        // quantity of zero.
                        if (invItem.Quantity <= 0) db.DungeonCharacterItems.Remove(invItem);
                    }
                }
            }

            if (existing is null)
            {
                // For a slot the client named, this is the only occupancy check, whereas an
                // auto-picked slot was already free when queried.
                bool slotTaken = await db.DungeonStashItems
                    .AnyAsync(s => s.CharacterId == session.CharacterId
                                && s.SlotIndex == targetSlot, ct);
                if (slotTaken)
                {
                    await SendAsync(connection, PacketId.UiAlertResponse,
                        new { success = false, error = "slot_occupied", message = "That stash slot is already in use." }, ct);
                    return;
                }

                var newItem = new DungeonStashItem
                {
                    CharacterId = session.CharacterId,
                    ItemDefinitionId = invItem.ItemDefinitionId,
                    Quantity = quantity,
                    SlotIndex = targetSlot,
                    StoredAt = DateTime.UtcNow,
                };
                db.DungeonStashItems.Add(newItem);
                invItem.Quantity -= quantity;
                if (invItem.Quantity <= 0) db.DungeonCharacterItems.Remove(invItem);
            }

            // Every earlier return happens before any entity changes, so a refused request leaves
            // the database untouched, and this save commits the stash and inventory edits
            // together.
            await db.SaveChangesAsync(ct);

            await SendAsync(connection, PacketId.UiAlertResponse,
                new { success = true, message = "Item deposited to stash." }, ct);
            // These calls run only after the save completes, because an exception from
            // SaveChangesAsync leaves the method before reaching them.
            await HandleInventoryRequest(connection, session, ct);
            await HandleStashRequest(connection, session, ct);
        }
    }
}
