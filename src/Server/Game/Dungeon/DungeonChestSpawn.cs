namespace Server.Game.Dungeon
{
    /// <summary>
    /// A chest spawn location in a dungeon.
    /// </summary>
    public class DungeonChestSpawn
    {
        public int Id { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public DungeonChestType ChestType { get; set; }
        /// <summary>
        /// This is the index into the layout's sorted room list.
        /// </summary>
        public int RoomIndex { get; set; }
        public bool IsOpened { get; set; } = false;
    }
}
