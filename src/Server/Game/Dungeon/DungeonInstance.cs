using DataServer.Data.Enums;

namespace Server.Game.Dungeon;

/// <summary>
/// Represents a single dungeon instance.
/// Each instance has its own simulation and players.
/// Organized by level brackets (1-10, 11-20, 21-30, ...) to ensure fair matchmaking.
/// </summary>
public class DungeonInstance
{
    public Guid Id { get; set; }
    public int Tier { get; set; }
    public int Seed { get; set; }

    // Level bracket - e.g., bracket 1 = Lv.1-10, bracket 2 = Lv.11-20
    // Set to allow 1-10, 11-20, 21-30, etc. brackets
    public int LevelBracketMin { get; set; }
    /// <summary>
    /// This bound is inclusive, as IsLevelInBracket accepts both ends.
    /// </summary>
    public int LevelBracketMax { get; set; }

    /// <summary>
    /// This stays null until it is assigned after construction.
    /// </summary>
    public DungeonSimulation Simulation { get; set; } = null!;
    /// <summary>
    /// It must stay UTC, because the join window is compared against DateTime.UtcNow.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Calculate join window end time. Players can join within 5 minutes of creation.
    /// </summary>
    public DateTime JoinWindowEnd => CreatedAt.AddMinutes(5);

    /// <summary>
    /// Whether the join window is still open.
    /// </summary>
    public bool IsJoinWindowOpen => DateTime.UtcNow < JoinWindowEnd;
    public bool ClearedHandled { get; set; } = false;
    public string CreatorName { get; set; } = "";
    public int CreatorLevel { get; set; }
    public ulong CreatorCharacterId { get; set; }
    public DateTime LastPlayerActivity { get; set; } = DateTime.UtcNow;
    public bool IsPersisted { get; set; } = false;

    /// <summary>
    /// Whether the given level lies within this instance's bracket.
    /// </summary>
    public bool IsLevelInBracket(int playerLevel)
    {
        return playerLevel >= LevelBracketMin && playerLevel <= LevelBracketMax;
    }

    /// <summary>
    /// Calculate bracket from level: Lv.1-10 = bracket 1, Lv.11-20 = bracket 2, etc.
    /// </summary>
    public static (int min, int max) GetLevelBracket(int level)
    {
        // Integer division groups levels in tens. Level 10 gives 9/10 = 0, so 1-10; level 11 gives
        // 10/10 = 1, so 11-20. Level 0 also lands in 1-10, because division truncates toward zero.
        var bracket = (level - 1) / 10;  // 0-9 = bracket 1, 10-19 = bracket 2, etc.
        var min = bracket * 10 + 1;
        var max = min + 9;
        return (min, max);
    }

    /// <summary>
    /// Bracket number derived from the bracket's minimum level.
    /// </summary>
    public int BracketNumber => (LevelBracketMin - 1) / 10 + 1;  // 1 = Lv.1-10, 2 = Lv.11-20, etc.
    public bool BossKilled { get; set; } = false;

    /// <summary>
    /// Layout V2 (tilemap-based dungeon with modular room templates).
    /// Stored on instance to ensure all players in this instance see the same layout.
    /// </summary>
    public DungeonLayoutV2? LayoutV2 { get; set; }
}
