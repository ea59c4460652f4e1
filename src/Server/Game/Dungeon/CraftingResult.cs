using System.Collections.Generic;
using DataServer.Data.Entities;

namespace Server.Game.Dungeon
{
    /// <summary>
    /// Result of a crafting attempt.
    /// </summary>
    public class CraftingResult
    {
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }

        public DungeonItemDefinition? OutputItem { get; set; }
        public DungeonCraftedItem? CraftedItem { get; set; }

        public int XpGained { get; set; }
        public int NewSkillLevel { get; set; }
        public bool LeveledUp { get; set; }

        public int SlotIndex { get; set; }
        public bool GotBonusOutput { get; set; }
        public int OutputQuantity { get; set; }

        /// <summary>True if added to existing stack, false if new inventory entry</summary>
        public bool AddedToStack { get; set; }

        /// <summary>
        /// This starts as an empty list, so callers can append roll entries without a null check.
        /// </summary>
        public List<(string Stat, int Value)> RollResults { get; set; } = new();
    }
}
