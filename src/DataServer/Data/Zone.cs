/*
 * Named three-dimensional box bounded by minimum and maximum coordinates on each axis, with
 * creation and update times.
 */
namespace DataServer.Data;

public sealed class Zone
{
    public ulong Id { get; set; }
    public double MinX { get; set; }
    public double MinY { get; set; }
    public double MinZ { get; set; }
    public double MaxX { get; set; }
    public double MaxY { get; set; }
    public double MaxZ { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public string Name { get; set; } = "";
}
