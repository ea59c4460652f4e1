/*
 * Exercises the admin player-management, broadcast and api pages end to end against the shared
 * "server" fixture. Players are created through a real GameClient registration. Admin actions are
 * posted as forms with AdminClient.PostFormAsync, usually naming the page the form comes from.
 * Effects are checked three ways: direct SQL through the fixture, Redis keys and channels, and
 * game-protocol replies. Every test uses fresh random names, so tests sharing the database do not
 * collide on accounts.
 */
using System.Net;
using System.Text.Json;
using StackExchange.Redis;
using Xunit;

namespace Server.Tests;

/// <summary>Admin panel: Players list / edit / character, Broadcast and the Api page.</summary>
[Collection("server")]
public class AdminPlayersBroadcastTests
{
    private readonly ServerFixture _f;
    public AdminPlayersBroadcastTests(ServerFixture f) => _f = f;

    /// <summary>
    /// "p" plus the first 10 hex characters of a GUID gives an 11-character name that differs on
    /// each call.
    /// </summary>
    private static string NewName() => "p" + Guid.NewGuid().ToString("N")[..10];

    private async Task<ulong> RegisterAsync(string name)
    {
        // The connection is disposed when this returns and only the account id is kept. Later game
        // logins for the same name expect success, so they depend on this connection being gone.
        await using var g = await GameClient.ConnectAsync(_f);
        return (await g.RegisterAndLoginAsync(name)).accountId;
    }

    private async Task<JsonElement> GameLoginAsync(string name, string password = "password123")
    {
        await using var g = await GameClient.ConnectAsync(_f);
        // Sends request opcode 110 with the credentials and waits for reply opcode 111 on a new
        // connection. The raw reply is returned so callers can read "ok" and "error" themselves.
        return await g.RequestAsync(110, new { usernameOrEmail = name, password }, 111);
    }

    private static Dictionary<string, string> Form(params string[] kv)
    {
        var d = new Dictionary<string, string>();
        // Arguments are taken as key, value pairs. An odd count indexes past the end and throws,
        // and a repeated key keeps its last value.
        for (int i = 0; i < kv.Length; i += 2) d[kv[i]] = kv[i + 1];
        return d;
    }

    [Fact]
    public async Task PlayerListFiltersByStatus()
    {
        using var admin = await AdminClient.LoginAsync(_f);
        var name = NewName();
        await RegisterAsync(name);
        // The search term narrows the list to this player, and the ">name<" form matches the name
        // as element text rather than inside an attribute.
        Assert.Contains($">{name}<", await admin.GetStringAsync($"/admin/players?search={name}&status=active"));
        // A newly registered account is not banned, so the banned filter must leave it out.
        Assert.DoesNotContain($">{name}<", await admin.GetStringAsync($"/admin/players?search={name}&status=banned"));
    }

    [Fact]
    public async Task SetRoleIsStored()
    {
        using var admin = await AdminClient.LoginAsync(_f);
        var id = await RegisterAsync(NewName());
        // The form sends the role by name and the edit page is passed as the form's page.
        var res = await admin.PostFormAsync("/admin/players/edit?handler=SetRole", Form("accountId", $"{id}", "newRole", "Moderator"), $"/admin/players/edit?id={id}");
        Assert.Equal(HttpStatusCode.OK, res.StatusCode);
        // The role name Moderator is expected to be stored in the Role column as the number 20.
        Assert.Equal(20, Convert.ToInt32(await _f.ScalarAsync("SELECT Role FROM accounts WHERE Id=@id", ("@id", id))));
    }

    [Theory]
    [InlineData("permanent", "", "SELECT IsBanned FROM accounts WHERE Id=@id")]
    [InlineData("temporary", "2099-01-01T00:00", "SELECT IFNULL(BannedUntil > UTC_TIMESTAMP(), 0) FROM accounts WHERE Id=@id")]
    public async Task BanRefusesGameLoginAndUnbanLiftsIt(string banType, string bannedUntil, string bannedSql)
    {
        using var admin = await AdminClient.LoginAsync(_f);
        var name = NewName();
        var id = await RegisterAsync(name);
        var page = $"/admin/players/edit?id={id}";

        // The ban post's status is not checked here; the SQL check below is what proves it took
        // effect.
        await admin.PostFormAsync("/admin/players/edit?handler=Ban", Form("accountId", $"{id}", "banType", banType, "bannedUntil", bannedUntil), page);
        Assert.True(Convert.ToBoolean(await _f.ScalarAsync(bannedSql, ("@id", id))));
        // A banned account's game login must fail with the error "banned", not just be flagged in
        // the database.
        var refused = await GameLoginAsync(name);
        Assert.False(refused.GetProperty("ok").GetBoolean());
        Assert.Equal("banned", refused.GetProperty("error").GetString());

        // Unban must clear whichever field the ban set, so the same SQL now reads false and game
        // login succeeds again.
        await admin.PostFormAsync("/admin/players/edit?handler=Unban", Form("accountId", $"{id}"), page);
        Assert.False(Convert.ToBoolean(await _f.ScalarAsync(bannedSql, ("@id", id))));
        Assert.True((await GameLoginAsync(name)).GetProperty("ok").GetBoolean());
    }

