/*
 * Drives the admin content editors over HTTP as a logged-in AdminClient and checks each effect
 * directly in the shared database. A create answers with a redirect whose Location carries the new
 * id, which Id extracts. A save of an existing record answers with the page and a confirmation
 * text instead. Names and keys get random suffixes because the whole "server" collection uses one
 * database, and each test deletes what it created where the page allows it. The login theory makes
 * real accounts through the game client, changes their role or ban flag in SQL, and checks that a
 * refused login leaves no admin session.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace Server.Tests;

/// <summary>Admin content pages (items, mobs, abilities, loot tables, recipes, resistances) and the login's refusals, over HTTP against the real server.</summary>
[Collection("server")]
public class AdminContentPagesTests
{
    /// <summary>
    /// The "server" collection's shared fixture; every test class in that collection sees the same
    /// database.
    /// </summary>
    private readonly ServerFixture _f;
    public AdminContentPagesTests(ServerFixture f) => _f = f;

    /// <summary>
    /// Turns an alternating name/value list into form pairs and keeps their order and any repeats,
    /// which the "sprite_key[]"-style fields need. Values go through ToString, so 0.25 becomes
    /// "0.25" under the current culture. A name that is not a string makes the cast throw, and an
    /// odd trailing element is dropped by the integer division.
    /// </summary>
    private static List<KeyValuePair<string, string>> F(params object[] kv) =>
        Enumerable.Range(0, kv.Length / 2).Select(i => new KeyValuePair<string, string>((string)kv[2 * i], kv[2 * i + 1].ToString()!)).ToList();

    /// <summary>
    /// Reads the id from a redirect such as "/admin/items/edit?id=42", giving 42. Any other status
    /// fails the test and puts the response body, with the page's validation text, into the
    /// message. Blocking on .Result keeps this an expression.
    /// </summary>
    private static int Id(HttpResponseMessage r) =>
        r.StatusCode == HttpStatusCode.Redirect ? int.Parse(Regex.Match(r.Headers.Location!.OriginalString, @"id=(\d+)").Groups[1].Value)
        : throw new Xunit.Sdk.XunitException($"expected redirect, got {(int)r.StatusCode}: {r.Content.ReadAsStringAsync().Result}");

    private Task<object?> Q(string sql, int id) => _f.ScalarAsync(sql, ("@id", id));
    /// <summary>
    /// For example, Name("Blade") gives "Blade 1a2b3c4d".
    /// </summary>
    private static string Name(string prefix) => prefix + " " + Guid.NewGuid().ToString("N")[..8];

    [Fact]
    public async Task ItemsCreateEditListDuplicateDelete()
    {
        using var a = await AdminClient.LoginAsync(_f);
        Assert.Contains("Create Item", await a.GetStringAsync("/admin/items/edit"));
        var name = Name("Blade");
        // A single resistance row, Fire at 0.25, is expected to be stored as JSON with a
        // lowercased key.
        var id = Id(await a.PostFormAsync("/admin/items/edit", F("Item.Name", name, "Item.Type", "Weapon", "resist_name[]", "Fire", "resist_value[]", "0.25", "action", "save")));
        Assert.Equal("{\"fire\":0.25}", await Q("SELECT ResistancesJson FROM dungeon_item_definitions WHERE Id=@id", id));

        // With Item.Id posted, save updates the existing row and answers with the page, not a
        // redirect.
        var saved = await a.PostFormAsync("/admin/items/edit", F("Item.Id", id, "Item.Name", name, "Item.Type", "Weapon", "Item.MinDamage", 7, "action", "save"));
        Assert.Contains("Changes saved", await saved.Content.ReadAsStringAsync());
        Assert.Equal(7, Convert.ToInt32(await Q("SELECT MinDamage FROM dungeon_item_definitions WHERE Id=@id", id)));
        Assert.Contains(name, await a.GetStringAsync("/admin/items/edit?id=" + id));
        Assert.Contains(name, await a.GetStringAsync("/admin/items?type=Weapon&search=" + Uri.EscapeDataString(name)));

        // Duplicate with an existing id creates a new row, appends " (Copy)" to the name and
        // redirects to the copy.
        var copy = Id(await a.PostFormAsync("/admin/items/edit", F("Item.Id", id, "Item.Name", name, "Item.Type", "Weapon", "action", "duplicate")));
        Assert.Equal(name + " (Copy)", await Q("SELECT Name FROM dungeon_item_definitions WHERE Id=@id", copy));
        await a.PostFormAsync("/admin/items?handler=Delete", F("id", copy));
        Assert.Null(await Q("SELECT Name FROM dungeon_item_definitions WHERE Id=@id", copy));
    }

    [Fact]
    public async Task MobEditStoresBehaviorAndOnlyTickedLoops_DuplicateAndDelete()
    {
        using var a = await AdminClient.LoginAsync(_f);
        Assert.Contains("Create Mob", await a.GetStringAsync("/admin/mobs/edit"));
        var name = Name("Ghoul");
        // A create with only a name must still succeed and redirect with the new id.
        var id = Id(await a.PostFormAsync("/admin/mobs/edit", F("Mob.Name", name, "action", "save")));

        // Existing row "idle" left unticked; the form's new row "walk" ticked (posts "new").
        var res = await a.PostFormAsync("/admin/mobs/edit", F("Mob.Id", id, "Mob.Name", name, "Mob.Behavior", "Healer",
            "Mob.PreferredRange", 120, "Mob.CallForHelpRadius", 200, "Mob.IsEnabled", "true",
            "sprite_key[]", "idle", "sprite_path[]", "m/idle.png", "sprite_frames[]", 4,
            "sprite_key[]", "walk", "sprite_path[]", "m/walk.png", "sprite_frames[]", 6, "sprite_loop[]", "new", "action", "save"));
        // Saving an existing mob answers with the page rather than a redirect.
        Assert.Contains("Changes saved", await res.Content.ReadAsStringAsync());
        // Expects the Healer behavior to be stored as 6.
        Assert.Equal(6, Convert.ToInt32(await Q("SELECT Behavior FROM dungeon_mob_definitions WHERE Id=@id", id)));
        // Sums the two columns into one query: 120 + 200 = 320.
        Assert.Equal(320f, Convert.ToSingle(await Q("SELECT PreferredRange + CallForHelpRadius FROM dungeon_mob_definitions WHERE Id=@id", id)));
        var anims = JsonDocument.Parse((string)(await Q("SELECT SpriteConfigJson FROM dungeon_mob_definitions WHERE Id=@id", id))!).RootElement.GetProperty("animations");
        // Two rows were posted with only one sprite_loop[] value, so loop flags are matched by
        // that value, not by position; idle gets false.
        Assert.False(anims.GetProperty("idle").GetProperty("loop").GetBoolean());
        Assert.True(anims.GetProperty("walk").GetProperty("loop").GetBoolean());
        Assert.Contains("m/walk.png", await a.GetStringAsync("/admin/mobs/edit?id=" + id));

        var copy = Id(await a.PostFormAsync("/admin/mobs/edit", F("Mob.Id", id, "Mob.Name", name, "Mob.Behavior", "Healer", "action", "duplicate")));
        // The duplicate copies Behavior from the posted form.
        Assert.Equal(6, Convert.ToInt32(await Q("SELECT Behavior FROM dungeon_mob_definitions WHERE Id=@id", copy)));
        Assert.Contains(name + " (Copy)", await a.GetStringAsync("/admin/mobs?search=" + Uri.EscapeDataString(name)));
        await a.PostFormAsync("/admin/mobs?handler=Delete", F("id", copy));
        Assert.Null(await Q("SELECT Name FROM dungeon_mob_definitions WHERE Id=@id", copy));
    }

    [Fact]
    public async Task MobLootAbilityAndAnimationSubLists()
    {
        using var a = await AdminClient.LoginAsync(_f);
        var mob = Id(await a.PostFormAsync("/admin/mobs/edit", F("Mob.Name", Name("Wight"), "action", "save")));
        var tableName = Name("Bones");
        var table = Id(await a.PostFormAsync("/admin/loottables/edit", F("LootTable.Name", tableName, "LootTable.IsEnabled", "true")));
        var abilityName = Name("Bite");
        // The ability key includes the mob id, so it cannot clash with keys from earlier runs.
        var ability = Id(await a.PostFormAsync("/admin/abilities/edit", F("Ability.Name", abilityName, "Ability.Key", "bite_" + mob, "Ability.IsEnabled", "true", "action", "save")));
        // Seeds a sprite sheet and an animation in one batch. The first LAST_INSERT_ID links the
        // animation to the sheet, and the final SELECT returns the animation's id.
        var anim = Convert.ToInt32(await _f.ScalarAsync(
            "INSERT INTO mob_sprite_sheets (Name, CdnPath, SheetWidth, SheetHeight, FrameWidth, FrameHeight, IsEnabled, CreatedAt, UpdatedAt) VALUES ('sheet', 'a.png', 64, 64, 32, 32, 1, NOW(), NOW());" +
            "INSERT INTO mob_animation_definitions (SpriteSheetId, `Key`, FrameSequence, Fps, `Loop`, FlipX, FlipY, IsEnabled) VALUES (LAST_INSERT_ID(), 'walk', '0,1', 8, 1, 0, 0, 1);" +
            "SELECT LAST_INSERT_ID();"));

        await a.PostFormAsync("/admin/mobs/edit?handler=AddLoot", F("mobId", mob, "lootTableId", table, "priority", 2, "rollChance", 1), "/admin/mobs/edit");
        await a.PostFormAsync("/admin/mobs/edit?handler=AddAbility", F("mobId", mob, "abilityId", ability, "priority", 3, "phase", 1), "/admin/mobs/edit");
        // The same assignment is posted twice on purpose; the count check below expects only one
        // row, so a repeated assignment is ignored.
        await a.PostFormAsync("/admin/mobs/edit?handler=AddAbility", F("mobId", mob, "abilityId", ability, "priority", 3, "phase", 1), "/admin/mobs/edit");
        await a.PostFormAsync("/admin/mobs/edit?handler=AddAnimation", F("mobId", mob, "animationId", anim, "overrideKey", "shamble", "priority", 1), "/admin/mobs/edit");
        var html = await a.GetStringAsync("/admin/mobs/edit?id=" + mob);
        Assert.Contains(tableName, html); Assert.Contains(abilityName, html); Assert.Contains("shamble", html);
        // The page a save returns still lists the mob's abilities and animations.
        html = await (await a.PostFormAsync("/admin/mobs/edit", F("Mob.Id", mob, "Mob.Name", Name("Wight"), "action", "save"))).Content.ReadAsStringAsync();
        // The page a save returns must still carry the sub-lists, not just the edited fields.
        Assert.Contains("Changes saved", html); Assert.Contains(abilityName, html); Assert.Contains("shamble", html);
        // COUNT(*) comes back boxed as a long, hence the 1L.
        Assert.Equal(1L, await Q("SELECT COUNT(*) FROM dungeon_mob_ability_assignments WHERE MobDefinitionId=@id", mob));

        var assignment = Convert.ToInt32(await Q("SELECT Id FROM dungeon_mob_ability_assignments WHERE MobDefinitionId=@id", mob));
        // A newly added assignment starts enabled, so one toggle must leave it disabled.
        await a.PostFormAsync("/admin/mobs/edit?handler=ToggleAbility", F("assignmentId", assignment, "mobId", mob), "/admin/mobs/edit");
        Assert.False(Convert.ToBoolean(await Q("SELECT IsEnabled FROM dungeon_mob_ability_assignments WHERE Id=@id", assignment)));
        // An ability still assigned to a mob is not deleted.
        await a.PostFormAsync("/admin/abilities?handler=Delete", F("id", ability));
        // The ability row must survive because the assignment still refers to it.
        Assert.NotNull(await Q("SELECT Id FROM dungeon_mob_abilities WHERE Id=@id", ability));

        var mapping = Convert.ToInt32(await Q("SELECT Id FROM dungeon_mob_loot_tables WHERE MobDefinitionId=@id", mob));
        var animAssign = Convert.ToInt32(await Q("SELECT Id FROM mob_animation_assignments WHERE MobDefinitionId=@id", mob));
        await a.PostFormAsync("/admin/mobs/edit?handler=RemoveLoot", F("mappingId", mapping, "mobId", mob), "/admin/mobs/edit");
        await a.PostFormAsync("/admin/mobs/edit?handler=RemoveAbility", F("assignmentId", assignment, "mobId", mob), "/admin/mobs/edit");
        await a.PostFormAsync("/admin/mobs/edit?handler=RemoveAnimation", F("assignmentId", animAssign, "mobId", mob), "/admin/mobs/edit");
        // Adds up the three sub-list counts for the mob, so any leftover loot, ability or
        // animation row fails the check.
        Assert.Equal(0L, await Q("SELECT (SELECT COUNT(*) FROM dungeon_mob_loot_tables WHERE MobDefinitionId=@id) + (SELECT COUNT(*) FROM dungeon_mob_ability_assignments WHERE MobDefinitionId=@id) + (SELECT COUNT(*) FROM mob_animation_assignments WHERE MobDefinitionId=@id)", mob));
    }

    [Fact]
    public async Task AbilitiesCreateEditDuplicateDelete()
    {
        using var a = await AdminClient.LoginAsync(_f);
        Assert.Contains("Create Ability", await a.GetStringAsync("/admin/abilities/edit"));
        var key = "slam_" + Guid.NewGuid().ToString("N")[..8];
        // Description is posted empty, and the next check expects an empty string stored rather
        // than NULL.
        var fields = F("Ability.Name", "Slam", "Ability.Key", key, "Ability.Description", "", "Ability.MinTargetsInRange", 2, "Ability.HpThresholdBelow", 0.5, "action", "save");
        var id = Id(await a.PostFormAsync("/admin/abilities/edit", fields));
        Assert.Equal("", await Q("SELECT Description FROM dungeon_mob_abilities WHERE Id=@id", id));
        // The collection expression reuses the create fields and adds Ability.Id and BaseDamage,
        // which turns the post into an update.
        var saved = await a.PostFormAsync("/admin/abilities/edit", [.. fields, new("Ability.Id", id.ToString()), new("Ability.BaseDamage", "42")]);
        Assert.Contains("Ability updated", await saved.Content.ReadAsStringAsync());
        Assert.Equal(42, Convert.ToInt32(await Q("SELECT BaseDamage FROM dungeon_mob_abilities WHERE Id=@id", id)));
        Assert.Contains(key, await a.GetStringAsync("/admin/abilities?Search=" + key));

        // Drops action=save so that only the duplicate action is posted.
        var copy = Id(await a.PostFormAsync("/admin/abilities/edit", [.. fields.Where(p => p.Key != "action"), new("Ability.Id", id.ToString()), new("action", "duplicate")]));
        Assert.Equal(2, Convert.ToInt32(await Q("SELECT MinTargetsInRange FROM dungeon_mob_abilities WHERE Id=@id", copy)));
        // The duplicate must copy the threshold fields as well as the names.
        Assert.Equal(0.5f, Convert.ToSingle(await Q("SELECT HpThresholdBelow FROM dungeon_mob_abilities WHERE Id=@id", copy)));
        await a.PostFormAsync("/admin/abilities?handler=Delete", F("id", copy));
        Assert.Null(await Q("SELECT Id FROM dungeon_mob_abilities WHERE Id=@id", copy));
    }

    [Fact]
    public async Task LootTableCreateEditEntriesDelete()
    {
        using var a = await AdminClient.LoginAsync(_f);
        Assert.Contains("Create Loot Table", await a.GetStringAsync("/admin/loottables/edit"));
        var name = Name("Crypt");
        var id = Id(await a.PostFormAsync("/admin/loottables/edit", F("LootTable.Name", name, "LootTable.IsEnabled", "true")));
        // The update omits LootTable.IsEnabled, and the expected "5,0" shows that an absent
        // checkbox is saved as false.
        await a.PostFormAsync("/admin/loottables/edit", F("LootTable.Id", id, "LootTable.Name", name, "LootTable.MaxDrops", 5));
        Assert.Equal("5,0", await Q("SELECT CONCAT(MaxDrops, ',', IsEnabled) FROM dungeon_loot_tables WHERE Id=@id", id));

        // Relies on seeded item 1, which the edit page is expected to show as "HP Potion".
        await a.PostFormAsync("/admin/loottables/edit?handler=AddEntry", F("tableId", id, "itemId", 1, "dropChance", 0.5, "weight", 10, "minQty", 1, "maxQty", 3, "guaranteed", "true"), "/admin/loottables/edit");
        // Checks the Guaranteed flag and MaxQuantity 3 from maxQty together.
        Assert.Equal(3, Convert.ToInt32(await Q("SELECT MaxQuantity FROM dungeon_loot_table_entries WHERE LootTableId=@id AND Guaranteed=1", id)));
        Assert.Contains("HP Potion", await a.GetStringAsync("/admin/loottables/edit?id=" + id));
        var entry = Convert.ToInt32(await Q("SELECT Id FROM dungeon_loot_table_entries WHERE LootTableId=@id", id));
        await a.PostFormAsync("/admin/loottables/edit?handler=DeleteEntry", F("entryId", entry, "tableId", id), "/admin/loottables/edit");
        Assert.Equal(0L, await Q("SELECT COUNT(*) FROM dungeon_loot_table_entries WHERE LootTableId=@id", id));

        Assert.Contains(name, await a.GetStringAsync("/admin/loottables?search=" + Uri.EscapeDataString(name)));
        await a.PostFormAsync("/admin/loottables?handler=Delete", F("id", id));
        Assert.Null(await Q("SELECT Id FROM dungeon_loot_tables WHERE Id=@id", id));
    }

    [Fact]
    public async Task RecipeCreateIngredientsDelete()
    {
        using var a = await AdminClient.LoginAsync(_f);
        var name = Name("Elixir");
        // A recipe without an output item is refused and the page shows the error, so no id is
        // read from it.
        var noOutput = await a.PostFormAsync("/admin/recipes/edit", F("Recipe.Name", name));
        Assert.Contains("Output item is required", await noOutput.Content.ReadAsStringAsync());
        var id = Id(await a.PostFormAsync("/admin/recipes/edit", F("Recipe.Name", name, "Recipe.SkillType", "Alchemy", "Recipe.OutputItemDefinitionId", 1, "Recipe.IsEnabled", "true")));

        // Relies on seeded item 2, which the edit page is expected to show as "MP Potion".
        await a.PostFormAsync("/admin/recipes/edit?handler=AddIngredient", F("recipeId", id, "itemId", 2, "slotOrder", 0, "quantity", 3), "/admin/recipes/edit");
        Assert.Equal(3, Convert.ToInt32(await Q("SELECT Quantity FROM dungeon_crafting_recipe_ingredients WHERE RecipeId=@id AND ItemDefinitionId=2", id)));
        Assert.Contains("MP Potion", await a.GetStringAsync("/admin/recipes/edit?id=" + id));
        Assert.Contains(name, await a.GetStringAsync("/admin/recipes?skill=Alchemy&search=" + Uri.EscapeDataString(name)));
        var ingredient = Convert.ToInt32(await Q("SELECT Id FROM dungeon_crafting_recipe_ingredients WHERE RecipeId=@id", id));
        await a.PostFormAsync("/admin/recipes/edit?handler=RemoveIngredient", F("ingredientId", ingredient, "recipeId", id), "/admin/recipes/edit");
        Assert.Equal(0L, await Q("SELECT COUNT(*) FROM dungeon_crafting_recipe_ingredients WHERE RecipeId=@id", id));

        await a.PostFormAsync("/admin/recipes?handler=Delete", F("id", id));
        Assert.Null(await Q("SELECT Id FROM dungeon_crafting_recipes WHERE Id=@id", id));
    }

    [Fact]
    public async Task ResistancesSeedCreateUpdateDelete()
    {
        using var a = await AdminClient.LoginAsync(_f);
        // SeedDefaults takes no fields. The count of exactly eight default keys also requires that
        // reseeding on a shared database never adds duplicates.
        await a.PostFormAsync("/admin/resistances?handler=SeedDefaults", F());
        Assert.Equal(8L, await _f.ScalarAsync("SELECT COUNT(*) FROM damage_resistance_types WHERE `Key` IN ('physical','fire','ice','lightning','poison','holy','dark','wind')"));
        Assert.Contains("Lightning", await a.GetStringAsync("/admin/resistances"));

        var key = "arcane_" + Guid.NewGuid().ToString("N")[..6];
        // The key is posted padded with spaces and with spaces in place of underscores. The lookup
        // by the underscored key expects the server to trim and turn spaces into underscores: "
        // arcane 1a2b3c " becomes "arcane_1a2b3c".
        await a.PostFormAsync("/admin/resistances?handler=Create", F("key", " " + key.Replace('_', ' ') + " ", "displayName", "Arcane", "color", "#abcdef", "sortOrder", 90));
        var id = Convert.ToInt32(await _f.ScalarAsync("SELECT Id FROM damage_resistance_types WHERE `Key`=@k", ("@k", key)));
        await a.PostFormAsync("/admin/resistances?handler=Update", F("id", id, "displayName", "Arcane Power", "color", "#abcdef", "sortOrder", 91));
        Assert.Equal("Arcane Power", await Q("SELECT DisplayName FROM damage_resistance_types WHERE Id=@id", id));
        Assert.Contains("Arcane Power", await a.GetStringAsync("/admin/resistances"));
        // Delete only disables the type. The row stays with IsEnabled false and drops out of the
        // page's editable values.
        await a.PostFormAsync("/admin/resistances?handler=Delete", F("id", id));
        Assert.False(Convert.ToBoolean(await Q("SELECT IsEnabled FROM damage_resistance_types WHERE Id=@id", id)));
        Assert.DoesNotContain("value=\"Arcane Power\"", await a.GetStringAsync("/admin/resistances"));
    }

    /// <summary>
    /// Each case reaches a different refusal: a wrong password, a role of 20 that lacks permission,
    /// and a role of 30 with the ban flag set.
    /// </summary>
    [Theory]
    [InlineData("wrong-password", 30, false, "Invalid username or password.")]
    [InlineData("password123", 20, false, "You do not have permission")]
    [InlineData("password123", 30, true, "Your account has been banned.")]
    public async Task LoginRefusesAndLeavesNoSession(string password, int role, bool banned, string message)
    {
        string user = "ref" + Guid.NewGuid().ToString("N")[..10];
        ulong accountId;
        // The account is registered and logged in through the game client to get its id, and that
        // connection is disposed before the admin login.
        await using (var game = await GameClient.ConnectAsync(_f)) (_, accountId) = await game.RegisterAndLoginAsync(user);
        await _f.ExecuteAsync("UPDATE accounts SET Role=@r, IsBanned=@b WHERE Id=@id", ("@r", role), ("@b", banned), ("@id", accountId));

        // A fresh client with its own cookie jar and no automatic redirects, so neither the admin
        // fixture's session nor a followed redirect can hide the refusal.
        using var http = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false }) { BaseAddress = new Uri(_f.BaseUrl) };
        var token = AdminClient.AntiforgeryToken(await http.GetStringAsync("/admin/login"))!;
        var res = await http.PostAsync("/admin/login", new FormUrlEncodedContent(F("Username", user, "Password", password, "__RequestVerificationToken", token)));
        // A refusal re-renders the login page with 200 instead of redirecting.
        Assert.Equal(HttpStatusCode.OK, res.StatusCode);
        Assert.Contains(message, await res.Content.ReadAsStringAsync());

        // Without a session, the editor page redirects to the login page.
        var page = await http.GetAsync("/admin/mobs/edit");
        Assert.Equal(HttpStatusCode.Redirect, page.StatusCode);
        Assert.Equal("/admin/login", page.Headers.Location!.OriginalString);
    }
}
