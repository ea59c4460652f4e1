#nullable disable

namespace SystemRevivalServer.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(DataServer.Data.GameDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20251229022512_Dungeon Simulation changes")]
    public partial class DungeonSimulationchanges : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
