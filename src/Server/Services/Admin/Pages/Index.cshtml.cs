/*
 * Fills the admin dashboard with the row counts of items, mobs, crafting recipes and accounts,
 * read from the database on each GET.
 */
using DataServer.Data;
using Microsoft.EntityFrameworkCore;

namespace Server.Services.Admin.Pages;

public class IndexModel : AdminPageModel
{
    private readonly GameDbContext _db;
    
    public IndexModel(GameDbContext db)
    {
        _db = db;
    }
    
    public int ItemCount { get; set; }
    public int MobCount { get; set; }
    public int RecipeCount { get; set; }
    public int PlayerCount { get; set; }
    
    /// <summary>
    /// The counts are awaited one at a time because a single EF Core context does not support
    /// concurrent queries.
    /// </summary>
    public async Task OnGetAsync()
    {
        ItemCount = await _db.DungeonItemDefinitions.CountAsync();
        MobCount = await _db.DungeonMobDefinitions.CountAsync();
        RecipeCount = await _db.DungeonCraftingRecipes.CountAsync();
        PlayerCount = await _db.Accounts.CountAsync();
    }
}
