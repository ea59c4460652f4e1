using System.Text.Json;
using System.Text.Json.Serialization;
using DataServer.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace DataServer.Data;

/// <summary>
/// Creates the schema from GameDbContext when the database has none, and then loads the item and
/// mob definitions of SeedData.json that the default loot tables refer to, and a
/// default tile sheet with a floor and a wall tile, without which the generators place no mobs.
/// </summary>
public static class DatabaseInitializer
{
    private sealed class SeedFile
    {
        public List<DungeonItemDefinition> Items { get; set; } = new();
        public List<DungeonMobDefinition> Mobs { get; set; } = new();
        public List<TileMapSheet> TileSheets { get; set; } = new();
    }

    public static async Task InitializeAsync(GameDbContext db, CancellationToken ct = default)
    {
        if (!await db.Database.EnsureCreatedAsync(ct)) return;

        var path = Path.Combine(AppContext.BaseDirectory, "SeedData.json");
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, Converters = { new JsonStringEnumConverter() } };
        await using var stream = File.OpenRead(path);
        var seed = await JsonSerializer.DeserializeAsync<SeedFile>(stream, options, ct) ?? new SeedFile();
        db.DungeonItemDefinitions.AddRange(seed.Items);
        db.DungeonMobDefinitions.AddRange(seed.Mobs);
        db.TileMapSheets.AddRange(seed.TileSheets);
        await db.SaveChangesAsync(ct);
    }
}
