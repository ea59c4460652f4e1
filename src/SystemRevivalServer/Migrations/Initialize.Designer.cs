using Microsoft.EntityFrameworkCore.Migrations;
using Pomelo.EntityFrameworkCore.MySql.Infrastructure;

#nullable disable

namespace SystemRevivalServer.Migrations
{
    /// <inheritdoc />
    public partial class Initialize : Migration
    {
    }
}
