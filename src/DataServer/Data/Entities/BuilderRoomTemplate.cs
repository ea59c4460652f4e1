using System.ComponentModel.DataAnnotations;

namespace DataServer.Data.Entities;

/// <summary>
/// Visual room template created in the Room Builder (/builder).
/// Stores complete room layout: tiles, objects, connection points, mob spawns.
/// </summary>
[System.ComponentModel.DataAnnotations.Schema.Table("builder_room_templates")]
public class BuilderRoomTemplate
{
    [Key]
    public int Id { get; set; }

    [Required, MaxLength(64)]
    public string Name { get; set; } = "";

    [MaxLength(256)]
    public string? Description { get; set; }

    public RoomType Type { get; set; } = RoomType.Normal;

    /// <summary>
    /// Measured in tiles. TileGridJson is int[Height][Width], so the default 10x10 room holds 100
    /// tile IDs.
    /// </summary>
    public int Width { get; set; } = 10;
    public int Height { get; set; } = 10;

    [MaxLength(256)]
    public string? Tags { get; set; }

    [MaxLength(32)]
    public string? Biome { get; set; }

    /// <summary>
    /// Relative pick weight, as with TileTemplate and ObjectTemplate.
    /// </summary>
    public int Weight { get; set; } = 100;
    public int MinTier { get; set; } = 1;
    public int MaxTier { get; set; } = 0;

    /// <summary>
    /// Bounds how many connection points the room may use. The defaults allow 1 to 4.
    /// </summary>
    public int MinConnections { get; set; } = 1;
    public int MaxConnections { get; set; } = 4;

    /// <summary>
    /// A 90-degree turn of a non-square room swaps its sides, so a 10x6 room becomes 6x10.
    /// </summary>
    public bool AllowRotation { get; set; } = true;
    public bool AllowMirror { get; set; } = true;

    /// <summary>JSON grid: int[height][width] of TileDefinition IDs</summary>
    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "json")]
    public string? TileGridJson { get; set; }

    /// <summary>JSON: List of TilePlacement { X, Y, TemplateId, Layer, Rotation, FlipX, FlipY }</summary>
    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "json")]
    public string? TilePlacementsJson { get; set; }

    /// <summary>JSON: List of ObjectPlacement</summary>
    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "json")]
    public string? ObjectPlacementsJson { get; set; }

    /// <summary>JSON: List of BuilderConnectionPoint { X, Y, Direction, Width, Height }</summary>
    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "json")]
    public string? ConnectionPointsJson { get; set; }

    /// <summary>JSON: List of MobSpawn { X, Y, Type, MobDefinitionId, Count, SpawnChance }</summary>
    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "json")]
    public string? MobSpawnsJson { get; set; }

    /// <summary>JSON: List of ItemSpawn { X, Y, LootTableId, ItemDefinitionId, SpawnChance }</summary>
    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "json")]
    public string? ItemSpawnsJson { get; set; }

    /// <summary>
    /// Nullable cell coordinates inside the Width x Height grid. X and Y of a point are read as a
    /// pair.
    /// </summary>
    public int? PlayerSpawnX { get; set; }
    public int? PlayerSpawnY { get; set; }

    public int? ExitPortalX { get; set; }
    public int? ExitPortalY { get; set; }

    /// <summary>
    /// Disabled templates stay stored; only this flag changes.
    /// </summary>
    public bool IsEnabled { get; set; } = true;

    /// <summary>
    /// Set in UTC when the object is built. UpdatedAt is not changed by this class.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
