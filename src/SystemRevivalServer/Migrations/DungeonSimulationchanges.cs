/*
 * Reverts a schema change through the EF Core migration builder by removing the dungeon objects
 * table and four columns from tile definitions: animation frames per second, animation frame
 * count, biome and the animated flag.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SystemRevivalServer.Migrations
{
    /// <inheritdoc />
    public partial class DungeonSimulationchanges : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table discards any rows stored in it, and each column drop below
            // likewise loses its stored values.
            migrationBuilder.DropTable(
                name: "dungeon_objects");

            migrationBuilder.DropColumn(
                name: "AnimationFps",
                table: "tile_definitions");

            migrationBuilder.DropColumn(
                name: "AnimationFrameCount",
                table: "tile_definitions");

            migrationBuilder.DropColumn(
                name: "Biome",
                table: "tile_definitions");

            migrationBuilder.DropColumn(
                name: "IsAnimated",
                table: "tile_definitions");
        }
    }
}
