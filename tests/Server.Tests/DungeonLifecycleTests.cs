/*
 * Walks characters through the hub, stat allocation and the dungeon lifecycle over WebSocket
 * connections against the shared server. Helpers create accounts either by full register and login
 * or, more cheaply, by writing an account row and its sess: key directly. They also read character
 * columns and insert dungeon_instances rows, so the restore and cleared paths can be reached
 * without waiting for idle persistence. EnsureTilesAsync, which other test classes call too, makes
 * sure an enabled tile sheet exists, because tests that expect mobs depend on one. A test that
 * changes shared data puts it back in finally.
 */
using System.Text.Json;
using StackExchange.Redis;
using Xunit;

namespace Server.Tests;

/// <summary>Hub, stat allocation, dungeon enter/list/create/join/leave, exit portal, cleared dungeon
/// and restore of a persisted dungeon, through the real server after login.</summary>
[Collection("server")]
public class DungeonLifecycleTests
{
    private readonly ServerFixture _f;
    public DungeonLifecycleTests(ServerFixture f) => _f = f;

    /// <summary>A tile sheet with a floor and a wall tile, as an admin would add: without tile data
    /// the V3 and V2 generators place no mob spawns, and such a dungeon is cleared at once.</summary>
    internal static async Task EnsureTilesAsync(ServerFixture f)
    {
        // Returns early when any enabled sheet exists, so repeated calls on the shared database
        // add nothing.
        if (Convert.ToInt64(await f.ScalarAsync("SELECT COUNT(*) FROM tilemap_sheets WHERE IsEnabled = 1")) > 0) return;
        // A 64×32 sheet cut into 32×32 tiles holds exactly two frames.
        var sheet = Convert.ToInt32(await f.ScalarAsync("INSERT INTO tilemap_sheets (Name, CdnPath, SheetWidth, SheetHeight, TileWidth, TileHeight, IsEnabled, CreatedAt, UpdatedAt) VALUES ('test', 'tiles/test.png', 64, 32, 32, 32, 1, UTC_TIMESTAMP(), UTC_TIMESTAMP()); SELECT LAST_INSERT_ID()"));
        // Frame 0 is walkable floor. Frame 1 is a wall that also blocks projectiles and line of
        // sight.
        foreach (var (frame, walk) in new[] { (0, true), (1, false) })
            await f.ExecuteAsync("INSERT INTO tile_definitions (TileMapSheetId, FrameIndex, Name, Type, IsWalkable, BlocksProjectiles, BlocksLineOfSight, RenderLayer, IsEnabled, SocketN, SocketE, SocketS, SocketW) VALUES (@s, @fr, 'tile', @fr, @w, @nw, @nw, 0, 1, 0, 0, 0, 0)",
                ("@s", sheet), ("@fr", frame), ("@w", walk), ("@nw", !walk));
    }

    // WebSocket: its connection queues outgoing frames, while TcpConnection.SendAsync lets the
    // 20 Hz state sends interleave with replies on the stream.
    private async Task<GameClient> PlayerAsync()
    {
        var c = await GameClient.ConnectWebSocketAsync(_f);
        await c.RegisterAndLoginAsync();
        return c;
    }

    /// <summary>An account authenticated by token (112): its row and the Redis session a login
    /// writes, without the two 150k-round PBKDF2 hashes that make twenty registrations slow.</summary>
    private async Task<GameClient> TokenPlayerAsync(IDatabase redis)
    {
        var name = "t" + Guid.NewGuid().ToString("N")[..10];
        // The one-byte hash and salt mean this account is reached by token only.
        var id = Convert.ToInt64(await _f.ScalarAsync("INSERT INTO accounts (Username, Email, PasswordHash, PasswordSalt, IsBanned) VALUES (@u, @e, @h, @h, 0); SELECT LAST_INSERT_ID()",
            ("@u", name), ("@e", name + "@example.com"), ("@h", new byte[] { 0 })));
        var token = Guid.NewGuid().ToString("N");
        // Writes the same sess:{token} key that a login writes, and that 112 checks.
        await redis.StringSetAsync($"sess:{token}", id);
        var c = await GameClient.ConnectWebSocketAsync(_f);
        // The token request must succeed before the client is handed out.
        Assert.True((await c.RequestAsync(112, new { token }, 113)).GetProperty("ok").GetBoolean());
        return c;
    }

