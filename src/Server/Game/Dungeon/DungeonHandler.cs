/*
 * Routes client messages for the dungeon game and keeps the per-pod state they work on.
 * HandleAsync loads the mob caches, the loot service and the Redis subscriptions on first use. It
 * answers asset manifest requests without login and turns away connections the session registry
 * does not know. It then finds or creates a character session for the connection and dispatches on
 * the opcode. Sessions and dungeons live in concurrent dictionaries keyed by connection id and
 * dungeon id. Redis carries messages from other pods and holds the shared player and dungeon
 * counters and records.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Numerics;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DataServer.Data;
using DataServer.Data.Entities;
using DataServer.Data.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Server.Networking;
using Server.Networking.Handling;
using Server.Networking.Messages;
using Server.Services;
using Server.Services.Auth;
using Server.Redis;
using StackExchange.Redis;

namespace Server.Game.Dungeon
{
    public sealed partial class DungeonHandler : IClientMessageHandler
    {
        private readonly ILogger<DungeonHandler> _log;
        private readonly ISessionRegistry _sessions;
        private readonly IMessageSerializer _ser;
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly IServerBroadcastService _broadcastService;
        private readonly IRedisManager _redis;
        /// <summary>
        /// Names this process in the player and dungeon records written to Redis, so other pods can
        /// tell where a player or dungeon lives.
        /// </summary>
        private readonly string _podId;

        /// <summary>
        /// Keyed by connection id, not account id, so a second connection for the same account gets
        /// its own session object.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, DungeonPlayerSession> _playerSessions = new();
        private readonly ConcurrentDictionary<Guid, DungeonInstance> _dungeons = new();
        /// <summary>
        /// These caches are replaced by new dictionaries in RefreshMobCacheAsync rather than
        /// changed in place, so code holding the old reference keeps a complete snapshot.
        /// </summary>
        private Dictionary<int, DungeonMobDefinition> _mobDefinitions = new();
        private Dictionary<int, string> _mobSpriteConfigs = new();
        private Dictionary<int, MobAbilityDefinition> _mobAbilityDefinitions = new();
        private const int STASH_SLOTS = 50;
        /// <summary>
        /// Set only after every initialization step has finished; an exception part way leaves it
        /// false, so the next HandleAsync call runs initialization again.
        /// </summary>
        private bool _initialized = false;
        private long _currentTick = 0;
        /// <summary>
        /// The field holds the only reference to the timer; a System.Threading.Timer with no live
        /// reference can be garbage collected and stop firing.
        /// </summary>
        private Timer? _tickTimer;
        private LootService? _lootService = null;
        private CraftingHandler? _craftingHandler = null;

        public DungeonHandler(ILogger<DungeonHandler> log, ISessionRegistry sessions, IMessageSerializer ser, IServiceScopeFactory scopeFactory, LootService lootService, CraftingHandler craftingHandler, IServerBroadcastService broadcastService, IRedisManager redis)
        {
            _log = log;
            _sessions = sessions;
            _ser = ser;
            _scopeFactory = scopeFactory;
            _lootService = lootService;
            _craftingHandler = craftingHandler;
            _broadcastService = broadcastService;
            _redis = redis;
            // Falls back from HOSTNAME to POD_NAME and then to "local-" plus the first eight hex
            // characters of a new GUID, such as "local-3f2a9c1b". In that last case the id changes
            // on every start.
            _podId = Environment.GetEnvironmentVariable("HOSTNAME") ?? Environment.GetEnvironmentVariable("POD_NAME") ?? $"local-{Guid.NewGuid().ToString().Substring(0, 8)}";
        }

        /// <summary>
        /// A new array is built on every read; it mixes DungeonOpCodes and ServerOpCodes values, so
        /// both sets must not share numbers.
        /// </summary>
        public IReadOnlyCollection<int> SupportedOpCodes => new[]
        {
            DungeonOpCodes.HubStateRequest,
            DungeonOpCodes.StatAllocate,
            DungeonOpCodes.DungeonEnter,
            DungeonOpCodes.DungeonLeave,
            DungeonOpCodes.InputMove,
            ServerOpCodes.PlayerAttack,
            DungeonOpCodes.InputPickup,
            DungeonOpCodes.InputChest,
            DungeonOpCodes.PortalUse,
            DungeonOpCodes.InventoryRequest,
            DungeonOpCodes.EquipItem,
            DungeonOpCodes.UnequipItem,
            DungeonOpCodes.UseItem,
            255,
            DungeonOpCodes.ChatSend,
            DungeonOpCodes.HotbarAssign,
            ServerOpCodes.LootContainerOpen,
            ServerOpCodes.LootContainerTakeItem,
            ServerOpCodes.LootContainerTakeAll,
            ServerOpCodes.LootContainerClose,
            ServerOpCodes.DungeonListRequest,
            ServerOpCodes.DungeonCreate,
            ServerOpCodes.DungeonJoin,
            ServerOpCodes.AssetManifestRequest,
            ServerOpCodes.CraftingSkillsRequest,
            ServerOpCodes.CraftingRecipesRequest,
            ServerOpCodes.CraftingAttempt,
            ServerOpCodes.StashRequest,
            ServerOpCodes.StashDepositItem,
            ServerOpCodes.StashWithdrawItem,
        };

        /// <summary>
        /// Runs the steps in order: the mob caches, then the loot service, then the Redis
        /// subscriptions, and the tick timer last. This way TickAll starts only once the
        /// definitions and loot data are loaded.
        /// </summary>
        public async Task InitializeAsync()
        {
            if (_initialized) return;
            
            await LoadMobDefinitionsAsync();
            await _lootService!.InitializeAsync();
            await SubscribeToBroadcastChannelAsync();
            // A due time of 0 fires the first tick at once. The period uses integer division: with
            // 20 ticks per second it is 1000 / 20 = 50 ms, and with 3 it is 333 ms, not 333.3.
            _tickTimer = new Timer(TickAll, null, 0, 1000 / DungeonSimulation.TicksPerSecond);
            _initialized = true;
            _log.LogInformation("DungeonHandler initialized on pod {PodId} with {MobCount} mob definitions", _podId, _mobDefinitions.Count);
        }

        /// <summary>
        /// Both handlers run on Redis callback threads, not on a client request. Each catches its
        /// own exceptions so that a bad message is only logged and the subscription keeps
        /// delivering.
        /// </summary>
        private async Task SubscribeToBroadcastChannelAsync()
        {
            try
            {
                // Subscribe to server broadcast channel for messages from other pods
                await _redis.Bus.SubscribeAsync("server:broadcast", (channel, message) =>
                {
                    try
                    {
                        // Empty or missing values are dropped before parsing; a JSON literal null
                        // parses to a null payload and is dropped on the next check.
                        if (message.IsNullOrEmpty) return;

                        var payload = JsonSerializer.Deserialize<BroadcastPayload>(message.ToString());
                        if (payload == null) return;

                        _log.LogInformation("Received broadcast from Redis: [{Type}] {Message}", payload.Type, payload.Message);

                        // Forward to all connected players
                        foreach (var session in _playerSessions.Values)
                        {
                            // The send is not awaited, so the callback returns before delivery
                            // finishes, and a failed send does not reach the catch below.
                            SendAsync(session.Connection, 600, new { message = payload.Message, type = payload.Type }, CancellationToken.None);
                        }
                    }
                    catch (Exception ex)
                    {
                        _log.LogError(ex, "Error processing broadcast message");
                    }
                });

                // Subscribe to server command channel
                await _redis.Bus.SubscribeAsync("server:command", (channel, message) =>
                {
                    try
                    {
                        if (message.IsNullOrEmpty) return;

                        var payload = JsonSerializer.Deserialize<CommandPayload>(message.ToString());
                        if (payload == null) return;

                        _log.LogInformation("Received command from Redis: {Command}", payload.Command);

                        // Commands other than the two listed are logged above and otherwise
                        // ignored.
                        switch (payload.Command)
                        {
                            case "refresh_assets":
                                // Asset refresh is only queued on the broadcast service here; the
                                // refresh itself happens there.
                                _broadcastService.QueueAssetRefresh();
                                break;
                            case "force_reconnect":
                                // Closing runs the usual disconnect clean-up; the clients reconnect.
                                foreach (var session in _playerSessions.Values)
                                    _ = session.Connection.CloseAsync("force_reconnect");
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        _log.LogError(ex, "Error processing command message");
                    }
                });

                _log.LogInformation("Subscribed to Redis broadcast channels");
            }
            catch (Exception ex)
            {
                // A failed subscription is only logged, so initialization still completes and the
                // pod runs without cross-pod broadcasts or commands.
                _log.LogError(ex, "Failed to subscribe to Redis broadcast channels");
            }
        }

        private async Task LoadMobDefinitionsAsync()
        {
            await RefreshMobCacheAsync();
        }

        /// <summary>
        /// Can run again at runtime to pick up table changes. Only enabled mobs and enabled
        /// abilities are loaded, and sprite configs are built just for the enabled mob ids.
        /// </summary>
        public async Task RefreshMobCacheAsync()
        {
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<GameDbContext>();
            var mobs = await db.Set<DungeonMobDefinition>()
                .Include(m => m.AbilityAssignments)
                .Where(m => m.IsEnabled)
                .ToListAsync();
            // An empty table is logged as critical but does not stop loading; the caches then
            // become empty dictionaries.
            if (mobs.Count == 0)
            {
                _log.LogCritical("Dungeon Mobs Table EMPTY");
            }
            _mobDefinitions = mobs.ToDictionary(m => m.Id);
            // Abilities are read from the same DbContext scope, so all three caches come from one
            // pass of queries.
            _mobAbilityDefinitions = await db.MobAbilityDefinitions.Where(a => a.IsEnabled).ToDictionaryAsync(a => a.Id);
            
            // Build sprite configs from animation assignments
            var spriteConfigBuilder = new MobSpriteConfigBuilder(db);
            _mobSpriteConfigs = await spriteConfigBuilder.BuildSpriteConfigsAsync(mobs.Select(m => m.Id));
            
            // This counts every animation assignment row, including rows for disabled mobs, and is
            // used only in the log line.
            var assignmentCount = await db.Set<MobAnimationAssignment>().CountAsync();
            _log.LogInformation("Refreshed mob cache: {MobCount} mobs, {AssignmentCount} animation assignments", mobs.Count, assignmentCount);
        }

        /// <summary>
        /// Flow: lazy initialization, then the unauthenticated manifest path, then the auth check,
        /// then session lookup, then dispatch. Errors inside the dispatch switch are logged and
        /// answered with "internal_error". Errors while creating the session happen before the try
        /// and reach the caller.
        /// </summary>
        public async Task HandleAsync(int opCode, IConnection connection, ReadOnlyMemory<byte> payload, CancellationToken ct)
        {
            if (!_initialized)
            {
                await InitializeAsync();
            }

            // Asset manifest request can be done without authentication (for pre-login loading)
            if (opCode == ServerOpCodes.AssetManifestRequest)
            {
                await HandleAssetManifestRequest(connection, ct);
                return;
            }

            // Get or create session
            if (!_sessions.TryGet(connection.Id, out var accountId, out _))
            {
                // Returns here before any session or character exists for the connection, so no
                // database or Redis work is done for unknown connections.
                await SendErrorAsync(connection, "auth_required", ct);
                return;
            }

            // A null session leads to the "no_character" error; with the code below, a missing
            // character is created instead, so null depends on how GetOrCreateSessionAsync
            // returns.
            var session = await GetOrCreateSessionAsync(connection, accountId, ct);
            if (session == null)
            {
                await SendErrorAsync(connection, "no_character", ct);
                return;
            }

            try
            {
                // Opcodes without a case fall through the switch and get no reply.
                switch (opCode)
                {
                    case DungeonOpCodes.HubStateRequest:
                        await HandleHubStateRequest(connection, session, ct);
                        break;
                    case DungeonOpCodes.StatAllocate:
                        await HandleStatAllocate(connection, session, payload, ct);
                        break;
                    case DungeonOpCodes.DungeonEnter:
                        await HandleDungeonEnter(connection, session, payload, ct);
                        break;
                    case DungeonOpCodes.DungeonLeave:
                        await HandleDungeonLeave(connection, session, ct);
                        break;
                    case DungeonOpCodes.InputMove:
                        // Move, attack, pickup and chest input are handled synchronously without
                        // database access, unlike the other cases.
                        HandleInputMove(session, payload);
                        break;
                    case ServerOpCodes.PlayerAttack:
                        HandleInputAttack(session, payload);
                        break;
                    case DungeonOpCodes.InputPickup:
                        HandleInputPickup(session, payload);
                        break;
                    case DungeonOpCodes.InputChest:
                        HandleInputChest(session, payload);
                        break;
                    case DungeonOpCodes.PortalUse:
                        await HandlePortalUse(connection, session, payload, ct);
                        break;
                    case DungeonOpCodes.InventoryRequest:
                        await HandleInventoryRequest(connection, session, ct);
                        break;
                    case DungeonOpCodes.EquipItem:
                        await HandleEquipItem(connection, session, payload, ct);
                        break;
                    case DungeonOpCodes.UnequipItem:
                        await HandleUnequipItem(connection, session, payload, ct);
                        break;
                    case DungeonOpCodes.UseItem:
                        await HandleUseItem(connection, session, payload, ct);
                        break;
                    case DungeonOpCodes.ChatSend:
                        await HandleChatSend(connection, session, payload, ct);
                        break;
                    case DungeonOpCodes.HotbarAssign:
                        await HandleHotbarAssign(connection, session, payload, ct);
                        break;
                    case ServerOpCodes.LootContainerOpen:
                        await HandleLootChestOpen(connection, session, payload, ct);
                        break;
                    case ServerOpCodes.LootContainerTakeItem:
                        await HandleLootChestTakeItem(connection, session, payload, ct);
                        break;
                    case ServerOpCodes.LootContainerTakeAll:
                        await HandleLootChestTakeAll(connection, session, payload, ct);
                        break;
                    case ServerOpCodes.LootContainerClose:
                        await HandleLootChestClose(connection, session, payload, ct);
                        break;
                    case ServerOpCodes.DungeonListRequest:
                        await HandleDungeonListRequest(connection, session, ct);
                        break;
                    case ServerOpCodes.DungeonCreate:
                        await HandleDungeonCreate(connection, session, payload, ct);
                        break;
                    case ServerOpCodes.DungeonJoin:
                        await HandleDungeonJoin(connection, session, payload, ct);
                        break;
                    case ServerOpCodes.AssetManifestRequest:
                        await HandleAssetManifestRequest(connection, ct);
                        break;
                    case ServerOpCodes.CraftingSkillsRequest:
                        await HandleCraftingSkillsRequest(connection, session, ct);
                        break;
                    case ServerOpCodes.CraftingRecipesRequest:
                        await HandleCraftingRecipesRequest(connection, session, ct);
                        break;
                    case ServerOpCodes.CraftingAttempt:
                        await HandleCraftingAttempt(connection, session, payload, ct);
                        break;
                    case ServerOpCodes.StashRequest:
                        await HandleStashRequest(connection, session, ct);
                        break;
                    case ServerOpCodes.StashDepositItem:
                        await HandleStashDeposit(connection, session, payload, ct);
                        break;
                    case ServerOpCodes.StashWithdrawItem:
                        await HandleStashWithdraw(connection, session, payload, ct);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Logged with the account id from the session registry, which ties the error to
                // the player without exposing the payload.
                _log.LogError(ex, "Error handling dungeon opcode {OpCode} for account {AccountId}", opCode, accountId);
                await SendErrorAsync(connection, "internal_error", ct);
            }
        }

        /// <summary>
        /// The first message from a connection loads or creates the account's character and stores
        /// the session; later messages return the stored session without touching the database.
        /// </summary>
        private async Task<DungeonPlayerSession?> GetOrCreateSessionAsync(IConnection connection, ulong accountId, CancellationToken ct)
        {
            if (_playerSessions.TryGetValue(connection.Id, out var existing))
            {
                return existing;
            }

            // Create character from account if this is first time
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<GameDbContext>();

            // Picks the first character row for the account that is not soft-deleted.
            var character = await db.Set<DungeonCharacter>()
                .FirstOrDefaultAsync(c => c.AccountId == accountId && !c.IsDeleted, ct);

            // New characters start at level 1 with every stat at 1 and 5 points to spend; account
            // 42 gets the name "Hero_42".
            if (character == null)
            {
                // Auto-create character based on account
                character = new DungeonCharacter
                {
                    AccountId = accountId,
                    Name = $"Hero_{accountId}",
                    Level = 1,
                    UnspentStatPoints = 5,
                    Strength = 1,
                    Intelligence = 1,
                    Wisdom = 1,
                    Endurance = 1,
                    Dexterity = 1
                };
                db.Set<DungeonCharacter>().Add(character);
                // Saved before the session is built, so the row is stored before character.Id is
                // copied into CharacterId.
                await db.SaveChangesAsync(ct);
                _log.LogInformation("Created new dungeon character for account {AccountId}", accountId);
            }

            var session = new DungeonPlayerSession
            {
                ConnectionId = connection.Id,
                Connection = connection,
                AccountId = accountId,
                CharacterId = character.Id,
                Character = character,
                State = PlayerState.InHub
            };

            // Stored before Redis tracking, so the session is usable even when the tracking call
            // below fails.
            _playerSessions[connection.Id] = session;
            
            // Track player in Redis
            await TrackPlayerConnectedAsync(session);
            
            return session;
        }

        /// <summary>
        /// Redis failures here are only logged as warnings; the player still connects, and the
        /// counter and record may then differ from the pod's real sessions.
        /// </summary>
        private async Task TrackPlayerConnectedAsync(DungeonPlayerSession session)
        {
            try
            {
                // Increment player count
                await _redis.Db.StringIncrementAsync("stats:players");
                
                // Store player location
                var playerData = new
                {
                    accountId = session.AccountId,
                    characterId = session.CharacterId,
                    characterName = session.Character.Name,
                    podId = _podId,
                    state = session.State.ToString(),
                    connectedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                };
                
                // The record is keyed by character id with a 24-hour expiry, so a record whose
                // disconnect never runs still disappears after a day.
                await _redis.SetJsonAsync(
                    $"player:{session.CharacterId}", 
                    playerData, 
                    TimeSpan.FromHours(24));
                
                _log.LogDebug("Player {CharacterId} connected on pod {PodId}", session.CharacterId, _podId);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Failed to track player connection in Redis");
            }
        }

        /// <summary>
        /// Undoes TrackPlayerConnectedAsync: the counter goes down by one and the player record is
        /// deleted.
        /// </summary>
        private async Task TrackPlayerDisconnectedAsync(DungeonPlayerSession session)
        {
            try
            {
                // Decrement player count
                var count = await _redis.Db.StringDecrementAsync("stats:players");
                // Keeps the shared counter from staying negative. A decrement from 0 returns -1,
                // and the key is then set back to 0.
                if (count < 0) await _redis.Db.StringSetAsync("stats:players", 0);
                
                // Remove player location
                await _redis.Db.KeyDeleteAsync($"player:{session.CharacterId}");
                
                _log.LogDebug("Player {CharacterId} disconnected from pod {PodId}", session.CharacterId, _podId);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Failed to track player disconnection in Redis");
            }
        }

        /// <summary>
        /// Records the dungeon's tier, creator and level bracket under its id, along with this
        /// pod's id, so other pods can find which pod hosts it.
        /// </summary>
        private async Task TrackDungeonCreatedAsync(DungeonInstance dungeon)
        {
            try
            {
                // Increment dungeon count
                await _redis.Db.StringIncrementAsync("stats:dungeons");
                
                // Store dungeon data
                var dungeonData = new
                {
                    id = dungeon.Id.ToString(),
                    tier = dungeon.Tier,
                    podId = _podId,
                    creatorName = dungeon.CreatorName,
                    creatorLevel = dungeon.CreatorLevel,
                    levelBracketMin = dungeon.LevelBracketMin,
                    levelBracketMax = dungeon.LevelBracketMax,
                    createdAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                };
                
                // Dungeon records expire after two hours, much sooner than the 24 hours given to
                // player records.
                await _redis.SetJsonAsync(
                    $"dungeon:{dungeon.Id}", 
                    dungeonData, 
                    TimeSpan.FromHours(2));
                
                _log.LogDebug("Dungeon {DungeonId} created on pod {PodId}", dungeon.Id, _podId);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Failed to track dungeon creation in Redis");
            }
        }

        /// <summary>
        /// Mirrors TrackPlayerDisconnectedAsync for dungeons, with the same clamp to zero on the
        /// counter.
        /// </summary>
        private async Task TrackDungeonDestroyedAsync(Guid dungeonId)
        {
            try
            {
                // Decrement dungeon count
                var count = await _redis.Db.StringDecrementAsync("stats:dungeons");
                // Decrementing from 0 gives -1 here, and the key is reset to 0.
                if (count < 0) await _redis.Db.StringSetAsync("stats:dungeons", 0);
                
                // Remove dungeon
                await _redis.Db.KeyDeleteAsync($"dungeon:{dungeonId}");
                
                _log.LogDebug("Dungeon {DungeonId} destroyed on pod {PodId}", dungeonId, _podId);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Failed to track dungeon destruction in Redis");
            }
        }

        /// <summary>
        /// The reply (HubState) has the same opcode number as the request.
        /// </summary>
        private async Task HandleHubStateRequest(IConnection connection, DungeonPlayerSession session, CancellationToken ct)
        {
            // Builds the state from the cached session character, so it reflects in-memory changes
            // such as stat allocations.
            var hubState = GetHubState(session.Character);
            await SendAsync(connection, (int)GameOpCode.HubState, hubState, ct);
        }

        /// <summary>
        /// Spends one unspent point on one stat and replies with the new hub state. An unknown stat
        /// name or zero points returns with no reply and no database write.
        /// </summary>
        private async Task HandleStatAllocate(IConnection connection, DungeonPlayerSession session, ReadOnlyMemory<byte> payload, CancellationToken ct)
        {
            var request = _ser.Deserialize<StatAllocateRequest>(payload);
            if (string.IsNullOrEmpty(request.Stat)) return;

            var character = session.Character;
            if (character.UnspentStatPoints <= 0) return;

            // Apply stat increase
            switch (request.Stat.ToLower())
            {
                // Names are matched after ToLower, so "STR", "Str" and "strength" all raise
                // Strength.
                case "strength":
                case "str":
                    character.Strength++;
                    break;
                case "intelligence":
                case "int":
                    character.Intelligence++;
                    break;
                case "wisdom":
                case "wis":
                    character.Wisdom++;
                    break;
                case "endurance":
                case "end":
                    character.Endurance++;
                    break;
                case "dexterity":
                case "dex":
                    character.Dexterity++;
                    break;
                // An unknown stat returns before the point is taken, so a typo costs nothing.
                default:
                    return;
            }

            // The in-memory character is changed before the save. For example, with Dexterity 1
            // and 5 points, "dex" leaves Dexterity 2 and 4 points.
            character.UnspentStatPoints--;

            // Save to database
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<GameDbContext>();
	            // The cached character is attached to a new short-lived context, and only the five
	            // stats and the unspent points are marked modified. The UPDATE then writes just
	            // those six columns and leaves the rest of the row alone.
	            db.Attach(character);
	            db.Entry(character).Property(c => c.Strength).IsModified = true;
	            db.Entry(character).Property(c => c.Intelligence).IsModified = true;
	            db.Entry(character).Property(c => c.Wisdom).IsModified = true;
	            db.Entry(character).Property(c => c.Endurance).IsModified = true;
	            db.Entry(character).Property(c => c.Dexterity).IsModified = true;
	            db.Entry(character).Property(c => c.UnspentStatPoints).IsModified = true;
            await db.SaveChangesAsync(ct);

            // Send updated hub state
            await SendAsync(connection, (int)GameOpCode.HubState, GetHubState(character), ct);
        }
    }
}
