using System.Text.Json;
using DataServer.Data;
using DataServer.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace Server.Game.Dungeon;

/// <summary>
/// Service untuk menangani sistem loot/drop dari mob.
/// Data di-load dari database.
/// </summary>
public class LootService
{
    private readonly ILogger<LootService> _log;
    private readonly IServiceScopeFactory _scopeFactory;
    
    private Dictionary<int, DungeonLootTable> _lootTables = new();
    private Dictionary<int, List<DungeonMobLootTable>> _mobLootTableMappings = new();
    private Dictionary<int, DungeonItemDefinition> _itemDefinitions = new();
    
    private bool _initialized = false;
    private readonly Random _random = new();

    public LootService(ILogger<LootService> log, IServiceScopeFactory scopeFactory)
    {
        _log = log;
        _scopeFactory = scopeFactory;
    }

    /// <summary>
    /// Initialize/load data from database.
    /// </summary>
    public async Task InitializeAsync()
    {
        if (_initialized) return;
        
        await RefreshCacheAsync();
    }

    /// <summary>
    /// Refresh cache from database.
    /// </summary>
    public async Task RefreshCacheAsync()
    {
        // The scope gives this call its own GameDbContext, which is disposed on return. The cached
        // entities outlive it.
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<GameDbContext>();
        
        // Load loot tables
        var tables = await db.Set<DungeonLootTable>()
            .Include(t => t.Entries)
            .Where(t => t.IsEnabled)
            .ToListAsync();
        
        // Seed default loot tables if none exist
        if (tables.Count == 0 && !await db.Set<DungeonLootTable>().AnyAsync())
        {
            // Seeding runs only when no tables exist at all, enabled or not. The seed path
            // writes the mob mappings too, so the mapping seed below does not fire after it.
            tables = await SeedDefaultLootTablesAsync(db);
        }
        
        _lootTables = tables.ToDictionary(t => t.Id);
        
        // Load mob-table mappings
        var mappings = await db.Set<DungeonMobLootTable>()
            .Include(m => m.LootTable)
            .ToListAsync();
        
        // Seed default mappings if none exist
        if (mappings.Count == 0 && tables.Count > 0)
        {
            // These default mappings point at fixed table IDs; only those whose table exists are kept.
            _log.LogInformation("No mob loot table mappings found, seeding defaults...");
            var existingTableIds = await db.Set<DungeonLootTable>().Select(t => t.Id).ToListAsync();
            var defaultMappings = GetDefaultMobLootTableMappings(tables)
                .Where(m => existingTableIds.Contains(m.LootTableId))
                .ToList();
            // The save is followed by a reload so that the LootTable navigation is filled in, the
            // same way as a normal load.
            db.Set<DungeonMobLootTable>().AddRange(defaultMappings);
            await db.SaveChangesAsync();
            
            // Reload mappings
            mappings = await db.Set<DungeonMobLootTable>()
                .Include(m => m.LootTable)
                .ToListAsync();
            _log.LogInformation("Seeded {Count} mob loot table mappings", mappings.Count);
        }
        
        // Mappings to disabled tables are kept here and skipped at roll time.
        _mobLootTableMappings = mappings
            .GroupBy(m => m.MobDefinitionId)
            .ToDictionary(g => g.Key, g => g.OrderBy(m => m.Priority).ToList());
        
        // Load item definitions (for loot)
        var items = await db.Set<DungeonItemDefinition>()
            .Where(i => i.IsEnabled)
            .ToListAsync();
        
        // With no items, every AddDrop returns early, so all loot comes back empty.
        if (items.Count == 0)
        {
            _log.LogCritical("Database Items EMPTY!");
        }
        
        // Only enabled items are cached. Loot pointing at a disabled item never drops.
        _itemDefinitions = items.ToDictionary(i => i.Id);
        
        // The flag is set only after a full refresh, so a refresh that throws leaves it false and
        // InitializeAsync will try again. Each cache is swapped for a new dictionary rather than
        // changed in place.
        _initialized = true;
        _log.LogInformation("LootService cache refreshed: {Tables} tables, {Items} items, {Mappings} mob mappings", 
            _lootTables.Count, _itemDefinitions.Count, mappings.Count);
    }