    /// <summary>Logs in and returns the client with its character id (from the hub state).</summary>
    private async Task<(GameClient c, ulong charId)> HubPlayerAsync()
    {
        var c = await PlayerAsync();
        var hub = await c.RequestAsync(200, new { }, 200);
        // The hub state also creates the character on first use, so its id exists from here on.
        return (c, hub.GetProperty("character").GetProperty("id").GetUInt64());
    }

    private static string Id(JsonElement reply) => reply.GetProperty("dungeonId").GetString()!;

    /// <summary>
    /// The reply is shown when ok is unexpectedly true.
    /// </summary>
    private static void AssertError(JsonElement reply, string error)
    {
        Assert.False(reply.GetProperty("ok").GetBoolean(), reply.ToString());
        Assert.Equal(error, reply.GetProperty("error").GetString());
    }

    /// <summary>
    /// Only the id is a parameter; the column name is spliced into the SQL text.
    /// </summary>
    private Task<object?> CharColumnAsync(string column, ulong charId) =>
        _f.ScalarAsync($"SELECT {column} FROM dungeon_characters WHERE Id = @id", ("@id", charId));

    /// <summary>
    /// A persisted dungeon with no saved mob or chest state, no boss killed, and the given cleared
    /// flag, tier and seed; its creator name is "Saved".
    /// </summary>
    private Task InsertPersistedAsync(Guid id, ulong creatorId, bool cleared, int tier = 2, int seed = 4242) => _f.ExecuteAsync(
        "INSERT INTO dungeon_instances (Id, Tier, Seed, LevelBracketMin, LevelBracketMax, CreatorCharacterId, CreatorName, CreatorLevel, CreatedAt, LastActivity, PersistedAt, BossKilled, IsCleared, MobStateJson, ChestStateJson) " +
        "VALUES (@id, @t, @s, 1, 10, @c, 'Saved', 1, UTC_TIMESTAMP(), UTC_TIMESTAMP(), UTC_TIMESTAMP(), 0, @cl, '[]', '[]')",
        ("@id", id.ToString()), ("@t", tier), ("@s", seed), ("@c", creatorId), ("@cl", cleared));

    [Fact]
    public async Task HubStateCreatesCharacterOnFirstUse()
    {
        await using var c = await GameClient.ConnectWebSocketAsync(_f);
        var (_, accountId) = await c.RegisterAndLoginAsync();
        var ch = (await c.RequestAsync(200, new { }, 200)).GetProperty("character");
        // A first hub request yields Hero_{accountId} at level 1 with 5 unspent points.
        Assert.Equal($"Hero_{accountId}", ch.GetProperty("name").GetString());
        Assert.Equal(1, ch.GetProperty("level").GetInt32());
        Assert.Equal(5, ch.GetProperty("unspentPoints").GetInt32());
        Assert.Equal(1L, Convert.ToInt64(await _f.ScalarAsync("SELECT COUNT(*) FROM dungeon_characters WHERE AccountId = @a", ("@a", accountId))));
    }

    [Fact]
    public async Task StatAllocateSpendsOnePointOnAKnownStatOnly()
    {
        var (c, charId) = await HubPlayerAsync();
        await using var _ = c;
        // Sent without waiting for a reply; the next reply shows that only dex changed.
        await c.SendAsync(202, new { stat = "luck" }); // unknown: no reply, no point spent
        var ch = (await c.RequestAsync(202, new { stat = "dex" }, 200)).GetProperty("character");
        // Dexterity goes from 1 to 2 and the points from 5 to 4, one point for the one known stat.
        Assert.Equal(2, ch.GetProperty("dexterity").GetInt32());
        Assert.Equal(4, ch.GetProperty("unspentPoints").GetInt32());
        // The database columns match the reply.
        Assert.Equal(2, Convert.ToInt32(await CharColumnAsync("Dexterity", charId)));
        Assert.Equal(4, Convert.ToInt32(await CharColumnAsync("UnspentStatPoints", charId)));
    }

