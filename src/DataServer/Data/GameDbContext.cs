/*
 * Entity Framework context that exposes one typed set per persisted entity and builds its model
 * from two sources: configuration classes found in this assembly, and the data-annotation
 * attributes on the entity classes themselves. Callers query and save through these sets. Each
 * property calls Set<T>() on every access, which returns the context's own set for that type, so
 * no field holds it. Account, Session and Zone get their table names, keys and indexes from
 * configuration classes, while the crafting and asset entities rely on attributes such as Table,
 * Key, MaxLength and NotMapped.
 */
using DataServer.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace DataServer.Data;

public sealed class GameDbContext : DbContext
{
    /// <summary>
    /// Provider and connection string arrive through options built by the caller, since the context
    /// has no OnConfiguring fallback.
    /// </summary>
    public GameDbContext(DbContextOptions<GameDbContext> options) : base(options) { }

    public DbSet<Account> Accounts => Set<Account>();
    public DbSet<Session> Sessions => Set<Session>();
    public DbSet<Zone> Zones => Set<Zone>();
    
    // Content / Items
    public DbSet<DungeonCharacter> DungeonCharacters => Set<DungeonCharacter>();
    public DbSet<DungeonCharacterItem> DungeonCharacterItems => Set<DungeonCharacterItem>();
    public DbSet<DungeonStashItem> DungeonStashItems => Set<DungeonStashItem>();
    public DbSet<DungeonItemDefinition> DungeonItemDefinitions => Set<DungeonItemDefinition>();
    public DbSet<DungeonSpellDefinition> DungeonSpellDefinitions => Set<DungeonSpellDefinition>();
    public DbSet<DungeonLearnedSpell> DungeonLearnedSpells => Set<DungeonLearnedSpell>();
    
    // Mobs & Loot
    public DbSet<DungeonMobDefinition> DungeonMobDefinitions => Set<DungeonMobDefinition>();
    public DbSet<DungeonLootTable> DungeonLootTables => Set<DungeonLootTable>();
    public DbSet<DungeonLootTableEntry> DungeonLootTableEntries => Set<DungeonLootTableEntry>();
    public DbSet<DungeonMobLootTable> DungeonMobLootTables => Set<DungeonMobLootTable>();
    public DbSet<MobAbilityDefinition> MobAbilityDefinitions => Set<MobAbilityDefinition>();
    public DbSet<MobAbilityAssignment> MobAbilityAssignments => Set<MobAbilityAssignment>();
    public DbSet<MobSpriteSheet> MobSpriteSheets => Set<MobSpriteSheet>();
    public DbSet<MobAnimationDefinition> MobAnimationDefinitions => Set<MobAnimationDefinition>()
;    public DbSet<MobAnimationAssignment> MobAnimationAssignments => Set<MobAnimationAssignment>();
    public DbSet<MobAbilityAnimationMapping> MobAbilityAnimationMappings => Set<MobAbilityAnimationMapping>();
    // Dungeon Tiles
    public DbSet<TileMapSheet> TileMapSheets => Set<TileMapSheet>();
    public DbSet<TileDefinition> TileDefinitions => Set<TileDefinition>();
    public DbSet<RoomTemplate> RoomTemplates => Set<RoomTemplate>();
    public DbSet<DungeonTemplate> DungeonTemplates => Set<DungeonTemplate>();
    /// <summary>
    /// The property name differs from the entity type: queries use DungeonObjects, but the type is
    /// DungeonObjectDefinition.
    /// </summary>
    public DbSet<DungeonObjectDefinition> DungeonObjects => Set<DungeonObjectDefinition>();
    public DbSet<TileTemplate> TileTemplates => Set<TileTemplate>();
    public DbSet<ObjectTemplate> ObjectTemplates => Set<ObjectTemplate>();
    public DbSet<BuilderRoomTemplate> BuilderRoomTemplates => Set<BuilderRoomTemplate>();
    public DbSet<DungeonPalette> DungeonPalettes => Set<DungeonPalette>();
    
    public DbSet<DungeonBeltItem> DungeonBeltItems => Set<DungeonBeltItem>();
    
    // Death Chests
    public DbSet<DeathChest> DeathChests => Set<DeathChest>();
    public DbSet<DeathChestItem> DeathChestItems => Set<DeathChestItem>();
    /// <summary>
    /// Likewise, DungeonInstances exposes the DungeonPersistence entity.
    /// </summary>
    public DbSet<DungeonPersistence> DungeonInstances => Set<DungeonPersistence>();
    public DbSet<ClientAsset> ClientAssets => Set<ClientAsset>();
    
    // Crafting
    public DbSet<DungeonCharacterCraftingSkill> DungeonCharacterCraftingSkills => Set<DungeonCharacterCraftingSkill>();
    public DbSet<DungeonCraftingRecipe> DungeonCraftingRecipes => Set<DungeonCraftingRecipe>();
    public DbSet<DungeonCraftingRecipeIngredient> DungeonCraftingRecipeIngredients => Set<DungeonCraftingRecipeIngredient>();
    public DbSet<DungeonCharacterKnownRecipe> DungeonCharacterKnownRecipes => Set<DungeonCharacterKnownRecipe>();
    public DbSet<DungeonRecipeScroll> DungeonRecipeScrolls => Set<DungeonRecipeScroll>();
    public DbSet<DungeonCraftedItem> DungeonCraftedItems => Set<DungeonCraftedItem>();
    /// <summary>
    /// Link rows pair a character's item with a crafted item instance that holds its rolled stats.
    /// </summary>
    public DbSet<DungeonCharacterItemCraftedLink> DungeonCharacterItemCraftedLinks => Set<DungeonCharacterItemCraftedLink>();
    
    public DbSet<DamageResistanceType> DamageResistanceTypes => Set<DamageResistanceType>();
    
    protected override void OnModelCreating(ModelBuilder b)
    {
        // Scans the assembly for every IEntityTypeConfiguration implementation, such as
        // AccountConfig, SessionConfig and ZoneConfig, and applies each one, so a new
        // configuration class is picked up without registering it here.
        b.ApplyConfigurationsFromAssembly(typeof(GameDbContext).Assembly);
    }
}
