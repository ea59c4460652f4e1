/*
 * Entity for a tile sheet image. It holds the sheet's pixel size and tile size, and computes
 * Columns, Rows and TotalTiles from them without storing those values. The sheet owns its
 * TileDefinition rows through Tiles.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DataServer.Data.Entities;

/// <summary>
/// A tile sheet image on the CDN, cut into a grid of TileWidth x TileHeight frames.
/// </summary>
[Table("tilemap_sheets")]
public class TileMapSheet
{
    [Key]
    public int Id { get; set; }

    [Required, MaxLength(128)]
    public string Name { get; set; } = "";

    [MaxLength(512)]
    public string CdnPath { get; set; } = "";

    [MaxLength(256)]
    public string? Tags { get; set; }

    public int SheetWidth { get; set; }
    public int SheetHeight { get; set; }
    public int TileWidth { get; set; } = 32;
    public int TileHeight { get; set; } = 32;

    /// <summary>
    /// Integer division drops partial tiles: a sheet 100 pixels wide with 32-pixel tiles gives 3
    /// columns. A tile size of 0 gives 0 instead of throwing.
    /// </summary>
    [NotMapped]
    public int Columns => TileWidth > 0 ? SheetWidth / TileWidth : 0;
    [NotMapped]
    public int Rows => TileHeight > 0 ? SheetHeight / TileHeight : 0;
    [NotMapped]
    public int TotalTiles => Columns * Rows;

    public bool IsEnabled { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    public List<TileDefinition> Tiles { get; set; } = new();
}
