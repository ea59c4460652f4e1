/*
 * Holds a generated dungeon grid with its rooms, mob and chest spawn lists and spawn and exit
 * points, and converts the grid to and from text. Tiles is indexed [x, y], and 0 means wall.
 * IsWalkable checks bounds first and uses the Walkable grid when it is set. SerializeTiles writes
 * one text row per y, which DeserializeTiles reads back, also resetting Width and Height. ToJson
 * puts that row text into one JSON object along with the spawn point, rooms, mobs and chests.
 */
using System.Text.Json;

namespace Server.Game.Dungeon;

/// <summary>
/// Represents a procedurally generated dungeon layout.
/// </summary>
public class DungeonLayout
{
    public int Seed { get; set; }
    public int Tier { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public int TileSize { get; set; }
    
    // Grid representation (0 = wall, 1 = floor)
    public int[,] Tiles { get; set; } = new int[0, 0];
    
    // Layout components
    public List<DungeonRoom> Rooms { get; set; } = new();
    public List<DungeonMobSpawn> MobSpawns { get; set; } = new();
    public List<DungeonChestSpawn> ChestSpawns { get; set; } = new();
    
    // Walkable grid for movement validation
    // If null, deduced from Tiles
    public bool[,]? Walkable { get; set; }
    
    // Special points
    public DungeonPoint SpawnPoint { get; set; }
    public DungeonPoint? ExitPosition { get; set; }
    
    // Stats
    public int TotalMobs { get; set; }
    public int TotalChests { get; set; }

    public bool IsWalkable(int x, int y)
    {
        // Coordinates outside the grid count as not walkable, so callers never index past the
        // array.
        if (x < 0 || x >= Width || y < 0 || y >= Height) return false;
        // Use Walkable grid if available, otherwise derive from Tiles
        return Walkable?[x, y] ?? (Tiles[x, y] != 0);
    }

    public string SerializeTiles()
    {
        var rows = new List<string>();
        for (int y = 0; y < Height; y++)
        {
            var rowChars = new char[Width];
            for (int x = 0; x < Width; x++)
            {
                // Only value 1 becomes '.'; every other value, nonzero ones included, is written
                // as '#'.
                rowChars[x] = Tiles[x, y] == 1 ? '.' : '#';
            }
            rows.Add(new string(rowChars));
        }
        return string.Join("\n", rows);
    }

    /// <summary>
    /// Scans row by row and writes value,count runs separated by ';'; a row of 0,0,1 gives
    /// "0,2;1,1".
    /// </summary>
    public string SerializeTilesRLE()
    {
        var sb = new System.Text.StringBuilder();
        // Reading Tiles[0, 0] as the first run value needs a grid of at least one cell.
        int lastVal = Tiles[0, 0];
        int run = 0;
        for (int y = 0; y < Height; y++)
        {
            for (int x = 0; x < Width; x++)
            {
                int v = Tiles[x, y];
                if (v == lastVal) { run++; }
                else
                {
                    sb.Append(lastVal).Append(',').Append(run).Append(';');
                    lastVal = v; run = 1;
                }
            }
        }
        // The last run has no trailing ';'.
        sb.Append(lastVal).Append(',').Append(run);
        return sb.ToString();
    }

    // Reconstruct Tiles from string rows
    public void DeserializeTiles(string data)
    {
        var rows = data.Split('\n');
        Height = rows.Length;
        // Width comes from the first row; a shorter later row leaves its remaining cells 0 (wall),
        // and a longer one is cut off.
        Width = rows.Length > 0 ? rows[0].Length : 0;
        Tiles = new int[Width, Height];
        for (int y = 0; y < Height; y++)
        {
            for (int x = 0; x < Width && x < rows[y].Length; x++)
            {
                Tiles[x, y] = rows[y][x] == '.' ? 1 : 0;
            }
        }
    }

    public string ToJson()
    {
        return JsonSerializer.Serialize(new
        {
            seed = Seed,
            tier = Tier,
            width = Width,
            height = Height,
            tileSize = TileSize,
            tiles = SerializeTiles(),
            spawn = new { x = SpawnPoint.X, y = SpawnPoint.Y },
            rooms = Rooms.Select(r => new { x = r.X, y = r.Y, w = r.Width, h = r.Height, type = r.Type.ToString() }),
            mobs = MobSpawns.Select(m => new { id = m.Id, x = m.X, y = m.Y, type = m.MobType.ToString(), roomIndex = m.RoomIndex }),
            chests = ChestSpawns.Select(c => new { id = c.Id, x = c.X, y = c.Y, type = c.ChestType.ToString(), roomIndex = c.RoomIndex })
        });
    }
}
