/*
 * Builds a throwaway dungeon grid preview for the admin pages and saves nothing. A POST clamps the
 * form inputs and seeds a Random, drawing a seed when none is given so the run can be repeated. It
 * may load a palette whose room counts, room sizes and decoration density override the form
 * defaults. GenerateSimpleDungeon then fills the grid with walls, places spaced rectangular rooms,
 * carves them and L-shaped corridors from each room to the next in placement order, and stamps
 * spawn, exit, mob, chest and decoration cells. The nested classes carry the result to the view,
 * and CellInfo maps each cell type to a CSS class and an icon.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using DataServer.Data.Entities;

namespace Server.Services.Admin.Pages.DungeonBuilder;

public class TestGenModel : AdminPageModel
{
    private readonly DataServer.Data.GameDbContext _db;

    public List<DungeonPalette> Palettes { get; set; } = new();
    
    /// <summary>
    /// Null means no palette, so generation uses the form's room counts and the built-in room sizes
    /// and density.
    /// </summary>
    public int? SelectedPaletteId { get; set; }
    public int Tier { get; set; } = 1;
    /// <summary>
    /// Null means a seed is drawn at post time; the seed actually used is reported back on
    /// GeneratedDungeon.Seed.
    /// </summary>
    public int? Seed { get; set; }
    
    // Level size
    public int Width { get; set; } = 80;
    public int Height { get; set; } = 80;
    
    // Room settings
    public int MinRooms { get; set; } = 5;
    public int MaxRooms { get; set; } = 12;
    
    // Generated dungeon data
    public GeneratedDungeonPreview? GeneratedDungeon { get; set; }
    
    public string? Message { get; set; }
    public bool IsError { get; set; }

    public TestGenModel(DataServer.Data.GameDbContext db)
    {
        _db = db;
    }

    public async Task OnGetAsync()
    {
        await LoadPalettes();
    }

    public async Task<IActionResult> OnPostAsync(int? paletteId, int tier, int? seed, int width, int height, int minRooms, int maxRooms)
    {
        // Palettes are reloaded before anything else so the dropdown is filled even when
        // generation fails.
        await LoadPalettes();
        
        SelectedPaletteId = paletteId;
        Tier = tier;
        Seed = seed;
        // Grid sides are held to 20..200, so 250 becomes 200 and 10 becomes 20.
        Width = Math.Clamp(width, 20, 200);
        Height = Math.Clamp(height, 20, 200);
        MinRooms = Math.Max(1, minRooms);
        // MaxRooms never falls below MinRooms: min 8 with max 3 gives 8..8, and a min of 0 or less
        // becomes 1.
        MaxRooms = Math.Max(MinRooms, maxRooms);
        
        try
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            
            // Every later random choice comes from this one rng in a fixed order, so the same seed
            // with the same inputs and palette gives the same layout.
            var actualSeed = seed ?? Random.Shared.Next();
            var rng = new Random(actualSeed);
            
            // Load palette if selected
            DungeonPalette? palette = null;
            // FindAsync yields null for an unknown id, and generation then falls back to the form
            // values as if no palette were chosen.
            if (paletteId != null)
            {
                palette = await _db.DungeonPalettes.FindAsync(paletteId.Value);
            }
            
            // Generate a simple test dungeon
            var dungeon = GenerateSimpleDungeon(rng, palette);
            
            // The measured time covers the palette lookup as well as generation, because the
            // stopwatch started before FindAsync.
            sw.Stop();
            
            dungeon.Seed = actualSeed;
            dungeon.GenerationTimeMs = sw.ElapsedMilliseconds;
            GeneratedDungeon = dungeon;
            
            Message = $"Dungeon generated successfully in {sw.ElapsedMilliseconds}ms!";
        }
        catch (Exception ex)
        {
            // Any exception from the lookup or generation is turned into an on-page error message,
            // not an error response.
            IsError = true;
            Message = "Generation failed: " + ex.Message;
        }
        
        return Page();
    }
    
    /// <summary>
    /// Cells is indexed [x, y] with x across Width. Each step relies on the earlier ones: rooms
    /// must be placed before they are typed and carved, and carving must finish before markers are
    /// stamped, since those only land on Floor.
    /// </summary>
    private GeneratedDungeonPreview GenerateSimpleDungeon(Random rng, DungeonPalette? palette)
    {
        var dungeon = new GeneratedDungeonPreview
        {
            Width = Width,
            Height = Height,
            Cells = new CellInfo[Width, Height]
        };
        
        // Initialize all cells as wall
        for (int y = 0; y < Height; y++)
            for (int x = 0; x < Width; x++)
                dungeon.Cells[x, y] = new CellInfo { Type = CellType.Wall };
        
        // Get room counts from palette or defaults
        var minRooms = palette?.MinRooms ?? MinRooms;
        var maxRooms = palette?.MaxRooms ?? MaxRooms;
        // The upper bound is exclusive, hence the +1: min 5 and max 12 gives 5 to 12 rooms.
        var roomCount = rng.Next(minRooms, maxRooms + 1);
        
        var minRoomWidth = palette?.MinRoomWidth ?? 6;
        var maxRoomWidth = palette?.MaxRoomWidth ?? 15;
        var minRoomHeight = palette?.MinRoomHeight ?? 6;
        var maxRoomHeight = palette?.MaxRoomHeight ?? 15;
        
        // Generate rooms
        var rooms = new List<RoomInfo>();
        int attempts = 0;
        // Placement tries are capped at 50 per requested room (12 rooms allow 600), so a crowded
        // grid ends with fewer rooms than asked for rather than looping on.
        int maxAttempts = roomCount * 50;
        
        while (rooms.Count < roomCount && attempts < maxAttempts)
        {
            attempts++;
            
            var roomWidth = rng.Next(minRoomWidth, maxRoomWidth + 1);
            var roomHeight = rng.Next(minRoomHeight, maxRoomHeight + 1);
            // x runs from 2 to Width - roomWidth - 3, so the room's last column is at most Width -
            // 4. With Width 80 and roomWidth 15, x is 2..62 and the room ends by column 76.
            var x = rng.Next(2, Width - roomWidth - 2);
            var y = rng.Next(2, Height - roomHeight - 2);
            
            var newRoom = new RoomInfo
            {
                X = x,
                Y = y,
                Width = roomWidth,
                Height = roomHeight
            };
            
            // Check overlap
            bool overlaps = false;
            foreach (var room in rooms)
            {
                // A room too close to any earlier room is dropped, and the loop simply tries again
                // until the attempt cap.
                if (RoomsOverlap(newRoom, room, padding: 3))
                {
                    overlaps = true;
                    break;
                }
            }
            
            if (!overlaps)
            {
                rooms.Add(newRoom);
            }
        }
        
        // Assign room types
        if (rooms.Count > 0)
        {
            // The first placed room is the entrance and the last is the exit; with a single room
            // there is only an entrance.
            rooms[0].Type = "Entrance";
            if (rooms.Count > 1)
                rooms[rooms.Count - 1].Type = "Exit";
            
            // "Normal" is listed three times to weight the draw: 3 in 5 normal, 1 in 5 treasure, 1
            // in 5 boss. Only rooms between the entrance and exit are drawn.
            var roomTypes = new[] { "Normal", "Normal", "Normal", "Treasure", "Boss" };
            for (int i = 1; i < rooms.Count - 1; i++)
            {
                rooms[i].Type = roomTypes[rng.Next(roomTypes.Length)];
            }
        }
        
        // Carve rooms into dungeon
        foreach (var room in rooms)
        {
            for (int y = room.Y; y < room.Y + room.Height; y++)
            {
                for (int x = room.X; x < room.X + room.Width; x++)
                {
                    dungeon.Cells[x, y] = new CellInfo { Type = CellType.Floor };
                }
            }
        }
        
        // Create corridors between consecutive rooms
        for (int i = 0; i < rooms.Count - 1; i++)
        {
            var room1 = rooms[i];
            var room2 = rooms[i + 1];
            
            var x1 = room1.X + room1.Width / 2;
            var y1 = room1.Y + room1.Height / 2;
            var x2 = room2.X + room2.Width / 2;
            var y2 = room2.Y + room2.Height / 2;
            
            // L-shaped corridor
            if (rng.Next(2) == 0)
            {
                CarveHorizontalCorridor(dungeon, x1, x2, y1);
                CarveVerticalCorridor(dungeon, y1, y2, x2);
            }
            else
            {
                CarveVerticalCorridor(dungeon, y1, y2, x1);
                CarveHorizontalCorridor(dungeon, x1, x2, y2);
            }
        }
        
        // Add spawn and exit markers on actual cells
        if (rooms.Count > 0)
        {
            var spawnRoom = rooms[0];
            var spawnX = spawnRoom.X + spawnRoom.Width / 2;
            var spawnY = spawnRoom.Y + spawnRoom.Height / 2;
            // Spawn and exit sit at the room centres, which the corridors run through. Corridor
            // carving only turns walls into floor, so these later markers are not disturbed.
            dungeon.Cells[spawnX, spawnY] = new CellInfo { Type = CellType.PlayerSpawn };
            
            if (rooms.Count > 1)
            {
                var exitRoom = rooms[rooms.Count - 1];
                var exitX = exitRoom.X + exitRoom.Width / 2;
                var exitY = exitRoom.Y + exitRoom.Height / 2;
                dungeon.Cells[exitX, exitY] = new CellInfo { Type = CellType.Exit };
            }
            
            // Add mobs in some rooms
            for (int i = 1; i < rooms.Count; i++)
            {
                var room = rooms[i];
                
                bool isBossRoom = room.Type == "Boss";
                int mobCount = isBossRoom ? 1 : rng.Next(1, 4);
                
                for (int m = 0; m < mobCount; m++)
                {
                    // Place mob inside the room (not on edges)
                    var mobX = room.X + rng.Next(1, room.Width - 1);
                    var mobY = room.Y + rng.Next(1, room.Height - 1);
                    
                    if (dungeon.Cells[mobX, mobY].Type == CellType.Floor)
                    {
                        dungeon.Cells[mobX, mobY] = new CellInfo { Type = isBossRoom ? CellType.Boss : CellType.Mob };
                        if (isBossRoom) dungeon.BossCount++; else dungeon.MobCount++;
                    }
                }
                
                // Treasure chests in treasure rooms
                if (room.Type == "Treasure" || rng.Next(3) == 0)
                {
                    var chestX = room.X + rng.Next(1, room.Width - 1);
                    var chestY = room.Y + rng.Next(1, room.Height - 1);
                    
                    if (dungeon.Cells[chestX, chestY].Type == CellType.Floor)
                    {
                        dungeon.Cells[chestX, chestY] = new CellInfo { Type = CellType.Chest };
                        dungeon.ChestCount++;
                    }
                }
            }
        }
        
        // Add decoration objects scattered on floor cells
        var decorationDensity = palette?.DecorationDensity ?? 20;
        
        // Attempts scale with area: 80 × 80 × 20 / 10000 = 12. The loop also stops at 50, and
        // attempts that miss floor are skipped, so ObjectCount can be lower. Positions cover the
        // whole grid interior, corridors included.
        var numDecorations = (Width * Height * decorationDensity) / 10000;
        
        for (int d = 0; d < numDecorations && d < 50; d++)
        {
            var decX = rng.Next(1, Width - 1);
            var decY = rng.Next(1, Height - 1);
            
            if (dungeon.Cells[decX, decY].Type == CellType.Floor)
            {
                dungeon.Cells[decX, decY] = new CellInfo { Type = CellType.Object };
                dungeon.ObjectCount++;
            }
        }
        
        dungeon.Rooms = rooms;
        dungeon.RoomCount = rooms.Count;
        
        return dungeon;
    }
    
    /// <summary>
    /// Both rooms are grown by padding on every side, so with padding 3 two rooms pass only if at
    /// least 6 wall cells separate them on some axis. For b at X 10 and Width 5 (columns 10..14), a
    /// must start at column 21 or later.
    /// </summary>
    private bool RoomsOverlap(RoomInfo a, RoomInfo b, int padding)
    {
        return a.X - padding < b.X + b.Width + padding &&
               a.X + a.Width + padding > b.X - padding &&
               a.Y - padding < b.Y + b.Height + padding &&
               a.Y + a.Height + padding > b.Y - padding;
    }
    
    /// <summary>
    /// Walks the inclusive span between x1 and x2 in either order, skips cells outside the grid,
    /// and turns only Wall cells into Floor.
    /// </summary>
    private void CarveHorizontalCorridor(GeneratedDungeonPreview dungeon, int x1, int x2, int y)
    {
        var minX = Math.Min(x1, x2);
        var maxX = Math.Max(x1, x2);
        for (int x = minX; x <= maxX; x++)
        {
            if (x >= 0 && x < dungeon.Width && y >= 0 && y < dungeon.Height)
            {
                if (dungeon.Cells[x, y].Type == CellType.Wall)
                    dungeon.Cells[x, y] = new CellInfo { Type = CellType.Floor };
            }
        }
    }
    
    /// <summary>
    /// The vertical counterpart of CarveHorizontalCorridor, walking the inclusive span between y1
    /// and y2 at column x.
    /// </summary>
    private void CarveVerticalCorridor(GeneratedDungeonPreview dungeon, int y1, int y2, int x)
    {
        var minY = Math.Min(y1, y2);
        var maxY = Math.Max(y1, y2);
        for (int y = minY; y <= maxY; y++)
        {
            if (x >= 0 && x < dungeon.Width && y >= 0 && y < dungeon.Height)
            {
                if (dungeon.Cells[x, y].Type == CellType.Wall)
                    dungeon.Cells[x, y] = new CellInfo { Type = CellType.Floor };
            }
        }
    }

    private async Task LoadPalettes()
    {
        // Only enabled palettes are offered, sorted by name.
        Palettes = await _db.DungeonPalettes
            .Where(p => p.IsEnabled)
            .OrderBy(p => p.Name)
            .ToListAsync();
    }
    
    // Preview classes
    public class GeneratedDungeonPreview
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public CellInfo[,] Cells { get; set; } = new CellInfo[0, 0];
        public List<RoomInfo> Rooms { get; set; } = new();
        public int RoomCount { get; set; }
        public int MobCount { get; set; }
        public int BossCount { get; set; }
        public int ChestCount { get; set; }
        public int ObjectCount { get; set; }
        public int Seed { get; set; }
        public long GenerationTimeMs { get; set; }
        
        // Template names for display
        public List<string> FloorTemplatesUsed { get; set; } = new();
        public List<string> WallTemplatesUsed { get; set; } = new();
        public List<string> ObjectTemplatesUsed { get; set; } = new();
        public List<string> RoomTemplatesUsed { get; set; } = new();
        
        /// <summary>
        /// Off-grid coordinates get a fresh Wall cell, so callers can probe past the edge without
        /// checking bounds.
        /// </summary>
        public CellInfo GetCell(int x, int y)
        {
            if (x >= 0 && x < Width && y >= 0 && y < Height)
                return Cells[x, y];
            return new CellInfo { Type = CellType.Wall };
        }
    }
    
    public enum CellType
    {
        Wall,
        Floor,
        Door,
        PlayerSpawn,
        Exit,
        Mob,
        Boss,
        Chest,
        Object
    }
    
    public class CellInfo
    {
        public CellType Type { get; set; }
        /// <summary>
        /// Values outside the enum fall back to "wall".
        /// </summary>
        public string CssClass => Type switch
        {
            CellType.Wall => "wall",
            CellType.Floor => "floor",
            CellType.Door => "door",
            CellType.PlayerSpawn => "player",
            CellType.Exit => "exit",
            CellType.Mob => "mob",
            CellType.Boss => "boss",
            CellType.Chest => "chest",
            CellType.Object => "object",
            _ => "wall"
        };
        
        /// <summary>
        /// Wall, Floor and Door cells have no icon and yield an empty string.
        /// </summary>
        public string Icon => Type switch
        {
            CellType.PlayerSpawn => "🧑",
            CellType.Exit => "🌀",
            CellType.Mob => "👾",
            CellType.Boss => "💀",
            CellType.Chest => "📦",
            CellType.Object => "•",
            _ => ""
        };
    }
    
    /// <summary>
    /// X and Y are the room's top-left cell. Type is "Normal" until GenerateSimpleDungeon assigns
    /// one.
    /// </summary>
    public class RoomInfo
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public string Type { get; set; } = "Normal";
    }
}
