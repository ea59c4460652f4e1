/*
 * Exercises inventory, asset manifest, crafting and stash handling end to end through GameClient
 * against the shared server. Each test creates fresh accounts and characters, seeds items, recipes
 * or stash rows straight into the database with SQL, then sends requests and checks both the reply
 * payloads and the rows left behind. Recipe inserts are followed by a cache refresh through the
 * admin panel, whose logged-in HTTP session is held in a static field so later tests on the same
 * database reuse it. Some tests rely on a refused request getting no reply, so the next awaited
 * message belongs to the following request.
 */
using System.Text.Json;
using Xunit;

namespace Server.Tests;

/// <summary>Inventory (500-508), asset manifest (320), crafting (330-337) and the VIP stash (610-616).</summary>
[Collection("server")]
public class InventoryCraftingStashTests
{
    private readonly ServerFixture _f;
    public InventoryCraftingStashTests(ServerFixture f) => _f = f;

    /// <summary>
    /// Pairs a connection with its account and character ids; disposing it closes the connection,
    /// so await using ends each test's session.
    /// </summary>
    private sealed record Player(GameClient C, ulong Account, ulong Char) : IAsyncDisposable
    {
        public ValueTask DisposeAsync() => C.DisposeAsync();
    }

    /// <summary>
    /// Role 0 leaves the account as registered; tests pass 10 where the stash must accept the
    /// account.
    /// </summary>
    private async Task<Player> PlayerAsync(int role = 0)
    {
        var c = await GameClient.ConnectAsync(_f);
        var (_, acct) = await c.RegisterAndLoginAsync();
        if (role != 0) await _f.ExecuteAsync("UPDATE accounts SET Role=@r WHERE Id=@id", ("@r", role), ("@id", acct));
        // The character id is queried only after the 200 exchange, and the query expects a row by
        // then; request and reply share the opcode.
        await c.RequestAsync(200, new { }, 200);
        var ch = Convert.ToUInt64(await _f.ScalarAsync("SELECT Id FROM dungeon_characters WHERE AccountId=@a", ("@a", acct)));
        return new Player(c, acct, ch);
    }

    /// <summary>
    /// Writes an unequipped bag item straight into the table, bypassing the server; the next
    /// inventory read shows it.
    /// </summary>
    private Task GiveAsync(Player p, int def, int slot, int qty = 1) => _f.ExecuteAsync(
        "INSERT INTO dungeon_character_items (CharacterId, ItemDefinitionId, SlotIndex, IsEquipped, Quantity, AcquiredAt) VALUES (@c,@d,@s,0,@q,UTC_TIMESTAMP())",
        ("@c", p.Char), ("@d", def), ("@s", slot), ("@q", qty));

    /// <summary>
    /// Sums quantities over every stack of the item; COALESCE makes no rows count as 0.
    /// </summary>
    private async Task<int> CountAsync(Player p, int def) => Convert.ToInt32(await _f.ScalarAsync(
        "SELECT COALESCE(SUM(Quantity),0) FROM dungeon_character_items WHERE CharacterId=@c AND ItemDefinitionId=@d", ("@c", p.Char), ("@d", def)));

    /// <summary>
    /// Opcode 500 asks for the inventory and 501 carries it; equip, unequip, use and hotbar changes
    /// are also answered on 501.
    /// </summary>
    private static async Task<JsonElement> Inventory(Player p) => await p.C.RequestAsync(500, new { }, 501);

