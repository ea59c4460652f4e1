/*
 * Lets an admin view one game character, with its inventory, equipped items and stash, and edit
 * them. The GET handler loads the character if it is not soft-deleted, then fills the item lists
 * through LoadItems. Each POST handler finds one record, applies the submitted values, saves, and
 * redirects back to GET with the character id, so the page always shows freshly loaded data. The
 * result text travels across that redirect in the TempData properties Message and IsError.
 */
using Microsoft.AspNetCore.Mvc;
using DataServer.Data;
using DataServer.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Server.Services.Auth;
using Server.Redis;
using StackExchange.Redis;

namespace Server.Services.Admin.Pages.Players;

public class CharacterModel : AdminPageModel
{
    private readonly GameDbContext _db;
    
    public DungeonCharacter Character { get; set; } = new();
    public List<DungeonCharacterItem> InventoryItems { get; set; } = new();
    public List<DungeonCharacterItem> EquippedItems { get; set; } = new();
    public List<DungeonStashItem> StashItems { get; set; } = new();
    /// <summary>
    /// Default asset base address; OnGetAsync swaps it for the CDN_BASE_URL environment variable
    /// when that is set and non-empty.
    /// </summary>
    public string CdnBaseUrl { get; set; } = "https://assets.game-cdn.example";

