using DataServer.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SystemRevivalServer.Migrations
{
    /// <inheritdoc />
    public partial class Cleanup : Migration
    {
    }
}
