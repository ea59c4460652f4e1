/*
 * Records one mob placement in a layout, with its room index and whether it is still alive.
 */
namespace Server.Game.Dungeon;
public class DungeonMobSpawn { public int Id { get; set; } public int X { get; set; } public int Y { get; set; } public DungeonMobSpawnType MobType { get; set; } public int RoomIndex { get; set; } public bool IsAlive { get; set; } = true; }
