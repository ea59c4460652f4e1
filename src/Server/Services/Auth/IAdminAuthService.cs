using DataServer.Data;

namespace Server.Services.Auth;

/// <summary>
/// Validates an admin-facing bearer token and resolves it to an
/// <c>Account</c>. Optionally also asserts the required <c>AccountRole</c>.
/// </summary>
public interface IAdminAuthService
{
    /// <summary>
    /// Look up a token and check it against <paramref name="requiredRole"/>.
    /// </summary>
    Task<AdminAuthResult> ValidateAsync(string token, AccountRole requiredRole = AccountRole.Admin);
}