    /// <summary>A recipe (one ingredient) made in the database, then the server's recipe cache refreshed.</summary>
    private async Task<int> RecipeAsync(int output, int ingredient, int qty, bool isBase = true, bool statRolls = false,
        int requiredLevel = 1, int? bonusItem = null, int bonusMinLevel = 0, float bonusChance = 0)
    {
        // A random name lets the new row's id be found again by name.
        var name = "r" + Guid.NewGuid().ToString("N")[..8];
        // Fixed values: skill type 0, output quantity 1, tier 1, base XP 25, bonus max level 100;
        // a null bonusItem stores NULL.
        await _f.ExecuteAsync(
            "INSERT INTO dungeon_crafting_recipes (SkillType, Name, Description, RequiredLevel, OutputItemDefinitionId, OutputQuantity, Tier, BaseXp, IsBaseRecipe, HasStatRolls, " +
            "BonusOutputMinLevel, BonusOutputChanceAtMinLevel, BonusOutputMaxLevel, BonusOutputQuantity, BonusOutputItemDefinitionId, IsEnabled) " +
            "VALUES (0, @n, '', @rl, @o, 1, 1, 25, @b, @s, @bml, @bc, 100, 1, @bi, 1)",
            ("@n", name), ("@rl", requiredLevel), ("@o", output), ("@b", isBase), ("@s", statRolls), ("@bml", bonusMinLevel), ("@bc", bonusChance), ("@bi", bonusItem));
        var id = Convert.ToInt32(await _f.ScalarAsync("SELECT Id FROM dungeon_crafting_recipes WHERE Name=@n", ("@n", name)));
        await _f.ExecuteAsync("INSERT INTO dungeon_crafting_recipe_ingredients (RecipeId, ItemDefinitionId, Quantity, SlotOrder) VALUES (@r,@i,@q,0)",
            ("@r", id), ("@i", ingredient), ("@q", qty));
        // Recipes are cached: refresh through the admin panel's Api page (one admin login per server).
        if (_admin?.Db != _f.DbName) _admin = (_f.DbName, await AdminPageAsync());
        var (http, token) = _admin.Value.Page;
        // POSTs carry the antiforgery token in the form, and the session cookie travels in the
        // client's cookie container.
        var res = await http.PostAsync("/admin/api?handler=RefreshCache&type=recipes", Form(token));
        Assert.True(res.IsSuccessStatusCode, await res.Content.ReadAsStringAsync());
        return id;
    }

    /// <summary>
    /// Static because xUnit builds a new test class instance per test; keyed by database name so
    /// one login serves each database.
    /// </summary>
    private static (string Db, (HttpClient Http, string Token) Page)? _admin;

    /// <summary>
    /// Appends the antiforgery field to the given pairs and encodes them as a form.
    /// </summary>
    private static FormUrlEncodedContent Form(string token, params (string, string)[] kv) =>
        new(kv.Append(("__RequestVerificationToken", token)).Select(p => KeyValuePair.Create(p.Item1, p.Item2)));

    /// <summary>An admin panel session, with the antiforgery token of the login form.</summary>
    private async Task<(HttpClient, string)> AdminPageAsync()
    {
        // The cookie container keeps the login cookie; redirects are not followed, so each POST
        // returns the server's own response.
        var http = new HttpClient(new HttpClientHandler { CookieContainer = new(), AllowAutoRedirect = false }) { BaseAddress = new Uri(_f.BaseUrl) };
        // The token comes from the login page markup and is reused for every later post in the
        // session.
        var token = AdminClient.AntiforgeryToken(await http.GetStringAsync("/admin/login"))!;
        var user = "adm" + Guid.NewGuid().ToString("N")[..10];
        // Registers a game account on a throwaway connection and sets its role to 30 so it can
        // sign in to the admin panel.
        await using (var g = await GameClient.ConnectAsync(_f))
            await _f.ExecuteAsync("UPDATE accounts SET Role=30 WHERE Id=@id", ("@id", (await g.RegisterAndLoginAsync(user)).accountId));
        await http.PostAsync("/admin/login", Form(token, ("Username", user), ("Password", "password123")));
        return (http, token);
    }

    // ---------- one test per job ----------

    [Fact]
    public async Task InventoryShowsBagEquipmentAndHotbar()
    {
        await using var p = await PlayerAsync();
        await GiveAsync(p, 1, 3, 5);
        var inv = await Inventory(p);
        // The reply lists all 30 bag slots and all 8 hotbar slots, empty ones included, indexed by
        // slot.
        Assert.Equal(30, inv.GetProperty("items").GetArrayLength());
        Assert.Equal(8, inv.GetProperty("hotbar").GetArrayLength());
        Assert.Equal(JsonValueKind.Object, inv.GetProperty("equipment").ValueKind);
        var potion = inv.GetProperty("items")[3];
        Assert.Equal("HP Potion", potion.GetProperty("name").GetString());
        Assert.Equal(5, potion.GetProperty("quantity").GetInt32());
    }

