/*
 * Enumerates eight equipment slots with explicit values zero through seven.
 */
namespace ServerData.Data.Enums;

public enum EquipmentSlot
{
    Weapon   = 0,
    Offhand  = 1,
    Head     = 2,
    Chest    = 3,
    Legs     = 4,
    Boots    = 5,
    Gloves   = 6,
    Accessory = 7,
}