    [Fact]
    public async Task BanMessageIsInThePageItsPostReturnsOnly()
    {
        using var admin = await AdminClient.LoginAsync(_f);
        var id = await RegisterAsync(NewName());
        var page = $"/admin/players/edit?id={id}";
        // A temporary ban with an empty date is refused. The error must appear in the page this
        // POST returns, but a fresh GET of the same page must not show it, so the message is not
        // carried into later requests.
        var res = await admin.PostFormAsync("/admin/players/edit?handler=Ban", Form("accountId", $"{id}", "banType", "temporary", "bannedUntil", ""), page);
        Assert.Contains("<div class=\"msg msg-error\">Invalid ban parameters.</div>", await res.Content.ReadAsStringAsync());
        Assert.DoesNotContain("Invalid ban parameters.", await admin.GetStringAsync(page));
    }

    [Fact]
    public async Task ResetPasswordLetsGameLoginWithNewPassword()
    {
        using var admin = await AdminClient.LoginAsync(_f);
        var name = NewName();
        var id = await RegisterAsync(name);
        var res = await admin.PostFormAsync("/admin/players/edit?handler=ResetPassword",
            Form("accountId", $"{id}", "newPassword", "newsecret99", "confirmPassword", "newsecret99"), $"/admin/players/edit?id={id}");
        // A successful reset answers with a redirect, unlike the refused ban above, which renders
        // the page with its error.
        Assert.Equal(HttpStatusCode.Redirect, res.StatusCode);
        Assert.True((await GameLoginAsync(name, "newsecret99")).GetProperty("ok").GetBoolean());
    }

    [Fact]
    public async Task ForceLogoutClearsOnlineSessionSoLoginWorksAgain()
    {
        using var admin = await AdminClient.LoginAsync(_f);
        var name = NewName();
        // g stays connected for the whole test, so the account remains online while the admin acts
        // on it.
        await using var g = await GameClient.ConnectAsync(_f);
        var (_, id) = await g.RegisterAndLoginAsync(name);
        // A second login from another connection is refused with "already_online" while g is still
        // connected.
        Assert.Equal("already_online", (await GameLoginAsync(name)).GetProperty("error").GetString());
        Assert.Contains("Online", await admin.GetStringAsync($"/admin/players/edit?id={id}"));

        await admin.PostFormAsync("/admin/players/edit?handler=ForceLogout", Form("accountId", $"{id}"), $"/admin/players/edit?id={id}");
        // Force logout must delete the Redis online key and revoke every open session row. After
        // that, a new login succeeds even though g's socket is still open.
        Assert.False(await (await _f.RedisAsync()).KeyExistsAsync($"online:acct:{id}"));
        Assert.Equal(0L, Convert.ToInt64(await _f.ScalarAsync("SELECT COUNT(*) FROM sessions WHERE AccountId=@id AND RevokedAt IS NULL", ("@id", id))));
        Assert.True((await GameLoginAsync(name)).GetProperty("ok").GetBoolean());
    }

