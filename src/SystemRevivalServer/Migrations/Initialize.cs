/*
 * Reverses the initial schema migration by dropping twenty-one tables with one DropTable operation
 * each. The operations run in the order written, so each table named must still exist when its
 * turn comes. Entity Framework Core calls Down when this migration is reverted.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SystemRevivalServer.Migrations
{
    /// <inheritdoc />
    public partial class Initialize : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The first drops are tables whose names mark them as entries or links of other
            // tables. If they hold foreign keys to tables dropped later, dropping them first lets
            // those later drops succeed.
            migrationBuilder.DropTable(
                name: "dungeon_character_items");

            migrationBuilder.DropTable(
                name: "dungeon_learned_spells");

            migrationBuilder.DropTable(
                name: "dungeon_loot_table_entries");

            migrationBuilder.DropTable(
                name: "dungeon_mob_loot_tables");

            migrationBuilder.DropTable(
                name: "dungeon_stash_items");

            migrationBuilder.DropTable(
                name: "equipment");

            migrationBuilder.DropTable(
                name: "game_recipes");

            migrationBuilder.DropTable(
                name: "inventories");

            migrationBuilder.DropTable(
                name: "match_history");

            migrationBuilder.DropTable(
                name: "player_stats");

            migrationBuilder.DropTable(
                name: "sessions");

            // From here on, moving a table above one that still references it would make the
            // database reject the drop.
            migrationBuilder.DropTable(
                name: "dungeon_spell_definitions");

            migrationBuilder.DropTable(
                name: "dungeon_loot_tables");

            migrationBuilder.DropTable(
                name: "dungeon_mob_definitions");

            migrationBuilder.DropTable(
                name: "dungeon_characters");

            migrationBuilder.DropTable(
                name: "dungeon_item_definitions");

            migrationBuilder.DropTable(
                name: "game_items");

            migrationBuilder.DropTable(
                name: "characters");

            migrationBuilder.DropTable(
                name: "item_templates");

            migrationBuilder.DropTable(
                name: "accounts");

            // After zones goes, none of the twenty-one tables named here remain.
            migrationBuilder.DropTable(
                name: "zones");
        }
    }
}
