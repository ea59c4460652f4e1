/*
 * Tests game rules by calling server classes in-process rather than over the protocol.
 * CombatRulesTests checks the damage formulas with fixed inputs; GameRulesTests builds its own
 * service provider over the fixture's database so LootService and the dungeon generators read the
 * same item and tile data as the server. Loot cases use only outcomes that random draws cannot
 * change, and the generator case uses a fixed seed and checks connectivity with a breadth-first
 * flood fill.
 */
using DataServer.Data;
using DataServer.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Server.Game.Dungeon;
using Xunit;

namespace Server.Tests;

/// <summary>Damage rules of CombatCalculator, called directly.</summary>
public class CombatRulesTests
{
    // base 10, Str 4: x1.2 = 12; armor 100 halves: 6; resistance 0.5: 3.
    [Theory]
    [InlineData("physical", 10, 4, 0, 100, 0.5f, 3, true, false, false)]
    [InlineData("fire", 10, 0, 10, 0, -0.5f, 22, false, true, false)]   // Int 10: 15, weakness x1.5
    [InlineData("physical", 10, 0, 0, 0, 1f, 0, true, false, true)]
    [InlineData("physical", 1, 0, 0, 1000, 0f, 1, false, false, false)] // floored at 1
    public void PlayerToMob(string type, int baseDamage, int str, int intel, int armor, float res, int expected, bool resisted, bool weakness, bool immune)
    {
        // Second row: Int 10 lifts base 10 to 15, weakness x1.5 gives 22.5, reported as 22; third
        // row: resistance 1 marks the mob immune and deals 0.
        var player = new PlayerInstance { Strength = str, Intelligence = intel };
        // The resistance is keyed by the damage type under test, so it applies to that hit.
        var mob = new MobInstance { Stats = new DungeonMobCombatStats { Armor = armor, Resistances = new() { [type] = res } } };
        var r = CombatCalculator.CalculatePlayerToMobDamage(player, mob, type, baseDamage);
        Assert.Equal((expected, resisted, weakness, immune), (r.FinalDamage, r.WasResisted, r.WasWeakness, r.WasImmune));
    }

    // base 40, armor 100 halves: 20; resistance 0.9 capped at 0.75: 5; Endurance 4 takes 2: 3.
    [Theory]
    [InlineData(40, 100, 0.9f, 4, 3, true, false)]
    [InlineData(10, 0, -0.5f, 0, 15, false, true)]
    [InlineData(6, 0, 0f, 10, 1, false, false)]                 // endurance cannot take it below 1
    public void MobToPlayer(int baseDamage, int armor, float res, int endurance, int expected, bool resisted, bool weakness)
    {
        var player = new PlayerInstance { Armor = armor, Endurance = endurance };
        // Second row: no armor, resistance -0.5 gives 10 x 1.5 = 15 with weakness; mob-to-player
        // resistances are passed in as an argument, not read from the MobInstance.
        var r = CombatCalculator.CalculateMobToPlayerDamage(new MobInstance(), player, "physical", baseDamage, new() { ["physical"] = res });
        Assert.Equal((expected, resisted, weakness), (r.FinalDamage, r.WasResisted, r.WasWeakness));
    }
}

/// <summary>LootService rolls and the dungeon generators, against the test database's item and
/// tile data.</summary>
[Collection("server")]
public class GameRulesTests
{
    private readonly ServerFixture _f;
    public GameRulesTests(ServerFixture f) => _f = f;

    private IServiceProvider Services()
    {
        // Only the DbContext is registered, on the fixture's database, with the server version
        // detected from the connection string.
        var cs = _f.ConnectionString();
        return new ServiceCollection()
            .AddDbContext<GameDbContext>(o => o.UseMySql(cs, ServerVersion.AutoDetect(cs)))
            .BuildServiceProvider();
    }