    /// <summary>Registers a player, creates its character through the hub state request, and gives it one bag item (14) and one stash item (21).</summary>
    private async Task<(ulong charId, ulong itemId, ulong stashId)> CharacterWithItemsAsync()
    {
        await using var g = await GameClient.ConnectAsync(_f);
        await g.RegisterAndLoginAsync();
        // Request opcode 200 is answered with opcode 200, and the reply's character.id identifies
        // the character the rows below are attached to.
        var hub = await g.RequestAsync(200, new { }, 200);
        var charId = hub.GetProperty("character").GetProperty("id").GetUInt64();
        // Items are inserted straight into the tables: two of definition 14 in bag slot 4,
        // unequipped.
        await _f.ExecuteAsync("INSERT INTO dungeon_character_items (CharacterId, ItemDefinitionId, SlotIndex, IsEquipped, Quantity, AcquiredAt) VALUES (@c, 14, 4, 0, 2, UTC_TIMESTAMP())", ("@c", charId));
        await _f.ExecuteAsync("INSERT INTO dungeon_stash_items (CharacterId, ItemDefinitionId, Quantity, SlotIndex, StoredAt) VALUES (@c, 21, 1, 0, UTC_TIMESTAMP())", ("@c", charId));
        // This new character has exactly one row in each table, so these single-row selects return
        // the ids just inserted.
        var itemId = Convert.ToUInt64(await _f.ScalarAsync("SELECT Id FROM dungeon_character_items WHERE CharacterId=@c", ("@c", charId)));
        var stashId = Convert.ToUInt64(await _f.ScalarAsync("SELECT Id FROM dungeon_stash_items WHERE CharacterId=@c", ("@c", charId)));
        return (charId, itemId, stashId);
    }

    [Fact]
    public async Task CharacterPageRendersItemsWithTooltipAndStoresEdits()
    {
        using var admin = await AdminClient.LoginAsync(_f);
        var (charId, itemId, stashId) = await CharacterWithItemsAsync();
        var page = $"/admin/players/character?id={charId}";
        var html = await admin.GetStringAsync(page);
        foreach (var def in new[] { 14, 21 })
        {
            // Names come from the definitions table rather than being written into the test. They
            // are HTML-encoded because the page renders them escaped.
            var itemName = (string)(await _f.ScalarAsync("SELECT Name FROM dungeon_item_definitions WHERE Id=@i", ("@i", def)))!;
            Assert.Contains(WebUtility.HtmlEncode(itemName), html);
            // The tooltip markup is expected to show each definition's id as "ID: n" closing a
            // paragraph.
            Assert.Contains($"ID: {def}</p>", html);
        }

        // Each entry holds a handler, its form, SQL reading one column the form changes, and the
        // value that column must then hold.
        var edits = new (string handler, Dictionary<string, string> form, string sql, long expected)[]
        {
            ("UpdateBasic", Form("name", "Renamed", "level", "2", "experience", "10", "gold", "777", "unspentStatPoints", "0", "currentHealth", "40", "currentMana", "10"),
                "SELECT Gold FROM dungeon_characters WHERE Id=@c", 777),
            ("UpdateStats", Form("strength", "2", "intelligence", "3", "wisdom", "4", "endurance", "5", "dexterity", "7"),
                "SELECT Dexterity FROM dungeon_characters WHERE Id=@c", 7),
            ("UpdateItem", Form("itemId", $"{itemId}", "quantity", "5", "slotIndex", "6"),
                "SELECT Quantity FROM dungeon_character_items WHERE CharacterId=@c", 5),
            ("UpdateStashItem", Form("stashItemId", $"{stashId}", "quantity", "3", "slotIndex", "1"),
                "SELECT Quantity FROM dungeon_stash_items WHERE CharacterId=@c", 3),
        };
        foreach (var (handler, form, sql, expected) in edits)
        {
            // Every handler also needs the character's id, so it is added to each form before
            // posting.
            form["characterId"] = $"{charId}";
            var res = await admin.PostFormAsync($"/admin/players/character?handler={handler}", form, page);
            Assert.Equal(HttpStatusCode.Redirect, res.StatusCode);
            // The quantity queries filter by CharacterId only, which works because the character
            // has a single bag row and a single stash row.
            Assert.Equal(expected, Convert.ToInt64(await _f.ScalarAsync(sql, ("@c", charId))));
        }
    }

    [Fact]
    public async Task QuickMessageReachesPlayerAsOpcode600()
    {
        using var admin = await AdminClient.LoginAsync(_f);
        await using var g = await GameClient.ConnectAsync(_f);
        await g.RegisterAndLoginAsync();
        await g.RequestAsync(200, new { }, 200);
        // The GUID makes the text unique, so the wait below matches this broadcast and not one
        // sent by another test.
        var text = "hello " + Guid.NewGuid().ToString("N");
        var res = await admin.PostFormAsync("/admin/broadcast?handler=QuickMessage", Form("type", "warning", "message", text));
        Assert.Equal(HttpStatusCode.Redirect, res.StatusCode);
        // Waits for a pushed opcode 600 packet whose message equals the text, ignoring any other
        // 600 packets received in the meantime.
        var msg = await g.WaitForAsync(600, 15000, p => p.GetProperty("message").GetString() == text);
        Assert.Equal("warning", msg.GetProperty("type").GetString());
    }

