/*
 * Lists dungeon item definitions for the admin area in Id order, twenty to a page. Optional search
 * text, type and rarity come from the query string. The same filtered query feeds both the total
 * count and the page of rows, so TotalPages matches the list. GetPageUrl builds page links that
 * keep the filters, and deletion is a POST that redirects back to the list.
 */
using DataServer.Data;
using DataServer.Data.Entities;
using DataServer.Data.Enums;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Server.Services.Admin.Pages.Items;

public class IndexModel : AdminPageModel
{
    private readonly GameDbContext _db;

    public List<DungeonItemDefinition> Items { get; set; } = new();
    
    [FromQuery(Name = "search")]
    public string Search { get; set; }
    
    [FromQuery(Name = "type")]
    public ItemType? TypeFilter { get; set; }
    
    [FromQuery(Name = "rarity")]
    public ItemRarity? RarityFilter { get; set; }
    
    /// <summary>
    /// Values below 1 are raised to 1 in OnGetAsync; a page past the last one gives an empty list.
    /// </summary>
    [FromQuery(Name = "page")]
    public int CurrentPage { get; set; } = 1;
    
    public int PageSize { get; set; } = 20;
    public int TotalCount { get; set; }
    /// <summary>
    /// Rounds up: 41 items at 20 per page give 3 pages, and no items give 0.
    /// </summary>
    public int TotalPages => (int)Math.Ceiling((double)TotalCount / PageSize);
    public string CdnBaseUrl { get; set; } = "https://assets.gamestudio.example";
    
    public IndexModel(GameDbContext db)
    {
        _db = db;
    }

    public string GetPageUrl(int page)
    {
        var parts = new List<string> { $"page={page}" };
        if (!string.IsNullOrEmpty(Search)) parts.Add($"search={Uri.EscapeDataString(Search)}");
        // Enums are written by name, which query binding reads back into the filter.
        if (TypeFilter.HasValue) parts.Add($"type={TypeFilter}");
        if (RarityFilter.HasValue) parts.Add($"rarity={RarityFilter}");
        return $"/admin/items?{string.Join("&", parts)}";
    }
    
    public async Task OnGetAsync()
    {
        if (CurrentPage < 1) CurrentPage = 1;
        
        var cdnUrl = Environment.GetEnvironmentVariable("CDN_BASE_URL");
        if (!string.IsNullOrEmpty(cdnUrl)) CdnBaseUrl = cdnUrl;
            
        var query = _db.DungeonItemDefinitions.AsQueryable();
        
        if (!string.IsNullOrWhiteSpace(Search))
            query = query.Where(i => i.Name.Contains(Search) || i.Description.Contains(Search));
        if (TypeFilter.HasValue)
            query = query.Where(i => i.Type == TypeFilter.Value);
        if (RarityFilter.HasValue)
            query = query.Where(i => i.Rarity == RarityFilter.Value);
        
        TotalCount = await query.CountAsync();
        // Ordering by Id keeps pages stable between requests; page 3 skips 40 rows.
        Items = await query.OrderBy(i => i.Id).Skip((CurrentPage - 1) * PageSize).Take(PageSize).ToListAsync();
    }
    
    public async Task<IActionResult> OnPostDeleteAsync(int id)
    {
        var item = await _db.DungeonItemDefinitions.FindAsync(id);
        // An unknown id is ignored, and the list is shown again either way.
        if (item != null) { _db.DungeonItemDefinitions.Remove(item); await _db.SaveChangesAsync(); }
        return RedirectToPage();
    }
}
