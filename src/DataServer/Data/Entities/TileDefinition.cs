/*
 * Entity for one frame on a tile sheet. It records the frame's type, movement and sight flags,
 * render layer, and a socket for each of the four edges, with optional custom text for each.
 * AutoConfigureSockets derives all four sockets from IsWalkable, and both it and SetAllSockets
 * keep the custom text consistent with the socket type.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DataServer.Data.Entities;

/// <summary>
/// One frame of a tile map sheet with its type, collision and edge sockets.
/// </summary>
[Table("tile_definitions")]
public class TileDefinition
{
    [Key]
    public int Id { get; set; }

    public int TileMapSheetId { get; set; }
    [ForeignKey(nameof(TileMapSheetId))]
    public TileMapSheet? TileMapSheet { get; set; }

    /// <summary>
    /// A position in the sheet's grid, counted row by row from 0.
    /// </summary>
    public int FrameIndex { get; set; }

    [MaxLength(64)]
    public string? Name { get; set; }

    public TileType Type { get; set; } = TileType.Floor;

    [MaxLength(256)]
    public string? Tags { get; set; }

    public bool IsWalkable { get; set; } = true;
    public bool BlocksProjectiles { get; set; }
    public bool BlocksLineOfSight { get; set; }
    public int RenderLayer { get; set; }
    public bool IsEnabled { get; set; } = true;

    /// <summary>
    /// Every edge starts as None. AutoConfigureSockets replaces that with Open or Closed, depending
    /// on IsWalkable.
    /// </summary>
    public SocketType SocketN { get; set; } = SocketType.None;
    public SocketType SocketE { get; set; } = SocketType.None;
    public SocketType SocketS { get; set; } = SocketType.None;
    public SocketType SocketW { get; set; } = SocketType.None;

    /// <summary>
    /// Each custom text belongs to the socket on the same edge.
    /// </summary>
    [MaxLength(64)] public string? SocketNCustom { get; set; }
    [MaxLength(64)] public string? SocketECustom { get; set; }
    [MaxLength(64)] public string? SocketSCustom { get; set; }
    [MaxLength(64)] public string? SocketWCustom { get; set; }

    /// <summary>Walkable tiles open on every side, anything else closes.</summary>
    public void AutoConfigureSockets()
        => SetAllSockets(IsWalkable ? SocketType.Open : SocketType.Closed, null);

    /// <summary>
    /// Sets all four edges to one type. Custom text is kept only for Custom, so SetAllSockets(Open,
    /// "x") leaves all four texts null. CUSTOM has the same value as Custom, so it also keeps the
    /// text.
    /// </summary>
    public void SetAllSockets(SocketType type, string? custom)
    {
        SocketN = SocketE = SocketS = SocketW = type;
        string? text = type == SocketType.Custom ? custom : null;
        SocketNCustom = SocketECustom = SocketSCustom = SocketWCustom = text;
    }
}