    [Fact]
    public async Task EnterTier1SendsMapMobsAndExitPortalThenStateWithMobs()
    {
        await EnsureTilesAsync(_f);
        var (c, charId) = await HubPlayerAsync();
        await using var _ = c;
        // Quick-joins tier 1 and allows 60 s for the 301 reply.
        var e = await c.RequestAsync(300, new { tier = 1 }, 301, 60000);
        Assert.True(e.GetProperty("ok").GetBoolean(), e.ToString());
        Assert.Equal(1, e.GetProperty("tier").GetInt32());
        Assert.True(e.GetProperty("width").GetInt32() > 0 && e.GetProperty("tilesRLE").GetString()!.Length > 0);
        Assert.Contains(e.GetProperty("players").EnumerateArray(), p => p.GetProperty("id").GetUInt64() == charId);
        Assert.NotEmpty(e.GetProperty("mobs").EnumerateArray());
        Assert.Contains(e.GetProperty("portals").EnumerateArray(), p => p.GetProperty("type").GetString() == "exit");
        // The first state frame reports phase "active" and still lists mobs.
        var state = await c.WaitForAsync(401, 10000);
        Assert.Equal("active", state.GetProperty("phase").GetString());
        Assert.NotEmpty(state.GetProperty("mobs").EnumerateArray());
    }

    [Fact]
    public async Task ListShowsLiveDungeon()
    {
        await EnsureTilesAsync(_f);
        await using var a = await PlayerAsync();
        await using var b = await PlayerAsync();
        // 312 always creates a new dungeon, so its id can be looked for in b's list.
        var id = Id(await a.RequestAsync(312, new { tier = 3 }, 301, 60000));
        var list = await b.RequestAsync(310, new { }, 311);
        // The bracket of a level-1 character starts at 1.
        Assert.Equal(1, list.GetProperty("bracket").GetProperty("min").GetInt32());
        // Single requires exactly one entry with that id; it shows one player and an open join
        // window.
        var live = list.GetProperty("activeDungeons").EnumerateArray().Single(d => d.GetProperty("id").GetString() == id);
        Assert.Equal(1, live.GetProperty("playerCount").GetInt32());
        Assert.True(live.GetProperty("isJoinWindowOpen").GetBoolean());
    }

    [Fact]
    public async Task CreateThenJoinFromSecondAccount()
    {
        await EnsureTilesAsync(_f);
        var (a, aId) = await HubPlayerAsync();
        var (b, bId) = await HubPlayerAsync();
        await using var _a = a;
        await using var _b = b;
        var created = await a.RequestAsync(312, new { tier = 2 }, 301, 60000);
        Assert.True(created.GetProperty("ok").GetBoolean(), created.ToString());
        // b joins a's dungeon by its id and gets the same dungeon id back, with both characters
        // listed.
        var joined = await b.RequestAsync(314, new { dungeonId = Id(created) }, 301);
        Assert.True(joined.GetProperty("ok").GetBoolean(), joined.ToString());
        Assert.Equal(Id(created), Id(joined));
        var ids = joined.GetProperty("players").EnumerateArray().Select(p => p.GetProperty("id").GetUInt64()).ToList();
        Assert.Contains(aId, ids);
        Assert.Contains(bId, ids);
    }

