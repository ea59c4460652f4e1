/*
 * Reports database health by opening a new connection with the configured connection string and
 * running SELECT 1. Any exception during the open or the query becomes an Unhealthy result that
 * carries the exception, rather than propagating to the caller.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Options;
using MySqlConnector;

namespace DataServer.Data;

public sealed class DatabaseHealthCheck : IHealthCheck
{
    private readonly DatabaseOptions _options;

    public DatabaseHealthCheck(IOptions<DatabaseOptions> options)
    {
        _options = options.Value;
    }

    public async Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken cancellationToken = default)
    {
        try
        {
            await using var conn = new MySqlConnection(_options.ConnectionString);
            await conn.OpenAsync(cancellationToken);

            await using var cmd = new MySqlCommand("SELECT 1;", conn);
            var scalar = await cmd.ExecuteScalarAsync(cancellationToken);
            // Null means the query returned no value. A SQL NULL would arrive as DBNull, which is
            // not null, so it still counts as healthy.
            return scalar is not null
                ? HealthCheckResult.Healthy()
                : HealthCheckResult.Unhealthy("SELECT 1 returned null");
        }
        catch (Exception ex)
        {
            return new HealthCheckResult(HealthStatus.Unhealthy, "DB connection failed", ex);
        }
    }
}