    [Fact]
    public async Task EquipThenUnequipAWeapon()
    {
        await using var p = await PlayerAsync();
        await GiveAsync(p, 21, 0);
        // Item requests are read with PascalCase names, hence SendPascalAsync.
        await p.C.SendPascalAsync(502, new { SlotIndex = 0 });
        var inv = await p.C.WaitForAsync(501);
        Assert.Equal("Sword", inv.GetProperty("equipment").GetProperty("weapon").GetProperty("name").GetString());
        // Equipping empties the bag slot the item came from.
        Assert.Equal(JsonValueKind.Null, inv.GetProperty("items")[0].ValueKind);

        await p.C.SendPascalAsync(504, new { Slot = "weapon" });
        inv = await p.C.WaitForAsync(501);
        Assert.False(inv.GetProperty("equipment").TryGetProperty("weapon", out _));
        // The unequipped sword lands in slot 0, the first free one.
        Assert.Equal("Sword", inv.GetProperty("items")[0].GetProperty("name").GetString());
    }

    [Fact]
    public async Task UsingAPotionTakesOneFromTheStack()
    {
        await using var p = await PlayerAsync();
        await GiveAsync(p, 1, 2, 2);
        await p.C.SendPascalAsync(506, new { SlotIndex = 2 });
        // Each use takes one; at zero the slot is sent as null.
        Assert.Equal(1, (await p.C.WaitForAsync(501)).GetProperty("items")[2].GetProperty("quantity").GetInt32());
        await p.C.SendPascalAsync(506, new { SlotIndex = 2 });
        Assert.Equal(JsonValueKind.Null, (await p.C.WaitForAsync(501)).GetProperty("items")[2].ValueKind);
    }

    [Fact]
    public async Task HotbarTakesAConsumableButNotAWeapon()
    {
        await using var p = await PlayerAsync();
        await GiveAsync(p, 1, 4, 3);
        await GiveAsync(p, 21, 5);
        // The refused weapon gets no reply, so the next 501 belongs to the consumable request.
        await p.C.SendPascalAsync(508, new { HotbarSlot = 1, InventorySlot = 5 }); // weapon: refused, no reply
        await p.C.SendPascalAsync(508, new { HotbarSlot = 2, InventorySlot = 4 });
        var hotbar = (await p.C.WaitForAsync(501)).GetProperty("hotbar");
        Assert.Equal(JsonValueKind.Null, hotbar[1].ValueKind);
        // A hotbar entry points at its inventory slot rather than holding the item.
        Assert.Equal(4, hotbar[2].GetProperty("inventorySlot").GetInt32());
    }

    [Fact]
    public async Task AssetManifestNeedsNoLoginAndListsEnabledAssets()
    {
        // One enabled asset with a CDN path and one disabled without; only the enabled one may be
        // listed.
        await _f.ExecuteAsync("INSERT INTO client_assets (FilePath, AssetType, CdnPath, FileHash, FileSize, Version, IsRequired, IsEnabled, CreatedAt, UpdatedAt) VALUES " +
            "('client/on.png', 0, 'textures/on.png', 'h1', 10, 2, 1, 1, UTC_TIMESTAMP(), UTC_TIMESTAMP()), ('client/off.png', 0, NULL, 'h2', 10, 1, 0, 0, UTC_TIMESTAMP(), UTC_TIMESTAMP())");
        // No register or login on this connection: the manifest must be served to an anonymous
        // client.
        await using var c = await GameClient.ConnectAsync(_f);
        var m = await c.RequestAsync(320, new { }, 321);
        Assert.False(string.IsNullOrEmpty(m.GetProperty("cdnBaseUrl").GetString()));
        var paths = m.GetProperty("assets").EnumerateArray().Select(a => a.GetProperty("filePath").GetString()).ToList();
        Assert.Contains("client/on.png", paths);
        Assert.DoesNotContain("client/off.png", paths);
        Assert.Equal("textures/on.png", m.GetProperty("assets").EnumerateArray().First(a => a.GetProperty("filePath").GetString() == "client/on.png").GetProperty("cdnPath").GetString());
    }

