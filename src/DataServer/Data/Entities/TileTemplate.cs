using System.ComponentModel.DataAnnotations;

namespace DataServer.Data.Entities;

/// <summary>
/// Tile template combining a tile with weighted variants for random selection.
/// Accessed via /builder, /dungeon_tile_templates, /templates
/// </summary>
[System.ComponentModel.DataAnnotations.Schema.Table("tile_templates")]
public class TileTemplate
{
    [Key]
    public int Id { get; set; }

    [Required, MaxLength(64)]
    public string Name { get; set; } = "";

    [MaxLength(256)]
    public string? Description { get; set; }

    public TileTemplateCategory Category { get; set; } = TileTemplateCategory.Floor;

    /// <summary>Size in tiles (1x1, 2x2, or 3x3)</summary>
    public int Width { get; set; } = 1;
    /// <summary>
    /// Measured in tiles, so a 2x2 template covers 4 cells and TilesJson holds offsets within that
    /// area.
    /// </summary>
    public int Height { get; set; } = 1;

    /// <summary>Collision: can players walk on this tile?</summary>
    public bool IsWalkable { get; set; } = true;

    /// <summary>Does this tile block projectiles?</summary>
    public bool BlocksProjectiles { get; set; } = false;

    /// <summary>Does this tile block line of sight?</summary>
    public bool BlocksLineOfSight { get; set; } = false;

    /// <summary>Does this tile block movement?</summary>
    public bool BlocksMovement { get; set; } = false;

    /// <summary>Socket types for corridor connections (N,E,S,W)</summary>
    public SocketType SocketN { get; set; } = SocketType.Open;
    /// <summary>
    /// Each side is typed separately. All four default to Open.
    /// </summary>
    public SocketType SocketE { get; set; } = SocketType.Open;
    public SocketType SocketS { get; set; } = SocketType.Open;
    public SocketType SocketW { get; set; } = SocketType.Open;

    /// <summary>
    /// Free text of up to 128 characters, kept beside the four enum sockets.
    /// </summary>
    [MaxLength(128)]
    public string? SocketCustom { get; set; }

    /// <summary>
    /// Tags and Biome are plain strings with no lookup table behind them.
    /// </summary>
    [MaxLength(256)]
    public string? Tags { get; set; }

    [MaxLength(32)]
    public string? Biome { get; set; }

    /// <summary>JSON array of TilePixel[] - each element is a tile with x,y offsets and TileDefinitionId</summary>
    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "json")]
    public string? TilesJson { get; set; }

    // Primary tile (for simple 1x1 templates or as anchor for multi-tile)
    public int? PrimaryTileDefinitionId { get; set; }
    /// <summary>
    /// The foreign key is named by string here, so renaming PrimaryTileDefinitionId means changing
    /// this string too.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Schema.ForeignKey("PrimaryTileDefinitionId")]
    public TileDefinition? PrimaryTileDefinition { get; set; }

    /// <summary>Selection weight for randomization</summary>
    public int Weight { get; set; } = 100;

    /// <summary>Minimum dungeon tier for this template</summary>
    public int MinTier { get; set; } = 1;

    /// <summary>Maximum dungeon tier (0 = unlimited)</summary>
    public int MaxTier { get; set; } = 0;

    /// <summary>
    /// A template fits tier t when MinTier ≤ t and MaxTier is 0 or ≥ t. The defaults 1 and 0 cover
    /// every tier.
    /// </summary>
    public bool IsEnabled { get; set; } = true;

    /// <summary>
    /// Both are set in UTC when the object is built. Nothing in this class moves UpdatedAt on later
    /// edits.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