    [Fact]
    public async Task LeaveReturnsHubStateAndAllowsEnteringAgain()
    {
        await EnsureTilesAsync(_f);
        await using var c = await PlayerAsync();
        // Creating, leaving with 302 and creating again must all succeed; a second create would be
        // refused with already_in_dungeon if leaving had not ended the first stay.
        Assert.True((await c.RequestAsync(312, new { tier = 6 }, 301, 60000)).GetProperty("ok").GetBoolean());
        var hub = await c.RequestAsync(302, new { }, 200);
        Assert.Equal(1, hub.GetProperty("character").GetProperty("level").GetInt32());
        Assert.True((await c.RequestAsync(312, new { tier = 6 }, 301, 60000)).GetProperty("ok").GetBoolean());
    }

    [Fact]
    public async Task JoiningAnEmptiedDungeonRespawnsItsOwnMobs()
    {
        await EnsureTilesAsync(_f);
        await using var a = await PlayerAsync();
        await using var b = await PlayerAsync();
        var created = await a.RequestAsync(312, new { tier = 5 }, 301, 60000);
        // a leaves, so the dungeon is empty before b joins it.
        await a.RequestAsync(302, new { }, 200);
        var joined = await b.RequestAsync(314, new { dungeonId = Id(created) }, 301, 60000);
        // Mobs are matched by id, so counts, names and positions can be compared one by one.
        var before = created.GetProperty("mobs").EnumerateArray().ToDictionary(m => m.GetProperty("id").GetInt32());
        var after = joined.GetProperty("mobs").EnumerateArray().ToList();
        Assert.Equal(before.Count, after.Count);
        foreach (var m in after)
        {
            var o = before[m.GetProperty("id").GetInt32()];
            Assert.Equal(o.GetProperty("name").GetString(), m.GetProperty("name").GetString());
            // Each mob must be back within 64 units (two cells) of where it was, by Manhattan
            // distance.
            Assert.InRange(MathF.Abs(o.GetProperty("x").GetSingle() - m.GetProperty("x").GetSingle()) + MathF.Abs(o.GetProperty("y").GetSingle() - m.GetProperty("y").GetSingle()), 0, 64);
        }
        Assert.Contains(joined.GetProperty("portals").EnumerateArray(), p => p.GetProperty("type").GetString() == "exit");
    }

    [Fact]
    public async Task ExitPortalExtractsToHub()
    {
        await EnsureTilesAsync(_f);
        var (c, charId) = await HubPlayerAsync();
        await using var _ = c;
        var e = await c.RequestAsync(312, new { tier = 7 }, 301, 60000);
        // Takes the first portal listed, which the exit checks in other tests show to be an exit.
        var portal = e.GetProperty("portals").EnumerateArray().First();
        float px = portal.GetProperty("x").GetSingle(), py = portal.GetProperty("y").GetSingle();
        // Walk to the portal (it stands in the entrance room, where the player spawns).
        var deadline = DateTime.UtcNow.AddSeconds(30);
        // Sends one move per state frame toward the portal until within 40 units; after 30 s the
        // test fails and reports the distance.
        while (true)
        {
            var me = (await c.WaitForAsync(401)).GetProperty("players").EnumerateArray().First(p => p.GetProperty("id").GetUInt64() == charId);
            float dx = px - me.GetProperty("x").GetSingle(), dy = py - me.GetProperty("y").GetSingle(), d = MathF.Sqrt(dx * dx + dy * dy);
            if (d < 40) break;
            Assert.True(DateTime.UtcNow < deadline, $"stuck at {d} from the portal");
            await c.SendAsync(400, new { dx = dx / d, dy = dy / d, aimAngle = 0f });
        }
        // Stops moving before asking to use the portal with 453.
        await c.SendAsync(400, new { dx = 0f, dy = 0f, aimAngle = 0f });
        await c.SendPascalAsync(453, new { PortalId = portal.GetProperty("id").GetInt32() });
        // 454 reports an exit; the hub state follows, and DungeonsCompleted becomes 1.
        var used = await c.WaitForAsync(454);
        Assert.Equal("exit", used.GetProperty("type").GetString());
        await c.WaitForAsync(200);
        Assert.Equal(1, Convert.ToInt32(await CharColumnAsync("DungeonsCompleted", charId)));
    }

