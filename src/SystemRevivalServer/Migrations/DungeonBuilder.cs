/*
 * Rolls back an Entity Framework Core migration by dropping four tables from the database schema.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SystemRevivalServer.Migrations;

/// <inheritdoc />
public partial class DungeonBuilder : Migration
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The drops run in the order listed, and each one deletes the table's stored rows along
        // with it.
        migrationBuilder.DropTable("builder_room_templates");
        migrationBuilder.DropTable("dungeon_palettes");
        migrationBuilder.DropTable("object_templates");
        migrationBuilder.DropTable("tile_templates");
    }
}