    [Fact]
    public async Task CraftingSkillsListEverySkillAtLevelOne()
    {
        await using var p = await PlayerAsync();
        var skills = (await p.C.RequestAsync(330, new { }, 331)).GetProperty("skills");
        // Skills are keyed by skill type as a string, five types, each starting at level 1.
        Assert.Equal(5, skills.EnumerateObject().Count());
        Assert.Equal(1, skills.GetProperty("0").GetProperty("level").GetInt32());
        Assert.Equal(459, skills.GetProperty("0").GetProperty("xpForNext").GetInt64());
    }

    [Fact]
    public async Task KnownRecipesHoldBaseRecipesAndNotUndiscoveredOnes()
    {
        // Recipes are made before the player connects: the base one turns two Starter Gear into a
        // Sword, the other is not a base recipe.
        var known = await RecipeAsync(21, 9, 2);
        var hidden = await RecipeAsync(31, 9, 3, isBase: false);
        await using var p = await PlayerAsync();
        var recipes = (await p.C.RequestAsync(332, new { }, 333)).GetProperty("recipes").EnumerateArray().ToList();
        var r = recipes.Single(x => x.GetProperty("id").GetInt32() == known);
        Assert.Equal("Sword", r.GetProperty("outputName").GetString());
        Assert.Equal("Starter Gear", r.GetProperty("ingredients")[0].GetProperty("itemName").GetString());
        // A non-base recipe stays out of the list until discovered.
        Assert.DoesNotContain(recipes, x => x.GetProperty("id").GetInt32() == hidden);
    }

    [Fact]
    public async Task CraftingConsumesMaterialsAndGivesItemAndXp()
    {
        // Two of item 11 make one HP Potion; the player holds three, so one must remain.
        var recipe = await RecipeAsync(1, 11, 2);
        await using var p = await PlayerAsync();
        await GiveAsync(p, 11, 0, 3);
        var res = await p.C.RequestAsync(334, new { RecipeId = recipe }, 335);
        Assert.True(res.GetProperty("success").GetBoolean(), res.ToString());
        Assert.Equal("HP Potion", res.GetProperty("outputName").GetString());
        Assert.Equal(13, res.GetProperty("xpGained").GetInt32()); // tier 1 at level 1: 25 * (1 - 9 * 0.05)
        Assert.Equal(1, await CountAsync(p, 11));
        Assert.Equal(1, await CountAsync(p, 1));
        var skills = (await p.C.RequestAsync(330, new { }, 331)).GetProperty("skills");
        // 25 x 0.55 is 13.75; the skill stores the truncated 13, and the craft counts once.
        Assert.Equal(13, skills.GetProperty("0").GetProperty("xp").GetInt64());
        Assert.Equal(1, skills.GetProperty("0").GetProperty("totalCrafted").GetInt32());
    }

    [Fact]
    public async Task DiscoveringARecipeAnnouncesItAndMakesItKnown()
    {
        var recipe = await RecipeAsync(32, 8, 4, isBase: false);
        await using var p = await PlayerAsync();
        // Discovery sends an ingredient list instead of a recipe id; SendAsync camelCases every
        // name, so Discover goes as discover.
        await p.C.SendAsync(334, new { Discover = true, Ingredients = new[] { new { itemDefinitionId = 8, quantity = 4 } } });
        // Whichever of 337 and 335 arrives first, WaitForAsync holds the other for the next wait.
        var found = await p.C.WaitForAsync(337);
        Assert.Equal(recipe, found.GetProperty("id").GetInt32());
        Assert.True((await p.C.WaitForAsync(335)).GetProperty("discovered").GetBoolean());
        var recipes = (await p.C.RequestAsync(332, new { }, 333)).GetProperty("recipes");
        Assert.Contains(recipes.EnumerateArray(), x => x.GetProperty("id").GetInt32() == recipe);
        var again = await p.C.RequestAsync(334, new { Discover = true, Ingredients = new[] { new { itemDefinitionId = 8, quantity = 4 } } }, 335);
        // A second discovery of a known recipe fails with this error.
        Assert.Equal("You already know this recipe!", again.GetProperty("error").GetString());
    }