    [Fact]
    public async Task DungeonWithoutMobsIsClearedAndExtractsToHub()
    {
        // With no enabled tile sheet the generated dungeon has no mobs, so its first tick clears it.
        await _f.ExecuteAsync("UPDATE tilemap_sheets SET IsEnabled = 0");
        // Tile sheets are enabled again in finally, so other tests still get mobs.
        try
        {
            var (c, charId) = await HubPlayerAsync();
            await using var _ = c;
            var e = await c.RequestAsync(312, new { tier = 7 }, 301, 60000);
            // Without tiles there are no mobs, so the first state frames move the phase to
            // "cleared", and the character is returned to the hub.
            Assert.Empty(e.GetProperty("mobs").EnumerateArray());
            await c.WaitForAsync(401, 10000, s => s.GetProperty("phase").GetString() == "cleared");
            await c.WaitForAsync(200, 10000);
            Assert.Equal(1, Convert.ToInt32(await CharColumnAsync("DungeonsCompleted", charId)));
        }
        finally { await _f.ExecuteAsync("UPDATE tilemap_sheets SET IsEnabled = 1"); }
    }

    [Fact]
    public async Task PersistedDungeonIsListedAndRestoredOnJoinWithTheMapItWasCreatedWith()
    {
        // The 5-minute idle persistence has no seam to shorten it; the row it writes is inserted here,
        // with the seed and tier of a dungeon just created.
        await EnsureTilesAsync(_f);
        var (a, aId) = await HubPlayerAsync();
        await using var _ = a;
        // Creates a real tier-9 dungeon to learn its seed, then leaves it.
        var created = await a.RequestAsync(312, new { tier = 9 }, 301, 60000);
        await a.RequestAsync(302, new { }, 200);
        var id = Guid.NewGuid();
        // The inserted row copies that seed and tier, so a restore should regenerate the same map.
        await InsertPersistedAsync(id, aId, cleared: false, 9, created.GetProperty("seed").GetInt32());
        // The persisted row shows up under persistedDungeons, with its stored creator name.
        var listed = (await a.RequestAsync(310, new { }, 311)).GetProperty("persistedDungeons").EnumerateArray()
            .Single(d => d.GetProperty("id").GetString() == id.ToString());
        Assert.Equal("Saved", listed.GetProperty("creatorName").GetString());
        // Joining the persisted id restores the dungeon under that same id and tier.
        var joined = await a.RequestAsync(314, new { dungeonId = id.ToString() }, 301, 60000);
        Assert.True(joined.GetProperty("ok").GetBoolean(), joined.ToString());
        Assert.Equal(id.ToString(), Id(joined));
        Assert.Equal(9, joined.GetProperty("tier").GetInt32());
        // Each map field is compared as raw JSON text with the one from the original creation.
        foreach (var map in new[] { "width", "height", "tilesRLE", "tileSheets", "visualTiles" })
            Assert.Equal(created.GetProperty(map).ToString(), joined.GetProperty(map).ToString());
        Assert.NotEqual(JsonValueKind.Null, joined.GetProperty("visualTiles").ValueKind);
        Assert.NotEmpty(joined.GetProperty("mobs").EnumerateArray());
        // The persisted row is deleted once the dungeon has been restored.
        Assert.Equal(0L, Convert.ToInt64(await _f.ScalarAsync("SELECT COUNT(*) FROM dungeon_instances WHERE Id = @id", ("@id", id.ToString()))));
    }

