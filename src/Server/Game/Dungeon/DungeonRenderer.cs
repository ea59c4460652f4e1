using System;
using System.Numerics;
using Server.Game.Dungeon;

namespace Server.Game.Dungeon
{
    /// <summary>
    /// Represents an object placed in a dungeon, such as a trap or interactable item, with its position and type information.
    /// </summary>
    /// <remarks>The <see cref="PlacedObject"/> class contains information about objects placed within a dungeon,
    /// including their grid coordinates, type, and behavior. It is typically used to manage and interact with objects
    /// dynamically within a dungeon  environment, such as handling traps, treasures, or other interactive
    /// elements.</remarks>
    public class PlacedObject
    {
        // Grid position
        public int X { get; set; }
        public int Y { get; set; }

        // Object type info
        public int ObjectTemplateId { get; set; }
        /// <summary>
        /// Sheet and frame together select the sprite; the tile placement classes call the sheet
        /// field SheetId.
        /// </summary>
        public int SpriteSheetId { get; set; }
        public int FrameIndex { get; set; }
        /// <summary>
        /// Name and Type start as empty strings, so a new object never holds null here unless a
        /// caller assigns it.
        /// </summary>
        public string Name { get; set; } = "";
        public string Type { get; set; } = "";

        // Behavior
        public bool BlocksMovement { get; set; }
        public bool IsInteractable { get; set; }
        public bool IsTrap { get; set; }
        public int TrapDamage { get; set; }
        /// <summary>
        /// Null when no loot table is assigned; zero is a distinct id, not "none".
        /// </summary>
        public int? LootTableId { get; set; }
    }

}



namespace Server.Game.Dungeon
{
    /// <summary>
    /// Represents the placement of a single tile on a room grid.
    /// </summary>
    public class RoomTilePlacement
    {
        public int X { get; set; }           // Grid X
        public int Y { get; set; }           // Grid Y
        public int SheetId { get; set; }     // Sprite sheet ID
        public int FrameIndex { get; set; }  // Frame index in the sprite sheet
    }

    /// <summary>
    /// Represents the placement of a tile on a dungeon room template.
    /// </summary>
    public class TemplateTilePlacement
    {
        /// <summary>
        /// RoomTilePlacement has no counterpart to this field.
        /// </summary>
        public int? TileDefId { get; set; }  // optional, maps to tile_definition
        public int X { get; set; }           // tile X position on template grid
        public int Y { get; set; }           // tile Y position on template grid
        public int SheetId { get; set; }     // sprite sheet id
        public int FrameIndex { get; set; }  // frame index in the sprite sheet
    }

}
