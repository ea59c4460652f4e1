/*
 * Entity Framework Core migration for GameDbContext whose Up step deletes four game tables
 * outright, together with every row they hold.
 */
using DataServer.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Pomelo.EntityFrameworkCore.MySql.Infrastructure;

#nullable disable

namespace SystemRevivalServer.Migrations
{
    [DbContext(typeof(GameDbContext))]
    [Migration("20251226145940_Cleanup")]
    public partial class Cleanup : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each DropTable removes the whole table and its data; nothing here copies the rows
            // anywhere first.
            migrationBuilder.DropTable(
                name: "game_recipes");

            migrationBuilder.DropTable(
                name: "match_history");

            migrationBuilder.DropTable(
                name: "player_stats");

            migrationBuilder.DropTable(
                name: "game_items");
        }
    }
}
