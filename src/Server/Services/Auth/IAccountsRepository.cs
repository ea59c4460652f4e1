/*
 * Declares asynchronous account lookups by username or email, each returning a nullable Account,
 * plus adding accounts and sessions; every call accepts an optional cancellation token.
 */
using DataServer.Data;
using Microsoft.EntityFrameworkCore;

namespace Server.Services.Auth;

public interface IAccountsRepository
{
    Task<Account?> FindByUsernameAsync(string username, CancellationToken ct = default);
    Task<Account?> FindByEmailAsync(string email, CancellationToken ct = default);
    Task<Account>  AddAsync(Account account, CancellationToken ct = default);
    Task           AddSessionAsync(Session s, CancellationToken ct = default);
}
