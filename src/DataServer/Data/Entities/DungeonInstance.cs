using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DataServer.Data.Entities;

/// <summary>
/// Represents a dungeon instance for lobby-based gameplay.
/// Each player creates their own dungeon (private lobby).
/// </summary>
[Table("dungeon_instances")]
public class DungeonInstance
{
    /// <summary>
    /// Generated when the object is built, so the Id is known before saving and can be put in
    /// DungeonVisit.DungeonId and DeathChest.DungeonInstanceId.
    /// </summary>
    [Key]
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Tier/difficulty level (1-20)</summary>
    public int Tier { get; set; } = 1;

    /// <summary>Current status</summary>
    public DungeonStatus Status { get; set; } = DungeonStatus.Active;

    /// <summary>Seed used for generation (for reproducibility)</summary>
    public int Seed { get; set; }

    /// <summary>When this dungeon was created</summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>When this dungeon was completed</summary>
    public DateTime? CompletedAt { get; set; }

    /// <summary>Generated layout data (JSON) - rooms, corridors, etc.</summary>
    [MaxLength(65536)]
    public string LayoutJson { get; set; } = "{}";

    // Statistics (synced from MobSim)
    public int TotalRooms { get; set; }
    /// <summary>
    /// Each count pairs with a total: TotalRooms 12 with ClearedRooms 5 leaves 7 rooms. The same
    /// reading applies to mobs and chests.
    /// </summary>
    public int ClearedRooms { get; set; }
    public int TotalMobs { get; set; }
    public int RemainingMobs { get; set; }
    public int TotalChests { get; set; }
    public int OpenedChests { get; set; }

    // Navigation properties
    public virtual ICollection<DungeonVisit> Visits { get; set; } = new List<DungeonVisit>();
}

/// <summary>
/// Tracks character visits to dungeons for statistics.
/// </summary>
[Table("dungeon_visits")]
public class DungeonVisit
{
    /// <summary>
    /// One row per entry into a dungeon. A character re-entering the same dungeon gets another row.
    /// </summary>
    [Key]
    public ulong Id { get; set; }

    /// <summary>
    /// DungeonId holds DungeonInstance.Id and pairs by name with the Dungeon navigation.
    /// </summary>
    public Guid DungeonId { get; set; }
    public ulong CharacterId { get; set; }

    /// <summary>When the character entered</summary>
    public DateTime EnteredAt { get; set; } = DateTime.UtcNow;

    /// <summary>When the character left (null if still in dungeon)</summary>
    public DateTime? LeftAt { get; set; }

    /// <summary>Outcome of the visit</summary>
    public VisitOutcome Outcome { get; set; } = VisitOutcome.InProgress;

    /// <summary>Number of mobs killed during this visit</summary>
    public int MobsKilled { get; set; }

    /// <summary>Number of chests opened during this visit</summary>
    public int ChestsOpened { get; set; }

    /// <summary>Number of players killed during this visit</summary>
    public int PlayersKilled { get; set; }

    // Navigation properties
    public virtual DungeonInstance? Dungeon { get; set; }
}
