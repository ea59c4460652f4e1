/*
 * Serves an admin page that shows player and dungeon counts read from Redis keys, and sends
 * server-wide messages or commands as JSON over Redis publish channels. A GET only loads the
 * counts. Each POST handler publishes one payload, records the outcome in TempData and redirects
 * back, so the result text is still there for the following GET. Broadcasts go to
 * "server:broadcast" and commands to "server:command", each stamped with the current Unix time in
 * seconds. Publish errors are caught and shown to the admin instead of being thrown.
 */
using Microsoft.AspNetCore.Mvc;
using StackExchange.Redis;
using System.Text.Json;

namespace Server.Services.Admin.Pages.Broadcast;

public class IndexModel : AdminPageModel
{
    private readonly Redis.IRedisManager _redis;
    private readonly ILogger<IndexModel> _logger;

    public IndexModel(Redis.IRedisManager redis, ILogger<IndexModel> logger)
    {
        _redis = redis;
        _logger = logger;
    }

    public int ConnectedPlayers { get; set; }
    public int ActiveDungeons { get; set; }

    /// <summary>
    /// Kept in TempData so the outcome set by a POST handler can still be read after the redirect
    /// to the GET page.
    /// </summary>
    [TempData]
    public string? Message { get; set; }

    [TempData]
    public bool IsError { get; set; }

    public async Task OnGetAsync()
    {
        await LoadStats();
    }

    /// <summary>
    /// Each count is set only when its key exists and parses as an int, and otherwise stays at 0. A
    /// Redis error is only logged as a warning, so the page still renders.
    /// </summary>
    private async Task LoadStats()
    {
        try
        {
            var playerCount = await _redis.Db.StringGetAsync("stats:players");
            if (playerCount.HasValue && int.TryParse((string?)playerCount, out int count))
                ConnectedPlayers = count;

            var dungeonCount = await _redis.Db.StringGetAsync("stats:dungeons");
            if (dungeonCount.HasValue && int.TryParse((string?)dungeonCount, out int dCount))
                ActiveDungeons = dCount;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load server stats from Redis");
        }
    }

    public async Task<IActionResult> OnPostQuickMessageAsync(string type, string message)
    {
        // Quick messages always use a 10-second duration.
        return await SendBroadcast(type, message, 10);
    }

    public async Task<IActionResult> OnPostCustomMessageAsync(string type, string message, int duration = 10)
    {
        // Null or whitespace-only text is rejected before anything is published.
        if (string.IsNullOrWhiteSpace(message))
        {
            Message = "Message cannot be empty.";
            IsError = true;
            return RedirectToPage();
        }
        return await SendBroadcast(type, message, duration);
    }

    private async Task<IActionResult> SendBroadcast(string type, string message, int duration)
    {
        try
        {
            // For example, type "info", message "Hi" and duration 10 serialise to
            // {"type":"info","message":"Hi","duration":10,"timestamp":…}, with the current Unix
            // seconds in place of the dots.
            var payload = JsonSerializer.Serialize(new
            {
                type,
                message,
                duration,
                timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            });

            await _redis.Bus.PublishAsync("server:broadcast", payload);
            _logger.LogInformation("Broadcast sent: {Type} - {Message}", type, message);
            Message = "Broadcast sent to all connected players.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send broadcast");
            Message = "Failed to send broadcast: " + ex.Message;
            IsError = true;
        }

        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostRefreshAssetsAsync()
    {
        try
        {
            // Commands share one channel and differ only in the command field.
            var payload = JsonSerializer.Serialize(new
            {
                command = "refresh_assets",
                timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            });

            await _redis.Bus.PublishAsync("server:command", payload);
            Message = "Asset refresh command sent.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send asset refresh command");
            Message = "Failed: " + ex.Message;
            IsError = true;
        }

        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostForceReconnectAsync()
    {
        try
        {
            // Has the same payload shape as the asset refresh, with a different command name.
            var payload = JsonSerializer.Serialize(new
            {
                command = "force_reconnect",
                timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            });

            await _redis.Bus.PublishAsync("server:command", payload);
            Message = "Force reconnect command sent. All clients will reconnect.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send force reconnect command");
            Message = "Failed: " + ex.Message;
            IsError = true;
        }

        return RedirectToPage();
    }
}
