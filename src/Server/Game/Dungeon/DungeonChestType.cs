/*
 * Chest kinds with explicit values 0 to 7, so reordering members keeps each number.
 */
namespace Server.Game.Dungeon;

public enum DungeonChestType
{
    Iron = 0,
    Bronze = 1,
    Silver = 2,
    Gold = 3,
    Red = 4,
    Normal = 5,
    Common = 6,
    Boss = 7,
}