    [Fact]
    public async Task QuickJoinMatchesTierBracketAndFreeRoom()
    {
        await EnsureTilesAsync(_f);
        const int tier = 4;
        await using var a = await PlayerAsync();
        // a creates the first tier-4 dungeon, whose id the quick-joins are compared against.
        var first = Id(await a.RequestAsync(312, new { tier }, 301, 60000));
        var redis = await _f.RedisAsync();
        var others = new List<GameClient>();
        // Twenty token accounts, enough to fill the first dungeon.
        for (int i = 0; i < 20; i++) others.Add(await TokenPlayerAsync(redis));
        try
        {
            // Same tier and bracket: quick-join lands in the running dungeon.
            Assert.Equal(first, Id(await others[0].RequestAsync(300, new { tier }, 301, 60000)));
            // Another tier: a new dungeon.
            Assert.NotEqual(first, Id(await others[1].RequestAsync(300, new { tier = tier - 1 }, 301, 60000)));
            // Another level bracket (a level-11 character): a new dungeon.
            await using (var high = await GameClient.ConnectWebSocketAsync(_f))
            {
                // Registers and logs in a fresh account that has no character yet.
                var (_, accountId) = await high.RegisterAndLoginAsync();
                // Inserted before the first dungeon request, so this level-11 row is the character
                // the server uses.
                await _f.ExecuteAsync("INSERT INTO dungeon_characters (AccountId, Name, CreatedAt, LastPlayedAt, Level, Experience, UnspentStatPoints, Strength, Intelligence, Wisdom, Endurance, Dexterity, CurrentHealth, CurrentMana, ResistancesJson, TotalKills, TotalDeaths, PlayersKilled, DungeonsCompleted, BossesKilled, Gold, IsDeleted) " +
                    "VALUES (@a, 'High', UTC_TIMESTAMP(), UTC_TIMESTAMP(), 11, 0, 0, 1, 1, 1, 1, 1, 50, 20, '{}', 0, 0, 0, 0, 0, 0, 0)", ("@a", accountId));
                // A level-11 character falls in another bracket, so quick-join starts a new
                // dungeon.
                Assert.NotEqual(first, Id(await high.RequestAsync(300, new { tier }, 301, 60000)));
            }
            // Fill the first dungeon to 20 players: the 21st cannot join it and quick-join sends it elsewhere.
            foreach (var o in others.Skip(2)) Assert.True((await o.RequestAsync(314, new { dungeonId = first }, 301)).GetProperty("ok").GetBoolean());
            // a, others[0] and the 18 accounts from others.Skip(2) make 20 players, so this next
            // account is refused with dungeon_full.
            await using var late = await TokenPlayerAsync(redis);
            AssertError(await late.RequestAsync(314, new { dungeonId = first }, 301), "dungeon_full");
            // Quick-join skips the full dungeon and starts another one.
            Assert.NotEqual(first, Id(await late.RequestAsync(300, new { tier }, 301, 60000)));
        }
        finally { foreach (var o in others) await o.DisposeAsync(); }
    }

    [Fact]
    public async Task CreateAndJoinErrors()
    {
        var (c, charId) = await HubPlayerAsync();
        await using var _ = c;
        var cleared = Guid.NewGuid();
        // A cleared persisted row, used to test refusal of a cleared dungeon.
        await InsertPersistedAsync(cleared, charId, cleared: true);
        // The errors are checked in order: a malformed id, an unknown guid, a cleared dungeon, and
        // a bracket minimum of 101.
        AssertError(await c.RequestAsync(314, new { dungeonId = "not-a-guid" }, 301), "invalid_dungeon_id");
        AssertError(await c.RequestAsync(314, new { dungeonId = Guid.NewGuid().ToString() }, 301), "dungeon_not_found");
        AssertError(await c.RequestAsync(314, new { dungeonId = cleared.ToString() }, 301), "dungeon_cleared");
        AssertError(await c.RequestAsync(312, new { tier = 6, bracketMin = 101 }, 301), "bracket_out_of_range");
        // With its own dungeon running, the character is refused by create, by join (even of its
        // own dungeon) and by quick-join, each with already_in_dungeon.
        var own = Id(await c.RequestAsync(312, new { tier = 6 }, 301, 60000));
        AssertError(await c.RequestAsync(312, new { tier = 6 }, 301), "already_in_dungeon");
        AssertError(await c.RequestAsync(314, new { dungeonId = own }, 301), "already_in_dungeon");
        AssertError(await c.RequestAsync(300, new { tier = 6 }, 301), "already_in_dungeon");
    }
}
