/*
 * Drives the real server end to end by seeding a character row through the fixture's SQL helpers,
 * connecting a GameClient, entering a dungeon with request 300, and then playing with 400 and 406
 * inputs while reading 401 state frames. EnterAsync decodes the run-length tile string of the 301
 * reply into a walkability grid. NextStep searches that grid breadth-first, so FightAsync can
 * steer the character around walls toward the nearest mob. FightAsync returns every other message
 * it passed over. NextAsync consumes those buffered messages before waiting on the socket, so
 * pushes that arrived mid-fight are not lost. Assertions then check the database, the hub state
 * and Redis-driven pushes.
 */
using System.Text.Json;
using Xunit;

namespace Server.Tests;

/// <summary>Movement, attack, mob and player death, loot containers, chat and Redis broadcasts
/// through the real server.</summary>
[Collection("server")]
public class CombatLootTests
{
    /// <summary>
    /// Shared by every test in the "server" collection; it gives access to SQL, Redis and the
    /// running server.
    /// </summary>
    private readonly ServerFixture _f;
    public CombatLootTests(ServerFixture f) => _f = f;

    /// <summary>A dungeon joined by a client: its map (walkable cells) and the client's character.</summary>
    private sealed record Run(GameClient C, ulong CharId, string Name, JsonElement Enter, bool[,] Walk);

    /// <summary>The ids of the tile definitions that can't be walked on (the seed's wall tile and any
    /// that other tests authored).</summary>
    private async Task<HashSet<int>> WallTilesAsync()
    {
        // GROUP_CONCAT folds all matching ids into one comma-separated string, and gives no string
        // when no tile definition is unwalkable.
        var ids = await _f.ScalarAsync("SELECT GROUP_CONCAT(Id) FROM tile_definitions WHERE IsWalkable=0");
        // Any result that is not a string becomes an empty set; for example "3,7" becomes {3, 7}.
        return ids is string list ? list.Split(',').Select(int.Parse).ToHashSet() : new();
    }

    /// <summary>Registers, logs in and writes the character row before the first game message.</summary>
    private async Task<(GameClient c, ulong charId, string name)> PlayerAsync(int str = 20, int end = 20, int health = 250, long gold = 0, int bagItems = 0)
    {
        // Each call makes a fresh connection and account, so tests never share a character.
        var c = await GameClient.ConnectAsync(_f);
        var (_, acct) = await c.RegisterAndLoginAsync();
        // The name is built from the account id, which keeps it unique across tests that share the
        // database.
        var name = "H" + acct;
        // Strength, Endurance, CurrentHealth and Gold come from the parameters; Level is 1 and the
        // other stats are 1, so a test can make a character sturdy or fragile and rich or poor.
        await _f.ExecuteAsync(@"INSERT INTO dungeon_characters (AccountId,Name,CreatedAt,LastPlayedAt,Level,Experience,UnspentStatPoints,Strength,Intelligence,Wisdom,Endurance,Dexterity,
            CurrentHealth,CurrentMana,ResistancesJson,TotalKills,TotalDeaths,PlayersKilled,DungeonsCompleted,BossesKilled,Gold,IsDeleted)
            VALUES (@a,@n,NOW(),NOW(),1,0,0,@s,1,1,@e,1,@h,20,'{}',0,0,0,0,0,@g,0)", ("@a", acct), ("@n", name), ("@s", str), ("@e", end), ("@h", health), ("@g", gold));
        // Reads the generated id back by account, which relies on this account having exactly one
        // character row.
        var id = Convert.ToUInt64(await _f.ScalarAsync("SELECT Id FROM dungeon_characters WHERE AccountId=@a", ("@a", acct)));
        // Fills slots 0 to bagItems-1 with one unequipped item of definition 21 each; bagItems 30
        // gives the full bag the overflow-chest test needs.
        for (int i = 0; i < bagItems; i++)
            await _f.ExecuteAsync("INSERT INTO dungeon_character_items (CharacterId,ItemDefinitionId,SlotIndex,IsEquipped,Quantity,AcquiredAt) VALUES (@c,21,@s,0,1,NOW())", ("@c", id), ("@s", i));
        return (c, id, name);
    }

