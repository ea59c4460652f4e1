/*
 * Exercises the connection and account opcodes over TCP and WebSocket against the shared server.
 * Each test checks the replies as well as the Redis keys and sessions rows that logins and
 * disconnects leave behind. Until polls a condition, because cleanup after a socket closes happens
 * some time after the close. NewName gives every account a unique username, so tests can share one
 * database. ConnectionLimitAndIdleTimeout starts and disposes its own server with lower limits.
 */
using System.Text.Json;
using Xunit;

namespace Server.Tests;

/// <summary>Connection and account jobs through the real server's framed protocol.</summary>
[Collection("server")]
public class ConnectionTests
{
    /// <summary>
    /// Shared by every test in the "server" collection.
    /// </summary>
    private readonly ServerFixture _f;
    public ConnectionTests(ServerFixture f) => _f = f;

    /// <summary>
    /// "c" plus ten hex digits of a new Guid, eleven characters in all.
    /// </summary>
    private static string NewName() => "c" + Guid.NewGuid().ToString("N")[..10];

    /// <summary>
    /// The condition is checked first, so one that is already true returns at once. Otherwise it is
    /// retried every 100 ms, and TimeoutException(what) is thrown once the deadline has passed.
    /// </summary>
    private static async Task Until(Func<Task<bool>> cond, string what, int timeoutMs = 15000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!await cond())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException(what);
            await Task.Delay(100);
        }
    }

    [Fact]
    public async Task EchoSendsPayloadBack()
    {
        await using var c = await GameClient.ConnectAsync(_f);
        // Opcode 1 echoes the payload back unchanged.
        var reply = await c.RequestAsync(1, new { hello = "world" }, 1);
        Assert.Equal("world", reply.GetProperty("hello").GetString());
    }

    [Fact]
    public async Task UnknownOpcodeReplies900AndConnectionStaysOpen()
    {
        await using var c = await GameClient.ConnectAsync(_f);
        // An unknown opcode gets a 900 reply naming the error and the op.
        var err = await c.RequestAsync(4242, new { }, 900);
        Assert.Equal("unknown_opcode", err.GetProperty("error").GetString());
        Assert.Equal(4242, err.GetProperty("op").GetInt32());
        // A later echo proves the connection is still usable after the error.
        Assert.Equal(7, (await c.RequestAsync(1, new { n = 7 }, 1)).GetProperty("n").GetInt32());
    }

    [Fact]
    public async Task RegisterCreatesAccount()
    {
        await using var c = await GameClient.ConnectAsync(_f);
        var name = NewName();
        // 100 registers an account and 101 answers it.
        var reg = await c.RequestAsync(100, new { username = name, password = "password123", email = name + "@example.com" }, 101);
        Assert.True(reg.GetProperty("ok").GetBoolean(), reg.ToString());
        // Exactly one row has that username.
        Assert.Equal(1L, Convert.ToInt64(await _f.ScalarAsync("SELECT COUNT(*) FROM accounts WHERE Username=@u", ("@u", name))));
    }

    [Fact]
    public async Task LoginWritesRedisKeysAndSessionRow()
    {
        await using var c = await GameClient.ConnectAsync(_f);
        var (token, id) = await c.RegisterAndLoginAsync();
        var redis = await _f.RedisAsync();
        // online:acct:{id} holds the token, and sess:{token} holds the account id.
        Assert.Equal(token, (string?)await redis.StringGetAsync($"online:acct:{id}"));
        Assert.Equal((long)id, (long)await redis.StringGetAsync($"sess:{token}"));
        // Login leaves exactly one unrevoked session row.
        Assert.Equal(1L, Convert.ToInt64(await _f.ScalarAsync("SELECT COUNT(*) FROM sessions WHERE AccountId=@a AND RevokedAt IS NULL", ("@a", id))));
    }

    [Fact]
    public async Task TokenAuthWorksOnSecondConnectionOverWebSocket()
    {
        await using var c = await GameClient.ConnectAsync(_f);
        var (token, id) = await c.RegisterAndLoginAsync();
        await using var ws = await GameClient.ConnectWebSocketAsync(_f);
        // A token from a TCP login also authenticates a WebSocket connection; 113 returns the
        // account id, and an echo then works.
        var auth = await ws.RequestAsync(112, new { token }, 113);
        Assert.True(auth.GetProperty("ok").GetBoolean(), auth.ToString());
        Assert.Equal(id, auth.GetProperty("accountId").GetUInt64());
        Assert.Equal(3, (await ws.RequestAsync(1, new { n = 3 }, 1)).GetProperty("n").GetInt32());
    }

    [Fact]
    public async Task DisconnectRemovesRedisKeysRevokesSessionAndDungeonSession()
    {
        // Not disposed by await using, because the test disposes it midway and then checks the
        // cleanup.
        var c = await GameClient.ConnectAsync(_f);
        var (token, id) = await c.RegisterAndLoginAsync();
        await c.RequestAsync(200, new { }, 200); // hub state creates the dungeon session
        var charId = Convert.ToUInt64(await _f.ScalarAsync("SELECT Id FROM dungeon_characters WHERE AccountId=@a", ("@a", id)));
        var redis = await _f.RedisAsync();
        // The player key exists while the character is connected.
        Assert.True(await redis.KeyExistsAsync($"player:{charId}"));
        await c.DisposeAsync();

        // Waits until all three Redis keys are gone and no session is unrevoked; the server log is
        // added to the failure message.
        await Until(async () => !await redis.KeyExistsAsync($"online:acct:{id}") && !await redis.KeyExistsAsync($"sess:{token}")
            && !await redis.KeyExistsAsync($"player:{charId}")
            && Convert.ToInt64(await _f.ScalarAsync("SELECT COUNT(*) FROM sessions WHERE AccountId=@a AND RevokedAt IS NULL", ("@a", id))) == 0,
            "disconnect cleanup\n" + _f.Log);
    }

    [Fact]
    public async Task ForceReconnectCommandClosesConnectionsAndTheirSessionsEnd()
    {
        await using var c = await GameClient.ConnectAsync(_f);
        var name = NewName();
        // The name is kept so the same account can log in again at the end.
        var (_, id) = await c.RegisterAndLoginAsync(name);
        await c.RequestAsync(200, new { }, 200);
        var redis = await _f.RedisAsync();
        // force_reconnect on server:command makes the server close every connection.
        await redis.PublishAsync(StackExchange.Redis.RedisChannel.Literal("server:command"), JsonSerializer.Serialize(new { command = "force_reconnect", timestamp = 1 }));
        // Reading from the closed socket ends in an IOException within 10 s.
        await Assert.ThrowsAnyAsync<IOException>(() => c.WaitForAsync(-1, 10000));
        // The account counts as online until its key disappears, so the test waits for that before
        // logging in again.
        await Until(async () => !await redis.KeyExistsAsync($"online:acct:{id}"), "disconnect cleanup\n" + _f.Log);
        await using var again = await GameClient.ConnectAsync(_f);
        // Logging in with the same credentials succeeds again once the old session has ended.
        Assert.True((await again.RequestAsync(110, new { usernameOrEmail = name, password = "password123" }, 111)).GetProperty("ok").GetBoolean());
    }

    [Fact]
    public async Task ConcurrentRegistrationsAllSucceed()
    {
        // Six connections are opened in parallel and then register in parallel.
        var clients = await Task.WhenAll(Enumerable.Range(0, 6).Select(_ => GameClient.ConnectAsync(_f)));
        try
        {
            var replies = await Task.WhenAll(clients.Select(c =>
            {
                var name = NewName();
                return c.RequestAsync(100, new { username = name, password = "password123", email = name + "@example.com" }, 101);
            }));
            Assert.All(replies, r => Assert.True(r.GetProperty("ok").GetBoolean(), r.ToString()));
        }
        finally { foreach (var c in clients) await c.DisposeAsync(); }
    }

    [Theory]
    [InlineData("ab", "password123", null, "invalid_username")]
    [InlineData(null, "short", null, "weak_password")]
    [InlineData(null, "password123", "long", "invalid_email")]
    [InlineData("taken", "password123", null, "username_taken")]
    [InlineData(null, "password123", "taken", "email_taken")]
    public async Task RegisterErrors(string? username, string password, string? email, string error)
    {
        await using var c = await GameClient.ConnectAsync(_f);
        var existing = NewName();
        // An existing account gives the "taken" cases a username and email to collide with.
        await c.RequestAsync(100, new { username = existing, password = "password123", email = existing + "@example.com" }, 101);
        // The "taken" username reuses the existing one, and null gets a fresh name.
        var name = username == "taken" ? existing : username ?? NewName();
        // "long" builds a 256-character address (250 a's plus "@x.com"); "taken" reuses the
        // existing address.
        var mail = email switch { "taken" => existing + "@example.com", "long" => new string('a', 250) + "@x.com", _ => name + "@example.com" };
        var reg = await c.RequestAsync(100, new { username = name, password, email = mail }, 101);
        Assert.False(reg.GetProperty("ok").GetBoolean());
        Assert.Equal(error, reg.GetProperty("error").GetString());
    }

    [Theory]
    [InlineData("not_found")]
    [InlineData("bad_credentials")]
    [InlineData("banned")]
    [InlineData("already_online")]
    public async Task LoginErrors(string error)
    {
        await using var first = await GameClient.ConnectAsync(_f);
        var name = NewName();
        var (_, id) = await first.RegisterAndLoginAsync(name);
        // The ban runs two days from now, and the reply is checked against it.
        var until = DateTime.UtcNow.AddDays(2);
        // Every case except already_online closes the first connection, so its login does not
        // count as still online.
        if (error != "already_online") await first.DisposeAsync();
        if (error == "banned")
            await _f.ExecuteAsync("UPDATE accounts SET IsBanned=1, BannedUntil=@u WHERE Id=@id", ("@u", until), ("@id", id));

        await using var c = await GameClient.ConnectAsync(_f);
        var login = await c.RequestAsync(110, new
        {
            usernameOrEmail = error == "not_found" ? NewName() : name,
            password = error == "bad_credentials" ? "wrongpass1" : "password123"
        }, 111);
        Assert.False(login.GetProperty("ok").GetBoolean());
        Assert.Equal(error, login.GetProperty("error").GetString());
        if (error == "banned")
            Assert.InRange(login.GetProperty("bannedUntilUtc").GetDateTime(), until.AddSeconds(-2), until.AddSeconds(2));
        else
            Assert.Equal(JsonValueKind.Null, login.GetProperty("bannedUntilUtc").ValueKind);
    }

    [Fact]
    public async Task InvalidTokenIsRefused()
    {
        await using var c = await GameClient.ConnectAsync(_f);
        // A fresh random token matches no stored session.
        var auth = await c.RequestAsync(112, new { token = Guid.NewGuid().ToString("N") }, 113);
        Assert.False(auth.GetProperty("ok").GetBoolean());
        Assert.Equal("invalid_or_expired", auth.GetProperty("error").GetString());
    }

    /// <summary>A second server with IDLE_TIMEOUT_S=10 and MAX_CONN=100 (their lowest values).</summary>
    [Fact]
    public async Task ConnectionLimitAndIdleTimeout()
    {
        // A separate server, so its low limits don't affect the shared one.
        var f2 = new ServerFixture();
        f2.ExtraEnvironment["IDLE_TIMEOUT_S"] = "10";
        f2.ExtraEnvironment["MAX_CONN"] = "100";
        var clients = new List<GameClient>();
        try
        {
            await f2.InitializeAsync(); // empties its own Redis database, where a stopped run may have left keys
            var idle = await GameClient.ConnectAsync(f2);
            clients.Add(idle);
            var (token, id) = await idle.RegisterAndLoginAsync();
            // Together with idle, the list now holds 100 connections, which is MAX_CONN.
            for (int i = 1; i < 100; i++) clients.Add(await GameClient.ConnectAsync(f2));
            await using (var extra = await GameClient.ConnectAsync(f2))
                await Assert.ThrowsAnyAsync<IOException>(() => extra.ReceiveAsync(10000));
            // The 100th connection still gets an echo, so only the extra one was refused.
            Assert.Equal(1, (await clients[99].RequestAsync(1, new { n = 1 }, 1)).GetProperty("n").GetInt32());

            // The logged-in connection has been silent since its login: the server closes it.
            await Assert.ThrowsAnyAsync<IOException>(() => idle.ReceiveAsync(30000));
            var redis = await f2.RedisAsync();
            // An idle close cleans up the same Redis keys and session rows as a disconnect.
            await Until(async () => !await redis.KeyExistsAsync($"online:acct:{id}") && !await redis.KeyExistsAsync($"sess:{token}")
                && Convert.ToInt64(await f2.ScalarAsync("SELECT COUNT(*) FROM sessions WHERE AccountId=@a AND RevokedAt IS NULL", ("@a", id))) == 0,
                "idle cleanup\n" + f2.Log);
        }
        finally
        {
            // The clients are closed before their server is stopped.
            foreach (var c in clients) await c.DisposeAsync();
            await f2.DisposeAsync();
        }
    }
}
