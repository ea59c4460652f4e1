namespace Server.Services.Auth;

/// <summary>
/// Each result is a tuple led by ok. Check it before reading token or accountId, because accountId
/// is a plain ulong with no null state.
/// </summary>
public interface IAuthService
{
    /// <summary>
    /// Registriert einen neuen Account. Liefert (ok, errorCode).
    /// </summary>
    Task<(bool Ok, string? Error)> RegisterAsync(
        string username,
        string password,
        string email,
        CancellationToken ct = default);

    /// <summary>
    /// Login per Username ODER Email + Passwort.
    /// Liefert (ok, error, token, accountId).
    /// </summary>
    Task<(bool Ok, string? Error, string? Token, ulong AccountId)> LoginAsync(
        string usernameOrEmail,
        string password,
        string ip,
        string userAgent,
        TimeSpan? ttl = null,
        CancellationToken ct = default);

    /// <summary>
    /// Validiert ein Bearer-Token und gibt die AccountId zurück.
    /// </summary>
    Task<(bool Ok, string? Error, ulong AccountId)> ValidateTokenAsync(
        string token,
        CancellationToken ct = default);
}
