using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Server.Networking;
using Server.Networking.Handling;
using DataServer.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Server.Game.Dungeon;

public sealed partial class DungeonHandler : IClientMessageHandler
{
    /// <summary>
    /// Moves an equipped item into the lowest free backpack slot (0-29) and then resends the
    /// inventory. An unknown slot name, an empty slot or a full backpack ends the request with no
    /// reply.
    /// </summary>
    private async Task HandleUnequipItem(IConnection connection, DungeonPlayerSession session, ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        var json = Encoding.UTF8.GetString(payload.Span);
        // A literal JSON null gives null and stops here. Malformed JSON throws out of this method.
        var req = JsonSerializer.Deserialize<UnequipItemRequest>(json);
        if (req == null) return;

        // A fresh scope per message means the DbContext and its tracked entities are disposed when
        // this request ends.
        using var scope = _scopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<GameDbContext>();

        // Parse slot name to enum
        DataServer.Data.Enums.DungeonEquipmentSlot? equipSlot = req.Slot?.ToLower() switch
        {
            "weapon" => DataServer.Data.Enums.DungeonEquipmentSlot.MainHand,
            "offhand" => DataServer.Data.Enums.DungeonEquipmentSlot.OffHand,
            "helm" => DataServer.Data.Enums.DungeonEquipmentSlot.Head,
            "chest" => DataServer.Data.Enums.DungeonEquipmentSlot.Chest,
            "legs" => DataServer.Data.Enums.DungeonEquipmentSlot.Legs,
            "boots" => DataServer.Data.Enums.DungeonEquipmentSlot.Boots,
            "gloves" => DataServer.Data.Enums.DungeonEquipmentSlot.Gloves,
            "ring1" => DataServer.Data.Enums.DungeonEquipmentSlot.Accessory1,
            "ring2" => DataServer.Data.Enums.DungeonEquipmentSlot.Accessory2,
            _ => null
        };

        // Names are lowercased before matching, so "Helm" and "HELM" both map to Head. A missing
        // or unrecognised name stops here.
        if (equipSlot == null) return;

        // Find equipped item
        var item = await context.Set<DataServer.Data.Entities.DungeonCharacterItem>()
            .FirstOrDefaultAsync(i => i.CharacterId == session.CharacterId &&
                                      i.IsEquipped == true &&
                                      i.EquipSlot == equipSlot, ct);

        if (item == null) return;

        // Find free inventory slot
        var usedSlots = await context.Set<DataServer.Data.Entities.DungeonCharacterItem>()
            .Where(i => i.CharacterId == session.CharacterId && !i.IsEquipped)
            .Select(i => i.SlotIndex)
            .ToListAsync(ct);

        // The backpack has 30 slots. When every one is taken, the item stays equipped rather than
        // being dropped.
        if (usedSlots.Count >= 30)
        {
            _log.LogWarning("Cannot unequip - inventory full");
            return;
        }

        // This picks the lowest unused index. For example, used slots {0, 1, 3} give 2.
        var freeSlot = Enumerable.Range(0, 30)
            .FirstOrDefault(s => !usedSlots.Contains(s));

        // All three fields change together, so a row is either equipped with an EquipSlot or in
        // the backpack with a SlotIndex.
        item.IsEquipped = false;
        item.EquipSlot = null;
        item.SlotIndex = freeSlot;

        // Changes are saved before the inventory is resent, so the refreshed view reflects the
        // move.
        await context.SaveChangesAsync(ct);
        await HandleInventoryRequest(connection, session, ct);
    }
}

#region Message Payloads

/// <summary>
/// Request to allocate stat points to a specific stat.
/// </summary>
public class StatAllocateRequest
{
    public string Stat { get; set; } = "";
}

/// <summary>
/// Request to enter a dungeon instance.
/// </summary>
public class DungeonEnterRequest
{
    public int Tier { get; set; } = 1;
}

/// <summary>
/// Movement input from client.
/// </summary>
public class MoveInput
{
    public float Dx { get; set; }
    public float Dy { get; set; }
    public float AimAngle { get; set; }
}

/// <summary>
/// Attack input from client.
/// </summary>
public class AttackInput
{
    public float AimAngle { get; set; }
}