    /// <summary>
    /// Returns the joined dungeon together with a grid in which true means the character can stand
    /// on that cell.
    /// </summary>
    private async Task<Run> EnterAsync(int tier = 1, int str = 20, int end = 20, int health = 250, long gold = 0, int bagItems = 0)
    {
        // The wall ids are read first, so tiles that other tests authored also count as walls.
        var walls = await WallTilesAsync();
        var (c, id, name) = await PlayerAsync(str, end, health, gold, bagItems);
        // Quick-joins the given tier and allows up to 60 s for the 301 reply.
        var e = await c.RequestAsync(300, new { tier }, 301, 60000);
        Assert.True(e.GetProperty("ok").GetBoolean(), e.ToString());
        // k is the running cell index across all runs, so each run continues where the previous
        // one stopped.
        int w = e.GetProperty("width").GetInt32(), h = e.GetProperty("height").GetInt32(), k = 0;
        var walk = new bool[w, h];
        // tilesRLE is a ';'-separated list of "tileId,count" runs that fill the map row by row.
        foreach (var run in e.GetProperty("tilesRLE").GetString()!.Split(';'))
        {
            var p = run.Split(',');
            // Cell k maps to column k % w and row k / w; with w = 10, k = 23 is (3, 2). A cell is
            // walkable unless its id is "0" or a wall id.
            for (int n = int.Parse(p[1]); n > 0; n--, k++) walk[k % w, k / w] = p[0] != "0" && !walls.Contains(int.Parse(p[0]));
        }
        return new Run(c, id, name, e, walk);
    }

    /// <summary>
    /// Picks this run's own entry out of a state frame by character id; First throws if the
    /// character is absent.
    /// </summary>
    private static JsonElement Me(JsonElement state, Run r) =>
        state.GetProperty("players").EnumerateArray().First(p => p.GetProperty("id").GetUInt64() == r.CharId);

    /// <summary>First step of a shortest walk over the map's cells from (x,y) to a cell next to the goal.</summary>
    private static (int x, int y)? NextStep(bool[,] walk, int x, int y, int gx, int gy)
    {
        // x is the first array index and y the second, matching how EnterAsync fills walk.
        int w = walk.GetLength(0), h = walk.GetLength(1);
        // prev holds each reached cell's predecessor and doubles as the visited mark; the start
        // points to itself so it is never enqueued again.
        var prev = new (int, int)?[w, h];
        var q = new Queue<(int x, int y)>();
        q.Enqueue((x, y)); prev[x, y] = (x, y);
        while (q.Count > 0)
        {
            var (cx, cy) = q.Dequeue();
            // A cell within Manhattan distance 1 of the goal ends the search, so the goal cell
            // itself never has to be walkable.
            if (Math.Abs(cx - gx) + Math.Abs(cy - gy) <= 1)
            {
                while (prev[cx, cy] is var (px, py) && (px, py) != (x, y)) (cx, cy) = (px, py);
                return (cx, cy);
            }
            // Only the four orthogonal neighbours are tried, so paths never cut corners
            // diagonally.
            foreach (var (nx, ny) in new[] { (cx + 1, cy), (cx - 1, cy), (cx, cy + 1), (cx, cy - 1) })
                if (nx >= 0 && ny >= 0 && nx < w && ny < h && walk[nx, ny] && prev[nx, ny] == null) { prev[nx, ny] = (cx, cy); q.Enqueue((nx, ny)); }
        }
        // Returned when no walkable path reaches the goal; FightAsync then heads straight at the
        // mob instead.
        return null;
    }