    /// <summary>LootService draws from its own unseeded Random, so the cases use chances of 0 and 1,
    /// guaranteed entries and single-entry weighted fills, whose outcome is fixed.
    /// Entries: "item:min:max:chance:guaranteed:perTier", separated by ';'.</summary>
    [Theory]
    [InlineData("1:2:2:0:1:0;2:1:1:1:0:0;3:1:1:0:0:0", false, 0, 1, "1x2,2x1")]   // guaranteed, certain, never
    [InlineData("1:60:60:0:1:0;1:60:60:0:1:0", false, 0, 1, "1x99")]           // stackables merge, capped at MaxStack
    [InlineData("21:1:1:0:1:0;21:1:1:0:1:0", false, 0, 1, "21x1,21x1")]       // non-stackables stay apart
    [InlineData("1:1:1:0:0:0", true, 3, 1, "1x3")]                            // weighted fill up to the drop count
    [InlineData("9999:1:1:0:1:0", false, 0, 1, "")]                           // unknown item drops nothing
    [InlineData("2:1:1:0:0:0.5", false, 0, 3, "2x1")]                         // per-tier bonus: 0 + 0.5 x 2
    [InlineData("2:1:1:0:0:0.5", false, 0, 1, "")]
    public async Task LootTableRolls(string entries, bool guaranteedDrop, int drops, int tier, string expected)
    {
        // LootService opens its own scopes through the factory; RefreshCacheAsync runs before
        // rolling so item definitions, and with them stack limits, are known.
        var loot = new LootService(NullLogger<LootService>.Instance, Services().GetRequiredService<IServiceScopeFactory>());
        await loot.RefreshCacheAsync();
        // MinDrops equals MaxDrops, so the weighted fill aims at exactly drops items.
        var table = new DungeonLootTable { GuaranteedDrop = guaranteedDrop, MinDrops = drops, MaxDrops = drops };
        foreach (var e in entries.Split(';'))
        {
            // Fields by position: item id, min and max quantity, drop chance, guaranteed flag (1),
            // per-tier chance; every entry gets weight 1.
            var p = e.Split(':');
            table.Entries.Add(new DungeonLootTableEntry
            {
                ItemDefinitionId = int.Parse(p[0]), MinQuantity = int.Parse(p[1]), MaxQuantity = int.Parse(p[2]),
                DropChance = float.Parse(p[3]), Guaranteed = p[4] == "1", DropChancePerTier = float.Parse(p[5]), Weight = 1,
            });
        }
        // Row two yields two guaranteed stacks of 60 of item 1, merged to 120 and capped at 99;
        // row six at tier 3 gets chance 0 + 0.5 x 2 = 1, at tier 1 0 + 0.5 x 0 = 0.
        var drops2 = loot.GenerateFromTable(table, tier);
        Assert.Equal(expected, string.Join(",", drops2.Select(d => $"{d.ItemDefinitionId}x{d.Quantity}")));
        // An unknown mob id also yields no loot.
        Assert.Empty(loot.GenerateMobLoot(99999, 1));
    }

    [Theory]
    [InlineData(1)]
    [InlineData(2)]
    [InlineData(3)]
    public async Task GeneratorMakesAConnectedMapWithSpawnAndExit(int version)
    {
        // A fixed seed makes each generator's layout repeatable, so a failure reproduces.
        const int seed = 12345;
        using var scope = Services().CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<GameDbContext>();
        DungeonLayout layout = version switch
        {
            1 => DungeonGenerator.Generate(seed, 1),
            2 => await new DungeonGeneratorV2(db, seed, 1).GenerateAsync(),
            _ => await new DungeonGeneratorV3(db, seed, 1).GenerateAsync(),
        };
        // The exit is the centre of the last Boss room, or of the last room when there is no Boss
        // room.
        var exitRoom = layout.Rooms.LastOrDefault(r => r.Type == DungeonRoomType.Boss) ?? layout.Rooms[^1];
        // A V2 layout with a positive spawn X supplies its own spawn and exit; other layouts use
        // SpawnPoint and that room centre.
        var (spawn, exit) = layout is DungeonLayoutV2 { PlayerSpawnX: > 0 } v
            ? ((v.PlayerSpawnX, v.PlayerSpawnY), (v.ExitX, v.ExitY))
            : ((layout.SpawnPoint.X, layout.SpawnPoint.Y), (exitRoom.CenterX, exitRoom.CenterY));
        Assert.True(layout.Rooms.Count >= 5);
        Assert.True(layout.IsWalkable(spawn.Item1, spawn.Item2) && layout.IsWalkable(exit.Item1, exit.Item2));
        // Breadth-first flood fill from spawn over 4-connected walkable tiles; seen.Add returns
        // false for a visited tile, so each is queued once.
        var seen = new HashSet<(int, int)> { spawn };
        var q = new Queue<(int x, int y)>(seen);
        while (q.Count > 0)
        {
            var (x, y) = q.Dequeue();
            foreach (var n in new[] { (x + 1, y), (x - 1, y), (x, y + 1), (x, y - 1) })
                if (layout.IsWalkable(n.Item1, n.Item2) && seen.Add(n)) q.Enqueue(n);
        }
        Assert.Contains(exit, seen);
        Assert.All(layout.Rooms, r => Assert.Contains((r.CenterX, r.CenterY), seen));
        int walkable = 0;
        for (int x = 0; x < layout.Width; x++) for (int y = 0; y < layout.Height; y++) if (layout.IsWalkable(x, y)) walkable++;
        // Equal counts mean no walkable tile lies outside the region reachable from spawn.
        Assert.Equal(walkable, seen.Count);
    }
}
