/*
 * Describes one dungeon palette, mapped to the dungeon_palettes table. It holds the allowed floor,
 * wall, door, decoration, container, trap and room template ids as JSON text, next to the size
 * ranges and densities used for generation. The class parses none of this JSON, and a null column
 * stores no list.
 */
using System.ComponentModel.DataAnnotations;

namespace DataServer.Data.Entities;

/// <summary>
/// Biome/theme palette defining which tile templates, objects, and room templates
/// can be used for dungeon generation. Accessed via /palettes.
/// </summary>
[System.ComponentModel.DataAnnotations.Schema.Table("dungeon_palettes")]
public class DungeonPalette
{
    [Key]
    public int Id { get; set; }

    [Required, MaxLength(64)]
    public string Name { get; set; } = "";

    [MaxLength(256)]
    public string? Description { get; set; }

    [MaxLength(32)]
    public string? Biome { get; set; }

    [MaxLength(256)]
    public string? Tags { get; set; }

    // Allowed template IDs (JSON arrays of int)
    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "json")]
    public string? FloorTemplateIdsJson { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "json")]
    public string? WallTemplateIdsJson { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "json")]
    public string? DoorTemplateIdsJson { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "json")]
    public string? DecorationIdsJson { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "json")]
    public string? ContainerIdsJson { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "json")]
    public string? TrapIdsJson { get; set; }

    /// <summary>
    /// Like the floor list above, each of these columns has the database type json and keeps
    /// whatever array text is assigned, such as [3, 7, 12].
    /// </summary>
    [System.ComponentModel.DataAnnotations.Schema.Column(TypeName = "json")]
    public string? RoomTemplateIdsJson { get; set; }

    // Generation parameters
    public int MinRooms { get; set; } = 5;
    /// <summary>
    /// Each Min/Max pair defaults to an ordered range: 5 to 15 rooms, room sides of 6 to 20, and
    /// corridors 3 to 5 wide.
    /// </summary>
    public int MaxRooms { get; set; } = 15;
    public int MinRoomWidth { get; set; } = 6;
    public int MaxRoomWidth { get; set; } = 20;
    public int MinRoomHeight { get; set; } = 6;
    public int MaxRoomHeight { get; set; } = 20;
    public int MinCorridorWidth { get; set; } = 3;
    public int MaxCorridorWidth { get; set; } = 5;

    /// <summary>
    /// The densities are plain ints with defaults of 30, 10 and 20; this entity sets no unit or
    /// upper bound for them.
    /// </summary>
    public int DecorationDensity { get; set; } = 30;
    public int TrapDensity { get; set; } = 10;
    public int ContainerDensity { get; set; } = 20;

    public bool IsEnabled { get; set; } = true;

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