    /// <summary>Walks to the nearest living mob (input 400) and, if attack is set, attacks it (input
    /// 406) until a 401 reports a mob killed by this player, or until message stopOp arrives.
    /// Returns that death event (or the stopOp payload) and the other messages seen.</summary>
    private static async Task<(JsonElement ev, List<(int op, JsonElement p)> other)> FightAsync(Run r, bool attack = true, int stopOp = -1, Func<JsonElement, bool>? until = null)
    {
        // Keeps the skipped messages in arrival order, for NextAsync to consume later.
        var other = new List<(int, JsonElement)>();
        // The whole fight has 40 s, after which the TimeoutException below is thrown.
        var end = DateTime.UtcNow.AddSeconds(40);
        while (DateTime.UtcNow < end)
        {
            var (op, s) = await r.C.ReceiveAsync();
            // The stop message is returned as soon as it arrives, before any check of its type.
            if (op == stopOp) return (s, other);
            if (op != 401) { other.Add((op, s)); continue; }
            // 401 frames without a players list are neither acted on nor buffered.
            if (!s.TryGetProperty("players", out _)) continue;
            // until is checked before deaths, so a matching frame ends the fight even when it also
            // reports a kill.
            if (until?.Invoke(s) == true) return (s, other);
            foreach (var d in s.GetProperty("events").GetProperty("deaths").EnumerateArray())
                if (d.GetProperty("entityType").GetString() == "mob" && d.GetProperty("killerId").GetUInt64() == r.CharId) return (d, other);
            var me = Me(s, r);
            float x = me.GetProperty("x").GetSingle(), y = me.GetProperty("y").GetSingle();
            // Chooses the mob nearest by Manhattan distance; First throws if the frame lists no
            // mobs.
            var mob = s.GetProperty("mobs").EnumerateArray().OrderBy(m => Math.Abs(m.GetProperty("x").GetSingle() - x) + Math.Abs(m.GetProperty("y").GetSingle() - y)).First();
            float mx = mob.GetProperty("x").GetSingle(), my = mob.GetProperty("y").GetSingle();
            // Within 50 units (straight-line distance) the character stops, and it fires only when
            // attack is set.
            if (MathF.Sqrt((mx - x) * (mx - x) + (my - y) * (my - y)) < 50)
            {
                await r.C.SendAsync(400, new { dx = 0, dy = 0, aimAngle = 0 });
                // Atan2 gives the aim in radians from the player to the mob; a mob straight below
                // (dy > 0, dx = 0) gives π/2.
                if (attack) await r.C.SendAsync(406, new { aimAngle = MathF.Atan2(my - y, mx - x) });
                continue;
            }
            // Positions are in units and cells are 32 units wide, so x = 100 lies in cell 3.
            var step = NextStep(r.Walk, (int)(x / 32), (int)(y / 32), (int)(mx / 32), (int)(my / 32));
            // Aims at the centre of the next cell; step (4, 7) gives (144, 240). Without a path it
            // aims at the mob's own position.
            float tx = step is { } t ? t.x * 32 + 16 : mx, ty = step is { } u ? u.y * 32 + 16 : my;
            // Normalises to a unit direction; the floor of 1 avoids division by zero when the
            // character is already on the target point.
            float len = MathF.Max(1, MathF.Sqrt((tx - x) * (tx - x) + (ty - y) * (ty - y)));
            // One move is sent per state frame, so the direction is corrected every tick.
            await r.C.SendAsync(400, new { dx = (tx - x) / len, dy = (ty - y) / len, aimAngle = 0 });
        }
        throw new TimeoutException("no mob killed / no message " + stopOp);
    }

    /// <summary>
    /// Lets callers read a message that FightAsync may already have consumed from the socket.
    /// </summary>
    private static async Task<JsonElement> NextAsync(GameClient c, List<(int op, JsonElement p)> seen, int op, int timeoutMs = 15000)
    {
        // Takes the first buffered message with the op and removes it, so a second call returns
        // the next one.
        var i = seen.FindIndex(m => m.op == op);
        // Only when nothing is buffered does it wait on the socket, for up to timeoutMs.
        if (i < 0) return await c.WaitForAsync(op, timeoutMs);
        var p = seen[i].p; seen.RemoveAt(i); return p;
    }

    [Fact]
    public async Task MoveInputChangesPositionInStateUpdates()
    {
        var r = await EnterAsync();
        await using var cl = r.C;
        // A dungeon without mobs would give the later fights nothing to find.
        Assert.True(r.Enter.GetProperty("mobs").GetArrayLength() > 0, "no mobs in 301");
        // Records the starting x from the first frame that carries players.
        var s0 = await r.C.WaitForAsync(401, 10000, s => s.TryGetProperty("players", out _));
        float x0 = Me(s0, r).GetProperty("x").GetSingle();
        await r.C.SendAsync(400, new { dx = 1, dy = 0, aimAngle = 0 });
        // Passes once x has grown by more than 5 units after a single rightward input.
        await r.C.WaitForAsync(401, 10000, s => s.TryGetProperty("players", out _) && Me(s, r).GetProperty("x").GetSingle() > x0 + 5);
    }