    [Fact]
    public async Task VipDepositsIntoStashAndWithdrawsAgain()
    {
        // Role 10 gives stash access; the stash offers 50 slots and starts empty.
        await using var p = await PlayerAsync(role: 10);
        await GiveAsync(p, 21, 0);
        var stash = await p.C.RequestAsync(610, new { }, 611);
        Assert.Equal(50, stash.GetProperty("slots").GetInt32());
        Assert.Equal(0, stash.GetProperty("items").GetArrayLength());

        // A deposit answers on 614 and then pushes the updated stash on 611.
        Assert.True((await p.C.RequestAsync(612, new { inventorySlot = 0 }, 614)).GetProperty("success").GetBoolean());
        stash = await p.C.WaitForAsync(611);
        var item = stash.GetProperty("items")[0];
        Assert.Equal("Sword", item.GetProperty("definition").GetProperty("name").GetString());
        Assert.Equal(0, await CountAsync(p, 21));

        // The withdraw addresses the stash slot reported for the item, and the sword returns to
        // the bag.
        Assert.True((await p.C.RequestAsync(616, new { stashSlot = item.GetProperty("slotIndex").GetInt32() }, 614)).GetProperty("success").GetBoolean());
        Assert.Equal(0, (await p.C.WaitForAsync(611)).GetProperty("items").GetArrayLength());
        Assert.Equal(1, await CountAsync(p, 21));
    }

    // ---------- rules ----------

    [Fact]
    public async Task EquipSwapsWithTheItemInTheSameSlot()
    {
        await using var p = await PlayerAsync();
        await GiveAsync(p, 21, 0);
        await GiveAsync(p, 22, 1);
        await p.C.SendPascalAsync(502, new { SlotIndex = 0 });
        // The first equip's 501 is consumed so the next wait sees the swap's reply.
        await p.C.WaitForAsync(501);
        await p.C.SendPascalAsync(502, new { SlotIndex = 1 });
        var inv = await p.C.WaitForAsync(501);
        // Swap: Ice Sword equipped, Sword back in the first free slot 0, slot 1 empty.
        Assert.Equal("Ice Sword", inv.GetProperty("equipment").GetProperty("weapon").GetProperty("name").GetString());
        Assert.Equal("Sword", inv.GetProperty("items")[0].GetProperty("name").GetString());
        Assert.Equal(JsonValueKind.Null, inv.GetProperty("items")[1].ValueKind);

        // With the bag full, the displaced weapon takes the slot of the one being equipped.
        for (int s = 1; s < 29; s++) await GiveAsync(p, 9, s);
        // Slot 0 holds Sword, 1 to 28 filler item 9, 29 a second Sword: all 30 slots taken.
        await GiveAsync(p, 21, 29);
        await p.C.SendPascalAsync(502, new { SlotIndex = 29 });
        inv = await p.C.WaitForAsync(501);
        // Ice Sword moves into slot 29, vacated by the Sword being equipped.
        Assert.Equal("Ice Sword", inv.GetProperty("items")[29].GetProperty("name").GetString());
        Assert.Equal("Sword", inv.GetProperty("items")[0].GetProperty("name").GetString());
    }

