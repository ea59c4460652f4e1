using System;
using System.Collections.Generic;

namespace Server.Networking.Messages
{
    // --- Authentication ---
    // Register a new account.
    public sealed record AuthRegisterRequest(string Username, string Password, string Email);
    public sealed record AuthRegisterResponse(bool Ok, string? Error, string? Message);

    // Login with username OR email, and password.
    // The server must also return information about user's ban status.
    public sealed record AuthLoginRequest(string UsernameOrEmail, string Password);
    /// <summary>
    /// AccountId is a non-nullable ulong, so even a failed login carries a value here.
    /// BannedUntilUtc can be null, so clients must handle its absence.
    /// </summary>
    public sealed record AuthLoginResponse(
        bool Ok,
        string? Error,
        string? Token,
        ulong AccountId,
        DateTime? BannedUntilUtc
    );

    // Authorizes a Websocket connection with an existing token
    // This is to avoid logging in each time directly through websocket server
    public sealed record AuthWithTokenRequest(string Token);
    /// <summary>
    /// Returning AccountId lets the resumed connection be tied to its account without logging in
    /// again.
    /// </summary>
    public sealed record AuthWithTokenResponse(bool Ok, string Error, ulong AccountId);

    // --- Characters ---
    // A minimal character summary for the select screen.
    public sealed record CharSummary(ulong CharacterId, string Name, int Level);

    // List characters for the authenticated account.
    public sealed record CharListRequest();
    /// <summary>
    /// Characters is declared non-nullable, so an account without characters is sent as an empty
    /// array.
    /// </summary>
    public sealed record CharListResponse(bool Ok, string? Error, CharSummary[] Characters);
}