    [Fact]
    public async Task KillingAMobPutsLootInInventoryAndSavesXpAndKills()
    {
        var r = await EnterAsync();
        await using var cl = r.C;
        // Fights with attack on until the first kill credited to this character.
        var (death, seen) = await FightAsync(r);
        Assert.True(death.GetProperty("xp").GetInt32() > 0);
        // The 430 popup may have arrived during the fight, so it is taken from the buffered
        // messages first.
        var popup = await NextAsync(r.C, seen, 430);
        var first = popup.GetProperty("items")[0];
        // The popup's first item must now be a row in the character's inventory.
        Assert.True(Convert.ToInt64(await _f.ScalarAsync("SELECT COUNT(*) FROM dungeon_character_items WHERE CharacterId=@c AND ItemDefinitionId=@i",
            ("@c", r.CharId), ("@i", first.GetProperty("id").GetInt32()))) > 0);
        // Leaving with 302 returns the 200 hub state, whose xp shows the kill's experience was
        // kept.
        var hub = await r.C.RequestAsync(302, new { }, 200);
        Assert.True(hub.GetProperty("character").GetProperty("xp").GetInt64() > 0);
        // Exactly 1, because FightAsync stops at the first kill.
        Assert.Equal(1, Convert.ToInt32(await _f.ScalarAsync("SELECT TotalKills FROM dungeon_characters WHERE Id=@c", ("@c", r.CharId))));
    }

    [Fact]
    public async Task OverflowLootChestOpensClosesAndItsItemsAreTaken()
    {
        // Thirty bag items leave no room, so the kill's loot arrives as chest 441 instead of going
        // into the inventory.
        var r = await EnterAsync(bagItems: 30);
        await using var cl = r.C;
        var (_, seen) = await FightAsync(r);
        var appeared = await NextAsync(r.C, seen, 441);
        int chestId = appeared.GetProperty("chestId").GetInt32(), count = appeared.GetProperty("itemCount").GetInt32();
        Assert.True(count > 0);
        // 420 opens the chest, and 442 lists its contents.
        await r.C.SendPascalAsync(420, new { ChestId = chestId });
        var open = await r.C.WaitForAsync(442);
        // The list always has 100 entries, whatever itemCount says.
        Assert.Equal(100, open.GetProperty("items").GetArrayLength());
        int firstDef = open.GetProperty("items")[0].GetProperty("definitionId").GetInt32();
        // 426 closes the chest; the test waits for a state frame that shows the chest with isOpen
        // false.
        await r.C.SendPascalAsync(426, new { ChestId = chestId });
        await r.C.WaitForAsync(401, 5000, s => s.TryGetProperty("lootChests", out var lc) &&
            lc.EnumerateArray().Any(c => c.GetProperty("id").GetInt32() == chestId && !c.GetProperty("isOpen").GetBoolean()));
        // A full bag refuses the item; with ten slots free one item goes to the asked slot, then the rest.
        await r.C.SendPascalAsync(422, new { ChestId = chestId, SlotIndex = 0, TargetSlotIndex = 29 });
        Assert.Equal("Inventory full", (await r.C.WaitForAsync(999)).GetProperty("message").GetString());
        // Removes slots 20 to 29, so 20 items remain and ten slots are free.
        await _f.ExecuteAsync("DELETE FROM dungeon_character_items WHERE CharacterId=@c AND SlotIndex>=20", ("@c", r.CharId));
        // The same request now succeeds, and 501 confirms the inventory change.
        await r.C.SendPascalAsync(422, new { ChestId = chestId, SlotIndex = 0, TargetSlotIndex = 29 });
        await r.C.WaitForAsync(501);
        // 424 takes everything left in the chest, and 443 names the chest it came from.
        await r.C.SendPascalAsync(424, new { ChestId = chestId });
        Assert.Equal(chestId, (await r.C.WaitForAsync(443)).GetProperty("lootChestId").GetInt32());
        // The item moved first went to slot 29, the slot that was asked for.
        Assert.Equal(firstDef, Convert.ToInt32(await _f.ScalarAsync("SELECT ItemDefinitionId FROM dungeon_character_items WHERE CharacterId=@c AND SlotIndex=29", ("@c", r.CharId))));
        // The 20 kept items plus every chest item; with count 3 the character holds 23.
        Assert.Equal(20 + count, Convert.ToInt32(await _f.ScalarAsync("SELECT COUNT(*) FROM dungeon_character_items WHERE CharacterId=@c", ("@c", r.CharId))));
    }

