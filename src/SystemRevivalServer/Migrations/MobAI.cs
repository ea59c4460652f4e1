using DataServer.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SystemRevivalServer.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(GameDbContext))]
    [Migration("20251227160629_Mob AI")]
    public partial class MobAI : Migration
    {
    }
}
