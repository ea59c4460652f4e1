/*
 * Holds database settings: a required connection string, plus the retry count and base backoff
 * delay that DatabaseManager reads.
 */
using System.ComponentModel.DataAnnotations;

namespace DataServer.Data;

public sealed class DatabaseOptions
{
    [Required]
    public string ConnectionString { get; set; } = string.Empty;

    public int CommandTimeoutSeconds { get; set; } = 30;

    public int MaxRetryCount { get; set; } = 3;

    public int RetryBaseDelayMs { get; set; } = 100;
}
