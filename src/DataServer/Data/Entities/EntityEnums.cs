/*
 * Enumerations used by the data entities: tile, socket, room, asset and object kinds, plus smaller
 * sets that have one member or none. Members without explicit numbers count up from 0 in the order
 * written.
 */
namespace DataServer.Data.Entities;

public enum CraftingSkillType { Smithing, Jewelry, Fletching, Alchemy, Academic }

/// <summary>Decor types sit at 30 and above; the tile editor's scripts test those numbers.</summary>
public enum TileType
{
    /// <summary>
    /// Each member has an explicit number, so adding a member anywhere leaves the existing values
    /// unchanged.
    /// </summary>
    Floor = 0,
    Wall = 1,
    Door = 2,
    Water = 3,
    Lava = 4,
    Spawn = 5,
    Walkable = 6,
    FloorDecor = 30,
    WallDecor = 31,
}

public enum SocketType
{
    None = 0,
    Closed = 1,
    Open = 2,
    Custom = 3,
    /// <summary>
    /// CUSTOM has the same value as Custom, so parsing either name gives 3, and turning 3 back into
    /// text may produce either name.
    /// </summary>
    CUSTOM = Custom,
}

public enum RoomType { Normal, Entrance, Exit, Boss, Treasure, Hallway, Secret, Shop }

public enum ClientAssetType { Texture, Scene, Script }

public enum TileTemplateCategory { Floor, Wall, Door }

public enum ObjectTemplateType { Decoration, Furniture, Light, Container, Trap, Hazard }

public enum ObjectPlacement { Floor }

public enum ObjectInteractionType { None }

public enum DungeonObjectType { Decoration }

public enum DungeonStatus { Active }

public enum VisitOutcome { InProgress }

public enum LootSourceType { }

public enum SpellType { }
