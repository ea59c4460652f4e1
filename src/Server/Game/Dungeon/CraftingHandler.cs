/*
 * Runs the dungeon crafting flow against an Entity Framework GameDbContext. It keeps an in-memory
 * cache of enabled recipes, keyed both by id and by an ingredient key string. Players can discover
 * recipes from ingredient combinations, may lose materials when a discovery fails, and can craft
 * with optional bonus output, stat rolls, inventory placement and skill XP.
 * RefreshRecipeCacheAsync, run through InitializeAsync, has to come first, because discovery,
 * known-recipe listing and crafting read recipes only from that cache. Apart from the refresh, the
 * public methods work on a context passed in by the caller and write their changes through it,
 * CraftItemAsync in several SaveChangesAsync steps. CraftItemAsync uses RollItemStats and
 * RollWithSkillBonus to produce stat values and ApplyStatRoll to write them onto a crafted-item
 * record.
 */
using System.Data;
using System.Text.Json;
using System.Text.Json.Serialization;
using DataServer.Data;
using DataServer.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace Server.Game.Dungeon;

/// <summary>
/// Handles crafting operations: finding recipes, rolling stats, consuming materials.
/// </summary>
public class CraftingHandler
{
    private readonly ILogger<CraftingHandler> _log;
    private readonly IServiceScopeFactory _scopeFactory;
    
    // Cache of all recipes
    private Dictionary<int, DungeonCraftingRecipe> _recipes = new();
    /// <summary>
    /// Maps the key built by GetIngredientHash to a recipe id. Like _recipes, it holds only enabled
    /// recipes, and when two recipes produce the same key, the one enumerated later wins.
    /// </summary>
    private Dictionary<string, int> _ingredientHashToRecipeId = new(); // Quick lookup
    private bool _recipesLoaded = false;

    /// <summary>
    /// RefreshRecipeCacheAsync opens its own scope from the factory, while every other public
    /// method takes the caller's GameDbContext.
    /// </summary>
    public CraftingHandler(ILogger<CraftingHandler> log, IServiceScopeFactory scopeFactory)
    {
        _log = log;
        _scopeFactory = scopeFactory;
    }

    /// <summary>
    /// Initialize the crafting system by loading all recipes.
    /// Called during server startup.
    /// </summary>
    public async Task InitializeAsync()
    {
        await RefreshRecipeCacheAsync();
    }

    /// <summary>
    /// Reload recipe cache from database.
    /// Call this after server startup or when recipes are modified.
    /// </summary>
    public async Task RefreshRecipeCacheAsync()
    {
        // The scope, and the context resolved from it, is disposed when this method returns, so it
        // lives only for the load.
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<GameDbContext>();
        
        // Include is needed because GetIngredientHash reads each recipe's Ingredients. Filtering
        // on IsEnabled makes disabled recipes invisible to discovery, known-recipe listing and
        // crafting.
        var recipes = await db.DungeonCraftingRecipes
            .Include(r => r.Ingredients)
            .Where(r => r.IsEnabled)
            .ToListAsync();
        
        // Assigning a new dictionary replaces the whole id cache at once. ToDictionary throws if
        // two loaded recipes share an Id.
        _recipes = recipes.ToDictionary(r => r.Id);
        
        // Build ingredient hash lookup
        _ingredientHashToRecipeId.Clear();
        foreach (var recipe in recipes)
        {
            var hash = GetIngredientHash(recipe.Ingredients.ToList());
            // Keys look like "3:1|7:2" (item id and quantity, sorted). They must be built the same
            // way as GetIngredientHashFromInput so that player input can match them.
            _ingredientHashToRecipeId[hash] = recipe.Id;
            _log.LogDebug("Recipe {Name} (ID {Id}) hash: {Hash}", recipe.Name, recipe.Id, hash);
        }
        
        _recipesLoaded = true;
        _log.LogInformation("CraftingHandler loaded {Count} recipes", recipes.Count);
    }

