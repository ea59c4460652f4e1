using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

namespace SystemRevivalServer.Migrations
{
    /// <summary>
    /// 던전 작성 시스템 테이블 생성 마이그레이션
    /// dungeon_templates, room_templates, tile_definitions, tilemap_sheets 테이블을 생성합니다.
    /// </summary>
    public partial class CreateDungeonAuthoringTables : Migration
    {
        /// <summary>
        /// Undoes this migration by dropping all four tables, which permanently deletes every row
        /// stored in them.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Tables run in this order; any table referenced by another's foreign key must be
            // dropped after it.
            migrationBuilder.DropTable("tile_definitions");
            migrationBuilder.DropTable("dungeon_templates");
            migrationBuilder.DropTable("room_templates");
            migrationBuilder.DropTable("tilemap_sheets");
        }
    }
}
