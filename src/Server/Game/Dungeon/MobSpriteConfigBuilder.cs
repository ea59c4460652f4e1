using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using DataServer.Data;
using DataServer.Data.Entities;

namespace Server.Game.Dungeon;

/// <summary>
/// Builds the compact sprite_config JSON for a mob. This config is the
/// recipe for rendering the mob's animated sprite.
///
/// The JSON structure is:
/// {
///   "sheets": {
///     "{key}": { "path": "...", "width": N, "height": N, "frameWidth": N, "frameHeight": N }
///   },
///   "animations": {
///     "{state_key}": { "sheet": "{key}", "frames": [...], "fps": N, "loop": bool, "flipX": bool, "flipY": bool }
///   }
/// }
///
/// The builder follows the 3-level cascade:
///   MobDefinitionId -> MobAnimationAssignment -> MobAnimationDefinition -> MobSpriteSheet
///
/// Only enabled assignments, enabled definitions and enabled sheets are included.
/// </summary>
public class MobSpriteConfigBuilder
{
    /// <summary>
    /// One instance serves a single caller at a time, because every query runs on this context.
    /// </summary>
    private readonly GameDbContext _db;

    public MobSpriteConfigBuilder(GameDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Builds the sprite_config JSON string for a given MobDefinitionId.
    /// Returns null if the mob has no assigned sprites.
    /// </summary>
    public async Task<string?> BuildSpriteConfigAsync(int mobDefinitionId)
    {
        // Get all enabled animation assignments for this mob,
        // with their animation definitions and sprite sheets eagerly loaded.
        var assignments = await _db.MobAnimationAssignments
            .Include(a => a.AnimationDefinition)
                .ThenInclude(d => d.SpriteSheet)
            .Where(a => a.MobDefinitionId == mobDefinitionId && a.IsEnabled)
            .Where(a => a.AnimationDefinition != null && a.AnimationDefinition.IsEnabled)
            .Where(a => a.AnimationDefinition.SpriteSheet != null && a.AnimationDefinition.SpriteSheet.IsEnabled)
            .ToListAsync();

        // Null, not an empty config, when no assignment survives the enabled filters on
        // assignment, definition and sheet.
        if (assignments.Count == 0)
            return null;

        // Build the "sheets" map: sheet key -> sheet data
        var sheets = new Dictionary<string, object>();
        // Maps a sheet Id to its JSON key, so a sheet shared by several animations is written to
        // "sheets" only once. For example, Id 7 becomes "sheet_7".
        var sheetKeyMap = new Dictionary<int, string>();

        foreach (var assignment in assignments)
        {
            var sheet = assignment.AnimationDefinition.SpriteSheet!;
            if (!sheetKeyMap.ContainsKey(sheet.Id))
            {
                var sheetKey = $"sheet_{sheet.Id}";
                sheetKeyMap[sheet.Id] = sheetKey;
                sheets[sheetKey] = new
                {
                    path        = sheet.CdnPath,
                    width       = sheet.SheetWidth,
                    height      = sheet.SheetHeight,
                    frameWidth  = sheet.FrameWidth,
                    frameHeight = sheet.FrameHeight
                };
            }
        }

        // Build the "animations" map: state key -> animation data
        var animations = new Dictionary<string, object>();

        foreach (var assignment in assignments)
        {
            var anim = assignment.AnimationDefinition!;
            // This lookup cannot miss, because the first loop added the sheet of every assignment
            // in the same list.
            var sheetKey = sheetKeyMap[anim.SpriteSheetId];
            // An empty OverrideKey counts as absent. If two assignments resolve to the same key,
            // the later one in query order overwrites the earlier one.
            var animKey = !string.IsNullOrEmpty(assignment.OverrideKey)
                ? assignment.OverrideKey
                : anim.Key;

            var frames = ParseFrameSequence(anim.FrameSequence);

            animations[animKey] = new
            {
                sheet = sheetKey,
                frames,
                fps   = anim.Fps,
                loop  = anim.Loop,
                flipX = anim.FlipX,
                flipY = anim.FlipY
            };
        }

        var config = new { sheets, animations };
        // Anonymous property names serialize as written, so the lower-case JSON names come from
        // these members. Dictionary keys become object keys.
        return JsonSerializer.Serialize(config);
    }

    /// <summary>
    /// Batch version: builds sprite configs for multiple MobDefinitionIds
    /// in a single query. Useful for precaching all configs at dungeon start.
    /// </summary>
    public async Task<Dictionary<int, string?>> BuildSpriteConfigsAsync(IEnumerable<int> mobDefinitionIds)
    {
        // mobDefinitionIds is enumerated twice, once inside the query and once at the end, so it
        // must give the same ids on each pass.
        var result = new Dictionary<int, string?>();

        var allAssignments = await _db.MobAnimationAssignments
            .Include(a => a.AnimationDefinition)
                .ThenInclude(d => d.SpriteSheet)
            .Where(a => mobDefinitionIds.Contains(a.MobDefinitionId) && a.IsEnabled)
            .Where(a => a.AnimationDefinition != null && a.AnimationDefinition.IsEnabled)
            .Where(a => a.AnimationDefinition!.SpriteSheet != null && a.AnimationDefinition.SpriteSheet.IsEnabled)
            .ToListAsync();

        // GroupBy only yields mobs that have at least one surviving assignment. Mobs without one
        // get their entry from the final loop.
        var grouped = allAssignments.GroupBy(a => a.MobDefinitionId);

        foreach (var group in grouped)
        {
            var mobId = group.Key;
            var assignments = group.ToList();

            if (assignments.Count == 0)
            {
                result[mobId] = null;
                continue;
            }

            // The per-mob build matches BuildSpriteConfigAsync, so a change to the JSON shape must
            // be made in both places.
            var sheets = new Dictionary<string, object>();
            var sheetKeyMap = new Dictionary<int, string>();

            foreach (var assignment in assignments)
            {
                var sheet = assignment.AnimationDefinition!.SpriteSheet!;
                if (!sheetKeyMap.ContainsKey(sheet.Id))
                {
                    var sheetKey = $"sheet_{sheet.Id}";
                    sheetKeyMap[sheet.Id] = sheetKey;
                    sheets[sheetKey] = new
                    {
                        path        = sheet.CdnPath,
                        width       = sheet.SheetWidth,
                        height      = sheet.SheetHeight,
                        frameWidth  = sheet.FrameWidth,
                        frameHeight = sheet.FrameHeight
                    };
                }
            }

            var animations = new Dictionary<string, object>();

            foreach (var assignment in assignments)
            {
                var anim = assignment.AnimationDefinition!;
                var sheetKey = sheetKeyMap[anim.SpriteSheetId];
                var animKey = !string.IsNullOrEmpty(assignment.OverrideKey)
                    ? assignment.OverrideKey
                    : anim.Key;

                var frames = ParseFrameSequence(anim.FrameSequence);

                animations[animKey] = new
                {
                    sheet = sheetKey,
                    frames,
                    fps   = anim.Fps,
                    loop  = anim.Loop,
                    flipX = anim.FlipX,
                    flipY = anim.FlipY
                };
            }

            var config = new { sheets, animations };
            result[mobId] = JsonSerializer.Serialize(config);
        }

        // Mobs that have no assignments at all get a null entry
        foreach (var mobId in mobDefinitionIds)
        {
            // Every requested id ends up as a key, with null where no config was built. Duplicate
            // ids in the input collapse to one entry.
            if (!result.ContainsKey(mobId))
                result[mobId] = null;
        }

        return result;
    }

    /// <summary>
    /// Entries that are blank or non-numeric become frame 0, and a null or empty sequence gives a
    /// single frame 0. For example, "1, 2,x" gives [1,2,0].
    /// </summary>
    private static int[] ParseFrameSequence(string frameSequence)
    {
        if (string.IsNullOrEmpty(frameSequence))
            return new[] { 0 };

        return frameSequence.Split(',')
            .Select(s => int.TryParse(s.Trim(), out var v) ? v : 0)
            .ToArray();
    }
}