    /// <summary>
    /// Get or create a crafting skill for a character.
    /// </summary>
    public async Task<DungeonCharacterCraftingSkill> GetOrCreateCraftingSkillAsync(GameDbContext db, ulong characterId, CraftingSkillType skillType)
    {
        // Returns the existing row for this character and skill type, or creates one at level 1
        // with zero experience.
        var skill = await db.DungeonCharacterCraftingSkills
            .FirstOrDefaultAsync(s => s.CharacterId == characterId && s.SkillType == skillType);
        
        if (skill == null)
        {
            skill = new DungeonCharacterCraftingSkill
            {
                CharacterId = characterId,
                SkillType = skillType,
                Level = 1,
                Experience = 0
            };
            db.DungeonCharacterCraftingSkills.Add(skill);
            // A new row is saved at once, so later code sees a persisted skill even if it returns
            // early.
            await db.SaveChangesAsync();
        }
        
        return skill;
    }

    /// <summary>
    /// Get all crafting skills for a character.
    /// </summary>
    public async Task<Dictionary<CraftingSkillType, DungeonCharacterCraftingSkill>> GetAllCraftingSkillsAsync(GameDbContext db, ulong characterId)
    {
        var skills = await db.DungeonCharacterCraftingSkills
            .Where(s => s.CharacterId == characterId)
            .ToListAsync();
        
        // Ensure all skill types exist
        var result = new Dictionary<CraftingSkillType, DungeonCharacterCraftingSkill>();
        // Walks every value of the enum, so the returned dictionary has an entry for every skill
        // type and creates any that are missing.
        foreach (CraftingSkillType skillType in Enum.GetValues(typeof(CraftingSkillType)))
        {
            var skill = skills.FirstOrDefault(s => s.SkillType == skillType);
            if (skill == null)
            {
                skill = new DungeonCharacterCraftingSkill
                {
                    CharacterId = characterId,
                    SkillType = skillType,
                    Level = 1,
                    Experience = 0
                };
                db.DungeonCharacterCraftingSkills.Add(skill);
            }
            result[skillType] = skill;
        }
        
        // One save writes all skill rows created in the loop; when none were created, nothing is
        // written.
        await db.SaveChangesAsync();
        return result;
    }

    /// <summary>
    /// Get known recipes for a character (including base recipes).
    /// </summary>
    public async Task<List<DungeonCraftingRecipe>> GetKnownRecipesAsync(GameDbContext db, ulong characterId)
    {
        // Reads only the ids of recipes this character has discovered.
        var knownRecipeIds = await db.DungeonCharacterKnownRecipes
            .Where(kr => kr.CharacterId == characterId)
            .Select(kr => kr.RecipeId)
            .ToListAsync();
        
        // Always include base recipes
        var baseRecipeIds = _recipes.Values.Where(r => r.IsBaseRecipe).Select(r => r.Id);
        // Union removes duplicates, so a base recipe that was also discovered appears once.
        var allKnownIds = knownRecipeIds.Union(baseRecipeIds).ToHashSet();
        
        // Results come from the cache, so a known-recipe row that points to a disabled or unloaded
        // recipe is dropped. Order follows the cache's enumeration.
        return _recipes.Values.Where(r => allKnownIds.Contains(r.Id)).ToList();
    }