    [Fact]
    public async Task PlayerDeathLosesBagItemsAndATenthOfGoldAndCountsOneDeath()
    {
        // One health point, minimal strength and endurance, 100 gold and two bag items make the
        // first mob hit fatal.
        var r = await EnterAsync(str: 1, end: 1, health: 1, gold: 100, bagItems: 2);
        await using var cl = r.C;
        // With attack off, the character only walks up to mobs until the 440 loss message arrives.
        var (lost, seen) = await FightAsync(r, attack: false, stopOp: 440);
        Assert.Equal(2, lost.GetProperty("items").GetArrayLength());
        // A tenth of the 100 gold is 10.
        Assert.Equal(10, lost.GetProperty("gold").GetInt64());
        // After death the server sends the 200 hub state, which may already be buffered.
        await NextAsync(r.C, seen, 200);
        // Gives the death's database writes a second before the rows are read.
        await Task.Delay(1000);
        Assert.Equal(0L, Convert.ToInt64(await _f.ScalarAsync("SELECT COUNT(*) FROM dungeon_character_items WHERE CharacterId=@c", ("@c", r.CharId))));
        // 100 − 10 = 90 remain in the database.
        Assert.Equal(90L, Convert.ToInt64(await _f.ScalarAsync("SELECT Gold FROM dungeon_characters WHERE Id=@c", ("@c", r.CharId))));
        // The cached character, which later saves write back whole, holds the same gold.
        Assert.Equal(90L, (await r.C.RequestAsync(200, new { }, 200)).GetProperty("character").GetProperty("gold").GetInt64());
        // One death adds exactly one to TotalDeaths.
        Assert.Equal(1, Convert.ToInt32(await _f.ScalarAsync("SELECT TotalDeaths FROM dungeon_characters WHERE Id=@c", ("@c", r.CharId))));
    }

