/*
 * Registers bound database options, a singleton database manager and a MySQL health check in one
 * call.
 */
using DataServer.Data;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace DataServer;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Options are validated when the host starts, so a blank Database:ConnectionString stops
    /// startup instead of failing on first use. The health check carries the "ready" tag, so it can
    /// be selected by filtering on that tag.
    /// </summary>
    public static IServiceCollection AddDatabaseManager(this IServiceCollection services, IConfiguration configuration)
    {
        // Bind DatabaseOptions from config with validation
        services.AddOptions<DatabaseOptions>()
            .Bind(configuration.GetSection("Database"))
            .ValidateDataAnnotations()
            .Validate(o => !string.IsNullOrWhiteSpace(o.ConnectionString), "Database:ConnectionString is required")
            .ValidateOnStart();

        // Database manager
        services.AddSingleton<IDatabaseManager, DatabaseManager>();

        // Health check
        services.AddHealthChecks()
            .AddCheck<DatabaseHealthCheck>(name: "mysql", failureStatus: HealthStatus.Unhealthy, tags: new[] { "ready" });

        return services;
    }
}
