/*
 * Lists crafting recipes for the admin area with text search, a skill filter and paging, and
 * deletes a recipe together with the rows that point at it. The GET builds one filtered query,
 * counts it for the page total, then reads one ordered page with output items and ingredients
 * included. GetPageUrl puts the same filters into each paging link, so moving between pages keeps
 * them.
 */
using DataServer.Data;
using DataServer.Data.Entities;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace Server.Services.Admin.Pages.Recipes;

public class IndexModel : AdminPageModel
{
    private readonly GameDbContext _db;
    public List<DungeonCraftingRecipe> Recipes { get; set; } = new();

    [FromQuery(Name = "page")]
    public int CurrentPage { get; set; } = 1;
    public int PageSize { get; set; } = 20;
    public string CdnBaseUrl { get; set; } = "https://cdn.example";

    public IndexModel(GameDbContext db) { _db = db; }

    [FromQuery(Name = "search")]
    public string? Search { get; set; }

    [FromQuery(Name = "skill")]
    public CraftingSkillType? SkillFilter { get; set; }

    public int TotalCount { get; set; }
    /// <summary>
    /// Rounds up: 45 matches at 20 per page give 2.25, so 3 pages, and 0 matches give 0 pages.
    /// </summary>
    public int TotalPages => (int)Math.Ceiling((double)TotalCount / PageSize);

    public string GetPageUrl(int page)
    {
        // For page 2 with search "iron bar" and a skill filter, this yields
        // page=2&search=iron%20bar&skill= followed by the enum member's name.
        var parts = new List<string> { $"page={page}" };
        if (!string.IsNullOrEmpty(Search)) parts.Add($"search={Uri.EscapeDataString(Search)}");
        if (SkillFilter.HasValue) parts.Add($"skill={SkillFilter}");
        return "/admin/recipes?" + string.Join("&", parts);
    }

    public async Task OnGetAsync()
    {
        if (CurrentPage < 1) CurrentPage = 1;
        var cdnUrl = Environment.GetEnvironmentVariable("CDN_BASE_URL");
        if (!string.IsNullOrEmpty(cdnUrl)) CdnBaseUrl = cdnUrl;
        var query = _db.DungeonCraftingRecipes
            .Include(r => r.OutputItem)
            .Include(r => r.Ingredients)
            .AsQueryable();

        if (!string.IsNullOrWhiteSpace(Search))
            query = query.Where(r => r.Name.Contains(Search) || r.Description.Contains(Search));

        if (SkillFilter.HasValue)
            query = query.Where(r => r.SkillType == SkillFilter.Value);

        // The count runs after filtering but before Skip/Take, so it covers every match and not
        // just one page.
        this.TotalCount = await query.CountAsync();

        // Id breaks ties between recipes with the same skill and level, which keeps the order
        // fixed from page to page; page 3 skips 40 rows.
        this.Recipes = await query
            .OrderBy(r => r.SkillType)
            .ThenBy(r => r.RequiredLevel)
            .ThenBy(r => r.Id)
            .Skip((CurrentPage - 1) * PageSize)
            .Take(PageSize)
            .ToListAsync();
    }

    public async Task<IActionResult> OnPostDeleteAsync(int id)
    {
        var recipe = await _db.DungeonCraftingRecipes
            .Include(r => r.Ingredients)
            .FirstOrDefaultAsync(r => r.Id == id);

        // The ingredients, known-recipe rows, scrolls and the recipe itself are all marked for
        // removal and committed by one SaveChangesAsync; an unknown id deletes nothing.
        if (recipe != null)
        {
            // Remove ingredients first
            _db.DungeonCraftingRecipeIngredients.RemoveRange(recipe.Ingredients);

            // Remove any known recipes for characters
            var knownRecipes = await _db.DungeonCharacterKnownRecipes
                .Where(kr => kr.RecipeId == id)
                .ToListAsync();
            _db.DungeonCharacterKnownRecipes.RemoveRange(knownRecipes);

            // Remove any recipe scrolls
            var scrolls = await _db.DungeonRecipeScrolls
                .Where(s => s.RecipeId == id)
                .ToListAsync();
            _db.DungeonRecipeScrolls.RemoveRange(scrolls);

            _db.DungeonCraftingRecipes.Remove(recipe);
            await _db.SaveChangesAsync();
        }

        return RedirectToPage();
    }
}