    /// <summary>
    /// Try to discover a new recipe by combining materials.
    /// Returns the discovered recipe or null if no recipe exists for these materials.
    /// </summary>
    public async Task<(DungeonCraftingRecipe? Recipe, bool AlreadyKnown, string? Message)> TryDiscoverRecipeAsync(
        GameDbContext db, 
        ulong characterId, 
        List<(int ItemId, int Quantity)> ingredients,
        CraftingSkillType? skillTypeFilter = null)
    {
        // Sort ingredients for consistent hashing
        var sortedIngredients = ingredients.OrderBy(i => i.ItemId).ThenBy(i => i.Quantity).ToList();
        // Input (7,2),(3,1) becomes "3:1|7:2". Quantities must match exactly, and repeated item
        // ids are not merged: (3,1),(3,1) gives "3:1|3:1".
        var hash = GetIngredientHashFromInput(sortedIngredients);

        _log.LogInformation("Discovery attempt - Hash: {Hash}, SkillFilter: {Skill}, Ingredients: {Ing}", 
            hash, skillTypeFilter,
            string.Join(", ", ingredients.Select(i => $"{i.ItemId}x{i.Quantity}")));

        // Check if recipe exists with this ingredient combination
        if (!_ingredientHashToRecipeId.TryGetValue(hash, out var recipeId))
        {
            // Logs at most ten cached keys, to help compare a failed input against what exists.
            _log.LogInformation("No recipe found for hash {Hash}. Known hashes: {Hashes}", hash, string.Join(", ", _ingredientHashToRecipeId.Keys.Take(10)));
            return (null, false, "No recipe found for these ingredients");
        }

        // Every key in the hash map came from a recipe placed in _recipes during the same refresh,
        // so the indexer finds it.
        var recipe = _recipes[recipeId];
        
        // Check skill type filter
        if (skillTypeFilter.HasValue && recipe.SkillType != skillTypeFilter.Value)
        {
            // A mismatch with the skill filter returns no recipe and writes no known-recipe row.
            return (null, false, $"This combination creates something in {recipe.SkillType}, not {skillTypeFilter.Value}");
        }

        // Check if already known
        var alreadyKnown = await db.DungeonCharacterKnownRecipes
            .AnyAsync(kr => kr.CharacterId == characterId && kr.RecipeId == recipeId);
        
        // Only the discovered-recipes table is checked, so a base recipe not yet in it is recorded
        // as newly discovered. Discovery never checks the character's inventory.
        if (alreadyKnown)
        {
            return (recipe, true, null);
        }

        // Add to known recipes
        db.DungeonCharacterKnownRecipes.Add(new DungeonCharacterKnownRecipe
        {
            CharacterId = characterId,
            RecipeId = recipeId,
            DiscoveredAt = DateTime.UtcNow
        });
        // Saved right away, so the returned recipe is already known when the method returns.
        await db.SaveChangesAsync();

        _log.LogInformation("Character {CharId} discovered recipe: {Recipe}", characterId, recipe.Name);
        return (recipe, false, null);
    }

    /// <summary>
    /// Try to consume materials when discovery fails.
    /// 65% chance to lose materials on failed combination.
    /// </summary>
    public async Task<(bool LostMaterials, List<string> LostItems)> TryConsumeMaterialsOnFailedDiscoveryAsync(
        GameDbContext db, 
        ulong characterId, 
        List<(int ItemId, int Quantity)> ingredients)
    {
        var rng = new Random();
        
        // 65% chance to lose materials on failed discovery
        if (rng.NextDouble() >= 0.65f)
        {
            return (false, new List<string>());
        }
        
        // Equipped items are never consumed.
        var inventory = await db.DungeonCharacterItems
            .Where(i => i.CharacterId == characterId && !i.IsEquipped)
            .ToListAsync();

        var lostItems = new List<string>();

        // Each ingredient removes up to qty units across matching stacks in list order. If fewer
        // units are held, it takes what exists and stops. A stack that reaches zero is deleted.
        foreach (var (itemDefId, qty) in ingredients)
        {
            var remaining = qty;
            
            // Find items with this definition ID
            var stacks = inventory.Where(i => i.ItemDefinitionId == itemDefId).ToList();
            
            foreach (var stack in stacks)
            {
                if (remaining <= 0) break;
                
                var toRemove = Math.Min(remaining, stack.Quantity);
                stack.Quantity -= toRemove;
                remaining -= toRemove;
                
                if (stack.Quantity <= 0)
                {
                    db.DungeonCharacterItems.Remove(stack);
                }
            }

            // The message lists the requested quantity, even when fewer units were held.
            // Ingredients whose definition is missing are left out of the list.
            var itemDef = await db.DungeonItemDefinitions.FindAsync(itemDefId);
            if (itemDef != null)
            {
                lostItems.Add($"{qty}x {itemDef.Name}");
            }
        }

        // A single save writes every decrement and deletion made in the loop.
        await db.SaveChangesAsync();
        _log.LogInformation("Character {CharId} lost materials on failed discovery: {Items}", characterId, string.Join(", ", lostItems));
        return (true, lostItems);
    }

