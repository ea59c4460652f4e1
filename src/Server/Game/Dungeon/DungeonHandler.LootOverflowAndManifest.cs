/*
 * Moves dungeon loot into a character's stored unequipped items, and sends the list of enabled
 * client assets to one or more connections. The loot path opens its own scope and database
 * context. It merges stackable drops into an existing row of the same definition, or puts other
 * drops in the lowest free slot, and splits them into looted and overflow lists. Gold is credited
 * to both the database row and the session character before a single save. The manifest path
 * queries assets once per call and reuses one payload for every connection.
 */
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using DataServer.Data;
using DataServer.Data.Entities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Server.Networking;
using Server.Networking.Handling;

namespace Server.Game.Dungeon;

public sealed partial class DungeonHandler : IClientMessageHandler
{
    #region Helpers

    /// <summary>
    /// Adds looted items/gold to player's DB inventory and detects overflow.
    /// Items that fit go to looted list, remainder goes to overflow list.
    /// </summary>
    private async Task<(List<LootDrop> looted, List<LootDrop> overflow, long overflowGold)> AddLootToInventoryWithOverflowAsync(
        DungeonPlayerSession session, List<LootDrop> loot, long gold)
    {
        var looted = new List<LootDrop>();
        var overflow = new List<LootDrop>();
        long overflowGold = 0;

        // The context is resolved from a fresh scope, so its change tracking and lifetime end with
        // this method.
        using var scope = _scopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<GameDbContext>();

        // Only unequipped rows are loaded, so equipped items neither occupy slots nor receive
        // merged stacks.
        var dbItems = await context.Set<DungeonCharacterItem>()
            .Where(i => i.CharacterId == session.CharacterId && !i.IsEquipped)
            .ToListAsync();

        var usedSlots = dbItems.Select(i => i.SlotIndex).ToHashSet();
        // The slot is marked used as soon as it is returned, so later drops in the same loop never
        // get the same slot; -1 means slots 0 through 29 are all taken.
        int FindFreeSlot()
        {
            for (int s = 0; s < 30; s++)
            {
                if (!usedSlots.Contains(s))
                {
                    usedSlots.Add(s);
                    return s;
                }
            }
            return -1;
        }

        foreach (var drop in loot)
        {
            // The stackable test looks only at the drop, so a non-stackable drop never matches and
            // always takes the new-slot branch.
            var existing = dbItems.FirstOrDefault(i =>
                i.ItemDefinitionId == drop.ItemDefinitionId && drop.Item.Stackable);

            if (existing != null && drop.Item.Stackable)
            {
                // Example: MaxStack 20, existing 15, drop 8 gives canAdd 5 and added 5; 5 goes to
                // looted and the remaining 3 go to overflow.
                var canAdd = drop.Item.MaxStack - existing.Quantity;
                var added = Math.Min(drop.Quantity, canAdd);
                if (added > 0)
                {
                    existing.Quantity += added;
                    looted.Add(new LootDrop
                    {
                        ItemDefinitionId = drop.ItemDefinitionId,
                        Item = drop.Item,
                        Quantity = added
                    });
                }
                var remainder = drop.Quantity - added;
                if (remainder > 0)
                {
                    overflow.Add(new LootDrop
                    {
                        ItemDefinitionId = drop.ItemDefinitionId,
                        Item = drop.Item,
                        Quantity = remainder
                    });
                }
            }
            else
            {
                var slot = FindFreeSlot();
                if (slot >= 0)
                {
                    var newItem = new DungeonCharacterItem
                    {
                        CharacterId = session.CharacterId,
                        ItemDefinitionId = drop.ItemDefinitionId,
                        Quantity = drop.Quantity,
                        SlotIndex = slot,
                    };
                    context.Set<DungeonCharacterItem>().Add(newItem);
                    // Tracking the new row here lets a later drop of the same stackable definition
                    // in this call merge into it.
                    dbItems.Add(newItem);
                    looted.Add(drop);
                }
                else
                {
                    overflow.Add(drop);
                }
            }
        }

        // If no character row is found, the gold is credited to neither the database nor the
        // session.
        var dungeonChar = await context.DungeonCharacters.FindAsync(session.CharacterId);
        if (dungeonChar != null)
        {
            dungeonChar.Gold += gold;
            session.Character.Gold += gold;
        }

        // One save commits the new rows, the changed quantities and the gold together.
        await context.SaveChangesAsync();
        return (looted, overflow, overflowGold);
    }

    #endregion
    #region Client Asset Manifest

    private Task HandleAssetManifestRequest(IConnection connection, CancellationToken ct) =>
        SendAssetManifestAsync([connection], ct);

    /// <summary>
    /// Loads the manifest once and sends it to each connection: the one that asked (320), or every
    /// player on an asset refresh.
    /// </summary>
    private async Task SendAssetManifestAsync(IEnumerable<IConnection> connections, CancellationToken ct)
    {
        using var scope = _scopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<GameDbContext>();

        // When CdnPath is null, the file path is used instead. The anonymous property names become
        // the payload's field names.
        var assets = await context.ClientAssets
            .Where(a => a.IsEnabled)
            .Select(a => new
            {
                filePath = a.FilePath,
                assetType = (int)a.AssetType,
                fileHash = a.FileHash,
                fileSize = a.FileSize,
                version = a.Version,
                isRequired = a.IsRequired,
                minClientVersion = a.MinClientVersion,
                cdnPath = a.CdnPath ?? a.FilePath
            })
            .ToListAsync(ct);

        // A non-empty CDN_BASE_URL points the clients at the store the admin pages read from.
        var cdnUrl = Environment.GetEnvironmentVariable("CDN_BASE_URL");
        var payload = new
        {
            cdnBaseUrl = string.IsNullOrEmpty(cdnUrl) ? "https://assets.cdn.example/downloads/" : $"{cdnUrl}/downloads/",
            assets
        };

        // Sends run one at a time; if one throws, the remaining connections get nothing and the
        // log line is skipped.
        foreach (var connection in connections)
            await SendAsync(connection, 321, payload, ct);
        _log.LogInformation("Sent asset manifest with {Count} files", assets.Count);
    }

    #endregion
}
