using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DataServer.Data.Entities;

/// <summary>
/// A death chest left by a dead player in a dungeon.
/// Other players or MobSim can loot it. Looting gives gold as solo PK or shared bounty.
/// </summary>
[Table("dungeon_death_chests")]
public class DeathChest
{
    /// <summary>
    /// One row per death. Items live in separate DeathChestItem rows that point back through
    /// DeathChestId.
    /// </summary>
    [Key]
    public ulong Id { get; set; }

    /// <summary>
    /// Holds the DungeonInstance.Id of the run the chest was left in.
    /// </summary>
    public Guid DungeonInstanceId { get; set; }

    /// <summary>Character who died and whose items are stored here</summary>
    public ulong OwnerCharacterId { get; set; }

    /// <summary>Character who killed this chest's owner (set when created, for PK payout tracking)</summary>
    public ulong? VictimCharacterId { get; set; }

    /// <summary>MobSim mob id that killed this chest's owner (when killed by mob, not player)</summary>
    public int? VictimMobDefinitionId { get; set; }

    /// <summary>
    /// Float position inside that dungeon instance, where the chest is drawn and looted.
    /// </summary>
    public float X { get; set; }
    public float Y { get; set; }

    /// <summary>Gold dropped by the owner at death, waiting to be looted</summary>
    public long GoldAmount { get; set; }

    /// <summary>When this chest was fully looted (null = still has items)</summary>
    public DateTime? EmptiedAt { get; set; }

    /// <summary>
    /// Set in UTC when the object is built. IsEmpty and EmptiedAt both record the emptied state, so
    /// update them together.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>True when all items have been taken</summary>
    public bool IsEmpty { get; set; } = false;

    // Items inside this death chest
    public virtual ICollection<DeathChestItem> Items { get; set; } = new List<DeathChestItem>();

    /// <summary>
    /// Both navigations target DungeonCharacter. EF Core pairs them by name with OwnerCharacterId
    /// and VictimCharacterId.
    /// </summary>
    public virtual DungeonCharacter? OwnerCharacter { get; set; }
    public virtual DungeonCharacter? VictimCharacter { get; set; }
}

/// <summary>
/// A record of one item in a death chest.
/// </summary>
[Table("dungeon_death_chest_items")]
public class DeathChestItem
{
    [Key]
    public ulong Id { get; set; }

    /// <summary>
    /// Foreign key to DeathChest.Id, paired by name with the DeathChest navigation.
    /// </summary>
    public ulong DeathChestId { get; set; }

    /// <summary>DungeonItemDefinition.Id of the item (no copy - direct reference)</summary>
    public int ItemDefinitionId { get; set; }

    public int Quantity { get; set; } = 1;

    /// <summary>Which slot this was in (for restoring position)</summary>
    public int SlotIndex { get; set; }

    /// <summary>
    /// Looting marks the row taken, with TakenAt recording when, rather than changing the chest's
    /// other rows.
    /// </summary>
    public bool IsTaken { get; set; } = false;

    public DateTime? TakenAt { get; set; }

    public virtual DeathChest? DeathChest { get; set; }

    /// <summary>
    /// Points at the shared item definition, so edits to that definition also show on items still
    /// in chests.
    /// </summary>
    [ForeignKey(nameof(ItemDefinitionId))]
    public virtual DungeonItemDefinition? ItemDefinition { get; set; }
}
