/*
 * Describes a tile sprite sheet: per-tile and whole-sheet sizes, its grid of columns and rows, its
 * id and where it is served from.
 */
namespace Server.Game.Dungeon
{
    /// <summary>
    /// TileMap 스프라이트 시트 정보
    /// </summary>
    public class TileMapSheetInfo
    {
        public int Id { get; set; }
        public int TileWidth { get; set; }
        public int TileHeight { get; set; }
        public int SheetWidth { get; set; }
        public int SheetHeight { get; set; }
        public int Columns { get; set; }
        public int Rows { get; set; }
        public string CdnPath { get; set; } = "";
    }
}
