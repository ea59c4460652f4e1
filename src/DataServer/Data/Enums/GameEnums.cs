/*
 * Enumerations for items, mobs, mob abilities and dungeon equipment slots. None of them sets
 * explicit values, so each member's number is its position in the list, starting at 0.
 */
namespace DataServer.Data.Enums;

public enum ItemType { Weapon, Armor, Accessory, Consumable, Material }

public enum ItemRarity { Common, Uncommon, Rare, Epic, Legendary }

public enum MobType { Normal, Elite, Miniboss, Boss, Swarm }

public enum MobCategory { Undead }

public enum MobBehavior { Aggressive, Defensive, Ranged, Skirmisher, Tank, Assassin, Healer, Patrol, Pack, Summoner }

/// <summary>
/// Ability kinds cover direct attacks, area attacks, status effects, movement effects, hazards and
/// healing.
/// </summary>
public enum MobAbilityType
{
    MeleeAttack, Cleave, ProjectileSingle, ProjectileAoe, GroundAoe, ConeAttack,
    Poison, Bleed, Burn, Stun, Fear, Root, Slow, Silence, Knockback, Pull,
    HazardZone, HealAlly, HealAoe
}

public enum MobAbilityTargeting { CurrentTarget }

public enum DungeonEquipmentSlot { MainHand, OffHand, Head, Chest, Legs, Boots, Gloves, Accessory1, Accessory2 }