    /// <summary>Each DungeonEquipmentSlot comes back under its name, and that name (in any case) unequips it.</summary>
    [Fact]
    public async Task EquipSlotsMapToTheirNames()
    {
        // Names in DungeonEquipmentSlot order, so index i is the EquipSlot value stored for that
        // slot.
        string[] names = { "weapon", "offhand", "helm", "chest", "legs", "boots", "gloves", "ring1", "ring2" };
        await using var p = await PlayerAsync();
        // Equipped rows use SlotIndex -1 and carry their EquipSlot; slot 0 gets the Sword, the
        // rest Common Armor.
        for (int slot = 0; slot < names.Length; slot++)
            await _f.ExecuteAsync("INSERT INTO dungeon_character_items (CharacterId, ItemDefinitionId, SlotIndex, IsEquipped, EquipSlot, Quantity, AcquiredAt) VALUES (@c,@d,-1,1,@e,1,UTC_TIMESTAMP())",
                ("@c", p.Char), ("@d", slot == 0 ? 21 : 31), ("@e", slot));
        // Sorted by position in names, so the check covers the set of names and not the reply's
        // order.
        Assert.Equal(names, (await Inventory(p)).GetProperty("equipment").EnumerateObject().Select(e => e.Name).OrderBy(n => Array.IndexOf(names, n)));
        for (int slot = 0; slot < names.Length; slot++)
        {
            // Upper-case names check that the slot name is matched regardless of case.
            await p.C.SendPascalAsync(504, new { Slot = names[slot].ToUpperInvariant() });
            var inv = await p.C.WaitForAsync(501);
            Assert.False(inv.GetProperty("equipment").TryGetProperty(names[slot], out _), names[slot]);
            Assert.Equal(names.Length - slot - 1, inv.GetProperty("equipment").EnumerateObject().Count());
            // Each unequipped item takes the lowest free bag slot, which is the loop index since
            // earlier ones filled the slots below.
            Assert.Equal(slot == 0 ? "Sword" : "Common Armor", inv.GetProperty("items")[slot].GetProperty("name").GetString());
        }
    }

    [Fact]
    public async Task FullBagKeepsItemEquippedAndRefusesWithdraw()
    {
        await using var p = await PlayerAsync(role: 10);
        // All 30 bag slots hold filler, so neither unequip nor withdraw has room.
        for (int s = 0; s < 30; s++) await GiveAsync(p, 9, s);
        await _f.ExecuteAsync("INSERT INTO dungeon_character_items (CharacterId, ItemDefinitionId, SlotIndex, IsEquipped, EquipSlot, Quantity, AcquiredAt) VALUES (@c,21,-1,1,0,1,UTC_TIMESTAMP())", ("@c", p.Char));
        await _f.ExecuteAsync("INSERT INTO dungeon_stash_items (CharacterId, ItemDefinitionId, Quantity, SlotIndex, StoredAt) VALUES (@c,31,1,0,UTC_TIMESTAMP())", ("@c", p.Char));
        await p.C.SendPascalAsync(504, new { Slot = "weapon" }); // no reply when the bag is full
        // Because the unequip sends nothing back, the next 614 is the withdraw's.
        var err = await p.C.RequestAsync(616, new { stashSlot = 0 }, 614);
        Assert.Equal("inventory_full", err.GetProperty("error").GetString());
        Assert.True((await Inventory(p)).GetProperty("equipment").TryGetProperty("weapon", out _));
        // The stash row is still there, so the refused withdraw removed nothing.
        Assert.Equal(1L, Convert.ToInt64(await _f.ScalarAsync("SELECT COUNT(*) FROM dungeon_stash_items WHERE CharacterId=@c", ("@c", p.Char))));
    }