    /// <summary>
    /// Generate loot dari mob berdasarkan mob definition ID.
    /// </summary>
    public List<LootDrop> GenerateMobLoot(int mobDefinitionId, int dungeonTier, float dropChanceMultiplier = 1f)
    {
        var loot = new List<LootDrop>();
        
        // A mob with no mappings gets an empty list. The warning lists every mob ID that does have
        // mappings.
        if (!_mobLootTableMappings.TryGetValue(mobDefinitionId, out var tableMappings))
        {
            _log.LogWarning("No loot tables found for mob {MobId}. Available mappings: {MobIds}", 
                mobDefinitionId, string.Join(", ", _mobLootTableMappings.Keys));
            return loot; // No loot table configured
        }
        
        _log.LogDebug("Generating loot for mob {MobId}, found {Count} table mappings", mobDefinitionId, tableMappings.Count);
        
        // Mappings are walked in Priority order, so the drop list follows that order. Each mapping
        // is rolled against its RollChance on its own, and NextDouble lies in [0, 1), so a chance
        // of 1 or more always passes.
        foreach (var mapping in tableMappings)
        {
            // Roll untuk table ini
            if (_random.NextDouble() > mapping.RollChance) continue;
            
            // This lookup runs only after the roll has passed. Mappings to disabled or absent
            // tables reach this point and are skipped here, because the cache holds only enabled
            // tables.
            if (!_lootTables.TryGetValue(mapping.LootTableId, out var table)) continue;
            // Both tier bounds are inclusive.
            if (dungeonTier < table.MinTier || dungeonTier > table.MaxTier) continue;
            
            var tableLoot = GenerateFromTable(table, dungeonTier, dropChanceMultiplier);
            loot.AddRange(tableLoot);
        }
        
        _log.LogDebug("Generated {Count} loot drops for mob {MobId}", loot.Count, mobDefinitionId);
        return loot;
    }

    /// <summary>
    /// Generate loot dari loot table specific.
    /// </summary>
    public List<LootDrop> GenerateFromTable(DungeonLootTable table, int dungeonTier, float extraMultiplier = 1f)
    {
        var loot = new List<LootDrop>();
        var entries = table.Entries.ToList();
        
        // An empty table drops nothing, even when GuaranteedDrop is set.
        if (entries.Count == 0) return loot;
        
        // The table and caller multipliers combine by product. For example, 0.5 × 1.5 gives 0.75.
        float totalMultiplier = table.DropChanceMultiplier * extraMultiplier;
        
        // Process guaranteed drops first
        foreach (var entry in entries.Where(e => e.Guaranteed))
        {
            // Guaranteed entries skip the chance roll and both multipliers. They do not reduce the
            // non-guaranteed quota.
            AddDrop(loot, entry);
        }
        
        // Determine drop count for non-guaranteed
        int dropsToRoll = table.GuaranteedDrop 
            ? _random.Next(table.MinDrops, table.MaxDrops + 1)
            : 0;
        
        // dropsToRoll is non-zero only when GuaranteedDrop is set, and Random.Next's upper bound
        // is exclusive, so MaxDrops is inclusive. Tables without GuaranteedDrop rely on the
        // per-entry chance pass alone and get no weighted fill.
        var nonGuaranteedEntries = entries.Where(e => !e.Guaranteed).ToList();
        
        // First pass: roll for each item based on its drop chance
        foreach (var entry in nonGuaranteedEntries)
        {
            // The per-tier bonus is added and capped by MaxDropChance before the table and caller
            // multipliers are applied, so the final chance can exceed the cap. For example, a
            // table 11 weapon at tier 4 gives 0.15 + 0.03 × 3 = 0.24; if the cap allows that, the
            // table's 2× multiplier makes it 0.48. Tier 1 adds no bonus, and a tier below 1 lowers
            // the chance.
            float effectiveDropChance = entry.DropChance + (entry.DropChancePerTier * (dungeonTier - 1));
            effectiveDropChance = Math.Min(effectiveDropChance, entry.MaxDropChance);
            effectiveDropChance *= totalMultiplier;
            
            // NextDouble lies in [0, 1), so an effective chance of 1 or more always drops and 0 or
            // less never does.
            if (_random.NextDouble() < effectiveDropChance)
            {
                AddDrop(loot, entry);
                // Every hit counts against the quota, even when AddDrop finds no item definition.
                // The quota can drop below zero, and then the weighted pass is skipped. With table
                // 1 and a quota of 2, two first-pass hits leave nothing to fill.
                dropsToRoll--;
            }
        }
        
        // Second pass: fill remaining drops using weighted random
        while (dropsToRoll > 0 && nonGuaranteedEntries.Count > 0)
        {
            // The weighted pick can return the same entry again, including one that already
            // dropped in the first pass. Stackable repeats are merged by AddDrop. With table 1's
            // weights of 100 and 50, the HP potion comes up two times in three.
            var selected = WeightedRandomSelect(nonGuaranteedEntries);
            if (selected != null)
            {
                AddDrop(loot, selected);
                dropsToRoll--;
            }
            else
            {
                // A null pick means the total weight is zero or less. Without this break the loop
                // would never end.
                break;
            }
        }
        
        return loot;
    }

