/*
 * Serves the admin form for creating or editing one crafting recipe and managing its ingredient
 * rows. A GET loads the enabled item list and, when an id matches, the recipe with its output item
 * and its ingredients in slot order; with no id it seeds defaults for a new recipe. The main POST
 * validates the bound recipe, then either inserts it and redirects to its own edit URL, or copies
 * the editable fields onto the tracked row and re-renders. Separate POST handlers add or remove
 * one ingredient and then redirect back to the GET for that recipe, so each ingredient change is
 * followed by a fresh load.
 */
using DataServer.Data;
using DataServer.Data.Entities;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Server.Services.Admin.Pages.Recipes;

public class EditModel : AdminPageModel
{
    private readonly GameDbContext _db;

    public EditModel(GameDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Filled from form fields prefixed "Recipe." on POST, and its Id picks insert or update: 0
    /// means a recipe not yet saved.
    /// </summary>
    [BindProperty]
    public DungeonCraftingRecipe Recipe { get; set; } = new();

    public List<DungeonCraftingRecipeIngredient> Ingredients { get; set; } = new();
    public List<DungeonItemDefinition> AllItems { get; set; } = new();
    /// <summary>
    /// Replaced on each request by CDN_BASE_URL when that variable is set and non-empty; otherwise
    /// this constant is used.
    /// </summary>
    public string CdnBaseUrl { get; set; } = "https://cdn.example";

    public bool IsNew => Recipe.Id == 0;
    public string? Message { get; set; }
    public bool IsError { get; set; }

    public async Task OnGetAsync(int? id)
    {
        var cdnUrl = Environment.GetEnvironmentVariable("CDN_BASE_URL");
        if (!string.IsNullOrEmpty(cdnUrl)) CdnBaseUrl = cdnUrl;

        AllItems = await _db.DungeonItemDefinitions
            .Where(i => i.IsEnabled)
            .OrderBy(i => i.Type)
            .ThenBy(i => i.Name)
            .ToListAsync();

        // If an id is given but no recipe matches, Recipe stays the empty instance with Id 0, so
        // the page shows as new but without the defaults below.
        if (id.HasValue)
        {
            var recipe = await _db.DungeonCraftingRecipes
                .Include(r => r.OutputItem)
                .FirstOrDefaultAsync(r => r.Id == id.Value);

            if (recipe != null)
            {
                Recipe = recipe;
                Ingredients = await _db.DungeonCraftingRecipeIngredients
                    .Include(i => i.ItemDefinition)
                    .Where(i => i.RecipeId == id.Value)
                    .OrderBy(i => i.SlotOrder)
                    .ToListAsync();
            }
        }
        else
        {
            // Defaults apply only to a brand-new form: enabled, level 1, tier 1, one output item
            // and 25 base XP.
            Recipe.IsEnabled = true;
            Recipe.RequiredLevel = 1;
            Recipe.Tier = 1;
            Recipe.OutputQuantity = 1;
            Recipe.BaseXp = 25;
        }
    }

    public async Task<IActionResult> OnPostAsync()
    {
        // A POST that ends in Page() renders the same view as the GET, so the URL, item list and
        // ingredients are reloaded here, before any validation can return early.
        var cdnUrl = Environment.GetEnvironmentVariable("CDN_BASE_URL");
        if (!string.IsNullOrEmpty(cdnUrl)) CdnBaseUrl = cdnUrl;

        AllItems = await _db.DungeonItemDefinitions
            .Where(i => i.IsEnabled)
            .OrderBy(i => i.Name)
            .ToListAsync();

        Ingredients = await _db.DungeonCraftingRecipeIngredients
            .Include(i => i.ItemDefinition)
            .Where(i => i.RecipeId == Recipe.Id)
            .OrderBy(i => i.SlotOrder)
            .ToListAsync();

        // An unchecked checkbox posts no field at all, so each flag is true only when its key is
        // present in the form; a missing key reads as false.
        Recipe.IsEnabled = Request.Form.ContainsKey("Recipe.IsEnabled");
        Recipe.IsBaseRecipe = Request.Form.ContainsKey("Recipe.IsBaseRecipe");
        Recipe.HasStatRolls = Request.Form.ContainsKey("Recipe.HasStatRolls");
        // Description can arrive null when the field is left empty, so it becomes an empty string
        // before saving.
        Recipe.Description ??= "";

        if (string.IsNullOrWhiteSpace(Recipe.Name))
        {
            Message = "Name is required.";
            IsError = true;
            return Page();
        }

        // An id of 0, the int default when nothing is bound, counts as no output item chosen.
        if (Recipe.OutputItemDefinitionId == 0)
        {
            Message = "Output item is required.";
            IsError = true;
            return Page();
        }

        try
        {
            if (Recipe.Id == 0)
            {
                // After SaveChangesAsync the database-assigned Id is on Recipe; the redirect uses
                // it so the next GET opens the saved recipe with its ingredient section.
                _db.DungeonCraftingRecipes.Add(Recipe);
                await _db.SaveChangesAsync();
                Message = $"Recipe '{Recipe.Name}' created. Now add ingredients below.";
                return RedirectToPage("/Recipes/Edit", new { id = Recipe.Id });
            }
            else
            {
                // The bound Recipe is not tracked, so the stored row is fetched and only the
                // fields listed below are copied onto it; other columns keep their stored values.
                var existing = await _db.DungeonCraftingRecipes.FindAsync(Recipe.Id);
                if (existing == null)
                {
                    Message = "Recipe not found.";
                    IsError = true;
                    return Page();
                }

                existing.Name = Recipe.Name;
                existing.Description = Recipe.Description ?? "";
                existing.SkillType = Recipe.SkillType;
                existing.RequiredLevel = Recipe.RequiredLevel;
                existing.OutputItemDefinitionId = Recipe.OutputItemDefinitionId;
                existing.OutputQuantity = Recipe.OutputQuantity;
                existing.Tier = Recipe.Tier;
                existing.BaseXp = Recipe.BaseXp;
                existing.IsBaseRecipe = Recipe.IsBaseRecipe;
                existing.HasStatRolls = Recipe.HasStatRolls;
                existing.IsEnabled = Recipe.IsEnabled;

                await _db.SaveChangesAsync();

                // Reload with full includes so the page renders correctly
                Recipe = await _db.DungeonCraftingRecipes
                    .Include(r => r.OutputItem)
                    .FirstAsync(r => r.Id == existing.Id);

                Message = "Changes saved successfully.";
            }
        }
        catch (Exception ex)
        {
            // A save failure re-renders the form with the exception text instead of letting it
            // propagate.
            Message = $"Error: {ex.Message}";
            IsError = true;
        }

        return Page();
    }

    // Ingredient management
    public async Task<IActionResult> OnPostAddIngredientAsync(int recipeId, int itemId, int slotOrder, int quantity)
    {
        // Builds one ingredient row from the posted values and saves it; the redirect to the
        // recipe's GET then re-reads the list in slot order.
        var ingredient = new DungeonCraftingRecipeIngredient
        {
            RecipeId = recipeId,
            ItemDefinitionId = itemId,
            SlotOrder = slotOrder,
            Quantity = quantity
        };

        _db.DungeonCraftingRecipeIngredients.Add(ingredient);
        await _db.SaveChangesAsync();

        return RedirectToPage("/Recipes/Edit", new { id = recipeId });
    }

    public async Task<IActionResult> OnPostRemoveIngredientAsync(int ingredientId, int recipeId)
    {
        // An unknown ingredientId is ignored, and the handler still redirects to the recipe.
        var ingredient = await _db.DungeonCraftingRecipeIngredients.FindAsync(ingredientId);
        if (ingredient != null)
        {
            _db.DungeonCraftingRecipeIngredients.Remove(ingredient);
            await _db.SaveChangesAsync();
        }

        return RedirectToPage("/Recipes/Edit", new { id = recipeId });
    }
}
