using DataServer.Data.Enums;

namespace DataServer.Data.Entities;

/// <summary>
/// Helper class for determining the appropriate crafting skill based on item type and properties
/// </summary>
public static class CraftingSkillHelper
{
    /// <summary>
    /// Determines the appropriate crafting skill for an item based on its type and name
    /// </summary>
    public static CraftingSkillType? GetSkillForItemType(ItemType itemType, string itemName = "")
    {
        // Material and any type not listed give null, meaning no crafting skill applies. Weapon
        // and Consumable results depend on words in itemName.
        return itemType switch
        {
            ItemType.Weapon => GetWeaponSkill(itemName),
            ItemType.Armor => CraftingSkillType.Smithing,
            ItemType.Accessory => CraftingSkillType.Jewelry,
            ItemType.Consumable => GetConsumableSkill(itemName),
            ItemType.Material => null,
            _ => null
        };
    }

    /// <summary>
    /// Case-insensitive substring test, so "Longbow" and "Arrow Bundle" both match. With the
    /// default empty name no keyword matches and the result is Smithing.
    /// </summary>
    private static CraftingSkillType GetWeaponSkill(string itemName)
    {
        // Bows and arrows use fletching, otherwise smithing
        if (itemName.Contains("bow", StringComparison.OrdinalIgnoreCase) ||
            itemName.Contains("arrow", StringComparison.OrdinalIgnoreCase) ||
            itemName.Contains("crossbow", StringComparison.OrdinalIgnoreCase))
        {
            return CraftingSkillType.Fletching;
        }
        return CraftingSkillType.Smithing;
    }

    /// <summary>
    /// Same substring rule as weapons. An empty name gives Alchemy.
    /// </summary>
    private static CraftingSkillType GetConsumableSkill(string itemName)
    {
        // Scrolls and books use academic, otherwise alchemy
        if (itemName.Contains("scroll", StringComparison.OrdinalIgnoreCase) ||
            itemName.Contains("tome", StringComparison.OrdinalIgnoreCase) ||
            itemName.Contains("book", StringComparison.OrdinalIgnoreCase))
        {
            return CraftingSkillType.Academic;
        }
        return CraftingSkillType.Alchemy;
    }
}