    /// <summary>
    /// Add item to loot list.
    /// </summary>
    private void AddDrop(List<LootDrop> loot, DungeonLootTableEntry entry)
    {
        // Entries whose item is missing or disabled in the item cache are dropped silently.
        if (!_itemDefinitions.TryGetValue(entry.ItemDefinitionId, out var item)) return;
        
        // MaxQuantity is inclusive. Random.Next throws if MinQuantity is greater than MaxQuantity
        // + 1.
        int quantity = _random.Next(entry.MinQuantity, entry.MaxQuantity + 1);
        
        // Check if item already in loot (for stackables)
        var existing = loot.FirstOrDefault(l => l.ItemDefinitionId == entry.ItemDefinitionId);
        // Only stackable items merge, into the first drop with the same ID, and the sum is capped
        // at MaxStack with the excess lost. For example, 4 + 3 with MaxStack 5 gives 5. A new
        // drop's first quantity is not capped. Non-stackable repeats become separate drops.
        if (existing != null && item.Stackable)
        {
            existing.Quantity = Math.Min(existing.Quantity + quantity, item.MaxStack);
        }
        else
        {
            loot.Add(new LootDrop
            {
                ItemDefinitionId = entry.ItemDefinitionId,
                Item = item,
                Quantity = quantity
            });
        }
    }

    /// <summary>
    /// Weighted random selection.
    /// </summary>
    private DungeonLootTableEntry? WeightedRandomSelect(List<DungeonLootTableEntry> entries)
    {
        int totalWeight = entries.Sum(e => e.Weight);
        // An empty list or weights that sum to zero or less yields null. With weights 100, 60 and
        // 80 the total is 240: rolls 0–99 pick the first entry, 100–159 the second, and 160–239
        // the third.
        if (totalWeight <= 0) return null;
        
        int roll = _random.Next(totalWeight);
        int cumulative = 0;
        
        foreach (var entry in entries)
        {
            cumulative += entry.Weight;
            if (roll < cumulative)
                return entry;
        }
        
        return entries.LastOrDefault();
    }

    /// <summary>
    /// Get item definition by ID.
    /// </summary>
    public DungeonItemDefinition? GetItemDefinition(int itemId)
    {
        // Returns null for an unknown or disabled item.
        return _itemDefinitions.GetValueOrDefault(itemId);
    }

    #region Default Seed Data

    /// <summary>
    /// Seed default loot tables ke database.
    /// </summary>
    private async Task<List<DungeonLootTable>> SeedDefaultLootTablesAsync(GameDbContext db)
    {
        // Tables are saved first, under explicit IDs, because entries and mappings refer to them
        // only by LootTableId.
        var tables = GetDefaultLootTables();
        db.Set<DungeonLootTable>().AddRange(tables);
        await db.SaveChangesAsync();
        
        // Add entries
        var entries = GetDefaultLootTableEntries(tables);
        // Entries are saved before mappings so both can point at the saved table IDs.
        db.Set<DungeonLootTableEntry>().AddRange(entries);
        await db.SaveChangesAsync();
        
        // Add mob-table mappings
        var mappings = GetDefaultMobLootTableMappings(tables);
        db.Set<DungeonMobLootTable>().AddRange(mappings);
        await db.SaveChangesAsync();
        
        // The reload fills in Entries and applies the same IsEnabled filter as a normal load.
        _log.LogInformation("Seeded {Count} default loot tables", tables.Count);
        
        // Reload with entries
        return await db.Set<DungeonLootTable>()
            .Include(t => t.Entries)
            .Where(t => t.IsEnabled)
            .ToListAsync();
    }