    [Fact]
    public async Task StashStacksOnDepositAndWithdraw()
    {
        await using var p = await PlayerAsync(role: 10);
        await GiveAsync(p, 1, 0, 10);
        // Deposits 4 then 3 of the 10 potions; each may push a 611, so the wait matches the one
        // showing 7 in slot 0 and holds earlier ones as pending.
        await p.C.RequestAsync(612, new { inventorySlot = 0, quantity = 4 }, 614);
        await p.C.RequestAsync(612, new { inventorySlot = 0, quantity = 3 }, 614);
        var items = (await p.C.WaitForAsync(611, match: s => s.GetProperty("items")[0].GetProperty("quantity").GetInt32() == 7)).GetProperty("items");
        // One stash entry means the second deposit stacked on the first.
        Assert.Equal(1, items.GetArrayLength());
        Assert.Equal(3, await CountAsync(p, 1));

        // A full stash still takes more of an item it holds a stack of.
        for (int s = 1; s < 50; s++)
            await _f.ExecuteAsync("INSERT INTO dungeon_stash_items (CharacterId, ItemDefinitionId, Quantity, SlotIndex, StoredAt) VALUES (@c,31,1,@s,UTC_TIMESTAMP())", ("@c", p.Char), ("@s", s));
        // With slots 1 to 49 filled, 50 of 50 are taken; the potion joins slot 0, raising it to 8
        // and leaving 2 in the bag.
        Assert.True((await p.C.RequestAsync(612, new { inventorySlot = 0, quantity = 1 }, 614)).GetProperty("success").GetBoolean());
        // Fillers are removed so only the potion stack remains for the withdraw checks.
        await _f.ExecuteAsync("DELETE FROM dungeon_stash_items WHERE CharacterId=@c AND SlotIndex > 0", ("@c", p.Char));

        // Withdrawing 5 of 8: bag 2 + 5 = 7 in one row, stash 3 left.
        await p.C.RequestAsync(616, new { stashSlot = 0, quantity = 5 }, 614);
        Assert.Equal(7, await CountAsync(p, 1));
        Assert.Equal(1L, Convert.ToInt64(await _f.ScalarAsync("SELECT COUNT(*) FROM dungeon_character_items WHERE CharacterId=@c", ("@c", p.Char))));
        Assert.Equal(3, Convert.ToInt32(await _f.ScalarAsync("SELECT Quantity FROM dungeon_stash_items WHERE CharacterId=@c", ("@c", p.Char))));
    }

    /// <summary>Request (610), deposit (612) and withdraw (616) all refuse a plain account on 614.</summary>
    [Fact]
    public async Task StashRefusesAPlainAccount()
    {
        await using var p = await PlayerAsync();
        await GiveAsync(p, 1, 0);
        // Each request is refused on 614, including the plain request for the stash contents.
        foreach (var (op, payload) in new (int, object)[] { (610, new { }), (612, new { inventorySlot = 0 }), (616, new { stashSlot = 0 }) })
        {
            var r = await p.C.RequestAsync(op, payload, 614);
            Assert.Equal("vip_required", r.GetProperty("error").GetString());
        }
        // The refused deposit left the potion in the bag.
        Assert.Equal(1, await CountAsync(p, 1));
    }

    /// <summary>The bonus output replaces the normal one at 100% chance, and never comes below its minimum level.</summary>
    [Theory]
    [InlineData(1, 100f, true)]
    [InlineData(2, 100f, false)]
    public async Task BonusOutputChance(int bonusMinLevel, float chance, bool bonus)
    {
        // Bonus item 6 at 100% from bonusMinLevel; a new skill is at level 1, so min level 1
        // qualifies and 2 does not.
        var recipe = await RecipeAsync(1, 11, 1, bonusItem: 6, bonusMinLevel: bonusMinLevel, bonusChance: chance);
        await using var p = await PlayerAsync();
        await GiveAsync(p, 11, 0);
        var res = await p.C.RequestAsync(334, new { RecipeId = recipe }, 335);
        Assert.Equal(bonus, res.GetProperty("gotBonusOutput").GetBoolean());
        Assert.Equal(bonus ? "Strong HP Potion" : "HP Potion", res.GetProperty("outputName").GetString());
    }

