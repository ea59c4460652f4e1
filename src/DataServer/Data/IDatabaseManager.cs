/*
 * Contract for running database work asynchronously through a raw ADO.NET connection. The generic
 * forms return the operation's result, and the others only await it. The WithTransactionAsync
 * forms also pass a transaction, opened at ReadCommitted unless another level is given.
 */
using System.Data;

namespace DataServer.Data;

/// <summary>
/// Runs raw ADO.NET work against MySQL with retries; DatabaseManager implements it.
/// </summary>
public interface IDatabaseManager
{
    Task<T> ExecuteAsync<T>(Func<IDbConnection, Task<T>> operation, CancellationToken cancellationToken = default);
    Task ExecuteAsync(Func<IDbConnection, Task> operation, CancellationToken cancellationToken = default);
    Task<T> WithTransactionAsync<T>(Func<IDbConnection, IDbTransaction, Task<T>> operation, IsolationLevel isolationLevel = IsolationLevel.ReadCommitted, CancellationToken cancellationToken = default);
    Task WithTransactionAsync(Func<IDbConnection, IDbTransaction, Task> operation, IsolationLevel isolationLevel = IsolationLevel.ReadCommitted, CancellationToken cancellationToken = default);
}
