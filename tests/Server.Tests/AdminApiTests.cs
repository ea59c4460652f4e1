/*
 * Integration tests that drive the admin REST API of a running server shared through the "server"
 * collection fixture. Each test makes its own accounts through AccountAsync: a real game
 * connection registers and logs in, the role is then written straight into the accounts table, and
 * an HttpClient carries the session token as a Bearer header. Results are checked both from the
 * JSON replies and by querying the database through the fixture. The role numbers in use are 0
 * Player, 10 Vip, 20 Moderator, 30 for the admin caller and 40 after bootstrap.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace Server.Tests;

/// <summary>Admin REST API with the Bearer token of a game login, through the real server.</summary>
[Collection("server")]
public class AdminApiTests : IAsyncLifetime
{
    private readonly ServerFixture _f;
    /// <summary>
    /// Every game connection AccountAsync opens, kept open so its session stays valid until
    /// DisposeAsync closes them all at teardown.
    /// </summary>
    private readonly List<IAsyncDisposable> _open = new();
    public AdminApiTests(ServerFixture f) => _f = f;

    /// <summary>
    /// Nothing to prepare: tests use fresh GUID-based account names, so they do not depend on each
    /// other's data.
    /// </summary>
    public Task InitializeAsync() => Task.CompletedTask;
    public async Task DisposeAsync() { foreach (var d in _open) await d.DisposeAsync(); }

    /// <summary>A logged-in account of the role (its game connection stays open, as the session row lives while it does) and an HTTP client with its token.</summary>
    private async Task<(ulong id, string name, HttpClient http, GameClient game)> AccountAsync(ServerFixture f, int role, string? name = null)
    {
        // The default name is "a" plus 10 hex characters of a new GUID, so repeated runs against
        // the same database do not collide.
        name ??= "a" + Guid.NewGuid().ToString("N")[..10];
        var game = await GameClient.ConnectAsync(f);
        _open.Add(game);
        var (token, id) = await game.RegisterAndLoginAsync(name);
        // The role changes after the token was issued, so every test here relies on the API
        // applying the role stored on the account row to that token.
        await f.ExecuteAsync("UPDATE accounts SET Role=@r WHERE Id=@id", ("@r", role), ("@id", id));
        // One client per account keeps each token's Authorization header separate;
        // UnauthorizedWithoutValidToken later clears or replaces it.
        var http = new HttpClient { BaseAddress = new Uri(f.BaseUrl) };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return (id, name, http, game);
    }

    /// <summary>
    /// Fails with the status code and raw body in the message, so a refused call shows the server's
    /// error text, then returns the parsed JSON root.
    /// </summary>
    private static async Task<JsonElement> Ok(HttpResponseMessage res)
    {
        var body = await res.Content.ReadAsStringAsync();
        Assert.True(res.StatusCode == HttpStatusCode.OK, $"{(int)res.StatusCode} {body}");
        return JsonDocument.Parse(body).RootElement;
    }

    /// <summary>
    /// Attempts a login on a fresh connection by sending message 110 and awaiting reply 111, and
    /// returns that reply's error string; null means the login went through.
    /// </summary>
    private async Task<string?> LoginErrorAsync(string name)
    {
        await using var c = await GameClient.ConnectAsync(_f);
        var login = await c.RequestAsync(110, new { usernameOrEmail = name, password = "password123" }, 111);
        return login.GetProperty("error").GetString();
    }

    [Fact]
    public async Task CacheRefreshReloadsRecipes()
    {
        var admin = await AccountAsync(_f, 30);
        var body = await Ok(await admin.http.PostAsync("/api/admin/cache/refresh", null));
        Assert.Contains("recipes", body.GetProperty("refreshed").EnumerateArray().Select(e => e.GetString()));
    }

    [Fact]
    public async Task GetAccountById()
    {
        var mod = await AccountAsync(_f, 20);
        var target = await AccountAsync(_f, 0);
        var body = await Ok(await mod.http.GetAsync($"/api/admin/accounts/{target.id}"));
        Assert.Equal(target.name, body.GetProperty("username").GetString());
        Assert.Equal("Player", body.GetProperty("role").GetString());
    }

    [Fact]
    public async Task SearchAccountsFiltersAndPages()
    {
        var mod = await AccountAsync(_f, 20);
        // A unique prefix makes only these three accounts match the filter: with pageSize 2 that
        // gives totalPages 2, and page 2 holds the single remaining account.
        var prefix = "s" + Guid.NewGuid().ToString("N")[..8];
        for (int i = 0; i < 3; i++) await AccountAsync(_f, 0, prefix + i);
        var body = await Ok(await mod.http.GetAsync($"/api/admin/accounts?username={prefix}&pageSize=2&page=2"));
        Assert.Equal(3, body.GetProperty("totalCount").GetInt32());
        Assert.Equal(2, body.GetProperty("totalPages").GetInt32());
        Assert.Single(body.GetProperty("accounts").EnumerateArray());
    }

    [Fact]
    public async Task SetRolePromotesToVip()
    {
        var admin = await AccountAsync(_f, 30);
        var target = await AccountAsync(_f, 0);
        // The role is sent by name and stored as its number, 10 for "Vip".
        var body = await Ok(await admin.http.PostAsJsonAsync($"/api/admin/accounts/{target.id}/role", new { role = "Vip" }));
        Assert.Equal("Vip", body.GetProperty("newRole").GetString());
        Assert.Equal(10, Convert.ToInt32(await _f.ScalarAsync("SELECT Role FROM accounts WHERE Id=@id", ("@id", target.id))));
    }

    [Fact]
    public async Task BanRevokesSessionsAndRefusesNextLogin()
    {
        var mod = await AccountAsync(_f, 20);
        var target = await AccountAsync(_f, 0);
        // The duration "1.00:00:00" is one day in TimeSpan format; the target has one open
        // session, so exactly one is revoked.
        var body = await Ok(await mod.http.PostAsJsonAsync($"/api/admin/accounts/{target.id}/ban", new { duration = "1.00:00:00", reason = "test" }));
        Assert.Equal(1, body.GetProperty("sessionsRevoked").GetInt32());
        Assert.Equal(0L, Convert.ToInt64(await _f.ScalarAsync("SELECT COUNT(*) FROM sessions WHERE AccountId=@a AND RevokedAt IS NULL", ("@a", target.id))));
        // Closing the target's connection first means the next login attempt is judged only on the
        // ban.
        await target.game.DisposeAsync();
        Assert.Equal("banned", await LoginErrorAsync(target.name));
    }

    [Fact]
    public async Task UnbanLetsAccountLogInAgain()
    {
        var mod = await AccountAsync(_f, 20);
        var target = await AccountAsync(_f, 0);
        await target.game.DisposeAsync();
        // The ban is written directly, so unban is tested without going through the ban endpoint.
        await _f.ExecuteAsync("UPDATE accounts SET IsBanned=1 WHERE Id=@id", ("@id", target.id));
        await Ok(await mod.http.PostAsync($"/api/admin/accounts/{target.id}/unban", null));
        // The disconnect cleanup may still hold the online marker for a moment.
        string? error = "already_online";
        // Retries up to 50 times, 100 ms apart, only while the error is "already_online"; any
        // other error ends the loop and fails the null check.
        for (int i = 0; i < 50 && error == "already_online"; i++, await Task.Delay(100)) error = await LoginErrorAsync(target.name);
        Assert.Null(error);

        // As with banning, a moderator cannot lift the ban of an account ranked at or above them.
        var admin = await AccountAsync(_f, 30);
        // Moderator 20 trying to unban admin 30 must get 400 and leave the row banned.
        await _f.ExecuteAsync("UPDATE accounts SET IsBanned=1 WHERE Id=@id", ("@id", admin.id));
        Assert.Equal(HttpStatusCode.BadRequest, (await mod.http.PostAsync($"/api/admin/accounts/{admin.id}/unban", null)).StatusCode);
        Assert.True(Convert.ToBoolean(await _f.ScalarAsync("SELECT IsBanned FROM accounts WHERE Id=@id", ("@id", admin.id))));
    }

    [Fact]
    public async Task MeShowsProfileAndPermissions()
    {
        var mod = await AccountAsync(_f, 20);
        var body = await Ok(await mod.http.GetAsync("/api/admin/me"));
        Assert.Equal(mod.name, body.GetProperty("username").GetString());
        Assert.Equal("Moderator", body.GetProperty("role").GetString());
        Assert.Contains("view_accounts", body.GetProperty("permissions").EnumerateArray().Select(e => e.GetString()));
    }

    /// <summary>Bootstrap needs a database without admins: a second server of its own.</summary>
    [Fact]
    public async Task BootstrapPromotesToSuperAdminWithTheKey()
    {
        // A second fixture with its own empty database, disposed in the finally block even when an
        // assertion fails.
        var f2 = new ServerFixture();
        try
        {
            await f2.StartAsync(); // no Redis flush; registering writes nothing to Redis
            var name = "b" + Guid.NewGuid().ToString("N")[..10];
            await using (var c = await GameClient.ConnectAsync(f2))
                Assert.True((await c.RequestAsync(100, new { username = name, password = "password123", email = name + "@example.com" }, 101)).GetProperty("ok").GetBoolean());
            using var http = new HttpClient { BaseAddress = new Uri(f2.BaseUrl) };
            var wrong = await http.PostAsJsonAsync("/api/admin/bootstrap", new { username = name, bootstrapKey = "wrong" });
            // A wrong key gets 401 and must leave the account unpromoted, so the next call with
            // the real key still has a target to raise to 40.
            Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
            await Ok(await http.PostAsJsonAsync("/api/admin/bootstrap", new { username = name, bootstrapKey = ServerFixture.BootstrapKey }));
            Assert.Equal(40, Convert.ToInt32(await f2.ScalarAsync("SELECT Role FROM accounts WHERE Username=@u", ("@u", name))));
        }
        finally { await f2.DisposeAsync(); }
    }

    [Fact]
    public async Task BootstrapRefusedWhenAnAdminExists()
    {
        // The admin is created only so that an admin exists; the bootstrap call carries no token
        // and must be refused with the target still at 0.
        var admin = await AccountAsync(_f, 30);
        var target = await AccountAsync(_f, 0);
        using var http = new HttpClient { BaseAddress = new Uri(_f.BaseUrl) };
        var res = await http.PostAsJsonAsync("/api/admin/bootstrap", new { username = target.name, bootstrapKey = ServerFixture.BootstrapKey });
        Assert.Equal(HttpStatusCode.BadRequest, res.StatusCode);
        Assert.Equal(0, Convert.ToInt32(await _f.ScalarAsync("SELECT Role FROM accounts WHERE Id=@id", ("@id", target.id))));
    }

    /// <summary>
    /// Row 3 traced: caller 30 promoting a player to "Admin" is refused as the caller's own level;
    /// row 4 has a moderator banning another moderator.
    /// </summary>
    [Theory]
    [InlineData("role", 30, "self", 30, "Player", "Cannot modify your own role")]
    [InlineData("role", 30, "other", 30, "Player", "Cannot modify someone at your level or above")]
    [InlineData("role", 30, "other", 0, "Admin", "Cannot promote to your level or above")]
    [InlineData("ban", 20, "other", 20, null, "Cannot ban someone at your level or above")]
    public async Task RankRulesRefuse(string action, int callerRole, string target, int targetRole, string? newRole, string error)
    {
        var caller = await AccountAsync(_f, callerRole);
        var targetId = target == "self" ? caller.id : (await AccountAsync(_f, targetRole)).id;
        // The role action sends only a role and the ban action only a reason; the cast to object
        // gives the conditional one type.
        var res = await caller.http.PostAsJsonAsync($"/api/admin/accounts/{targetId}/{action}", action == "role" ? new { role = newRole } : (object)new { reason = "x" });
        Assert.Equal(HttpStatusCode.BadRequest, res.StatusCode);
        Assert.Contains(error, await res.Content.ReadAsStringAsync());
        // The stored role must be unchanged in every row, which for the ban row is the only thing
        // checked.
        Assert.Equal(targetRole, Convert.ToInt32(await _f.ScalarAsync("SELECT Role FROM accounts WHERE Id=@id", ("@id", targetId))));
    }

    [Theory]
    [InlineData("missing")]
    [InlineData("unknown")]
    [InlineData("revoked")]
    public async Task UnauthorizedWithoutValidToken(string kind)
    {
        // Missing drops the header, unknown sends a random 32-hex token, and revoked marks every
        // session of the account revoked while its connection stays open; each case must get 401.
        var admin = await AccountAsync(_f, 30);
        if (kind == "missing") admin.http.DefaultRequestHeaders.Authorization = null;
        if (kind == "unknown") admin.http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Guid.NewGuid().ToString("N"));
        if (kind == "revoked")
            await _f.ExecuteAsync("UPDATE sessions SET RevokedAt=UTC_TIMESTAMP() WHERE AccountId=@a", ("@a", admin.id));
        Assert.Equal(HttpStatusCode.Unauthorized, (await admin.http.GetAsync("/api/admin/me")).StatusCode);
    }
}
