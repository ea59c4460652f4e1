/*
 * Builds a random dungeon map from a seed and tier: rooms are placed at random and carved into a
 * tile grid, joined by L-shaped corridors, typed as entrance, boss or treasure, and filled with
 * mob and chest spawns. The static entry point makes a fresh generator object per call, and that
 * object's single Random, seeded once, drives every step in a fixed order. The same seed and tier
 * therefore give the same layout, as long as the number and order of random draws stays unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Server.Game.Dungeon
{
    /// <summary>
    /// Generates dungeon layouts with rooms, corridors, and spawn points.
    /// </summary>
    public static class DungeonGenerator
    {
        /// <summary>
        /// Returns a new layout each call, and equal arguments give an identical layout; a tier
        /// below 1 is treated as 1.
        /// </summary>
        public static DungeonLayout Generate(int seed, int tier)
        {
            var generator = new DungeonGeneratorInstance(seed, tier);
            return generator.Generate();
        }
    }

    /// <summary>
    /// Holds the Random stream for one generation, so each instance should produce a single layout.
    /// </summary>
    internal class DungeonGeneratorInstance
    {
        private readonly Random _rng;
        private readonly int _seed;
        private readonly int _tier;

        // Scale room count with tier
        private int MinRooms => 5 + (_tier * 2);
        /// <summary>
        /// At tier 1 a dungeon targets 7 to 11 rooms on a 60 by 60 grid; each extra tier adds 2 to
        /// 3 rooms and 10 tiles per side.
        /// </summary>
        private int MaxRooms => 8 + (_tier * 3);
        private int MinRoomSize => 5;
        private int MaxRoomSize => 12;
        private int MapWidth => 50 + (_tier * 10); // Larger maps per tier
        private int MapHeight => 50 + (_tier * 10);
        private readonly int _tileSize = 32;
        
        public DungeonGeneratorInstance(int seed, int tier)
        {
            _seed = seed;
            // Clamping here keeps room counts and map size at least at tier 1 values.
            _tier = Math.Max(1, tier);
            _rng = new Random(seed);
        }

        public DungeonLayout Generate()
        {
            var layout = new DungeonLayout
            {
                Seed = _seed,
                Tier = _tier,
                Width = MapWidth,
                Height = MapHeight,
                TileSize = _tileSize,
                Tiles = new int[MapWidth, MapHeight]
            };

            // Generate rooms using random placement
            var numRooms = _rng.Next(MinRooms, MaxRooms + 1);
            // Placement may give up with fewer rooms than numRooms, since each try that overlaps
            // is discarded and tries are capped at 20 per requested room.
            var rooms = new List<DungeonRoom>();

            int attempts = 0;
            int maxAttempts = numRooms * 20;

            while (rooms.Count < numRooms && attempts < maxAttempts)
            {
                attempts++;

                var width = _rng.Next(MinRoomSize, MaxRoomSize + 1);
                var height = _rng.Next(MinRoomSize, MaxRoomSize + 1);
                // Next's upper bound is exclusive, so a 12-wide room on a 60-wide map starts at x
                // from 2 to 45 and ends by column 56, leaving a margin of at least 3 tiles on the
                // far side.
                var x = _rng.Next(2, MapWidth - width - 2);
                var y = _rng.Next(2, MapHeight - height - 2);

                var newRoom = new DungeonRoom(x, y, width, height);

                // Check for overlap with existing rooms (with padding)
                bool overlaps = rooms.Any(r => newRoom.Intersects(r, 2));

                if (!overlaps)
                {
                    rooms.Add(newRoom);
                    CarveRoom(layout.Tiles, newRoom);
                }
            }

            // Connect rooms with corridors
            rooms = rooms.OrderBy(r => r.CenterX + r.CenterY).ToList(); // Sort for predictable connections

            // Joining each room to the next in sorted order links every placed room into one
            // chain.
            for (int i = 0; i < rooms.Count - 1; i++)
            {
                ConnectRooms(layout.Tiles, rooms[i], rooms[i + 1]);
            }

            // Also connect some random rooms for loops
            for (int i = 0; i < rooms.Count / 3; i++)
            {
                // These extra links add loops; an index pair drawn twice just carves the same
                // corridor again, and equal indices are skipped.
                var idx1 = _rng.Next(rooms.Count);
                var idx2 = _rng.Next(rooms.Count);
                if (idx1 != idx2)
                {
                    ConnectRooms(layout.Tiles, rooms[idx1], rooms[idx2]);
                }
            }

            // Assign room types
            AssignRoomTypes(rooms, layout);

            // Set spawn point at first room center
            layout.SpawnPoint = new DungeonPoint(rooms[0].CenterX, rooms[0].CenterY);
            // Set after AssignRoomTypes, which never picks the first room as treasure, so the
            // entrance type is not overwritten.
            rooms[0].Type = DungeonRoomType.Entrance;

            // Generate mob spawns
            GenerateMobSpawns(rooms, layout);
            
            // Generate chest spawns
            GenerateChestSpawns(rooms, layout);

            layout.Rooms = rooms;
            return layout;
        }

        private void CarveRoom(int[,] tiles, DungeonRoom room)
        {
            for (int x = room.X; x < room.X + room.Width; x++)
            {
                for (int y = room.Y; y < room.Y + room.Height; y++)
                {
                    tiles[x, y] = 1; // 1 = floor
                }
            }
        }

        /// <summary>
        /// One random draw picks which leg goes first; the two legs meet at (b.CenterX, a.CenterY)
        /// or (a.CenterX, b.CenterY).
        /// </summary>
        private void ConnectRooms(int[,] tiles, DungeonRoom a, DungeonRoom b)
        {
            var x1 = a.CenterX;
            var y1 = a.CenterY;
            var x2 = b.CenterX;
            var y2 = b.CenterY;

            // L-shaped corridor
            if (_rng.Next(2) == 0)
            {
                CarveHorizontalTunnel(tiles, x1, x2, y1);
                CarveVerticalTunnel(tiles, y1, y2, x2);
            }
            else
            {
                CarveVerticalTunnel(tiles, y1, y2, x1);
                CarveHorizontalTunnel(tiles, x1, x2, y2);
            }
        }

        private void CarveHorizontalTunnel(int[,] tiles, int x1, int x2, int y)
        {
            int minX = Math.Min(x1, x2);
            int maxX = Math.Max(x1, x2);

            for (int x = minX; x <= maxX; x++)
            {
                // Out-of-grid cells are skipped rather than carved, so corridors near the border
                // are clipped instead of throwing.
                if (x >= 0 && x < tiles.GetLength(0) && y >= 0 && y < tiles.GetLength(1))
                {
                    tiles[x, y] = 1;
                    // Make corridors 2 tiles wide
                    if (y + 1 < tiles.GetLength(1)) tiles[x, y + 1] = 1;
                }
            }
        }

        private void CarveVerticalTunnel(int[,] tiles, int y1, int y2, int x)
        {
            int minY = Math.Min(y1, y2);
            int maxY = Math.Max(y1, y2);

            for (int y = minY; y <= maxY; y++)
            {
                if (x >= 0 && x < tiles.GetLength(0) && y >= 0 && y < tiles.GetLength(1))
                {
                    tiles[x, y] = 1;
                    // Make corridors 2 tiles wide
                    if (x + 1 < tiles.GetLength(0)) tiles[x + 1, y] = 1;
                }
            }
        }

        /// <summary>
        /// Only the last room in the sorted list becomes the boss room, and only when there are at
        /// least two rooms.
        /// </summary>
        private void AssignRoomTypes(List<DungeonRoom> rooms, DungeonLayout layout)
        {
            if (rooms.Count == 0) return;

            // Boss room is always the LAST room in sorted order
            if (rooms.Count > 1)
            {
                rooms[rooms.Count - 1].Type = DungeonRoomType.Boss;
            }

            // Pick random treasure rooms among the rooms between entrance and boss
            int treasureCount = Math.Max(1, rooms.Count / 6);
            // Drops the first and last rooms; with one room Take gets a negative count and the
            // list is empty, so no treasure is assigned. Eight rooms give treasureCount 1 chosen
            // among 6 middle rooms, and twelve give 2.
            var remainingRooms = rooms.Skip(1).Take(rooms.Count - 2).ToList();

            for (int i = 0; i < treasureCount && remainingRooms.Count > 0; i++)
            {
                var idx = _rng.Next(remainingRooms.Count);
                remainingRooms[idx].Type = DungeonRoomType.Treasure;
                // Removing the picked room keeps it from being chosen twice.
                remainingRooms.RemoveAt(idx);
            }
        }

        private void GenerateMobSpawns(List<DungeonRoom> rooms, DungeonLayout layout)
        {
            foreach (var room in rooms)
            {
                if (room.Type == DungeonRoomType.Entrance) continue; // No mobs in entrance

                // Combat rooms get 2 to 4 + tier mobs, so 2 to 5 at tier 1; treasure and other
                // non-boss rooms get 1 or 2.
                int mobCount = room.Type switch
                {
                    DungeonRoomType.Boss => 1,
                    DungeonRoomType.Treasure => _rng.Next(1, 3),
                    DungeonRoomType.Combat => _rng.Next(2, 5 + _tier),
                    _ => _rng.Next(1, 3)
                };

                for (int i = 0; i < mobCount; i++)
                {
                    // Random position within room (not on edges)
                    var x = room.X + 1 + _rng.Next(room.Width - 2);
                    // Draws an offset from 0 to Width-3 and shifts it by one, so spawns land
                    // strictly inside the room; the minimum room size of 5 leaves at least 3
                    // interior columns and rows.
                    var y = room.Y + 1 + _rng.Next(room.Height - 2);

                    // Ids start at 1 and rise across all rooms, because the count is read before
                    // each add.
                    var spawn = new DungeonMobSpawn
                    {
                        Id = layout.MobSpawns.Count + 1,
                        X = x,
                        Y = y,
                        MobType = room.Type == DungeonRoomType.Boss 
                            ? DungeonMobSpawnType.Elite 
                            : DungeonMobSpawnType.Normal,
                        RoomIndex = rooms.IndexOf(room)
                    };

                    layout.MobSpawns.Add(spawn);
                }
            }

            // TotalMobs equals the number of spawn entries, with the boss counted as one elite.
            layout.TotalMobs = layout.MobSpawns.Count;
        }
        
        private void GenerateChestSpawns(List<DungeonRoom> rooms, DungeonLayout layout)
        {
            // Runs after mob generation on the same Random, so moving this call or changing a mob
            // draw shifts every chest position for a given seed.
            foreach (var room in rooms)
            {
                // Determine chest count per room type
                int chestCount = room.Type switch
                {
                    DungeonRoomType.Treasure => _rng.Next(2, 4),  // Treasure rooms have more chests
                    DungeonRoomType.Boss => 1,                     // 1 boss chest
                    DungeonRoomType.Combat => _rng.NextDouble() < 0.3 ? 1 : 0, // 30% chance in combat rooms
                    _ => 0  // No chests in other room types (entrance, etc.)
                };
                
                for (int i = 0; i < chestCount; i++)
                {
                    // Random position within room (not on edges)
                    var x = room.X + 1 + _rng.Next(room.Width - 2);
                    var y = room.Y + 1 + _rng.Next(room.Height - 2);
                    
                    // Only the boss room's single chest is of Boss type; treasure and combat
                    // chests are Normal.
                    var chestType = room.Type == DungeonRoomType.Boss 
                        ? DungeonChestType.Boss 
                        : DungeonChestType.Normal;
                    
                    var chest = new DungeonChestSpawn
                    {
                        Id = layout.ChestSpawns.Count + 1,
                        X = x,
                        Y = y,
                        ChestType = chestType,
                        RoomIndex = rooms.IndexOf(room)
                    };
                    
                    layout.ChestSpawns.Add(chest);
                }
            }
            
            // Treasure rooms add 2 or 3 chests and combat rooms add one with 30 percent odds, so
            // the total varies even between layouts with the same room count.
            layout.TotalChests = layout.ChestSpawns.Count;
        }
    }
}
