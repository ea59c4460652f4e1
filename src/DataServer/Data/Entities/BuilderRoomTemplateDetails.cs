namespace DataServer.Data.Entities;

/// <summary>
/// Tile placement within a builder room template.
/// </summary>
public class BuilderTilePlacement
{
    /// <summary>
    /// Key-less shapes serialized into BuilderRoomTemplate's JSON columns. X and Y are cells in
    /// that room's grid.
    /// </summary>
    public int X { get; set; }
    public int Y { get; set; }
    public int TemplateId { get; set; }
    public int TileDefinitionId { get; set; }
    public int Layer { get; set; } = 0;
    /// <summary>
    /// Rotation and the two flip flags are stored per placement, independent of the template's own
    /// settings.
    /// </summary>
    public int Rotation { get; set; } = 0;
    public bool FlipX { get; set; } = false;
    public bool FlipY { get; set; } = false;
}

/// <summary>
/// Object placement within a builder room template.
/// </summary>
public class BuilderObjectPlacement
{
    public int X { get; set; }
    public int Y { get; set; }
    public int ObjectTemplateId { get; set; }
    public string? State { get; set; }
    public int Rotation { get; set; } = 0;
    public bool FlipX { get; set; } = false;
    /// <summary>
    /// Holds JSON text inside the placement's own JSON, so serializing the placement stores it as
    /// an escaped string.
    /// </summary>
    public string? OverridesJson { get; set; }
}

/// <summary>
/// Mob spawn point within a builder room template.
/// </summary>
public class BuilderMobSpawn
{
    public int X { get; set; }
    public int Y { get; set; }
    public string Type { get; set; } = "normal";
    public int? MobDefinitionId { get; set; }
    public int Count { get; set; } = 1;
    /// <summary>
    /// Default 1.0, a 0-1 fraction like LootTableEntry.DropChance.
    /// </summary>
    public float SpawnChance { get; set; } = 1.0f;
}

/// <summary>
/// Item/loot spawn point within a builder room template.
/// </summary>
public class BuilderItemSpawn
{
    public int X { get; set; }
    public int Y { get; set; }
    /// <summary>
    /// Both are nullable; a spawn names what it gives through either a loot table or a single item
    /// definition.
    /// </summary>
    public int? LootTableId { get; set; }
    public int? ItemDefinitionId { get; set; }
    public float SpawnChance { get; set; } = 1.0f;
}
