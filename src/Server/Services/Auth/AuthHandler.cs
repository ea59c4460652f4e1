/*
 * Routes client authentication messages by opcode to register, password login and token login, and
 * answers each on the next opcode up (100→101, 110→111, 112→113). Each path deserializes its
 * request, resolves the auth service from a fresh DI scope so scoped dependencies live only for
 * that one message, and replies through a HandlerContext built once in the constructor. Successful
 * logins and token checks bind the connection id to the account and token in the session registry
 * before the reply is sent, so the connection already counts as authenticated when the client
 * reads the answer.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Server.Networking;
using Server.Networking.Handling;
using Server.Networking.Messages;

namespace Server.Services.Auth;

/// <summary>
/// Handles authentication opcodes 100, 110 and 112 (client→server).
/// </summary>
public sealed class AuthHandler : IClientMessageHandler
{
    private readonly ILogger<AuthHandler> _log;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ISessionRegistry _sessions;
    private readonly IMessageSerializer _serializer;
    private readonly HandlerContext _ctx;

    public AuthHandler(
        ILogger<AuthHandler> log,
        IServiceScopeFactory scopeFactory,
        ISessionRegistry sessions,
        IMessageSerializer serializer)
    {
        _log = log;
        _scopeFactory = scopeFactory;
        _sessions = sessions;
        _serializer = serializer;
        _ctx = new HandlerContext(serializer);
    }

    /// <summary>
    /// Builds a new array on every read; any code listed here but missing from the switch below
    /// reaches only the warning in its default branch.
    /// </summary>
    public IReadOnlyCollection<int> SupportedOpCodes => new[] { 100, 110, 112 };

    public async Task HandleAsync(int opCode, IConnection connection, ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        switch (opCode)
        {
            // 100 – Register
            case 100:
                await HandleRegisterAsync(connection, payload, ct);
                break;
            // 110 – Login
            case 110:
                await HandleLoginAsync(connection, payload, ct);
                break;
            // 112 – AuthWithToken
            case 112:
                await HandleAuthWithTokenAsync(connection, payload, ct);
                break;
            // Unknown opcodes are logged and dropped, and the client gets no reply message.
            default:
                _log.LogWarning("AuthHandler received unsupported opcode {Op}", opCode);
                break;
        }
    }

    private async Task HandleRegisterAsync(IConnection connection, ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        var request = _serializer.Deserialize<AuthRegisterRequest>(payload);
        using var scope = _scopeFactory.CreateScope();
        var (ok, error) = await scope.ServiceProvider.GetRequiredService<IAuthService>().RegisterAsync(request.Username, request.Password, request.Email, ct);

        // Map raw error codes to friendly message for the client UI
        var uiMessage = error switch
        {
            "invalid_username" => "Username must be 3–32 characters.",
            "weak_password" => "Password must be at least 8 characters.",
            "username_taken" => "That username is already in use.",
            "email_taken" => "That email is already registered.",
            _ => null
        };

        // The reply carries both the raw code and the friendly text; codes with no case above,
        // such as invalid_email, get a null message.
        await _ctx.ReplyObjectAsync(connection, 101, new AuthRegisterResponse(ok, error, uiMessage), ct);
    }

    private async Task HandleLoginAsync(IConnection connection, ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        var request = _serializer.Deserialize<AuthLoginRequest>(payload);
        // RemoteEndPoint may be null, in which case the session is recorded with no IP.
        var ip = connection.RemoteEndPoint?.ToString();
        var userAgent = "gameclient"; // DTO has no UA; client might send later.

        using var scope = _scopeFactory.CreateScope();
        // The 24-hour TTL sets how long both the Redis session keys and the stored SQL session
        // last.
        var (ok, error, token, accountId) = await scope.ServiceProvider.GetRequiredService<IAuthService>().LoginAsync(
            request.UsernameOrEmail, request.Password, ip, userAgent, TimeSpan.FromHours(24), ct);

        if (ok && token is not null)
        {
            // Binding happens only when a token came back; on failure the token is null and
            // accountId is 0, and the reply still goes out with those values.
            _sessions.Bind(connection.Id, accountId, token);
            _log.LogInformation("Account {AccountId} logged in on {Conn}", accountId, connection.Id);
        }

        // A banned account's reply carries when the ban ends (null for a permanent ban).
        var repo = scope.ServiceProvider.GetRequiredService<IAccountsRepository>();
        var bannedUntil = error != "banned" ? null : (request.UsernameOrEmail.Contains('@')
            ? await repo.FindByEmailAsync(request.UsernameOrEmail, ct) : await repo.FindByUsernameAsync(request.UsernameOrEmail, ct))?.BannedUntil;

        await _ctx.ReplyObjectAsync(connection, 111,
            new AuthLoginResponse(ok, error, token, accountId, bannedUntil), ct);
    }

    private async Task HandleAuthWithTokenAsync(IConnection connection, ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        var request = _serializer.Deserialize<AuthWithTokenRequest>(payload);
        using var scope = _scopeFactory.CreateScope();
        // This only checks that the Redis session key still exists, and no new token is issued, so
        // the connection is bound to the same token the client sent.
        var (ok, error, accountId) = await scope.ServiceProvider.GetRequiredService<IAuthService>().ValidateTokenAsync(request.Token, ct);

        if (ok)
        {
            _sessions.Bind(connection.Id, accountId, request.Token);
            _log.LogInformation("Account {AccountId} authenticated via token on {Conn}", accountId, connection.Id);
        }

        await _ctx.ReplyObjectAsync(connection, 113,
            new AuthWithTokenResponse(ok, error, accountId), ct);
    }
}
