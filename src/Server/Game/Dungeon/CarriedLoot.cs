namespace Server.Game.Dungeon;

/// <summary>
/// Loot carried by a mob (from killing a player)
/// </summary>
public class CarriedLoot
{
    /// <summary>
    /// Each entry holds what one killed player dropped. MobInstance.HasCarriedLoot is true once any
    /// entry exists.
    /// </summary>
    public ulong VictimCharacterId { get; set; }
    public string VictimName { get; set; } = "";
    public long Gold { get; set; }
    public List<CarriedLootItem> Items { get; set; } = new();
}

public class CarriedLootItem
{
    public int ItemDefinitionId { get; set; }
    public int Quantity { get; set; }
}
