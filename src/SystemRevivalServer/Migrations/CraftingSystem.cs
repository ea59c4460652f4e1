/*
 * Rolls back the crafting schema by dropping seven dungeon crafting tables in Down; Entity
 * Framework Core runs Down when this migration is reverted.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SystemRevivalServer.Migrations
{
    /// <inheritdoc />
    public partial class CraftingSystem : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Character, ingredient and scroll tables are dropped before the crafted-item and
            // recipe tables; keep that order if any of them hold foreign keys to those last two.
            migrationBuilder.DropTable(
                name: "dungeon_character_crafting_skills");

            migrationBuilder.DropTable(
                name: "dungeon_character_item_crafted_link");

            migrationBuilder.DropTable(
                name: "dungeon_character_known_recipes");

            migrationBuilder.DropTable(
                name: "dungeon_crafting_recipe_ingredients");

            migrationBuilder.DropTable(
                name: "dungeon_recipe_scrolls");

            migrationBuilder.DropTable(
                name: "dungeon_crafted_items");

            migrationBuilder.DropTable(
                name: "dungeon_crafting_recipes");
        }
    }
}