    /// <summary>
    /// Default loot tables.
    /// </summary>
    private List<DungeonLootTable> GetDefaultLootTables()
    {
        // These IDs are fixed because the default entries and mappings refer to them by number.
        // Only tables 1 and 10 set GuaranteedDrop, so only they get a weighted fill. Table 1, for
        // example, fills to 1 or 2 drops.
        return new List<DungeonLootTable>
        {
            // Common Mob Loot (ID: 1)
            new() { Id = 1, Name = "Common Mob", Description = "Basic drops from common mobs",
                MinDrops = 1, MaxDrops = 2, GuaranteedDrop = true },
            
            // Undead Mob Loot (ID: 2)
            new() { Id = 2, Name = "Undead Mob", Description = "Drops from undead creatures",
                MinDrops = 1, MaxDrops = 2 },
            
            // Beast Mob Loot (ID: 3)
            new() { Id = 3, Name = "Beast Mob", Description = "Drops from beasts",
                MinDrops = 1, MaxDrops = 2 },
            
            // Demon Mob Loot (ID: 4)
            new() { Id = 4, Name = "Demon Mob", Description = "Drops from demons",
                MinDrops = 1, MaxDrops = 3 },
            
            // Elemental Mob Loot (ID: 5)
            new() { Id = 5, Name = "Elemental Mob", Description = "Drops from elementals",
                MinDrops = 1, MaxDrops = 2 },
            
            // Boss Loot (ID: 10)
            new() { Id = 10, Name = "Boss Common", Description = "Guaranteed boss drops",
                MinDrops = 2, MaxDrops = 4, GuaranteedDrop = true },
            
            // Rare Boss Loot (ID: 11)
            new() { Id = 11, Name = "Boss Rare", Description = "Rare boss drops",
                MinDrops = 1, MaxDrops = 2, DropChanceMultiplier = 2f },
            
            // Weapon Drop (ID: 20) - can be added to any mob
            new() { Id = 20, Name = "Weapon Drop", Description = "Chance for weapon drop",
                MinDrops = 1, MaxDrops = 1, DropChanceMultiplier = 0.5f },
            
            // Armor Drop (ID: 21) - can be added to any mob
            new() { Id = 21, Name = "Armor Drop", Description = "Chance for armor drop",
                MinDrops = 1, MaxDrops = 1, DropChanceMultiplier = 0.5f }
        };
    }