    [Fact]
    public async Task FailedDiscoveryEitherConsumesOrKeepsTheMaterialsAsReported()
    {
        await using var p = await PlayerAsync();
        // 50 Gold Bags cover eight failures losing 3 each, 24 at most.
        await GiveAsync(p, 11, 0, 50);
        int left = 50;
        var seen = new HashSet<bool>();
        for (int i = 0; i < 8; i++)
        {
            // Item 12 is never given to the player; only the loss of item 11 is tracked.
            var r = await p.C.RequestAsync(334, new { Discover = true, Ingredients = new[] { new { itemDefinitionId = 11, quantity = 3 }, new { itemDefinitionId = 12, quantity = 7 } } }, 335);
            Assert.False(r.GetProperty("success").GetBoolean());
            bool lost = r.GetProperty("materialsLost").GetBoolean();
            seen.Add(lost);
            if (lost)
            {
                left -= 3;
                Assert.Contains("3x Gold Bag", r.GetProperty("lostItems").EnumerateArray().Select(x => x.GetString()));
            }
            // The stored count must agree with the reported outcome after every attempt.
            Assert.Equal(left, await CountAsync(p, 11));
        }
        Assert.Contains(true, seen); // 0.35^8 chance of a false failure
    }

    [Fact]
    public async Task CraftXpLevelsUpTheSkill()
    {
        var recipe = await RecipeAsync(1, 11, 1);
        await using var p = await PlayerAsync();
        // The 330 request comes first so the skill row exists for the UPDATE to change.
        await p.C.RequestAsync(330, new { }, 331);
        await _f.ExecuteAsync("UPDATE dungeon_character_crafting_skills SET Experience=450 WHERE CharacterId=@c AND SkillType=0", ("@c", p.Char));
        await GiveAsync(p, 11, 0);
        var res = await p.C.RequestAsync(334, new { RecipeId = recipe }, 335);
        Assert.True(res.GetProperty("leveledUp").GetBoolean(), res.ToString());
        var up = await p.C.WaitForAsync(336);
        Assert.Equal(2, up.GetProperty("newLevel").GetInt32());
        Assert.Equal(0, up.GetProperty("skillType").GetInt32()); // the recipe's skill (Smithing), not the potion's item type
        var skill = (await p.C.RequestAsync(330, new { }, 331)).GetProperty("skills").GetProperty("0");
        Assert.Equal(2, skill.GetProperty("level").GetInt32());
        // 450 + 13 = 463 passes the 459 needed for level 2, leaving 4.
        Assert.Equal(450 + 13 - 459, skill.GetProperty("xp").GetInt64());
    }

    /// <summary>Required level 1 at skill 1 rolls within the definition's ranges; required level 0 caps the skill bonus at 1, so every roll is the maximum.</summary>
    [Theory]
    [InlineData(1)]
    [InlineData(0)]
    public async Task CraftedItemRollsStatsInItsRanges(int requiredLevel)
    {
        // A Sword with stat rolls, made from one of item 11.
        var recipe = await RecipeAsync(21, 11, 1, statRolls: true, requiredLevel: requiredLevel);
        await using var p = await PlayerAsync();
        await GiveAsync(p, 11, 0);
        var res = await p.C.RequestAsync(334, new { RecipeId = recipe }, 335);
        var rolls = res.GetProperty("rollResults").EnumerateArray().ToDictionary(r => r.GetProperty("stat").GetString()!, r => r.GetProperty("value").GetInt32());
        Assert.Equal(new[] { "MinDamage", "MaxDamage" }, rolls.Keys);
        Assert.InRange(rolls["MinDamage"], 3, 5);
        Assert.InRange(rolls["MaxDamage"], 7, 9);
        // Quality is the rolled sum over the best sum 5 + 9 = 14: rolls 4 and 8 give 100 x 12 / 14
        // = 85 in integer division.
        Assert.Equal(100 * (rolls["MinDamage"] + rolls["MaxDamage"]) / 14, res.GetProperty("qualityRating").GetInt32());
        if (requiredLevel == 0) Assert.Equal(100, res.GetProperty("qualityRating").GetInt32());
        // The rolled max damage must also be saved on the crafted item row linked to the
        // character's item.
        var stored = Convert.ToInt32(await _f.ScalarAsync(
            "SELECT c.RolledBonusMaxDamage FROM dungeon_crafted_items c JOIN dungeon_character_item_crafted_link l ON l.CraftedItemId=c.Id " +
            "JOIN dungeon_character_items i ON i.Id=l.CharacterItemId WHERE i.CharacterId=@c", ("@c", p.Char)));
        Assert.Equal(rolls["MaxDamage"], stored);
    }
}