    [Fact]
    public async Task MobsUseTheAbilitiesAssignedToThem()
    {
        // The ability hits for 5000 base damage; LAST_INSERT_ID in the same batch returns the new
        // row's id.
        var ability = Convert.ToInt32(await _f.ScalarAsync(@"INSERT INTO dungeon_mob_abilities (Name,Description,`Key`,AbilityType,Targeting,BaseDamage,DamagePerTier,DamageTypeKey,
            `Range`,AoeRadius,ConeAngle,Cooldown,CastTime,AnimationDuration,AnimationKey,ProjectileSpeed,SummonCount,StatModifier,EffectDuration,DotDamagePerTick,DotTickInterval,
            SpeedModifier,DisplacementDistance,Priority,ManaCost,IsEnabled,CreatedAt,UpdatedAt)
            VALUES ('Crush','','crush',0,0,5000,1,'physical',0,0,0,1,0,0.5,'attack',300,1,1,3,5,1,0.5,100,10,0,1,NOW(),NOW()); SELECT LAST_INSERT_ID()"));
        // Assigns the ability to every mob definition for phase 0, so any mob met can use it.
        await _f.ExecuteAsync("INSERT INTO dungeon_mob_ability_assignments (MobDefinitionId,AbilityDefinitionId,Phase,IsEnabled) SELECT Id,@a,0,1 FROM dungeon_mob_definitions", ("@a", ability));
        using var admin = await AdminClient.LoginAsync(_f);
        // Makes the server reload its mob cache; it is needed both after the assignment and after
        // its removal.
        async Task RefreshMobsAsync() => Assert.True((await admin.PostFormAsync("/admin/api?handler=RefreshCache&type=mobs", new Dictionary<string, string>(), "/admin/broadcast")).IsSuccessStatusCode);
        try
        {
            await RefreshMobsAsync();
            // Tier 9 guarantees the ability fights; the health and endurance are set so the
            // character outlives the first big hit.
            var r = await EnterAsync(tier: 9, end: 1000, health: 10050); // survives a hit: 5000 less 500 for endurance
            await using var c = r.C;
            // The basic attack does tens of damage; the assigned ability thousands.
            await FightAsync(r, attack: false, until: s => s.GetProperty("events").GetProperty("damage").EnumerateArray()
                .Any(d => d.GetProperty("sourceType").GetString() == "mob" && d.GetProperty("damage").GetSingle() >= 1000));
        }
        finally
        {
            // Removes the assignment and reloads, so other tests on the shared server meet normal
            // mobs again; the ability row itself stays.
            await _f.ExecuteAsync("DELETE FROM dungeon_mob_ability_assignments WHERE AbilityDefinitionId=@a", ("@a", ability));
            await RefreshMobsAsync();
        }
    }

    [Fact]
    public async Task ChatReachesHubPlayersAndThePlayersOfTheSameDungeon()
    {
        var (a, _, aName) = await PlayerAsync();
        var (b, _, bName) = await PlayerAsync();
        await using var ca = a; await using var cb = b;
        // The 200 request puts both characters in the hub, where hub chat is delivered.
        await a.RequestAsync(200, new { }, 200);
        await b.RequestAsync(200, new { }, 200);
        var text = "hub " + Guid.NewGuid();
        // The text is padded with spaces, but b waits for the unpadded text, so the server must
        // trim it.
        await a.SendPascalAsync(260, new { Message = "  " + text + "  " });
        var hub = await b.WaitForAsync(261, 10000, m => m.GetProperty("message").GetString() == text);
        Assert.Equal(aName, hub.GetProperty("sender").GetString());
        var enter = await a.RequestAsync(312, new { tier = 1 }, 301, 60000); // create: quick-join may land where a boss was killed, which 314 refuses
        // b joins a's new dungeon by its id through 314.
        var join = await b.RequestAsync(314, new { dungeonId = enter.GetProperty("dungeonId").GetString() }, 301, 60000);
        Assert.True(join.GetProperty("ok").GetBoolean(), join.ToString());
        text = "dungeon " + Guid.NewGuid();
        await b.SendPascalAsync(260, new { Message = text });
        // A chat sent inside a dungeon reaches the other player in it, with sender name and type
        // "normal".
        var msg = await a.WaitForAsync(261, 10000, m => m.GetProperty("message").GetString() == text);
        Assert.Equal(bName, msg.GetProperty("sender").GetString());
        Assert.Equal("normal", msg.GetProperty("type").GetString());
    }

    [Fact]
    public async Task AssetRefreshCommandSendsTheManifestAndRedisBroadcastReachesConnectedPlayers()
    {
        var (c, _, _) = await PlayerAsync();
        await using var cl = c;
        // Puts the character in the hub, among the connected players who receive pushes.
        await c.RequestAsync(200, new { }, 200);
        var redis = await _f.RedisAsync();
        var text = "maintenance " + Guid.NewGuid();
        // A refresh_assets command on the server:command channel makes the server push 321
        // carrying "assets".
        await redis.PublishAsync(StackExchange.Redis.RedisChannel.Literal("server:command"), JsonSerializer.Serialize(new { command = "refresh_assets", timestamp = 1 }));
        Assert.True((await c.WaitForAsync(321, 10000)).TryGetProperty("assets", out _));
        // A message on server:broadcast reaches the client as 600, with its type and text; the
        // guid tells this broadcast apart from others.
        await redis.PublishAsync(StackExchange.Redis.RedisChannel.Literal("server:broadcast"), JsonSerializer.Serialize(new { type = "warning", message = text, duration = 5, timestamp = 1 }));
        var b = await c.WaitForAsync(600, 10000, m => m.GetProperty("message").GetString() == text);
        Assert.Equal("warning", b.GetProperty("type").GetString());
    }
}
