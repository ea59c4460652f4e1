/*
 * Runs caller-supplied database work against MySQL, opening a fresh connection for each attempt
 * and disposing it when that attempt ends. The ExecuteAsync overloads pass the open connection
 * straight to the delegate. The WithTransactionAsync overloads also begin a transaction, commit it
 * on success, and on failure roll it back and dispose it before rethrowing. All four overloads go
 * through RetryAsync, which reruns the whole attempt, new connection included, after exceptions
 * that IsTransient accepts, waiting with exponential backoff. Calls share no state beyond the
 * options and the logger.
 */
using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MySqlConnector;

namespace DataServer.Data;

public sealed class DatabaseManager : IDatabaseManager, IAsyncDisposable
{
    private readonly DatabaseOptions _options;
    private readonly ILogger<DatabaseManager> _logger;

    public DatabaseManager(IOptions<DatabaseOptions> options, ILogger<DatabaseManager> logger)
    {
        // The options value is read once here, so every later retry and connection uses this same
        // snapshot.
        _options = options.Value;
        _logger = logger;
    }

    public async Task<T> ExecuteAsync<T>(Func<IDbConnection, Task<T>> operation, CancellationToken cancellationToken = default)
    {
        return await RetryAsync(async ct =>
        {
            await using var connection = await OpenNewConnectionAsync(ct);
            return await operation(connection);
        }, cancellationToken);
    }

    public async Task ExecuteAsync(Func<IDbConnection, Task> operation, CancellationToken cancellationToken = default)
    {
        // RetryAsync needs a result type, so the void overload returns a throwaway true.
        await RetryAsync<bool>(async ct =>
        {
            await using var connection = await OpenNewConnectionAsync(ct);
            await operation(connection);
            return true;
        }, cancellationToken);
    }

    public async Task<T> WithTransactionAsync<T>(Func<IDbConnection, IDbTransaction, Task<T>> operation, IsolationLevel isolationLevel = IsolationLevel.ReadCommitted, CancellationToken cancellationToken = default)
    {
        return await RetryAsync(async ct =>
        {
            await using var connection = await OpenNewConnectionAsync(ct);
            // The transaction belongs to this attempt's connection, so a retry starts both over
            // together.
            var tx = await connection.BeginTransactionAsync(isolationLevel, ct);
            try
            {
                var result = await operation(connection, tx);
                await tx.CommitAsync(ct);

                // The transaction is disposed before the await using disposes its connection at
                // the end of the lambda.
                await DisposeTransactionAsync(tx);
                return result;
            }
            catch
            {
                // Rollback errors are swallowed inside SafeRollbackAsync, so the rethrow below
                // keeps the operation's own exception, and RetryAsync can still treat it as
                // transient.
                await SafeRollbackAsync(tx, ct);
                await DisposeTransactionAsync(tx);
                throw;
            }
        }, cancellationToken);
    }

    public async Task WithTransactionAsync(Func<IDbConnection, IDbTransaction, Task> operation, IsolationLevel isolationLevel = IsolationLevel.ReadCommitted, CancellationToken cancellationToken = default)
    {
        await RetryAsync<bool>(async ct =>
        {
            await using var connection = await OpenNewConnectionAsync(ct);
            var tx = await connection.BeginTransactionAsync(isolationLevel, ct);
            try
            {
                await operation(connection, tx);
                await tx.CommitAsync(ct);

                await DisposeTransactionAsync(tx);
                return true;
            }
            catch
            {
                await SafeRollbackAsync(tx, ct);
                await DisposeTransactionAsync(tx);
                throw;
            }
        }, cancellationToken);
    }

    private async Task<MySqlConnection> OpenNewConnectionAsync(CancellationToken cancellationToken)
    {
        // An empty or whitespace connection string fails here, before any connection object is
        // created.
        if (string.IsNullOrWhiteSpace(_options.ConnectionString))
        {
            throw new InvalidOperationException("Database connection string is not configured.");
        }

        var connection = new MySqlConnection(_options.ConnectionString);
        await connection.OpenAsync(cancellationToken);
        return connection;
    }

    private static async Task SafeRollbackAsync(IDbTransaction transaction, CancellationToken cancellationToken)
    {
        try
        {
            // MySqlTransaction is rolled back asynchronously with the token; any other
            // IDbTransaction falls back to the synchronous Rollback.
            if (transaction is MySqlTransaction mySqlTx)
            {
                await mySqlTx.RollbackAsync(cancellationToken);
            }
            else
            {
                transaction.Rollback();
            }
        }
        catch
        {
            // Ignore rollback failures to preserve original exception.
        }
    }

    private static async Task DisposeTransactionAsync(IDbTransaction transaction)
    {
        // Async disposal is preferred when available, and the early return keeps the transaction
        // from being disposed twice.
        if (transaction is IAsyncDisposable asyncDisposableTx)
        {
            await asyncDisposableTx.DisposeAsync();
            return;
        }

        transaction.Dispose();
    }

    private async Task<T> RetryAsync<T>(Func<CancellationToken, Task<T>> operation, CancellationToken cancellationToken)
    {
        // MaxRetryCount is the number of extra tries: the default 3 gives 4 attempts, and a
        // negative value still allows 1. The base delay never drops below 10 ms.
        var maxAttempts = Math.Max(1, _options.MaxRetryCount + 1);
        var baseDelayMs = Math.Max(10, _options.RetryBaseDelayMs);

        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            try
            {
                // Cancellation is checked before every attempt, and OperationCanceledException is
                // not transient, so it escapes at once.
                cancellationToken.ThrowIfCancellationRequested();
                return await operation(cancellationToken);
            }
            catch (Exception ex) when (IsTransient(ex) && attempt < maxAttempts)
            {
                // With base 100 ms, the waits after attempts 1, 2 and 3 are 100, 200 and 400 ms,
                // plus 0 to 49 ms of jitter.
                var backoff = TimeSpan.FromMilliseconds(baseDelayMs * Math.Pow(2, attempt - 1));
                var jitter = TimeSpan.FromMilliseconds(Random.Shared.Next(0, 50));
                var delay = backoff + jitter;

                _logger.LogWarning(ex, "DB transient error, attempt {Attempt}/{Max}. Retrying in {Delay} ms", attempt, maxAttempts, (int)delay.TotalMilliseconds);
                try
                {
                    // The wait honours the token, so cancellation during backoff ends the retries.
                    await Task.Delay(delay, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
            }
        }

        // Every path through the loop either returns or throws, so this line is reached only if
        // the loop runs out without doing either.
        throw new InvalidOperationException("Retry loop exited unexpectedly.");
    }

    private static bool IsTransient(Exception ex)
    {
        // These three exception types are treated as worth retrying; anything else fails on the
        // first attempt.
        return ex is MySqlException or TimeoutException or InvalidOperationException;
    }

    /// <summary>
    /// Connections live only for a single attempt, so nothing is held open that would need
    /// disposing here.
    /// </summary>
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
