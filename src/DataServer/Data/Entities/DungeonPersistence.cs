/*
 * Stores a saved dungeon instance keyed by Guid: tier, seed, level bracket, creator, timestamps
 * and clear flags. Mob, chest and loot-chest state are kept as raw JSON strings. PersistedMobState
 * and PersistedChestState are plain classes without table attributes.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DataServer.Data.Entities;

[Table("dungeon_instances")]
public class DungeonPersistence
{
    [Key]
    public Guid Id { get; set; }

    public int Tier { get; set; }
    public int Seed { get; set; }

    public int LevelBracketMin { get; set; }
    public int LevelBracketMax { get; set; }

    public ulong CreatorCharacterId { get; set; }

    public string CreatorName { get; set; } = "";

    public int CreatorLevel { get; set; }

    public DateTime CreatedAt { get; set; }
    public DateTime LastActivity { get; set; }
    public DateTime? PersistedAt { get; set; }

    public bool BossKilled { get; set; } = false;
    public bool IsCleared { get; set; } = false;

    /// <summary>
    /// The column type is json in the database, but the property stays a raw string with no
    /// conversion.
    /// </summary>
    [Column(TypeName = "json")]
    public string? MobStateJson { get; set; }

    [Column(TypeName = "json")]
    public string? ChestStateJson { get; set; }

    /// <summary>
    /// JSON mapping chest entity IDs to their specific loot table IDs.
    /// Keys are entity ID strings (e.g. "1", "2"), values are LootTable IDs.
    /// </summary>
    [Column(TypeName = "json")]
    public string? LootChestStateJson { get; set; }

    /// <summary>
    /// The null! initializer only silences nullable warnings; the value stays null until it is
    /// loaded or assigned through CreatorCharacterId.
    /// </summary>
    [ForeignKey(nameof(CreatorCharacterId))]
    public virtual DungeonCharacter Creator { get; set; } = null!;
}

public class PersistedMobState
{
    public int Id { get; set; }
    public int DefinitionId { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public int Health { get; set; }
    public bool IsAlive { get; set; }
}

public class PersistedChestState
{
    public int Id { get; set; }
    public bool IsOpened { get; set; }
}