/// <summary>
/// Item pickup request.
/// </summary>
public class PickupInput
{
    public ulong ItemId { get; set; }
}

/// <summary>
/// Interact with treasure chest.
/// </summary>
public class ChestInput
{
    public ulong ChestId { get; set; }
}

/// <summary>
/// Equip item from backpack to equipment slot.
/// </summary>
public class EquipItemRequest
{
    public int SlotIndex { get; set; }  // 0-29 backpack slot
}

/// <summary>
/// Unequip item from equipment slot back to backpack.
/// </summary>
public class UnequipItemRequest
{
    public string Slot { get; set; } = "";  // "weapon", "offhand", "helm", "chest", etc.
}

/// <summary>
/// Use consumable item.
/// </summary>
public class UseItemRequest
{
    public int SlotIndex { get; set; }  // 0-29 backpack slot
}

/// <summary>
/// Send chat message.
/// </summary>
public class ChatSendRequest
{
    public string Message { get; set; } = "";
}

/// <summary>
/// Use portal to return to world.
/// </summary>
public class PortalUseRequest
{
    public int PortalId { get; set; }
}

/// <summary>
/// Open a loot chest and view its contents.
/// </summary>
public class LootChestOpenRequest
{
    public int ChestId { get; set; }
}

/// <summary>
/// Take an item from a loot chest.
/// </summary>
public class LootChestTakeItemRequest
{
    public int ChestId { get; set; }
    public int SlotIndex { get; set; }
    public int TargetSlotIndex { get; set; }
}

/// <summary>
/// Take all items from a loot chest.
/// </summary>
public class LootChestTakeAllRequest
{
    public int ChestId { get; set; }
}

/// <summary>
/// Close a loot chest.
/// </summary>
public class LootChestCloseRequest
{
    public int ChestId { get; set; }
}

#endregion

#region Instance Payloads

/// <summary>
/// Request to create a new dungeon.
/// </summary>
public class DungeonCreateRequest
{
    /// <summary>
    /// BracketMin is read alongside this; the bracket width of 10 is fixed server-side.
    /// </summary>
    public int Tier { get; set; }
    /// <summary>
    /// Minimum level of the bracket (e.g., 1 for Lv.1-10, 11 for Lv.11-20, etc.)
    /// Each bracket is 10 levels wide; server calculates maxLevel from this.
    /// </summary>
    public int BracketMin { get; set; }
}

/// <summary>
/// Request to join an existing dungeon.
/// </summary>
public class DungeonJoinRequest
{
    public string DungeonId { get; set; } = "";
}

/// <summary>
/// Crafting attempt request.
/// </summary>
public class CraftingAttemptRequest
{
    /// <summary>
    /// Wire names are pinned to PascalCase here whatever naming policy the serializer uses. The
    /// ingredient fields below are camelCase instead.
    /// </summary>
    [JsonPropertyName("RecipeId")]
    public int RecipeId { get; set; }
    
    [JsonPropertyName("Ingredients")]
    public List<CraftingIngredientInput> Ingredients { get; set; }
    
    [JsonPropertyName("Discover")]
    public bool Discover { get; set; }
    
    [JsonPropertyName("SkillType")]
    public int? SkillType { get; set; }
}

public class CraftingIngredientInput
{
    [JsonPropertyName("itemDefinitionId")]
    public int ItemDefinitionId { get; set; }
    
    [JsonPropertyName("quantity")]
    public int Quantity { get; set; }
}

/// <summary>
/// Request to deposit item from inventory to stash.
/// </summary>
public class StashDepositRequest
{
    [JsonPropertyName("inventorySlot")]
    public int InventorySlot { get; set; }
    
    [JsonPropertyName("quantity")]
    public int Quantity { get; set; } = 1;
    
    [JsonPropertyName("targetSlot")]
    public int TargetSlot { get; set; } = -1;  // -1 = auto
}

/// <summary>
/// Request to withdraw item from stash to inventory.
/// </summary>
public class StashWithdrawRequest
{
    [JsonPropertyName("stashSlot")]
    public int StashSlot { get; set; }
    
    [JsonPropertyName("quantity")]
    public int Quantity { get; set; } = 1;
}

#endregion