    /// <summary>
    /// Craft an item using a known recipe.
    /// </summary>
    public async Task<CraftingResult> CraftItemAsync(
        GameDbContext db, 
        ulong characterId, 
        int recipeId,
        DungeonCharacter character)
    {
        // Only cached, enabled recipes can be crafted.
        if (!_recipes.TryGetValue(recipeId, out var recipe))
        {
            return new CraftingResult { Success = false, ErrorMessage = "Recipe not found" };
        }

        // Check if character knows this recipe
        var knowsRecipe = recipe.IsBaseRecipe || await db.DungeonCharacterKnownRecipes
            .AnyAsync(kr => kr.CharacterId == characterId && kr.RecipeId == recipeId);
        
        // Base recipes skip the known-recipe query. Any other recipe must have a discovered row
        // for this character.
        if (!knowsRecipe)
        {
            return new CraftingResult { Success = false, ErrorMessage = "You don't know this recipe" };
        }

        // Get crafting skill
        var skill = await GetOrCreateCraftingSkillAsync(db, characterId, recipe.SkillType);

        // The skill row is fetched, or created and saved, before the level check, so even a
        // refused craft can leave a new level-1 skill behind.
        if (skill.Level < recipe.RequiredLevel)
        {
            return new CraftingResult { Success = false, ErrorMessage = $"Requires {recipe.SkillType} level {recipe.RequiredLevel}" };
        }

        // Check if character has materials
        var inventory = await db.DungeonCharacterItems
            .Where(i => i.CharacterId == characterId && !i.IsEquipped)
            .ToListAsync();

        // Two passes: every ingredient is checked and planned first, so a missing ingredient
        // returns before any quantity has changed.
        var ingredientsToConsume = new List<(DungeonCharacterItem Item, int Count)>();
        
        foreach (var ingredient in recipe.Ingredients)
        {
            var availableItems = inventory.Where(i => i.ItemDefinitionId == ingredient.ItemDefinitionId).ToList();
            var totalAvailable = availableItems.Sum(i => i.Quantity);
            
            // The shortfall is reported for the first short ingredient only, using the item name
            // when its definition exists.
            if (totalAvailable < ingredient.Quantity)
            {
                var itemDef = await db.DungeonItemDefinitions.FindAsync(ingredient.ItemDefinitionId);
                return new CraftingResult 
                { 
                    Success = false, 
                    ErrorMessage = $"Need {ingredient.Quantity} {itemDef?.Name ?? "items"} (have {totalAvailable})" 
                };
            }
            
            // Calculate which items will be consumed
            var remaining = ingredient.Quantity;
            // Example: need 5, stacks of 3 and 4, gives the plan (stack1,3),(stack2,2).
            foreach (var item in availableItems)
            {
                if (remaining <= 0) break;
                var toConsume = Math.Min(remaining, item.Quantity);
                ingredientsToConsume.Add((item, toConsume));
                remaining -= toConsume;
            }
        }

        // Consume materials
        foreach (var (item, consumeCount) in ingredientsToConsume)
        {
            // These edits only change tracked entities; the SaveChangesAsync calls further down
            // write them.
            item.Quantity -= consumeCount;
            if (item.Quantity <= 0)
            {
                db.DungeonCharacterItems.Remove(item);
            }
        }

        // Create output item
        var outputItemDef = await db.DungeonItemDefinitions.FindAsync(recipe.OutputItemDefinitionId);
        // This return comes after the consumption edits are tracked but before this method saves
        // them.
        if (outputItemDef == null)
        {
            return new CraftingResult { Success = false, ErrorMessage = "Invalid recipe output" };
        }

        // Check for bonus output (crafting proficiency)
        var gotBonusOutput = false;
        var finalOutputItemId = recipe.OutputItemDefinitionId;
        var finalOutputQuantity = recipe.OutputQuantity;
        
        if (recipe.BonusOutputItemDefinitionId.HasValue && skill.Level >= recipe.BonusOutputMinLevel)
        {
            // Calculate bonus chance based on how far above min level
            var levelRange = recipe.BonusOutputMaxLevel - recipe.BonusOutputMinLevel;
            // Example: min level 10, max 20, character level 15, giving progress (15-10)/10 = 0.5.
            // At level 25 progress caps at 1. Math.Max keeps a zero range from dividing by zero.
            var levelProgress = Math.Min(1f, (float)(skill.Level - recipe.BonusOutputMinLevel) / Math.Max(1, levelRange));
            // The chance rises linearly from the minimum-level chance to 100. With a 25% base and
            // progress 0.5: 25 + 75*0.5 = 62.5%.
            var bonusChance = recipe.BonusOutputChanceAtMinLevel + (100f - recipe.BonusOutputChanceAtMinLevel) * levelProgress;
            
            var rng = new Random();
            if (rng.NextDouble() * 100 < bonusChance)
            {
                gotBonusOutput = true;
                finalOutputItemId = recipe.BonusOutputItemDefinitionId.Value;
                finalOutputQuantity = recipe.BonusOutputQuantity;
                // On a bonus, the bonus definition replaces outputItemDef, so stat rolls, stacking
                // and the result all use the bonus item.
                outputItemDef = await db.DungeonItemDefinitions.FindAsync(finalOutputItemId);
                _log.LogInformation("Character {CharId} got bonus output! {BonusChance:F1}% chance", characterId, bonusChance);
            }
        }

        DungeonCraftedItem? craftedItem = null;
        List<(string Stat, int Value)> rollResults = new();

        // Stat-rolled output gets a DungeonCraftedItem record that holds the crafter, level and
        // rolled values.
        if (recipe.HasStatRolls && outputItemDef != null)
        {
            _log.LogInformation("Crafting item {ItemName} with stat rolls. MinStr={MinStr}, MaxStr={MaxStr}", 
                outputItemDef.Name, outputItemDef.MinBonusStrength, outputItemDef.MaxBonusStrength);
            
            var rng = new Random();
            
            craftedItem = new DungeonCraftedItem
            {
                BaseItemDefinitionId = finalOutputItemId,
                CrafterId = characterId,
                CrafterName = character.Name,
                RecipeId = recipeId,
                CraftedAt = DateTime.UtcNow,
                CraftingLevelAtCreation = skill.Level
            };

            // Calculate skill bonus (higher skill = better rolls)
            var skillBonus = Math.Min(1.0f, (float)skill.Level / (recipe.RequiredLevel * 2));
            // The ratio above is the level divided by twice the required level, capped at 1.
            // Example: level 6, required 4 gives 6/8 = 0.75; level 8 or higher gives 1.
            _log.LogInformation("Skill bonus: {SkillBonus} (level {Level} / required {Required})", skillBonus, skill.Level, recipe.RequiredLevel);

            // Roll stats based on item definition's possible stats
            var totalRolled = 0;
            var maxPossibleTotal = 0;
            
            // Stats come from the output definition's min/max ranges, and the totals feed the
            // quality rating below.
            rollResults = RollItemStats(outputItemDef, skillBonus, rng, out totalRolled, out maxPossibleTotal);
            _log.LogInformation("Rolled {Count} stats, total={Total}, maxPossible={Max}", rollResults.Count, totalRolled, maxPossibleTotal);
            
            // Apply rolls to crafted item
            foreach (var (stat, value) in rollResults)
            {
                _log.LogInformation("Applying stat {Stat} = {Value}", stat, value);
                // ApplyStatRoll adds each value onto the matching Rolled field.
                ApplyStatRoll(craftedItem, stat, value);
            }

            // If no stat rolls from item def, use recipe's possible stats as fallback
            if (rollResults.Count == 0 && recipe.PossibleStats.Count > 0)
            {
                // This fallback runs only when the definition yields no stats. It uses the skill's
                // roll count and roll range instead.
                var rollCount = skill.StatRollCount;
                var minRoll = skill.MinStatRoll;
                var maxRoll = skill.MaxStatRoll;
                
                for (int i = 0; i < rollCount; i++)
                {
                    // The same stat can be drawn more than once, and its values then add up on the
                    // item.
                    var stat = recipe.PossibleStats[rng.Next(recipe.PossibleStats.Count)];
                    var value = RollWithSkillBonus(minRoll, maxRoll, skillBonus, rng);
                    totalRolled += value;
                    maxPossibleTotal += maxRoll;
                    
                    ApplyStatRoll(craftedItem, stat, value);
                    rollResults.Add((stat, value));
                }
            }

            // Quality is the percentage of the maximum reached, truncated. Example: 7 of 8 gives
            // 87; with no maximum it is 50.
            craftedItem.QualityRating = maxPossibleTotal > 0 ? (int)(100f * totalRolled / maxPossibleTotal) : 50;
            // The roll list is stored as JSON objects with Stat and Value.
            craftedItem.RollHistoryJson = JsonSerializer.Serialize(rollResults.Select(r => new { Stat = r.Stat, Value = r.Value }));

            // Added now so that the save before the link write assigns its Id.
            db.DungeonCraftedItems.Add(craftedItem);
        }

        // Add output to inventory
        int finalSlotIndex = -1;
        bool addedToStack = false;
        
        // Only stackable output without stat rolls can merge into an existing stack; rolled items
        // always take a new slot.
        if (!recipe.HasStatRolls && outputItemDef != null && outputItemDef.Stackable)
        {
            // Try to add to existing stack
            var existingStack = inventory.FirstOrDefault(i => 
                i.ItemDefinitionId == finalOutputItemId && 
                !i.IsEquipped &&
                i.Quantity < (outputItemDef.MaxStack > 0 ? outputItemDef.MaxStack : 99));
            
            if (existingStack != null)
            {
                // A MaxStack of 0 or less means 99. Example: cap 20, stack at 18, output 5 gives 2
                // added and 3 left for a new slot, with addedToStack reset to false.
                var canAdd = (outputItemDef.MaxStack > 0 ? outputItemDef.MaxStack : 99) - existingStack.Quantity;
                var toAdd = Math.Min(canAdd, finalOutputQuantity);
                existingStack.Quantity += toAdd;
                finalSlotIndex = existingStack.SlotIndex;
                addedToStack = true;
                
                if (toAdd < finalOutputQuantity)
                {
                    finalOutputQuantity -= toAdd;
                    addedToStack = false;
                }
                else
                {
                    finalOutputQuantity = 0;
                }
            }
        }
        
        // Only the first non-full stack is used; any remainder goes into one new slot.
        if (!addedToStack || finalOutputQuantity > 0)
        {
            // Slots come from the inventory loaded before consumption, so stacks deleted above
            // still count as occupied here.
            var usedSlots = inventory
                .Where(m => m.CharacterId == characterId && !m.IsEquipped)
                .Select(o => o.SlotIndex)
                .ToHashSet();

// Find first empty slot
            int emptySlot = -1;
            // Slots 0 to 29 are searched, and the lowest free one is used.
            for (int i = 0; i < 30; i++)
            {
                if (!usedSlots.Contains(i))
                {
                    emptySlot = i;
                    break;
                }
            }

            // This return comes before this method saves the consumption or the crafted item
            // record.
            if (emptySlot == -1 && finalOutputQuantity > 0)
            {
                return new CraftingResult { Success = false, ErrorMessage = "Inventory full" };
            }

                 // Quantity is zero here only when the whole output merged into a stack.
                 if (finalOutputQuantity > 0)
            {
                var newItem = new DungeonCharacterItem
                {
                    CharacterId = characterId,
                    ItemDefinitionId = finalOutputItemId,
                    Quantity = finalOutputQuantity,
                    SlotIndex = emptySlot,
                    IsEquipped = false,
                    AcquiredAt = DateTime.UtcNow
                };
                db.DungeonCharacterItems.Add(newItem);
                finalSlotIndex = emptySlot;

// Mark the item as crafted
                if (craftedItem != null)
                {
                    // This save assigns Ids to both the new inventory row and the crafted item,
                    // and the link below needs both.
                    await db.SaveChangesAsync(); // Save to get the character item ID
                    db.DungeonCharacterItemCraftedLinks.Add(new DungeonCharacterItemCraftedLink
                    {
                        CharacterItemId = newItem.Id,
                        CraftedItemId = craftedItem.Id
                    });
                }
            }
        }

        // Writes the consumption, stack changes and new rows before XP is applied.
        await db.SaveChangesAsync();

        // Award crafting XP
        var xpGained = DungeonCharacterCraftingSkill.GetCraftingXp(recipe.Tier, skill.Level);
        // XP comes from the recipe tier and the current skill level.
        skill.Experience += xpGained;
        skill.TotalItemsCrafted++;

        var leveledUp = false;
        // Experience is checked again after each level increment, so one large gain can raise
        // several levels; Level stops at 100.
        while (skill.Experience >= skill.ExperienceForNextLevel && skill.Level < 100)
        {
            skill.Experience -= skill.ExperienceForNextLevel;
            skill.Level++;
            leveledUp = true;
        }

        // Update recipe times crafted
        var knownRecipe = await db.DungeonCharacterKnownRecipes
            .FirstOrDefaultAsync(kr => kr.CharacterId == characterId && kr.RecipeId == recipeId);
        // Base recipes without a discovered row are not counted here.
        if (knownRecipe != null)
        {
            knownRecipe.TimesCrafted++;
        }

        // Saves the skill progress and the craft count.
        await db.SaveChangesAsync();

        // Quality is logged as 0 when there is no crafted-item record.
        _log.LogInformation("Character {CharId} crafted {Item} (quality {Quality}, +{Xp} XP)", 
            characterId, outputItemDef!.Name, craftedItem?.QualityRating ?? 0, xpGained);

        // OutputQuantity reports the recipe's base quantity, not the bonus quantity or the amount
        // placed in a new slot.
        return new CraftingResult
        {
            Success = true,
            OutputItem = outputItemDef,
            CraftedItem = craftedItem,
            RollResults = rollResults,
            XpGained = xpGained,
            NewSkillLevel = skill.Level,
            LeveledUp = leveledUp,
            SlotIndex = finalSlotIndex,
            // Bonus output info
            GotBonusOutput = gotBonusOutput,
            OutputQuantity = recipe.OutputQuantity,
            AddedToStack = addedToStack
        };
    }

