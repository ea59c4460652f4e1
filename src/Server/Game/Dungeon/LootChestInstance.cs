namespace Server.Game.Dungeon;

/// <summary>
/// Represents a spawned chest instance in the world.
/// </summary>
public class LootChestInstance
{
    public int Id { get; set; }
    public ulong DatabaseId { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public ulong OwnerCharacterId { get; set; }
    
    /// <summary>
    /// Empty only with no items and exactly zero gold; whether the chest is open plays no part.
    /// </summary>
    public bool IsEmpty => Items.Count == 0 && Gold == 0;
    
    public long Gold { get; set; }
    public List<LootChestItem> Items { get; set; } = new();
    public bool IsOpen { get; set; }
}

/// <summary>
/// Represents an item inside a loot chest.
/// </summary>
public class LootChestItem
{
    public int SlotIndex { get; set; }
    public int ItemDefinitionId { get; set; }
    public int Quantity { get; set; }
}

/// <summary>
/// Represents a single drop from a loot table roll.
/// </summary>
public class LootDrop
{
    public int ItemDefinitionId { get; set; }
    public int Quantity { get; set; }
    /// <summary>
    /// Can be null, so read the item data only after a check.
    /// </summary>
    public DataServer.Data.Entities.DungeonItemDefinition? Item { get; set; }
}
