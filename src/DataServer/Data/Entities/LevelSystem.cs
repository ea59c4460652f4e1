namespace DataServer.Data.Entities;

/// <summary>
/// Shared level and XP calculation (used by dungeon characters).
/// Uses the same formula as the Farm Survival mod for consistency.
/// </summary>
public static class LevelSystem
{
    /// <summary>
    /// Calculate XP needed for a specific level (from level-1 to level).
    /// Uses exponential scaling similar to Farm Survival mod.
    /// </summary>
    public static long GetXpForLevel(int level)
    {
        // Similar to Farm Survival: baseXP * multiplier^(level-1)
        // Level 1: 100, Level 2: 115, Level 3: 132... roughly 15% increase per level
        return (long)(100 * Math.Pow(1.15, level - 1));
    }

    /// <summary>
    /// Calculate total XP required to reach a level (sum of all previous levels).
    /// </summary>
    public static long GetTotalXpForLevel(int level)
    {
        // Sums the costs of levels 1 through level-1. Level 1 or below gives 0, and level 2 gives
        // 100.
        long total = 0;
        for (int i = 1; i < level; i++)
        {
            total += GetXpForLevel(i);
        }
        return total;
    }

    /// <summary>
    /// Get the level for a given total XP amount.
    /// </summary>
    public static int GetLevelForXp(long totalXp)
    {
        int level = 1;
        long cumulativeXp = 0;

        // Reaching a threshold exactly counts as reaching the level: 99 XP is level 1 and 100 XP
        // is level 2. Negative XP skips the loop and stays at level 1.
        while (cumulativeXp <= totalXp)
        {
            // Add the XP cost of the current level
            long xpToNextLevel = GetXpForLevel(level);
            cumulativeXp += xpToNextLevel;

            if (cumulativeXp <= totalXp)
            {
                level++;
            }
        }

        return level;
    }
}