    /// <summary>
    /// Roll item stats based on item definition.
    /// </summary>
    private List<(string Stat, int Value)> RollItemStats(DungeonItemDefinition item, float skillBonus, Random rng, out int totalRolled, out int maxPossibleTotal)
    {
        // The local helper adds to these totals; they are returned through the out parameters.
        var results = new List<(string, int)>();
        var rolled = 0;
        var maxTotal = 0;

        // Helper function to add stat if bonus exists
        void AddStatIfExists(string statName, int min, int max)
        {
            // A real range is rolled. When max equals min or is below it, max is used as a fixed
            // value if positive, and otherwise the stat is skipped.
            if (max > min)
            {
                var value = RollWithSkillBonus(min, max, skillBonus, rng);
                results.Add((statName, value));
                rolled += value;
                maxTotal += max;
            }
            else if (max > 0)
            {
                // Fixed value
                results.Add((statName, max));
                rolled += max;
                maxTotal += max;
            }
        }

        // The ten stats are checked in a fixed order. MagicResist, HealAmount and ManaRestore are
        // never produced here.
        AddStatIfExists("BonusStrength", item.MinBonusStrength, item.MaxBonusStrength);
        AddStatIfExists("BonusIntelligence", item.MinBonusIntelligence, item.MaxBonusIntelligence);
        AddStatIfExists("BonusWisdom", item.MinBonusWisdom, item.MaxBonusWisdom);
        AddStatIfExists("BonusEndurance", item.MinBonusEndurance, item.MaxBonusEndurance);
        AddStatIfExists("BonusDexterity", item.MinBonusDexterity, item.MaxBonusDexterity);
        AddStatIfExists("BonusHealth", item.MinBonusHealth, item.MaxBonusHealth);
        AddStatIfExists("BonusMana", item.MinBonusMana, item.MaxBonusMana);
        AddStatIfExists("MinDamage", item.MinMinDamage, item.MaxMinDamage);
        AddStatIfExists("MaxDamage", item.MinMaxDamage, item.MaxMaxDamage);
        AddStatIfExists("Armor", item.MinArmor, item.MaxArmor);

        totalRolled = rolled;
        maxPossibleTotal = maxTotal;
        return results;
    }

