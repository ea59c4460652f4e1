using DataServer.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SystemRevivalServer.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(GameDbContext))]
    [Migration("20251226145940_Cleanup")]
    public partial class Cleanup : Migration
    {
    }
}
