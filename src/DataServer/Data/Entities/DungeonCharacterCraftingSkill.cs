using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DataServer.Data.Entities;

/// <summary>
/// Character's crafting skill progression - tracks level in each crafting discipline.
/// Higher skill levels improve recipe success rates and quality of crafted items.
/// </summary>
[Table("dungeon_character_crafting_skills")]
public class DungeonCharacterCraftingSkill
{
    [Key]
    public ulong Id { get; set; }

    /// <summary>
    /// This is a ulong to match character ids, as with CrafterId on crafted items.
    /// </summary>
    [Required]
    public ulong CharacterId { get; set; }
    
    [Required]
    public CraftingSkillType SkillType { get; set; }
    
    /// <summary>
    /// Current level (1-100). Higher levels unlock more recipes and better crafting results.
    /// </summary>
    public int Level { get; set; } = 1;
    
    /// <summary>
    /// Total experience earned in this skill. Level up at thresholds.
    /// </summary>
    public long Experience { get; set; } = 0;
    
    /// <summary>
    /// Total items crafted with this skill (for achievements/stats)
    /// </summary>
    public int TotalItemsCrafted { get; set; } = 0;
    
    // Navigation
    public virtual DungeonCharacter Character { get; set; } = null!;
    
    /// <summary>
    /// Calculate XP required for next level (scales with level)
    /// </summary>
    [NotMapped]
    public long ExperienceForNextLevel => GetXpForLevel(Level + 1);
    
    /// <summary>
    /// Get progress percentage to next level (0.0 - 1.0)
    /// </summary>
    [NotMapped]
    public float ProgressToNextLevel => Level >= 100 
        ? 1f 
        : (float)Experience / ExperienceForNextLevel;
    
    /// <summary>
    /// XP formula: 100 * Level^2.2 (0 for level 1 and below)
    /// </summary>
    public static long GetXpForLevel(int level)
    {
        // Level 1 and below need no XP, so a new skill starts at 0.
        if (level <= 1) return 0;
        // The result is truncated toward zero: level 2 needs 459 and level 10 needs 15848.
        // ProgressToNextLevel divides stored Experience by the value for Level + 1, so 230 at
        // level 1 gives about 0.5.
        return (long)(100 * Math.Pow(level, 2.2));
    }
    
    /// <summary>
    /// Max number of stat rolls on an item at this level.
    /// Level 1-19: 1 roll
    /// Level 20-39: 2 rolls
    /// Level 40-59: 3 rolls
    /// Level 60-79: 4 rolls
    /// Level 80-99: 5 rolls
    /// Level 100: 6 rolls
    /// </summary>
    [NotMapped]
    public int StatRollCount => Math.Min(6, 1 + (Level / 20));
    
    /// <summary>
    /// Minimum stat roll at this level: Level / 10 (rounded down) + 1
    /// </summary>
    [NotMapped]
    public int MinStatRoll => 1 + (Level / 10);
    
    /// <summary>
    /// Maximum stat roll at this level: Level / 5 (rounded down) + 5
    /// </summary>
    [NotMapped]
    public int MaxStatRoll => 5 + (Level / 5);
    
    /// <summary>
    /// Calculate crafting XP awarded based on item tier and crafting skill level.
    /// Higher tier items give more XP; XP drops the further the crafter's level is from the tier's level.
    /// </summary>
    public static int GetCraftingXp(int itemTier, int craftingLevel)
    {
        // Base XP from tier: Tier 1 = 25, Tier 5 = 125
        int baseXp = itemTier * 25;
        
        // Each level of difference between the crafter's level and tier * 10
        // reduces XP by 5%, down to a minimum of 10%
        int levelDifference = Math.Abs(itemTier * 10 - craftingLevel);
        // For tier 3 at level 22 the difference is 8 and the factor 0.6, so a base of 75 gives 45.
        // The 10% floor holds from a difference of 18 upward.
        float gradientReduction = Math.Max(0.1f, 1f - (levelDifference * 0.05f));
        
        // The cast truncates, so tier 1 at level 3 gives 25 × 0.65 = 16.25, which becomes 16. Tier
        // 0 always gives 0.
        return (int)(baseXp * gradientReduction);
    }
}
