/*
 * Adds template data, optional spawn and exit cells, doorways and mob spawns to a room.
 * GetConnectionPoint returns room-local cells, and GetConnectionWorldPos adds the room's origin to
 * turn them into layout coordinates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataServer.Data.Entities;
namespace Server.Game.Dungeon;
public class DungeonRoomV2 : DungeonRoom
{
    public int? TemplateId { get; set; }
    public string? TemplateName { get; set; }
    public HashSet<string> TemplateTags { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public int? PlayerSpawnX { get; set; }
    public int? PlayerSpawnY { get; set; }
    public int? ExitX { get; set; }
    public int? ExitY { get; set; }
    /// <summary>
    /// new hides the base Type, so code that reads the room through a DungeonRoom reference sees
    /// the base DungeonRoomType, not this RoomType.
    /// </summary>
    public new RoomType Type { get; set; } = RoomType.Normal;
    public List<ConnectionPoint> ConnectionPoints { get; set; } = new();
    public List<RoomMobSpawn> MobSpawns { get; set; } = new();
    public DungeonRoomV2(int x, int y, int width, int height) : base(x, y, width, height) { }
    public ConnectionPoint? GetConnectionPoint(string direction)
    {
        var declared = ConnectionPoints.FirstOrDefault(c => c.Direction.Equals(direction, StringComparison.OrdinalIgnoreCase));
        // A declared point wins. Otherwise a width-3 midpoint is made on the named edge: east in a
        // 10x6 room gives (9, 3). An unknown direction falls back to the first declared point, or
        // null if none is declared.
        return declared ?? direction.ToLower() switch { "north" => new ConnectionPoint { X = Width / 2, Y = 0, Direction = "north", Width = 3 }, "south" => new ConnectionPoint { X = Width / 2, Y = Height - 1, Direction = "south", Width = 3 }, "east" => new ConnectionPoint { X = Width - 1, Y = Height / 2, Direction = "east", Width = 3 }, "west" => new ConnectionPoint { X = 0, Y = Height / 2, Direction = "west", Width = 3 }, _ => ConnectionPoints.FirstOrDefault() };
    }
    public (int x, int y) GetConnectionWorldPos(ConnectionPoint cp) => (X + cp.X, Y + cp.Y);
}
public class RoomMobSpawn { public int X { get; set; } public int Y { get; set; } public string Type { get; set; } = "normal"; public int Count { get; set; } = 1; }