    /// <summary>
    /// Default loot table entries.
    /// Item IDs sesuai dengan ItemServer.cs:
    /// 1=HPPotion, 2=MPPotion, 3=StatPointReset, 4=SkillPointReset, 5=StatBoost,
    /// 6=StrongHPPotion, 7=StrongMPPotion, 8=DungeonKey, 9=StarterGear, 10=TeleportScroll,
    /// 11=GoldBag, 12=EXPPotion, 13=AttackBoosterPotion, 14=IncreaseHP,
    /// 21-50=Weapons, 31-60=Armors
    /// </summary>
    private List<DungeonLootTableEntry> GetDefaultLootTableEntries(List<DungeonLootTable> tables)
    {
        return new List<DungeonLootTableEntry>
        {
            // Common Mob Loot (Table 1)
            new() { LootTableId = 1, ItemDefinitionId = 1, DropChance = 0.5f, MinQuantity = 1, MaxQuantity = 3, Weight = 100 }, // HP Potion
            new() { LootTableId = 1, ItemDefinitionId = 11, DropChance = 0.2f, MinQuantity = 1, MaxQuantity = 1, Weight = 50 }, // Gold Bag
            
            // Undead Mob Loot (Table 2)
            new() { LootTableId = 2, ItemDefinitionId = 1, DropChance = 0.8f, MinQuantity = 2, MaxQuantity = 5, Weight = 100 }, // HP Potion (more)
            new() { LootTableId = 2, ItemDefinitionId = 2, DropChance = 0.3f, MinQuantity = 1, MaxQuantity = 2, Weight = 60 }, // MP Potion
            new() { LootTableId = 2, ItemDefinitionId = 3, DropChance = 0.1f, MinQuantity = 1, MaxQuantity = 1, Weight = 20 }, // Stat Reset (rare)
            
            // Beast Mob Loot (Table 3)
            new() { LootTableId = 3, ItemDefinitionId = 4, DropChance = 0.7f, MinQuantity = 1, MaxQuantity = 3, Weight = 100 }, // Skill Reset
            new() { LootTableId = 3, ItemDefinitionId = 5, DropChance = 0.4f, MinQuantity = 1, MaxQuantity = 2, Weight = 70 }, // Stat Boost
            new() { LootTableId = 3, ItemDefinitionId = 6, DropChance = 0.2f, MinQuantity = 1, MaxQuantity = 1, Weight = 30 }, // Strong HP Potion
            
            // Demon Mob Loot (Table 4)
            new() { LootTableId = 4, ItemDefinitionId = 7, DropChance = 0.6f, MinQuantity = 1, MaxQuantity = 2, Weight = 100 }, // Strong MP Potion
            new() { LootTableId = 4, ItemDefinitionId = 8, DropChance = 0.3f, MinQuantity = 1, MaxQuantity = 1, Weight = 50 }, // Dungeon Key
            new() { LootTableId = 4, ItemDefinitionId = 12, DropChance = 0.25f, MinQuantity = 1, MaxQuantity = 1, Weight = 40 }, // EXP Potion
            
            // Elemental Mob Loot (Table 5)
            new() { LootTableId = 5, ItemDefinitionId = 9, DropChance = 0.7f, MinQuantity = 1, MaxQuantity = 3, Weight = 100 }, // Starter Gear
            new() { LootTableId = 5, ItemDefinitionId = 10, DropChance = 0.2f, MinQuantity = 1, MaxQuantity = 1, Weight = 40 }, // Teleport Scroll
            new() { LootTableId = 5, ItemDefinitionId = 14, DropChance = 0.2f, MinQuantity = 1, MaxQuantity = 1, Weight = 30 }, // Increase HP
            
            // Boss Common Loot (Table 10)
            new() { LootTableId = 10, ItemDefinitionId = 12, DropChance = 1f, MinQuantity = 2, MaxQuantity = 3, Weight = 100, Guaranteed = true }, // EXP Potion
            new() { LootTableId = 10, ItemDefinitionId = 14, DropChance = 1f, MinQuantity = 1, MaxQuantity = 2, Weight = 100, Guaranteed = true }, // Increase HP
            new() { LootTableId = 10, ItemDefinitionId = 3, DropChance = 0.8f, MinQuantity = 2, MaxQuantity = 4, Weight = 80 }, // Stat Reset
            
            // Boss Rare Loot (Table 11)
            new() { LootTableId = 11, ItemDefinitionId = 21, DropChance = 0.15f, MinQuantity = 1, MaxQuantity = 1, Weight = 50,
                DropChancePerTier = 0.03f }, // Weapon (tier scaled)
            new() { LootTableId = 11, ItemDefinitionId = 31, DropChance = 0.15f, MinQuantity = 1, MaxQuantity = 1, Weight = 50,
                DropChancePerTier = 0.03f }, // Armor
            new() { LootTableId = 11, ItemDefinitionId = 8, DropChance = 0.5f, MinQuantity = 1, MaxQuantity = 2, Weight = 100 }, // Key
            
            // Weapon Drop Table (Table 20)
            new() { LootTableId = 20, ItemDefinitionId = 21, DropChance = 0.05f, MinQuantity = 1, MaxQuantity = 1, Weight = 100, DropChancePerTier = 0.01f }, // Sword (common)
            new() { LootTableId = 20, ItemDefinitionId = 22, DropChance = 0.03f, MinQuantity = 1, MaxQuantity = 1, Weight = 60, DropChancePerTier = 0.01f }, // Ice Sword
            new() { LootTableId = 20, ItemDefinitionId = 23, DropChance = 0.04f, MinQuantity = 1, MaxQuantity = 1, Weight = 80, DropChancePerTier = 0.01f }, // Fire Sword
            
            // Armor Drop Table (Table 21)
            new() { LootTableId = 21, ItemDefinitionId = 31, DropChance = 0.05f, MinQuantity = 1, MaxQuantity = 1, Weight = 100, DropChancePerTier = 0.01f }, // Common Armor
            new() { LootTableId = 21, ItemDefinitionId = 32, DropChance = 0.03f, MinQuantity = 1, MaxQuantity = 1, Weight = 60, DropChancePerTier = 0.01f }, // Iron Armor
            new() { LootTableId = 21, ItemDefinitionId = 33, DropChance = 0.05f, MinQuantity = 1, MaxQuantity = 1, Weight = 80, DropChancePerTier = 0.01f }, // Leather Armor
        };
    }

