namespace Server.Game.Dungeon;

public enum DungeonPhase { Active, Exploring, LobbyOpen, Cleared }

public enum DungeonRoomType { Entrance, Combat, Treasure, Boss }

public enum DungeonMobSpawnType { Common, Normal, Elite, Boss }

public enum PortalType { Exit }

public enum PlayerState { InHub, InDungeon }

public enum MobState { Idle, Chasing, Attacking, Kiting, Fleeing, Returning, Healing, Summoning, Damaged, Dead }

public enum EntityType { Mob, Player }

public enum TileKind { Unknown, Void, Floor, Wall, Door, Decorative }

/// <summary>A door or opening on a room's edge where a corridor may attach.</summary>
public class ConnectionPoint
{
    public int X { get; set; }
    public int Y { get; set; }
    public string Direction { get; set; } = "";
    public int Width { get; set; } = 1;
}

/// <summary>One tile of a room template: which tile definition sits where, on which layer.</summary>
public class TilePlacement
{
    public int TileDefinitionId { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public int Layer { get; set; }
    public int Rotation { get; set; }
    public bool FlipX { get; set; }
    public bool FlipY { get; set; }
}
