/*
 * Applying this migration permanently removes four tables, and all their rows, from the database
 * schema that Entity Framework Core manages.
 */
using DataServer.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SystemRevivalServer.Migrations
{
    /// <inheritdoc />
    public partial class Cleanupunusedcode : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Order matters if these tables reference one another, because a table must be dropped
            // before any table its foreign keys point to.
            migrationBuilder.DropTable(
                name: "equipment");

            migrationBuilder.DropTable(
                name: "inventories");

            migrationBuilder.DropTable(
                name: "characters");

            migrationBuilder.DropTable(
                name: "item_templates");
        }
    }
}