    public CharacterModel(GameDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// TempData keeps this value through the redirect that every POST handler ends with, so the
    /// following GET can still display it.
    /// </summary>
    [TempData]
    public string? Message { get; set; }

    [TempData]
    public bool IsError { get; set; }

    /// <summary>
    /// A missing id, an unknown id or a character flagged IsDeleted all redirect to the player
    /// index instead of showing an empty page.
    /// </summary>
    public async Task<IActionResult> OnGetAsync(ulong? id)
    {
        // Prioritize Environment Variable for CDN URL (override)
        var cdnUrl = Environment.GetEnvironmentVariable("CDN_BASE_URL");
        if (!string.IsNullOrEmpty(cdnUrl))
        {
            CdnBaseUrl = cdnUrl;
        }

        if (!id.HasValue)
        {
            return RedirectToPage("/Players/Index");
        }

        var character = await _db.DungeonCharacters
            .FirstOrDefaultAsync(c => c.Id == id.Value && !c.IsDeleted);

        if (character == null)
        {
            return RedirectToPage("/Players/Index");
        }

        Character = character;
        // Character must be assigned first, because LoadItems filters both of its queries by
        // Character.Id.
        await LoadItems();

        return Page();
    }

    /// <summary>
    /// Loads all of the character's items in one query and splits them in memory: unequipped items
    /// sorted by SlotIndex, equipped items in query order. The stash needs a separate query. The
    /// Include calls load the item definitions along with the rows.
    /// </summary>
    private async Task LoadItems()
    {
        var allItems = await _db.DungeonCharacterItems
            .Include(i => i.ItemDefinition)
            .Where(i => i.CharacterId == Character.Id)
            .ToListAsync();

        InventoryItems = allItems.Where(i => !i.IsEquipped).OrderBy(i => i.SlotIndex).ToList();
        EquippedItems = allItems.Where(i => i.IsEquipped).ToList();
        
        StashItems = await _db.DungeonStashItems
            .Include(s => s.Definition)
            .Where(s => s.CharacterId == Character.Id)
            .OrderBy(s => s.SlotIndex)
            .ToListAsync();
    }

    /// <summary>
    /// FindAsync looks up by key alone, so unlike OnGetAsync it does not skip characters flagged
    /// IsDeleted. These fields are stored exactly as submitted, whereas the stat handler below
    /// floors its values.
    /// </summary>
    public async Task<IActionResult> OnPostUpdateBasicAsync(ulong characterId, string name, int level, long experience, long gold, int unspentStatPoints, int currentHealth, int currentMana)
    {
        var character = await _db.DungeonCharacters.FindAsync(characterId);
        if (character == null)
        {
            Message = "Character not found.";
            IsError = true;
            return RedirectToPage("/Players/Index");
        }

        character.Name = name;
        character.Level = level;
        character.Experience = experience;
        character.Gold = gold;
        character.UnspentStatPoints = unspentStatPoints;
        character.CurrentHealth = currentHealth;
        character.CurrentMana = currentMana;

        await _db.SaveChangesAsync();
        Message = $"Basic info updated.";
        
        // Redirecting with the id re-runs OnGetAsync, which reloads the character and its items.
        return RedirectToPage(new { id = characterId });
    }

    public async Task<IActionResult> OnPostUpdateStatsAsync(ulong characterId, int strength, int intelligence, int wisdom, int endurance, int dexterity)
    {
        var character = await _db.DungeonCharacters.FindAsync(characterId);
        if (character == null)
        {
            Message = "Character not found.";
            IsError = true;
            return RedirectToPage("/Players/Index");
        }

        // Every stat has a floor of 1: a submitted 0 or -5 is stored as 1, and 12 stays 12.
        character.Strength = Math.Max(1, strength);
        character.Intelligence = Math.Max(1, intelligence);
        character.Wisdom = Math.Max(1, wisdom);
        character.Endurance = Math.Max(1, endurance);
        character.Dexterity = Math.Max(1, dexterity);

        await _db.SaveChangesAsync();
        Message = "Stats updated.";
        
        return RedirectToPage(new { id = characterId });
    }

    public async Task<IActionResult> OnPostUpdateItemAsync(ulong characterId, ulong itemId, int quantity, int slotIndex)
    {
        // Matching on both item id and character id means an item id that belongs to another
        // character is reported as not found.
        var item = await _db.DungeonCharacterItems
            .FirstOrDefaultAsync(i => i.Id == itemId && i.CharacterId == characterId);

        if (item == null)
        {
            Message = "Item not found.";
            IsError = true;
        }
        else
        {
            item.Quantity = Math.Max(1, quantity);
            // Quantity has a floor of 1, and the inventory slot is kept within 0–29: 35 becomes 29
            // and -2 becomes 0.
            item.SlotIndex = Math.Clamp(slotIndex, 0, 29);
            await _db.SaveChangesAsync();
            Message = "Item updated.";
        }

        return RedirectToPage(new { id = characterId });
    }

    public async Task<IActionResult> OnPostDeleteItemAsync(ulong characterId, ulong itemId)
    {
        var item = await _db.DungeonCharacterItems
            .FirstOrDefaultAsync(i => i.Id == itemId && i.CharacterId == characterId);

        if (item != null)
        {
            _db.DungeonCharacterItems.Remove(item);
            await _db.SaveChangesAsync();
            Message = "Item deleted.";
        }
        else
        {
            Message = "Item not found.";
            IsError = true;
        }

        return RedirectToPage(new { id = characterId });
    }

    public async Task<IActionResult> OnPostUpdateStashItemAsync(ulong characterId, ulong stashItemId, int quantity, int slotIndex)
    {
        var item = await _db.DungeonStashItems
            .FirstOrDefaultAsync(s => s.Id == stashItemId && s.CharacterId == characterId);

        if (item == null)
        {
            Message = "Stash item not found.";
            IsError = true;
        }
        else
        {
            item.Quantity = Math.Max(1, quantity);
            // Stash slots have a wider range, 0–49, so 60 becomes 49. Quantity again has a floor
            // of 1.
            item.SlotIndex = Math.Clamp(slotIndex, 0, 49);
            await _db.SaveChangesAsync();
            Message = "Stash item updated.";
        }

        return RedirectToPage(new { id = characterId });
    }

    /// <summary>
    /// Removes a stash row only if it belongs to the given character; otherwise it reports an error
    /// and saves nothing.
    /// </summary>
    public async Task<IActionResult> OnPostDeleteStashItemAsync(ulong characterId, ulong stashItemId)
    {
        var item = await _db.DungeonStashItems
            .FirstOrDefaultAsync(s => s.Id == stashItemId && s.CharacterId == characterId);

        if (item != null)
        {
            _db.DungeonStashItems.Remove(item);
            await _db.SaveChangesAsync();
            Message = "Stash item deleted.";
        }
        else
        {
            Message = "Stash item not found.";
            IsError = true;
        }

        return RedirectToPage(new { id = characterId });
    }
}