    [Theory]
    [InlineData("RefreshAssets", "refresh_assets")]
    [InlineData("ForceReconnect", "force_reconnect")]
    public async Task CommandIsPublishedOnRedis(string handler, string command)
    {
        using var admin = await AdminClient.LoginAsync(_f);
        // A separate Redis connection to the fixture's Redis port observes what the admin page
        // publishes.
        using var mux = await ConnectionMultiplexer.ConnectAsync($"127.0.0.1:{ServerFixture.RedisPort}");
        var got = new TaskCompletionSource<string>();
        // The subscription is made before the post so the message cannot be missed. Only messages
        // carrying the expected command complete the task, and TrySetResult ignores any
        // duplicates.
        await mux.GetSubscriber().SubscribeAsync(RedisChannel.Literal("server:command"), (_, m) =>
        {
            if (JsonDocument.Parse(m.ToString()).RootElement.GetProperty("command").GetString() == command) got.TrySetResult(m!);
        });
        var res = await admin.PostFormAsync($"/admin/broadcast?handler={handler}", new Dictionary<string, string>());
        Assert.Equal(HttpStatusCode.Redirect, res.StatusCode);
        // WaitAsync throws after 10 seconds if nothing matched, which fails the test.
        await got.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task ApiRefreshCacheAnswersJsonWithTokenHeader()
    {
        using var admin = await AdminClient.LoginAsync(_f);
        // The api page answers a GET with 405, so it only serves POST handlers.
        Assert.Equal(HttpStatusCode.MethodNotAllowed, (await admin.Http.GetAsync("/admin/api")).StatusCode);
        var broadcast = await admin.GetStringAsync("/admin/broadcast");
        // The broadcast page's form targets the api with type=all. The &amp; is the HTML-encoded
        // ampersand of that URL.
        Assert.Contains("action=\"/admin/api?type=all&amp;handler=RefreshCache\"", broadcast);
        // The token scraped from the broadcast page is sent as a header on a bodyless POST, the
        // way a script fetch would send it.
        var token = AdminClient.AntiforgeryToken(broadcast);
        using var req = new HttpRequestMessage(HttpMethod.Post, "/admin/api?handler=RefreshCache&type=recipes");
        req.Headers.Add("RequestVerificationToken", token);
        var res = await admin.Http.SendAsync(req);
        var body = await res.Content.ReadAsStringAsync();
        Assert.Equal(HttpStatusCode.OK, res.StatusCode);
        var json = JsonDocument.Parse(body).RootElement;
        Assert.True(json.GetProperty("success").GetBoolean());
        // Refreshing type=recipes is expected to report "recipes" as the first refreshed entry.
        Assert.Equal("recipes", json.GetProperty("refreshed")[0].GetString());

        // With every loot table disabled, the loot refresh seeds nothing over the existing rows.
        var enabled = Convert.ToString(await _f.ScalarAsync("SELECT CAST(GROUP_CONCAT(Id) AS CHAR) FROM dungeon_loot_tables WHERE IsEnabled=1"));
        await _f.ExecuteAsync("UPDATE dungeon_loot_tables SET IsEnabled=0");
        try
        {
            using var loot = new HttpRequestMessage(HttpMethod.Post, "/admin/api?handler=RefreshCache&type=loot");
            loot.Headers.Add("RequestVerificationToken", token);
            var lootRes = await admin.Http.SendAsync(loot);
            // The response body becomes the failure message, so a server error shows why the
            // refresh failed.
            Assert.True(lootRes.StatusCode == HttpStatusCode.OK, await lootRes.Content.ReadAsStringAsync());
        }
        finally
        {
            // FIND_IN_SET re-enables only the saved ids. A second loot refresh then reloads the
            // restored tables for the other tests sharing the server.
            await _f.ExecuteAsync("UPDATE dungeon_loot_tables SET IsEnabled=1 WHERE FIND_IN_SET(Id, @ids)", ("@ids", enabled));
            using var again = new HttpRequestMessage(HttpMethod.Post, "/admin/api?handler=RefreshCache&type=loot");
            again.Headers.Add("RequestVerificationToken", token);
            await admin.Http.SendAsync(again);
        }
    }
}
