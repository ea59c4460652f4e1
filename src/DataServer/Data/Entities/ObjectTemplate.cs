/*
 * Describes one placeable object template, mapped to object_templates, with its sprite, blocking,
 * animation, interaction, loot, destruction, trap and placement settings in one row. Per-cell
 * blocking and named animation states are stored as BlockedCell and AnimationState arrays in JSON
 * text columns. These sit beside the simpler whole-object flags and single-clip fields. With its
 * defaults, a new template is a 1x1, non-blocking, non-interactive floor decoration.
 */
using System.ComponentModel.DataAnnotations;

namespace DataServer.Data.Entities;

/// <summary>
/// Object template for non-tile sprites: decorations (trees, furniture),
/// containers (chests), traps, loot pickups, portals, etc.
/// </summary>
[System.ComponentModel.DataAnnotations.Schema.Table("object_templates")]
public class ObjectTemplate
{
    [Key]
    public int Id { get; set; }

    [Required, MaxLength(64)]
    public string Name { get; set; } = "";

    public ObjectTemplateType Type { get; set; } = ObjectTemplateType.Decoration;

    [MaxLength(256)]
    public string? Description { get; set; }

    // Sprite
    public int? SpriteSheetId { get; set; }
    /// <summary>
    /// The foreign key is given as a string, so renaming SpriteSheetId without changing this
    /// attribute breaks the mapping.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Schema.ForeignKey("SpriteSheetId")]
    public TileMapSheet? SpriteSheet { get; set; }

    [MaxLength(256)]
    public string? SpritePath { get; set; }

    public int FrameIndex { get; set; } = 0;

    public int Width { get; set; } = 1;
    public int Height { get; set; } = 1;

    public int OffsetX { get; set; } = 0;
    public int OffsetY { get; set; } = 0;

    public int ZIndex { get; set; } = 10;

    // Blocking
    public bool BlocksMovement { get; set; } = false;
    public bool BlocksProjectiles { get; set; } = false;
    /// <summary>
    /// These whole-object flags default to false, but BlockedCell defaults BlocksMovement to true,
    /// so a cell entry in BlockedCellsJson that leaves out its flags still reads back as blocking
    /// movement.
    /// </summary>
    public bool BlocksLineOfSight { get; set; } = false;

    /// <summary>JSON array of BlockedCell - per-cell blocking within the object's grid</summary>
    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "json")]
    public string? BlockedCellsJson { get; set; }

    // Animation
    public bool IsAnimated { get; set; } = false;

    /// <summary>
    /// These single-clip defaults of 1 frame, 8 fps and looping match the defaults of
    /// AnimationState.
    /// </summary>
    public int AnimationFrameCount { get; set; } = 1;
    public float AnimationFps { get; set; } = 8f;
    public bool AnimationLoops { get; set; } = true;

    [MaxLength(32)]
    public string? DefaultState { get; set; } = "idle";

    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "json")]
    public string? AnimationStatesJson { get; set; }

    // Interaction
    public bool IsInteractable { get; set; } = false;

    public bool TriggeredByWalk { get; set; } = false;

    [MaxLength(32)]
    public string? InteractionState { get; set; }

    public ObjectInteractionType InteractionType { get; set; } = ObjectInteractionType.None;

    public float InteractionCooldown { get; set; } = 0;

    // Loot (for containers, destructibles)
    public int? LootTableId { get; set; }
    public int GoldAmount { get; set; } = 0;
    public int XpReward { get; set; } = 0;

    // Destructible
    public bool IsDestructible { get; set; } = false;
    public int Health { get; set; } = 0;

    [MaxLength(32)]
    public string? DestroyedState { get; set; }

    /// <summary>
    /// Like LootTableId, this is a bare nullable id with no navigation property in this class.
    /// </summary>
    public int? DestroyedLootTableId { get; set; }

    // Trap
    public int Damage { get; set; } = 0;

    [MaxLength(32)]
    public string? DamageTypeKey { get; set; }

    public float TriggerDelay { get; set; } = 0;
    public float ResetTime { get; set; } = 0;

    // Randomization
    public int Weight { get; set; } = 100;
    public int MinTier { get; set; } = 1;
    /// <summary>
    /// MaxTier defaults to 0, the value TileTemplate documents as meaning no upper limit, and
    /// MaxPerRoom also defaults to 0.
    /// </summary>
    public int MaxTier { get; set; } = 0;
    public int MaxPerRoom { get; set; } = 0;

    public ObjectPlacement Placement { get; set; } = ObjectPlacement.Floor;

    // Required item to interact (key, tool, etc.)
    public int? RequiredItemId { get; set; }

    [MaxLength(256)]
    public string? Tags { get; set; }

    [MaxLength(32)]
    public string? Biome { get; set; }

    public bool IsEnabled { get; set; } = true;

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
