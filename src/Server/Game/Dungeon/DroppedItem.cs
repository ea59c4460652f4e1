/*
 * Mutable state of one dropped stack: its id, item definition id, quantity, position and drop
 * tick.
 */
namespace Server.Game.Dungeon;

public class DroppedItem
{
    public int Id { get; set; }
    public int ItemDefinitionId { get; set; }
    public int Quantity { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public long DroppedAtTick { get; set; }
}
