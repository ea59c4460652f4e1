using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DataServer.Data.Entities;

/// <summary>
/// A character belonging to an account.
/// Core stats only - derived stats calculated from these.
/// Can be created/viewed from Account page.
/// </summary>
[Table("dungeon_characters")]
public class DungeonCharacter
{
    [Key]
    public ulong Id { get; set; }

    [Required]
    public ulong AccountId { get; set; }

    /// <summary>Character name (unique per account)</summary>
    [Required, MaxLength(32)]
    public string Name { get; set; } = "";

    /// <summary>
    /// Both are set in UTC when the object is built.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime LastPlayedAt { get; set; } = DateTime.UtcNow;

    // === PROGRESSION ===
    public int Level { get; set; } = 1;
    public long Experience { get; set; } = 0;
    /// <summary>
    /// A new character starts with 5 points to spend and every core stat at 1.
    /// </summary>
    public int UnspentStatPoints { get; set; } = 5;

    // === CORE STATS ===
    // These are the base stats. Derived stats are calculated.
    public int Strength { get; set; } = 1;     // Physical damage, carry capacity
    public int Intelligence { get; set; } = 1; // Spell power, max mana
    public int Wisdom { get; set; } = 1;       // XP gain, resistance, mana regen
    public int Endurance { get; set; } = 1;    // Max HP, stamina
    public int Dexterity { get; set; } = 1;    // Speed, crit, accuracy

    // === CURRENT POOLS ===
    public int CurrentHealth { get; set; } = 50;
    /// <summary>
    /// With all stats at 1, MaxHealth is 60 and MaxMana is 28, so a new character starts at 50/60
    /// health and 20/28 mana.
    /// </summary>
    public int CurrentMana { get; set; } = 20;

    // === DERIVED STATS (calculated from core) ===
    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public int MaxHealth => 50 + (Endurance * 10);

    /// <summary>
    /// Scales with Wisdom at 8 mana per point: Wisdom 5 gives 20 + 40 = 60. These values are not
    /// stored; they are recomputed on each read, so raising a stat changes the max without touching
    /// CurrentHealth or CurrentMana.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public int MaxMana => 20 + (Wisdom * 8);

    /// <summary>
    /// Endurance 1 gives 55 and Endurance 10 gives 100.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public int MaxStamina => 50 + (Endurance * 5);

    /// <summary>
    /// Multiplier, not a percent: Wisdom 10 gives 1.2, meaning 20% extra.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public float XpBonus => 1.0f + (Wisdom * 0.02f); // 2% per Wisdom

    /// <summary>
    /// Dexterity 10 gives 120.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public float MoveSpeed => 100f + (Dexterity * 2f);

    /// <summary>
    /// Dexterity 10 gives 1.2.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public float AttackSpeed => 1.0f + (Dexterity * 0.02f);

    /// <summary>
    /// Endurance 10 gives 2.0.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public float RegenRate => 1.0f + (Endurance * 0.1f);

    // === RESISTANCES ===
    // JSON stored as string, deserialized to Dictionary
    [MaxLength(1024)]
    public string ResistancesJson { get; set; } = "{}";

    /// <summary>
    /// Each read builds a new dictionary from ResistancesJson. Editing the returned dictionary
    /// changes nothing until it is assigned back.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public Dictionary<string, float> Resistances
    {
        get
        {
            // Malformed JSON or a literal null yields an empty dictionary instead of an exception.
            try
            {
                return System.Text.Json.JsonSerializer
                    .Deserialize<Dictionary<string, float>>(ResistancesJson) ?? new Dictionary<string, float>();
            }
            catch
            {
                return new Dictionary<string, float>();
            }
        }
        set
        {
            // The serialized text has to fit the 1024-character column.
            ResistancesJson = System.Text.Json.JsonSerializer
                .Serialize(value);
        }
    }

    // === EQUIPPED SLOTS (item IDs from equipment) ===
    public ulong? EquippedWeapon { get; set; }
    /// <summary>
    /// Nullable IDs; null means the slot is empty.
    /// </summary>
    public ulong? EquippedOffhand { get; set; }
    public ulong? EquippedHead { get; set; }
    public ulong? EquippedChest { get; set; }
    public ulong? EquippedLegs { get; set; }
    public ulong? EquippedBoots { get; set; }
    public ulong? EquippedGloves { get; set; }
    public ulong? EquippedAccessory { get; set; }

    // === INVENTORY ===
    // Stored as separate rows in DungeonCharacterItem

    // === STASH (full collection - all items ever obtained) ===
    // Stored as separate rows in DungeonStashItem

    // === PROGRESSION ===
    public int TotalKills { get; set; } = 0;
    /// <summary>
    /// Lifetime counters. They are separate from the per-run counts on DungeonVisit.
    /// </summary>
    public int TotalDeaths { get; set; } = 0;
    public int PlayersKilled { get; set; } = 0;
    public int DungeonsCompleted { get; set; } = 0;
    public int BossesKilled { get; set; } = 0;

    // Virtual wallet (accessed via WalletService)
    public long Gold { get; set; } = 0;

    // Soft-delete flag — character is hidden server-side and shown greyed out in the UI
    public bool IsDeleted { get; set; } = false;

    // Navigation properties
    public virtual Account? Account { get; set; }
    /// <summary>
    /// Collections start empty so a new character can have items added without null checks.
    /// </summary>
    public virtual ICollection<DungeonCharacterItem> Inventory { get; set; } = new List<DungeonCharacterItem>();
    public virtual ICollection<DungeonStashItem> Stash { get; set; } = new List<DungeonStashItem>();
    public virtual ICollection<DungeonLearnedSpell> LearnedSpells { get; set; } = new List<DungeonLearnedSpell>();
    public virtual ICollection<DungeonCharacterCraftingSkill> CraftingSkills { get; set; } = new List<DungeonCharacterCraftingSkill>();
    public virtual ICollection<DungeonCharacterKnownRecipe> KnownRecipes { get; set; } = new List<DungeonCharacterKnownRecipe>();
}

/// <summary>
/// Calculated combat stats for a character (not stored in DB)
/// </summary>
public class DungeonCharacterCombatStats
{
    /// <summary>
    /// Never stored. Filled per request from the character and its equipment.
    /// </summary>
    public int Strength { get; set; }
    public int Intelligence { get; set; }
    public int Wisdom { get; set; }
    public int Endurance { get; set; }
    public int Dexterity { get; set; }

    public int MaxHealth { get; set; }
    public int MaxMana { get; set; }
    public int MaxStamina { get; set; }
    public int BonusHealth { get; set; }
    public int BonusMana { get; set; }
    public int Armor { get; set; }

    public float MoveSpeed { get; set; }
    public float AttackSpeed { get; set; }
    public float RegenRate { get; set; }

    public float PhysicalDamageMultiplier { get; set; }
    public float SpellDamageMultiplier { get; set; }
    public float XpBonus { get; set; }
}
