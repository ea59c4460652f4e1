/*
 * Builds a GameDbContext for Entity Framework Core design-time tools. It first asks
 * ConnectionStringFactory for a connection string built from the environment. If that throws, it
 * reads appsettings.json, user secrets and environment variables, and tries the PrimaryMySql
 * connection string, then Database:ConnectionString, then a built-in local default. The chosen
 * string configures the MySQL provider.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.Extensions.Configuration;

namespace DataServer.Data;

public sealed class DesignTimeDbContextFactory : IDesignTimeDbContextFactory<GameDbContext>
{
    public GameDbContext CreateDbContext(string[] args)
    {
        string? connectionString;
        try
        {
            connectionString = ConnectionStringFactory.BuildMySqlFromEnv();
        }
        catch
        {
            var config = new ConfigurationBuilder()
                .AddJsonFile("appsettings.json", optional: true)
                .AddUserSecrets<DesignTimeDbContextFactory>(optional: true)
                .AddEnvironmentVariables()
                .Build();

            connectionString = config.GetConnectionString("PrimaryMySql")
                ?? config["Database:ConnectionString"]
                ?? "Server=localhost;Port=3306;Database=systemrevival;User Id=root;Password=pass;";
        }

        var options = new DbContextOptionsBuilder<GameDbContext>()
            .UseMySql(connectionString, ServerVersion.AutoDetect(connectionString))
            .Options;

        return new GameDbContext(options);
    }
}
