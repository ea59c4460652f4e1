/*
 * Reloads the server's in-memory caches on an admin request. It inherits the admin session check,
 * so a request without a logged-in admin is redirected to the login page before any handler runs.
 * GET is refused with a 405 JSON response. The POST handler picks caches by the optional type
 * query value: "recipes", "mobs", "loot" or "all", with a missing value meaning all. It runs the
 * chosen refreshes one after another and reports which ran.
 */
using DataServer.Data.Entities;
using Microsoft.AspNetCore.Mvc;
using Server.Game.Dungeon;
using StackExchange.Redis;

namespace Server.Services.Admin.Pages;

public class ApiModel : AdminPageModel
{
    private readonly CraftingHandler _craftingHandler;
    private readonly DungeonHandler? _dungeonHandler;
    private readonly LootService? _lootService;
    
    /// <summary>
    /// The dungeon handler and loot service default to null, so the page can still be built without
    /// them; a mob or loot refresh then records an error instead of failing.
    /// </summary>
    public ApiModel(
        CraftingHandler craftingHandler,
        DungeonHandler? dungeonHandler = null,
        LootService? lootService = null)
    {
        _craftingHandler = craftingHandler;
        _dungeonHandler = dungeonHandler;
        _lootService = lootService;
    }
    
    public IActionResult OnGet()
    {
        return new JsonResult(new { error = "Method not allowed" }) { StatusCode = 405 };
    }
    
    /// <summary>
    /// Refresh all server caches (recipes, mobs, etc.)
    /// </summary>
    public async Task<IActionResult> OnPostRefreshCacheAsync([FromQuery] string? type)
    {
        // A missing service adds an error here but still returns success true, so callers must
        // check errors as well as success. For example, type=mobs with no dungeon handler gives an
        // empty refreshed list and one error.
        var refreshed = new List<string>();
        var errors = new List<string>();
        
        // Any other value, such as "items", matches no branch and returns success with an empty
        // refreshed list.
        try
        {
            // Recipes
            if (type == null || type.Equals("recipes", StringComparison.OrdinalIgnoreCase) || type.Equals("all", StringComparison.OrdinalIgnoreCase))
            {
                await _craftingHandler.RefreshRecipeCacheAsync();
                refreshed.Add("recipes");
            }
            
            // Mobs
            if (type == null || type.Equals("mobs", StringComparison.OrdinalIgnoreCase) || type.Equals("all", StringComparison.OrdinalIgnoreCase))
            {
                if (_dungeonHandler != null)
                {
                    await _dungeonHandler.RefreshMobCacheAsync();
                    refreshed.Add("mobs");
                }
                else
                {
                    errors.Add("DungeonHandler not available for mob refresh");
                }
            }
            
            // Loot
            if (type == null || type.Equals("loot", StringComparison.OrdinalIgnoreCase) || type.Equals("all", StringComparison.OrdinalIgnoreCase))
            {
                if (_lootService != null)
                {
                    await _lootService.RefreshCacheAsync();
                    refreshed.Add("loot");
                }
                else
                {
                    errors.Add("LootService not available for loot refresh");
                }
            }
            
            return new JsonResult(new
            {
                success = true,
                message = "Cache refreshed",
                refreshed,
                errors = errors.Count > 0 ? errors : null,
                timestamp = DateTime.UtcNow
            });
        }
        catch (Exception ex)
        {
            // An exception stops the remaining refreshes. Caches already refreshed in this request
            // stay refreshed, and the partial refreshed list is not returned.
            return new JsonResult(new { success = false, error = ex.Message }) { StatusCode = 500 };
        }
    }
}
