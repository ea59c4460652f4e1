/*
 * Lists mob ability definitions for the admin area, filtered by optional query-string search text
 * and ability type. It deletes a definition on request, but only when no mob assignment refers to
 * it.
 */
using DataServer.Data;
using DataServer.Data.Entities;
using DataServer.Data.Enums;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Server.Services.Admin.Pages.Abilities;

public class IndexModel : AdminPageModel
{
    private readonly GameDbContext _db;

    public IndexModel(GameDbContext db) => _db = db;

    [FromQuery] public string? Search { get; set; }
    [FromQuery] public MobAbilityType? TypeFilter { get; set; }

    public List<MobAbilityDefinition> Abilities { get; set; } = new();

    public async Task OnGetAsync()
    {
        var query = _db.MobAbilityDefinitions.AsQueryable();
        // Search matches a substring of either Name or Key; blank or whitespace-only input applies
        // no filter.
        if (!string.IsNullOrWhiteSpace(Search))
            query = query.Where(a => a.Name.Contains(Search) || a.Key.Contains(Search));
        if (TypeFilter.HasValue)
            query = query.Where(a => a.AbilityType == TypeFilter.Value);

        Abilities = await query.OrderBy(a => a.Name).ToListAsync();
    }

    /// <summary>
    /// Every outcome redirects back to the list, so feedback goes through TempData; an unknown id
    /// is ignored without a message.
    /// </summary>
    public async Task<IActionResult> OnPostDeleteAsync(int id)
    {
        var ability = await _db.MobAbilityDefinitions.FindAsync(id);
        if (ability != null)
        {
            var assignments = await _db.MobAbilityAssignments.CountAsync(a => a.AbilityDefinitionId == id);
            // Deletion is refused while any assignment row refers to the ability; for example, 3
            // assignments give "assigned to 3 mob(s)".
            if (assignments > 0)
            {
                TempData["Error"] = $"Cannot delete: ability is assigned to {assignments} mob(s).";
                return RedirectToPage();
            }

            _db.MobAbilityDefinitions.Remove(ability);
            await _db.SaveChangesAsync();
            TempData["Message"] = $"Ability '{ability.Name}' deleted.";
        }
        return RedirectToPage();
    }
}
