using DataServer.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Pomelo.EntityFrameworkCore.MySql.Infrastructure;

#nullable disable

namespace SystemRevivalServer.Migrations
{
    [DbContext(typeof(GameDbContext))]
    [Migration("20251226172112_Cleanup unused code")]
    public partial class Cleanupunusedcode : Migration
    {
    }
}
