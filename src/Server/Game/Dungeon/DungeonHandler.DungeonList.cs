/*
 * Builds the dungeon browser reply for one player. Live dungeons held in memory that are active
 * and whose boss is still alive are sorted with open join windows first and then by newest
 * creation time. Uncleared dungeons are read from the database. Both lists are sent in one
 * message, together with the player's level and level bracket.
 */
using DataServer.Data;
using DataServer.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Server.Networking;
using Server.Networking.Handling;

namespace Server.Game.Dungeon;

public sealed partial class DungeonHandler : IClientMessageHandler
{
    private async Task HandleDungeonListRequest(IConnection connection, DungeonPlayerSession session, CancellationToken ct)
    {
        int playerLevel = session.Character.Level;
        // The bracket is only reported to the client and is not used to filter either list.
        var (bracketMin, bracketMax) = DungeonInstance.GetLevelBracket(playerLevel);

        // Live (in-memory) dungeons first.
        var liveDungeons = _dungeons.Values
            .Where(d => d.Simulation.Phase == DungeonPhase.Active && !d.BossKilled)
            .Select(d => new
            {
                id = d.Id.ToString(),
                tier = d.Tier,
                levelBracket = $"{d.LevelBracketMin}-{d.LevelBracketMax}",
                bracketMin = d.LevelBracketMin,
                bracketMax = d.LevelBracketMax,
                creatorName = d.CreatorName,
                creatorLevel = d.CreatorLevel,
                playerCount = d.Simulation.Players.Count,
                maxPlayers = 20,
                isJoinWindowOpen = d.IsJoinWindowOpen,
                createdAt = d.CreatedAt,
                secondsRemaining = d.IsJoinWindowOpen
                    ? (int)(d.JoinWindowEnd - DateTime.UtcNow).TotalSeconds
                    : 0,
            })
            .OrderByDescending(d => d.isJoinWindowOpen)
            .ThenByDescending(d => d.createdAt)
            .ToList();

        // Persisted (DB) dungeons that are not cleared.
        using var scope = _scopeFactory.CreateScope();
        // The scope, and so the context, is disposed when the method returns, because of the using
        // declaration above.
        var db = scope.ServiceProvider.GetRequiredService<GameDbContext>();
        // Persisted entries have a fixed player count of 0, a closed join window, an isPersisted
        // flag and no secondsRemaining field. Cancelling the token aborts the query with an
        // exception before anything is sent.
        var persisted = await db.Set<DungeonPersistence>()
            .Where(d => !d.IsCleared)
            .Select(d => new
            {
                id = d.Id.ToString(),
                tier = d.Tier,
                levelBracket = $"{d.LevelBracketMin}-{d.LevelBracketMax}",
                bracketMin = d.LevelBracketMin,
                bracketMax = d.LevelBracketMax,
                creatorName = d.CreatorName,
                creatorLevel = d.CreatorLevel,
                playerCount = 0,
                maxPlayers = 20,
                isJoinWindowOpen = false,
                isPersisted = true,
                createdAt = d.CreatedAt,
            })
            .ToListAsync(ct);

        // This is sent only after both lists are fully built, so a failed database read sends
        // nothing.
        await SendAsync(connection, 311, new
        {
            playerLevel,
            bracket = new { min = bracketMin, max = bracketMax },
            activeDungeons = liveDungeons,
            persistedDungeons = persisted,
        }, ct);
    }
}
