/*
 * Lists every sprite sheet by name, with its animations loaded. It also deletes a sheet, but only
 * when none of that sheet's animations is assigned to a mob. The outcome is passed through
 * TempData because both handlers redirect back to the list.
 */
using DataServer.Data;
using DataServer.Data.Entities;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Server.Services.Admin.Pages.SpriteSheets;

public class IndexModel : AdminPageModel
{
    private readonly GameDbContext _db;

    public IndexModel(GameDbContext db)
    {
        _db = db;
    }

    public List<MobSpriteSheet> SpriteSheets { get; set; } = new();

    public async Task OnGetAsync()
    {
        SpriteSheets = await _db.MobSpriteSheets
            .Include(s => s.Animations)
            .OrderBy(s => s.Name)
            .ToListAsync();
    }

    public async Task<IActionResult> OnPostDeleteAsync(int id)
    {
        var sheet = await _db.MobSpriteSheets.FindAsync(id);
        if (sheet != null)
        {
            // The sheet's animation ids are collected first so assignments can be counted with a
            // Contains filter. A sheet with no animations gives an empty list and a count of 0, so
            // deletion goes ahead.
            var animationIds = await _db.MobAnimationDefinitions.Where(a => a.SpriteSheetId == id).Select(a => a.Id).ToListAsync();
            var assignmentCount = await _db.MobAnimationAssignments.CountAsync(a => animationIds.Contains(a.AnimationDefinitionId));
            if (assignmentCount > 0)
            {
                TempData["Error"] = $"Cannot delete: animations from this sheet are assigned to {assignmentCount} mob(s).";
                return RedirectToPage();
            }

            _db.MobSpriteSheets.Remove(sheet);
            await _db.SaveChangesAsync();
            // The name is read from the removed entity, which is still in memory after the save.
            TempData["Message"] = $"Sprite sheet '{sheet.Name}' deleted.";
        }

        return RedirectToPage();
    }
}
