/*
 * Mutable state of one chest: its id, position, chest type and opened flag.
 */
namespace Server.Game.Dungeon;

public class ChestInstance
{
    public int Id { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public DungeonChestType Type { get; set; }
    public bool IsOpened { get; set; }
}