    /// <summary>
    /// Default mob-to-loot-table mappings.
    /// </summary>
    private List<DungeonMobLootTable> GetDefaultMobLootTableMappings(List<DungeonLootTable> tables)
    {
        return new List<DungeonMobLootTable>
        {
            // Skeleton (mob 1) - Common + Undead + chance for weapon
            new() { MobDefinitionId = 1, LootTableId = 1, Priority = 0 },  // Common
            new() { MobDefinitionId = 1, LootTableId = 2, Priority = 1 },  // Undead
            new() { MobDefinitionId = 1, LootTableId = 20, Priority = 2, RollChance = 0.3f }, // Weapon chance
            
            // Zombie (mob 2) - Common + Undead + chance for armor
            new() { MobDefinitionId = 2, LootTableId = 1, Priority = 0 },  // Common
            new() { MobDefinitionId = 2, LootTableId = 2, Priority = 1 },  // Undead
            new() { MobDefinitionId = 2, LootTableId = 21, Priority = 2, RollChance = 0.3f }, // Armor chance
            
            // Slime (mob 3) - Common + Beast
            new() { MobDefinitionId = 3, LootTableId = 1, Priority = 0 },  // Common
            new() { MobDefinitionId = 3, LootTableId = 3, Priority = 1 },  // Beast
            
            // Wolf (mob 4) - Common + Beast + rare chance for weapon
            new() { MobDefinitionId = 4, LootTableId = 1, Priority = 0 },  // Common
            new() { MobDefinitionId = 4, LootTableId = 3, Priority = 1 },  // Beast
            new() { MobDefinitionId = 4, LootTableId = 20, Priority = 2, RollChance = 0.2f }, // Weapon
            
            // Orc (mob 10) - Common + Undead + weapon/armor chance
            new() { MobDefinitionId = 10, LootTableId = 1, Priority = 0 }, // Common
            new() { MobDefinitionId = 10, LootTableId = 2, Priority = 1 }, // Undead
            new() { MobDefinitionId = 10, LootTableId = 20, Priority = 2, RollChance = 0.5f }, // Weapon
            new() { MobDefinitionId = 10, LootTableId = 21, Priority = 3, RollChance = 0.5f }, // Armor
            
            // Goblin (mob 20) - Common + Demon Mob
            new() { MobDefinitionId = 20, LootTableId = 1, Priority = 0 }, // Common
            new() { MobDefinitionId = 20, LootTableId = 4, Priority = 1 }, // Demon Mob
            
            // Skeleton Archer (mob 21) - Common + Demon + Weapon chance
            new() { MobDefinitionId = 21, LootTableId = 1, Priority = 0 }, // Common
            new() { MobDefinitionId = 21, LootTableId = 4, Priority = 1 }, // Demon
            new() { MobDefinitionId = 21, LootTableId = 20, Priority = 2, RollChance = 0.3f }, // Weapon
            
            // Fire Elemental (mob 30) - Common + Elemental + armor chance
            new() { MobDefinitionId = 30, LootTableId = 1, Priority = 0 }, // Common
            new() { MobDefinitionId = 30, LootTableId = 5, Priority = 1 }, // Elemental
            new() { MobDefinitionId = 30, LootTableId = 21, Priority = 2, RollChance = 0.6f }, // Armor
            
            // Ice Golem (mob 31) - Common + Elemental
            new() { MobDefinitionId = 31, LootTableId = 1, Priority = 0 }, // Common
            new() { MobDefinitionId = 31, LootTableId = 5, Priority = 1 }, // Elemental
            
            // Bosses - Boss Common + Boss Rare
            // Orc King (mob 100)
            new() { MobDefinitionId = 100, LootTableId = 10, Priority = 0 }, // Boss Common
            new() { MobDefinitionId = 100, LootTableId = 11, Priority = 1 }, // Boss Rare
            new() { MobDefinitionId = 100, LootTableId = 2, Priority = 2 },  // Undead drops too

        };
    }

    #endregion
}