    /// <summary>
    /// Roll a value with skill bonus (higher skill = closer to max).
    /// </summary>
    private int RollWithSkillBonus(int min, int max, float skillBonus, Random rng)
    {
        // A single-value or inverted range returns max without drawing a random number.
        if (min >= max) return max;
        
        // Skill bonus shifts the distribution toward max
        // At max skill (1.0), always roll max
        // At 0 skill, roll anywhere in range
        
        if (rng.NextDouble() < skillBonus)
        {
            // Example: range 2..5 with bonus 0.75 gives 5 with 75% chance. The other 25% is split
            // evenly over 2 to 5, so 5 ends at 81.25% overall.
            return max; // Skill gives perfect roll occasionally
        }
        
        // Normal roll
        return rng.Next(min, max + 1);
    }

    /// <summary>
    /// Apply a stat roll to a crafted item.
    /// </summary>
    private void ApplyStatRoll(DungeonCraftedItem item, string stat, int value)
    {
        // Unknown stat names change nothing, but the caller still counts them in rollResults and
        // the totals.
        switch (stat)
        {
            case "BonusStrength": item.RolledBonusStrength += value; break;
            case "BonusIntelligence": item.RolledBonusIntelligence += value; break;
            case "BonusWisdom": item.RolledBonusWisdom += value; break;
            case "BonusEndurance": item.RolledBonusEndurance += value; break;
            case "BonusDexterity": item.RolledBonusDexterity += value; break;
            case "BonusHealth": item.RolledBonusHealth += value; break;
            case "BonusMana": item.RolledBonusMana += value; break;
            case "Armor": item.RolledBonusArmor += value; break;
            case "MagicResist": item.RolledBonusMagicResist += value; break;
            case "MinDamage": item.RolledBonusMinDamage += value; break;
            case "MaxDamage": item.RolledBonusMaxDamage += value; break;
            case "HealAmount": item.RolledBonusHealAmount += value; break;
            case "ManaRestore": item.RolledBonusManaRestore += value; break;
        }
    }

    /// <summary>
    /// Generate a hash key for recipe ingredient lookup.
    /// </summary>
    private string GetIngredientHash(List<DungeonCraftingRecipeIngredient> ingredients)
    {
        // Ingredients are sorted by item id, then quantity, so the same set in any order gives the
        // same key.
        var sorted = ingredients.OrderBy(i => i.ItemDefinitionId).ThenBy(i => i.Quantity);
        return string.Join("|", sorted.Select(i => $"{i.ItemDefinitionId}:{i.Quantity}"));
    }

    /// <summary>
    /// Generate a hash key for input ingredient lookup.
    /// </summary>
    private string GetIngredientHashFromInput(List<(int ItemId, int Quantity)> ingredients)
    {
        // Must build keys in exactly the same format as GetIngredientHash, or no input will ever
        // match a recipe.
        var sorted = ingredients.OrderBy(i => i.ItemId).ThenBy(i => i.Quantity);
        return string.Join("|", sorted.Select(i => $"{i.ItemId}:{i.Quantity}"));
    }
}
