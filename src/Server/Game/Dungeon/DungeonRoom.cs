/*
 * A rectangular room on the grid, with a center and an overlap test.
 */
namespace Server.Game.Dungeon;
/// <summary>
/// Take room A at X 0 with width 5 and room B at X 6. With padding 0, the test 5 &gt; 6 fails, so
/// they do not overlap. With padding 1, the test 6 &gt; 5 holds, so they overlap (Y is checked the
/// same way).
/// </summary>
public class DungeonRoom { public int X { get; set; } public int Y { get; set; } public int Width { get; set; } public int Height { get; set; } public DungeonRoomType Type { get; set; } = DungeonRoomType.Combat; public int CenterX => X + Width / 2; public int CenterY => Y + Height / 2; public DungeonRoom() { } public DungeonRoom(int x, int y, int width, int height) { X = x; Y = y; Width = width; Height = height; } public bool Intersects(DungeonRoom other, int padding = 0) { return X - padding < other.X + other.Width + padding && X + Width + padding > other.X - padding && Y - padding < other.Y + other.Height + padding && Y + Height + padding > other.Y - padding; } }
