/*
 * Tests the admin world-authoring pages (sprite sheets, tile maps, room templates and the dungeon
 * builder) by posting forms and checking rendered pages and database rows. It then feeds the
 * authored data to the dungeon generators and to a live game login. PostAsync requires the
 * handler's redirect and returns the id from its Location. CountAsync reads a single SQL value as
 * a long, and Db opens an EF Core context on the fixture database so the generators can run
 * in-process. Names carry a random suffix, so tests sharing the database do not clash.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using DataServer.Data;
using Microsoft.EntityFrameworkCore;
using Server.Game.Dungeon;
using Xunit;

namespace Server.Tests;

/// <summary>Sprite sheets, tile maps, room templates and the dungeon builder, through the admin pages.</summary>
[Collection("server")]
public class AdminWorldPagesTests
{
    private readonly ServerFixture _f;
    public AdminWorldPagesTests(ServerFixture f) => _f = f;

    /// <summary>
    /// Eight hex characters of a new GUID, used as a suffix for unique names.
    /// </summary>
    private static string U() => Guid.NewGuid().ToString("N")[..8];

    /// <summary>Posts a form and expects the handler's redirect; returns the id in its Location, if any.</summary>
    private static async Task<int> PostAsync(AdminClient a, string url, Dictionary<string, string> fields, string? formPage = null)
    {
        var res = await a.PostFormAsync(url, fields, formPage);
        var body = await res.Content.ReadAsStringAsync();
        // The failure message includes the status code and body, so a refused post shows the page
        // the handler rendered.
        Assert.True(res.StatusCode == HttpStatusCode.Redirect, $"POST {url}: {(int)res.StatusCode} {body}");
        // Takes the first "id=" digits in the Location. For example, ".../edit?id=42" returns 42,
        // and a Location without an id returns 0.
        var m = Regex.Match(res.Headers.Location!.OriginalString, @"id=(\d+)");
        return m.Success ? int.Parse(m.Groups[1].Value) : 0;
    }

    /// <summary>
    /// The arguments are passed through to the fixture. Convert.ToInt64 accepts whatever integer
    /// type MySQL returns, such as COUNT's BIGINT or a smaller column type.
    /// </summary>
    private async Task<long> CountAsync(string sql, params (string, object?)[] args) => Convert.ToInt64(await _f.ScalarAsync(sql, args));

    private GameDbContext Db()
    {
        var cs = _f.ConnectionString();
        // ServerVersion.AutoDetect connects to the server to read its version. Each call builds a
        // new context that the caller must dispose.
        return new GameDbContext(new DbContextOptionsBuilder<GameDbContext>().UseMySql(cs, ServerVersion.AutoDetect(cs)).Options);
    }

    [Fact]
    public async Task SpriteSheetsCreateEditAnimateDuplicateDelete()
    {
        using var a = await AdminClient.LoginAsync(_f);
        var name = "ss" + U();
        const string edit = "/admin/spritesheets/edit";
        // With no Sheet.Id the post creates a sheet, and the new id comes back in the redirect's
        // Location.
        var id = await PostAsync(a, edit, new() { ["Sheet.Name"] = name, ["Sheet.CdnPath"] = "mobs/a.png", ["Sheet.SheetWidth"] = "128", ["Sheet.SheetHeight"] = "64", ["Sheet.FrameWidth"] = "32", ["Sheet.FrameHeight"] = "32", ["Sheet.IsEnabled"] = "true" });
        Assert.Contains(name, await a.GetStringAsync("/admin/spritesheets"));

        // The update answers with a page holding the "updated" message, so it is posted directly
        // instead of through PostAsync's redirect check.
        var res = await a.PostFormAsync(edit, new Dictionary<string, string> { ["Sheet.Id"] = id.ToString(), ["Sheet.Name"] = name, ["Sheet.CdnPath"] = "mobs/b.png", ["Sheet.FrameWidth"] = "16", ["Sheet.FrameHeight"] = "16", ["Sheet.IsEnabled"] = "false" });
        Assert.Contains("Sprite sheet updated.", await res.Content.ReadAsStringAsync());
        // The checkbox value "false" must be stored as IsEnabled=0, and the new path and frame
        // width must be stored as well.
        Assert.Equal(16L, await CountAsync("SELECT FrameWidth FROM mob_sprite_sheets WHERE Id=@id AND CdnPath='mobs/b.png' AND IsEnabled=0", ("@id", id)));

        await PostAsync(a, edit + "?handler=AddAnimation", new() { ["sheetId"] = id.ToString(), ["key"] = "walk", ["name"] = "Walk", ["frameSequence"] = "0,1,2", ["fps"] = "10", ["loop"] = "true" });
        // Key and Loop are backticked because they are reserved words in MySQL.
        var animId = Convert.ToInt32(await _f.ScalarAsync("SELECT Id FROM mob_animation_definitions WHERE SpriteSheetId=@id AND `Key`='walk' AND Fps=10 AND `Loop`=1", ("@id", id)));
        Assert.Contains("value=\"0,1,2\"", await a.GetStringAsync($"{edit}?id={id}"));

        // No "loop" field is sent, so the query below expects Loop to be stored as 0, the same as
        // an unchecked box.
        await PostAsync(a, edit + "?handler=UpdateAnimation", new() { ["animId"] = animId.ToString(), ["sheetId"] = id.ToString(), ["key"] = "run", ["frameSequence"] = "3,4", ["fps"] = "12", ["flipX"] = "true", ["isEnabled"] = "true" });
        Assert.Equal(1L, await CountAsync("SELECT COUNT(*) FROM mob_animation_definitions WHERE Id=@a AND `Key`='run' AND FrameSequence='3,4' AND FlipX=1 AND `Loop`=0", ("@a", animId)));

        // Duplicate redirects to the copy's id. The copy must be named "<name> (Copy)" and carry
        // its own copy of the renamed animation.
        var copy = await PostAsync(a, edit + "?handler=Duplicate", new() { ["id"] = id.ToString() });
        Assert.Equal(1L, await CountAsync("SELECT COUNT(*) FROM mob_animation_definitions d JOIN mob_sprite_sheets s ON s.Id=d.SpriteSheetId WHERE s.Id=@c AND s.Name=@n AND d.`Key`='run'", ("@c", copy), ("@n", name + " (Copy)")));

        // Deleting the original's animation leaves the copy's animation untouched, since the copy
        // holds its own row.
        await PostAsync(a, edit + "?handler=DeleteAnimation", new() { ["animId"] = animId.ToString(), ["sheetId"] = id.ToString() });
        Assert.Equal(0L, await CountAsync("SELECT COUNT(*) FROM mob_animation_definitions WHERE Id=@a", ("@a", animId)));
        // The delete handler lives on the list page, and the edit page is passed as the page its
        // form is read from.
        await PostAsync(a, "/admin/spritesheets?handler=Delete", new() { ["id"] = copy.ToString() }, edit);
        Assert.Equal(0L, await CountAsync("SELECT COUNT(*) FROM mob_sprite_sheets WHERE Id=@c", ("@c", copy)));
    }

    /// <summary>Creates a 64x64 sheet of 32px tiles (4 frames) through the tile map pages and defines its tiles; returns the sheet id.</summary>
    private static async Task<int> AuthorTileSheetAsync(AdminClient a, string name)
    {
        // A 64x64 sheet of 32x32 tiles gives 2 columns by 2 rows, so frames 0 to 3.
        var id = await PostAsync(a, "/admin/tilemaps/edit", new() { ["Sheet.Name"] = name, ["Sheet.CdnPath"] = "textures/tilemaps/" + name + ".png", ["Sheet.SheetWidth"] = "64", ["Sheet.SheetHeight"] = "64", ["Sheet.TileWidth"] = "32", ["Sheet.TileHeight"] = "32", ["Sheet.IsEnabled"] = "true" });
        // Frame 0 is defined by hand with a custom north socket; "socketNCustom" carries the
        // custom label.
        await PostAsync(a, "/admin/tilemaps/edit?handler=SaveTile", new() { ["sheetId"] = id.ToString(), ["frameIndex"] = "0", ["name"] = "wall", ["type"] = "1", ["renderLayer"] = "1", ["socketN"] = "3", ["socketNCustom"] = "arch", ["socketE"] = "1", ["socketS"] = "1", ["socketW"] = "1" });
        // AutoGenerate fills only the undefined frames 1 to 3, using type 6. The saved frame 0 is
        // kept, as the count of 1 checked below shows.
        await PostAsync(a, "/admin/tilemaps/edit?handler=AutoGenerate", new() { ["sheetId"] = id.ToString(), ["defaultType"] = "6" });
        return id;
    }

    [Fact]
    public async Task TileMapsCreateTilesSocketsAndDelete()
    {
        using var a = await AdminClient.LoginAsync(_f);
        var name = "tm" + U();
        var id = await AuthorTileSheetAsync(a, name);
        const string edit = "/admin/tilemaps/edit";
        Assert.Contains(name, await a.GetStringAsync("/admin/tilemaps"));
        // All 4 frames now have definitions: the hand-made one plus the 3 generated ones.
        Assert.Contains("4 / 4 defined", await a.GetStringAsync($"{edit}?id={id}"));
        // Frame 0 is the saved wall with a custom north socket; frames 1-3 were generated walkable and open.
        Assert.Equal(1L, await CountAsync("SELECT COUNT(*) FROM tile_definitions WHERE TileMapSheetId=@id AND FrameIndex=0 AND Type=1 AND IsWalkable=0 AND SocketN=3 AND SocketNCustom='arch' AND SocketE=1", ("@id", id)));
        Assert.Equal(3L, await CountAsync("SELECT COUNT(*) FROM tile_definitions WHERE TileMapSheetId=@id AND Type=6 AND IsWalkable=1 AND SocketN=2 AND SocketW=2", ("@id", id)));

        // Auto-configuring replaces frame 0's hand-set north socket with 1 and clears its custom
        // label.
        await PostAsync(a, edit + "?handler=AutoConfigureSockets", new() { ["sheetId"] = id.ToString() });
        Assert.Equal(1L, await CountAsync("SELECT COUNT(*) FROM tile_definitions WHERE TileMapSheetId=@id AND FrameIndex=0 AND SocketN=1 AND SocketNCustom IS NULL", ("@id", id)));
        // Socket type 0 is applied to all four sides of every tile on the sheet, which is 4 rows.
        await PostAsync(a, edit + "?handler=BulkSetSockets", new() { ["sheetId"] = id.ToString(), ["socketType"] = "0" });
        Assert.Equal(4L, await CountAsync("SELECT COUNT(*) FROM tile_definitions WHERE TileMapSheetId=@id AND SocketN=0 AND SocketE=0 AND SocketS=0 AND SocketW=0", ("@id", id)));

        // Frame 3 is looked up by sheet and frame index, then deleted, leaving 3 definitions.
        var tileId = Convert.ToInt32(await _f.ScalarAsync("SELECT Id FROM tile_definitions WHERE TileMapSheetId=@id AND FrameIndex=3", ("@id", id)));
        await PostAsync(a, edit + "?handler=DeleteTile", new() { ["tileId"] = tileId.ToString(), ["sheetId"] = id.ToString() });
        Assert.Equal(3L, await CountAsync("SELECT COUNT(*) FROM tile_definitions WHERE TileMapSheetId=@id", ("@id", id)));

        // The edit changes the height to 32 and disables the sheet. The response page must carry
        // the update message, and the row must hold the new tags, height and flag.
        var res = await a.PostFormAsync(edit, new Dictionary<string, string> { ["Sheet.Id"] = id.ToString(), ["Sheet.Name"] = name, ["Sheet.Tags"] = "cave,stone", ["Sheet.SheetWidth"] = "64", ["Sheet.SheetHeight"] = "32", ["Sheet.TileWidth"] = "32", ["Sheet.TileHeight"] = "32", ["Sheet.IsEnabled"] = "false" });
        Assert.Contains("TileMap sheet updated.", await res.Content.ReadAsStringAsync());
        Assert.Equal(1L, await CountAsync("SELECT COUNT(*) FROM tilemap_sheets WHERE Id=@id AND Tags='cave,stone' AND SheetHeight=32 AND IsEnabled=0", ("@id", id)));

        // As with sprite sheets, the delete is posted to the list page using the edit page's form.
        await PostAsync(a, "/admin/tilemaps?handler=Delete", new() { ["id"] = id.ToString() }, edit);
        Assert.Equal(0L, await CountAsync("SELECT COUNT(*) FROM tilemap_sheets WHERE Id=@id", ("@id", id)));
    }

    [Fact]
    public async Task RoomTemplatesCreateEditAjaxSaveDuplicateDelete()
    {
        using var a = await AdminClient.LoginAsync(_f);
        var name = "rt" + U();
        const string edit = "/admin/roomtemplates/edit";
        // A new template is created without an Id, and its id comes back in the redirect.
        var id = await PostAsync(a, edit, new() { ["Room.Name"] = name, ["Room.Type"] = "4", ["Room.Width"] = "8", ["Room.Height"] = "6", ["Room.MinTier"] = "1", ["Room.Weight"] = "50", ["Room.IsEnabled"] = "true" });
        Assert.Contains(name, await a.GetStringAsync("/admin/roomtemplates"));

        // The edit changes Width to 9 and adds a tag. Like the other updates, it answers with a
        // page carrying the message rather than a redirect.
        var res = await a.PostFormAsync(edit, new Dictionary<string, string> { ["Room.Id"] = id.ToString(), ["Room.Name"] = name, ["Room.Type"] = "4", ["Room.Width"] = "9", ["Room.Height"] = "6", ["Room.Tags"] = "gold", ["Room.IsEnabled"] = "true" });
        Assert.Contains("Room template updated.", await res.Content.ReadAsStringAsync());
        Assert.Equal(1L, await CountAsync("SELECT COUNT(*) FROM room_templates WHERE Id=@id AND Width=9 AND Tags='gold' AND Type=4", ("@id", id)));

        // The tile editor's save: a fetch with the antiforgery token in a header, no token field.
        var page = await a.GetStringAsync($"{edit}?id={id}");
        var req = new HttpRequestMessage(HttpMethod.Post, edit + "?handler=SaveTiles")
        { Content = new FormUrlEncodedContent(new Dictionary<string, string> { ["roomId"] = id.ToString(), ["tileData"] = "[{\"TileDefinitionId\":1,\"X\":2,\"Y\":3}]" }) };
        req.Headers.Add("RequestVerificationToken", AdminClient.AntiforgeryToken(page));
        var ajax = await a.Http.SendAsync(req);
        Assert.Contains("\"success\":true", await ajax.Content.ReadAsStringAsync());
        Assert.Equal(1L, await CountAsync("SELECT COUNT(*) FROM room_templates WHERE Id=@id AND TileDataJson LIKE '%\"X\":2%'", ("@id", id)));
        // The same post without the header gets 400, so the handler rejects requests that lack the
        // antiforgery token.
        var noToken = await a.Http.PostAsync(edit + "?handler=SaveTiles", new FormUrlEncodedContent(new Dictionary<string, string> { ["roomId"] = id.ToString(), ["tileData"] = "[]" }));
        Assert.Equal(HttpStatusCode.BadRequest, noToken.StatusCode);

        await PostAsync(a, "/admin/roomtemplates?handler=Duplicate", new() { ["id"] = id.ToString() });
        // The duplicate is expected to start disabled while keeping the original's tile data.
        Assert.Equal(1L, await CountAsync("SELECT COUNT(*) FROM room_templates WHERE Name=@n AND IsEnabled=0 AND TileDataJson LIKE '%\"X\":2%'", ("@n", name + " (Copy)")));
        await PostAsync(a, "/admin/roomtemplates?handler=Delete", new() { ["id"] = id.ToString() });
        Assert.Equal(0L, await CountAsync("SELECT COUNT(*) FROM room_templates WHERE Id=@id", ("@id", id)));
        // The copy is removed by name because its id was not captured from the Duplicate redirect.
        await _f.ExecuteAsync("DELETE FROM room_templates WHERE Name=@n", ("@n", name + " (Copy)"));
    }

    [Theory]
    [InlineData("tiles", "Tile", "Tile.Category=1&Tile.Width=1&Tile.Height=1&Tile.Weight=10&Tile.MinTier=1&Tile.SocketN=Closed&Tile.IsEnabled=true", "tile_templates")]
    [InlineData("objects", "Object", "Object.Type=3&Object.Width=1&Object.Height=1&Object.AnimationFps=8&Object.Weight=10&Object.MinTier=1&Object.IsEnabled=true", "object_templates")]
    [InlineData("palettes", "Palette", "Palette.MinRooms=3&Palette.MaxRooms=4&Palette.MinRoomWidth=6&Palette.MaxRoomWidth=8&Palette.MinRoomHeight=6&Palette.MaxRoomHeight=8&Palette.MinCorridorWidth=2&Palette.MaxCorridorWidth=3&Palette.RoomTemplateIdsJson=[1]&Palette.IsEnabled=true", "dungeon_palettes")]
    [InlineData("rooms", "Room", "Room.Type=1&Room.Width=8&Room.Height=8&Room.Weight=10&Room.MinTier=1&Room.PlayerSpawnX=&Room.IsEnabled=true", "builder_room_templates")]
    public async Task DungeonBuilderListCreateEditDelete(string folder, string prefix, string fields, string table)
    {
        using var a = await AdminClient.LoginAsync(_f);
        var name = folder + U();
        string list = "/admin/dungeonbuilder/" + folder, edit = list + "/edit";
        // Split('=', 2) splits only at the first "=", and an empty value such as
        // "Room.PlayerSpawnX=" becomes an empty string. Values are used as written, with no URL
        // decoding.
        var form = fields.Split('&').Select(kv => kv.Split('=', 2)).ToDictionary(kv => kv[0], kv => kv[1]);
        form[prefix + ".Name"] = name;
        var id = await PostAsync(a, edit, form);
        Assert.Contains(name, await a.GetStringAsync(list));
        // The new entry must also appear on the dungeon builder's overview page, not only in its
        // own list.
        Assert.Contains(name, await a.GetStringAsync("/admin/dungeonbuilder"));

        // Adding the Id makes the same form an update of the row just created.
        form[prefix + ".Id"] = id.ToString();
        form[prefix + ".Description"] = "edited";
        await PostAsync(a, edit, form);
        Assert.Contains("value=\"edited\"", await a.GetStringAsync($"{edit}?id={id}"));
        Assert.Equal(1L, await CountAsync($"SELECT COUNT(*) FROM {table} WHERE Id=@id AND Description='edited'", ("@id", id)));

        // Deletion goes through the list page's handler, using the edit page as the form's page.
        await PostAsync(a, list + "?handler=Delete", new() { ["id"] = id.ToString() }, edit);
        Assert.Equal(0L, await CountAsync($"SELECT COUNT(*) FROM {table} WHERE Id=@id", ("@id", id)));
    }

    [Fact]
    public async Task AuthoredPaletteAndRoomsDriveGeneratorsAndTheGame()
    {
        using var a = await AdminClient.LoginAsync(_f);
        var u = U();
        var sheet = await AuthorTileSheetAsync(a, "gen" + u);
        var floorDef = Convert.ToInt32(await _f.ScalarAsync("SELECT Id FROM tile_definitions WHERE TileMapSheetId=@s AND FrameIndex=1", ("@s", sheet)));
        var wallDef = Convert.ToInt32(await _f.ScalarAsync("SELECT Id FROM tile_definitions WHERE TileMapSheetId=@s AND FrameIndex=0", ("@s", sheet)));
        // Builder tile templates named floor and wall wrap those two definitions, and their ids
        // are returned from the redirects.
        var floor = await PostAsync(a, "/admin/dungeonbuilder/tiles/edit", new() { ["Tile.Name"] = "floor" + u, ["Tile.Category"] = "0", ["Tile.PrimaryTileDefinitionId"] = floorDef.ToString(), ["Tile.IsWalkable"] = "true", ["Tile.IsEnabled"] = "true" });
        var wall = await PostAsync(a, "/admin/dungeonbuilder/tiles/edit", new() { ["Tile.Name"] = "wall" + u, ["Tile.Category"] = "1", ["Tile.PrimaryTileDefinitionId"] = wallDef.ToString(), ["Tile.IsEnabled"] = "true" });
        // A grid of 64 cells covering an 8x8 room, using x = i % 8 and y = i / 8. For example, i =
        // 10 gives (2, 1). Every cell uses frame 1 of the new sheet.
        var grid = JsonSerializer.Serialize(Enumerable.Range(0, 64).Select(i => new { X = i % 8, Y = i / 8, SheetId = sheet, FrameIndex = 1 }));
        var rooms = new List<int>();
        // Four rooms of types 1, 2, 0 and 3 share that grid, each with weight 100.
        foreach (var type in new[] { "1", "2", "0", "3" })
            rooms.Add(await PostAsync(a, "/admin/dungeonbuilder/rooms/edit", new() { ["Room.Name"] = $"room{type}{u}", ["Room.Type"] = type, ["Room.Width"] = "8", ["Room.Height"] = "8", ["Room.Weight"] = "100", ["Room.MinTier"] = "1", ["Room.TileGridJson"] = grid, ["Room.IsEnabled"] = "true" }));
        // The palette points at the new floor, wall and room templates through their JSON id
        // lists.
        var palette = await PostAsync(a, "/admin/dungeonbuilder/palettes/edit", new() { ["Palette.Name"] = "pal" + u, ["Palette.MinRooms"] = "4", ["Palette.MaxRooms"] = "6", ["Palette.MinRoomWidth"] = "6", ["Palette.MaxRoomWidth"] = "10", ["Palette.MinRoomHeight"] = "6", ["Palette.MaxRoomHeight"] = "10", ["Palette.MinCorridorWidth"] = "2", ["Palette.MaxCorridorWidth"] = "3", ["Palette.FloorTemplateIdsJson"] = $"[{floor}]", ["Palette.WallTemplateIdsJson"] = $"[{wall}]", ["Palette.RoomTemplateIdsJson"] = JsonSerializer.Serialize(rooms), ["Palette.IsEnabled"] = "true" });

        // A post without a name comes back with the palette's picks still in the form.
        var refused = await a.PostFormAsync("/admin/dungeonbuilder/palettes/edit", new Dictionary<string, string> { ["Palette.Id"] = palette.ToString(), ["Palette.Name"] = "", ["Palette.FloorTemplateIdsJson"] = $"[{floor}]" });
        // The refused post re-renders the form, and the floor list must come back as posted.
        Assert.Contains($"value=\"[{floor}]\"", await refused.Content.ReadAsStringAsync());

        // Test generation draws a map for the palette, tier and seed.
        var gen = await a.PostFormAsync("/admin/dungeonbuilder/testgen", new Dictionary<string, string> { ["paletteId"] = palette.ToString(), ["tier"] = "2", ["seed"] = "4242", ["width"] = "40", ["height"] = "30", ["minRooms"] = "1", ["maxRooms"] = "2" });
        var html = await gen.Content.ReadAsStringAsync();
        Assert.Contains("Dungeon generated successfully", html);
        // A 40 by 30 map must render 40 x 30 = 1200 cells, and the page must echo the seed.
        Assert.Equal(40 * 30, Regex.Matches(html, "class=\"dungeon-cell ").Count);
        Assert.Contains("4242", html);

        // V3 with the authored palette, for a fixed seed: the same map twice, built from the authored rooms and tiles.
        DungeonLayoutV2 v3a, v3b;
        List<string> used;
        // Each run uses its own context, so the second run cannot reuse data loaded by the first.
        await using (var db = Db()) { var g = new DungeonGeneratorV3(db, 777, 1); v3a = await g.GenerateAsync(palette); used = g.UsedRoomTemplates; }
        await using (var db = Db()) v3b = await new DungeonGeneratorV3(db, 777, 1).GenerateAsync(palette);
        Assert.Contains($"room1{u}", used);
        Assert.Contains(v3a.TileDetails, t => t.SheetId == sheet && t.TileDefinitionId == floorDef);
        // Columns == 2 follows from the sheet's 64px width divided by its 32px tiles.
        Assert.Contains(v3a.TileMapSheets, s => s.Id == sheet && s.Columns == 2);
        // Equal room positions across the two runs show that generation with the same arguments
        // gives the same map.
        Assert.Equal(v3a.Rooms.Select(r => (r.X, r.Y)), v3b.Rooms.Select(r => (r.X, r.Y)));

        // V2 with a room template authored through the room template pages.
        var rt = await PostAsync(a, "/admin/roomtemplates/edit", new() { ["Room.Name"] = "v2" + u, ["Room.Type"] = "1", ["Room.Width"] = "8", ["Room.Height"] = "8", ["Room.MinTier"] = "1", ["Room.Weight"] = "100", ["Room.IsEnabled"] = "true",
            ["Room.TileDataJson"] = JsonSerializer.Serialize(Enumerable.Range(0, 64).Select(i => new { TileDefinitionId = floorDef, X = i % 8, Y = i / 8 })) });
        DungeonLayoutV2 v2;
        await using (var db = Db()) v2 = await new DungeonGeneratorV2(db, 777, 1).GenerateAsync();
        Assert.Contains(v2.Rooms.OfType<DungeonRoomV2>(), r => r.TemplateName == "v2" + u);
        Assert.Contains(v2.TileDetails, t => t.TileDefinitionId == floorDef);
        // The template this test added is removed afterwards.
        await _f.ExecuteAsync("DELETE FROM room_templates WHERE Id=@id", ("@id", rt));

        // Entered from the game, the dungeon's enter reply carries the authored tile sheet.
        await using var game = await GameClient.ConnectAsync(_f);
        await game.RegisterAndLoginAsync();
        await game.RequestAsync(200, new { }, 200);
        var enter = await game.RequestAsync(312, new { tier = 1 }, 301, 30000); // create: quick-join could land in an older dungeon
        Assert.True(enter.GetProperty("ok").GetBoolean(), enter.ToString());
        // The sheet's path must be the CdnPath that AuthorTileSheetAsync gave it when the sheet
        // was created.
        Assert.Contains(enter.GetProperty("tileSheets").EnumerateArray(), s => s.GetProperty("id").GetInt32() == sheet && s.GetProperty("path").GetString() == $"textures/tilemaps/gen{u}.png");
    }
}
