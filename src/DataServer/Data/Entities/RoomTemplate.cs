/*
 * Entity for a hand-made room template. Name, type, size, tier range and weight are stored as
 * columns. Tiles, spawn points and connection points are kept as raw JSON text that this class
 * neither parses nor checks.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DataServer.Data.Entities;

/// <summary>
/// A hand-made room for the V2 generator: its tiles, spawn points and connection points as JSON.
/// </summary>
[Table("room_templates")]
public class RoomTemplate
{
    [Key]
    public int Id { get; set; }

    [Required, MaxLength(128)]
    public string Name { get; set; } = "";

    [MaxLength(512)]
    public string? Description { get; set; }

    [MaxLength(256)]
    public string? Tags { get; set; }

    public RoomType Type { get; set; } = RoomType.Normal;

    public int Width { get; set; } = 10;
    public int Height { get; set; } = 10;
    /// <summary>
    /// Defaults cover tiers 1 through 10, with a weight of 100.
    /// </summary>
    public int MinTier { get; set; } = 1;
    public int MaxTier { get; set; } = 10;
    public int Weight { get; set; } = 100;

    /// <summary>
    /// longtext columns have no MaxLength, so JSON of any size can be stored. The class does not
    /// check that the text is valid JSON.
    /// </summary>
    [Column(TypeName = "longtext")]
    public string? TileDataJson { get; set; }
    [Column(TypeName = "longtext")]
    public string? SpawnPointsJson { get; set; }
    [Column(TypeName = "longtext")]
    public string? ConnectionPointsJson { get; set; }

    public bool IsEnabled { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
