/*
 * Moves the contents of a loot chest owned by the requesting character into that character's
 * unequipped inventory, together with its gold. A request that fails to parse to an object, has no
 * current dungeon, names an unknown chest or names a chest owned by someone else is dropped
 * without a reply. Items go in chest order into the lowest free slots 0 to 29, and the loop stops
 * once no slot is left. After one database save, the taken items leave the in-memory chest. The
 * player then gets a loot popup, the empty-chest check, a fresh inventory and, if anything is
 * left, a reopened chest panel.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using DataServer.Data;
using DataServer.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Server.Networking;
using Server.Networking.Handling;

namespace Server.Game.Dungeon;

// ── Loot-Chest actions (take-all) ────────────────────────────────────

public sealed partial class DungeonHandler
{
    private async Task HandleLootChestTakeAll(
        IConnection connection, DungeonPlayerSession session,
        ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        var request = JsonSerializer.Deserialize<LootChestTakeAllRequest>(Encoding.UTF8.GetString(payload.Span));
        if (request == null ||
            session.CurrentDungeonId is not { } dungeonId ||
            !_dungeons.TryGetValue(dungeonId, out var dungeon) ||
            !dungeon.Simulation.LootChests.TryGetValue(request.ChestId, out var chest) ||
            chest.OwnerCharacterId != session.CharacterId)
            return;

        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<GameDbContext>();

        // Find free inventory slots
        var unequippedItems = await db.Set<DungeonCharacterItem>()
            .Where(i => i.CharacterId == session.CharacterId && i.IsEquipped == false)
            .ToListAsync(ct);
        // Each slot claimed below is added to this set, so later items in the same loop cannot
        // land on it.
        var usedSlots = unequippedItems.Select(i => i.SlotIndex).ToHashSet();
        var obtainedItems = new List<LootChestItem>();
        var moveResult = new List<LootDrop>();

        // The loop walks a snapshot, and chest.Items is pruned only after the save below.
        foreach (var chestItem in chest.Items.ToList())
        {
            // Next free slot
            var freeSlot = -1;
            // Example: with slots {0,1,3} in use, the first item gets 2 and the next gets 4.
            for (var s = 0; s < 30; s++)
                if (!usedSlots.Contains(s)) { freeSlot = s; usedSlots.Add(s); break; }
            // Items after this point stay in the chest, which keeps the panel refresh at the end
            // meaningful.
            if (freeSlot < 0) break; // inventory full

            var def = await db.Set<DungeonItemDefinition>()
                .FirstOrDefaultAsync(d => d.Id == chestItem.ItemDefinitionId, ct);

            var newItem = new DungeonCharacterItem
            {
                CharacterId      = session.CharacterId,
                ItemDefinitionId = chestItem.ItemDefinitionId,
                Quantity         = chestItem.Quantity,
                SlotIndex        = freeSlot,
            };
            db.Set<DungeonCharacterItem>().Add(newItem);

            // Update loot record if present
            var deathChestItem = await db.DeathChestItems
                .FirstOrDefaultAsync(i =>
                    i.DeathChestId == chest.DatabaseId &&
                    i.SlotIndex    == chestItem.SlotIndex &&
                    !i.IsTaken, ct);
            // The persisted record is matched by chest database id and slot index, and only an
            // untaken one is updated.
            if (deathChestItem != null)
            {
                deathChestItem.IsTaken = true;
                deathChestItem.TakenAt = DateTime.UtcNow;
            }

            obtainedItems.Add(chestItem);
            // An item whose definition is not found is still granted but is left out of the popup.
            if (def != null)
                moveResult.Add(new LootDrop { ItemDefinitionId = chestItem.ItemDefinitionId, Item = def, Quantity = chestItem.Quantity });
        }

        // Also collect gold from chest
        if (chest.Gold > 0)
        {
            var character = await db.DungeonCharacters.FindAsync([session.CharacterId], ct);
            if (character != null)
            {
                character.Gold += chest.Gold;
                // The session copy is raised as well, so the in-memory character matches the
                // stored gold.
                session.Character.Gold += chest.Gold;
                var dc = await db.DeathChests.FindAsync([chest.DatabaseId], ct);
                if (dc != null) dc.GoldAmount = 0;
                chest.Gold = 0;
            }
        }

        // New items, taken flags and gold changes are committed together in this one call.
        await db.SaveChangesAsync(ct);

        // Remove taken items from chest state
        foreach (var obtained in obtainedItems)
            chest.Items.Remove(obtained);

        // Popup summary
        if (moveResult.Count > 0)
            await SendLootPopupAsync(session, moveResult);

        await CheckAndRemoveEmptyChestAsync(db, dungeon, chest, session, ct);
        await HandleInventoryRequest(connection, session, ct);

        // Refresh chest panel
        if (!chest.IsEmpty)
        {
            // The panel refresh reuses the open handler by building its request payload here.
            var updatedOpen = JsonSerializer.SerializeToUtf8Bytes(new LootChestOpenRequest { ChestId = request.ChestId });
            await HandleLootChestOpen(connection, session, updatedOpen, ct);
        }
    }
}
