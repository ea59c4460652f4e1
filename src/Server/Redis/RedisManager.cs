using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using StackExchange.Redis;

namespace Server.Redis
{
    /// <summary>
    /// One multiplexer per process. Reconnects automatically. Supports distributed locks, streams and JSON values.
    /// </summary>
    public sealed class RedisManager : IRedisManager, IAsyncDisposable
    {
        private readonly ILogger<RedisManager> _logger;
        /// <summary>
        /// Created once in the constructor and shared by Db and Bus. GetDatabase and GetSubscriber
        /// are lightweight views over this one multiplexer.
        /// </summary>
        private readonly ConnectionMultiplexer _mux;
        
        public IDatabase Db => _mux.GetDatabase();
        public ISubscriber Bus => _mux.GetSubscriber();

        public RedisManager(ILogger<RedisManager> logger)
        {
            _logger = logger;
            var connectionString = BuildRedisConnectionStringFromEnv();
            // Connect runs synchronously inside the constructor. With abortConnect=false in the
            // built string, an unreachable Redis does not throw here, and the multiplexer keeps
            // retrying in the background.
            _mux = ConnectionMultiplexer.Connect(connectionString);
            _logger.LogInformation("Connected to Redis: {Endpoints}", string.Join(",", _mux.GetEndPoints().Select(ep => ep.ToString())));
        }

        public async ValueTask DisposeAsync()
        {
            // A failing CloseAsync is swallowed so that Dispose below still runs.
            try { await _mux.CloseAsync(); } catch { /* ignore */ }
            _mux.Dispose();
        }

        // === Distributed locks ===

        /// <summary>
        /// Acquire (SET NX PX) if not exists. Example usage:
        /// var ok = await redis.AcquireLeaseAsync("lock:room:123", ownerToken, TimeSpan.FromSeconds(5));
        /// </summary>
        public async Task<bool> AcquireLeaseAsync(string key, string value, TimeSpan ttl)
        {
            // Returns false when the key already exists, whoever holds it. The lease expires by
            // itself after ttl.
            return await Db.StringSetAsync(key, value, ttl, when: When.NotExists);
        }

        /// <summary>
        /// Renew lease only if owner matches. Use a Lua script for safety (owner-only refresh).
        /// </summary>
        public async Task<bool> RenewLeaseAsync(string key, string value, TimeSpan ttl)
        {
            // The GET and the PEXPIRE run in one script, so no other owner can take the key
            // between the check and the refresh.
            const string script = @"
            if redis.call('GET', KEYS[1]) == ARGV[1] then
                redis.call('PEXPIRE', KEYS[1], ARGV[2])
                return 1
            else
                return 0
            end";
            // ttl is sent in whole milliseconds, so 1.9 ms becomes 1. The double cast unboxes the
            // script's integer reply.
            var res = (int)(long)await Db.ScriptEvaluateAsync(script, new RedisKey[] { key }, new RedisValue[] { value, (long)ttl.TotalMilliseconds });
            return res == 1;
        }

        /// <summary>
        /// Release lease only if owner matches (delete-if-equal).
        /// </summary>
        public async Task<bool> ReleaseLeaseAsync(string key, string value)
        {
            // The check and the DEL run in one script, so a lease that expired and was taken by
            // another owner is not deleted.
            const string script = @"
            if redis.call('GET', KEYS[1]) == ARGV[1] then
                return redis.call('DEL', KEYS[1])
            else
                return 0
            end";
            var res = (int)(long)await Db.ScriptEvaluateAsync(script, new RedisKey[] { key }, new RedisValue[] { value });
            return res == 1;
        }

        // === JSON helpers ===
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = false
        };

        /// <summary>
        /// A null ttl stores the value with no expiry. Values are written with camelCase names, so
        /// readers need the same options.
        /// </summary>
        public async Task<bool> SetJsonAsync<T>(string key, T value, TimeSpan? ttl = null)
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(value, JsonOptions);
            return await Db.StringSetAsync(key, bytes, ttl);
        }

        public async Task<T?> GetJsonAsync<T>(string key)
        {
            var bytes = await Db.StringGetAsync(key);
            // A missing key or an empty value yields default(T), so null or zero can mean absent.
            if (bytes.IsNullOrEmpty) return default;
            return JsonSerializer.Deserialize<T>((byte[])bytes!, JsonOptions);
        }

        // === Streams (durable bus) ===

        /// <summary>
        /// Publish an event JSON to a Redis Stream.
        /// Example: XADD events * data <json>
        /// </summary>
        public async Task<long> StreamAddAsync(string stream, string json, string id = "*")
        {
            // XADD stream <id> data <json>
            var entryId = await Db.StreamAddAsync(
                stream,
                "data",
                json,
                id ?? "*");
            // Returns 1 when Redis assigned an entry id and 0 otherwise, not the id itself.
            return entryId.HasValue ? 1 : 0;
        }

        /// <summary>
        /// Create a consumer group (idempotent) and return new messages with their entry ids, which
        /// AcknowledgeAsync takes once a message is processed.
        /// blockMs > 0 polls until messages arrive or the time runs out.
        /// </summary>
        public async Task<(string Id, RedisValue Value)[]> StreamReadGroupAsync(string stream, string group, string consumer, int count = 100, int blockMs = 0)
        {
            // Create group if not exists (ignore error if exists)
            try { await Db.StreamCreateConsumerGroupAsync(stream, group, "$", createStream: true); }
            catch (RedisServerException ex) when (ex.Message.Contains("BUSYGROUP")) { /* exists */ }

            // Emulate XREADGROUP BLOCK using polling loop for simplicity
            var deadline = blockMs > 0 ? DateTime.UtcNow.AddMilliseconds(blockMs) : (DateTime?)null;

            StreamEntry[] entries;
            while (true)
            {
                // Each pass reads only entries not yet delivered to this group. The group starts
                // at "$", so entries added before it was created are not seen.
                entries = await Db.StreamReadGroupAsync(stream, group, consumer, count: count);
                if (entries.Length > 0)
                    break;

                // A blockMs of 0 or less means a single read with no waiting.
                if (!deadline.HasValue)
                    break;

                // Example: with blockMs = 250 the waits are roughly 100, 100 and 50 ms, with a
                // fresh read after each.
                var remainingMs = (int)(deadline.Value - DateTime.UtcNow).TotalMilliseconds;
                if (remainingMs <= 0)
                    break;

                // Small delay to prevent busy-waiting
                await Task.Delay(Math.Min(remainingMs, 100));
            }

            // Extract ids and values from stream entries
            var result = new (string Id, RedisValue Value)[entries.Length];
            // Only the first field value of each entry is kept. StreamAddAsync writes a single
            // data field.
            for (int i = 0; i < entries.Length; i++)
                result[i] = (entries[i].Id.ToString(), entries[i].Values[0].Value);

            return result;
        }

        /// <summary>Acknowledge processed messages.</summary>
        public async Task AcknowledgeAsync(string stream, string group, params string[] ids)
        {
            // An empty id list returns without calling Redis.
            if (ids.Length == 0) return;
            await Db.StreamAcknowledgeAsync(stream, group, Array.ConvertAll(ids, x => (RedisValue)x));
        }
        
        // === Connection string from env ===
        private static string BuildRedisConnectionStringFromEnv()
        {
            // A full connection string, when set, wins, and none of the separate variables or
            // defaults below apply.
            var connStr = Environment.GetEnvironmentVariable("REDIS_CONNECTION_STRING");
            if (!string.IsNullOrWhiteSpace(connStr))
                return connStr;

            var host = Environment.GetEnvironmentVariable("REDIS_HOST") ?? "localhost";
            // A missing or unparsable port or database falls back to 6379 and 0.
            var port = int.TryParse(Environment.GetEnvironmentVariable("REDIS_PORT"), out var p) ? p : 6379;
            var password = Environment.GetEnvironmentVariable("REDIS_PASSWORD");
            var db = int.TryParse(Environment.GetEnvironmentVariable("REDIS_DB"), out var d) ? d : 0;
            
            var csb = new StringBuilder();
            csb.Append(host).Append(':').Append(port);
            csb.Append(",defaultDatabase=").Append(db);
            csb.Append(",abortConnect=false");
            csb.Append(",syncTimeout=10000");
            csb.Append(",connectRetry=3");
            csb.Append(",connectTimeout=5000");
            
            // The password is appended only when it is non-blank.
            if (!string.IsNullOrWhiteSpace(password))
                csb.Append(",password=").Append(password);

            return csb.ToString();
        }

        /// <summary>
        /// Flush all keys in the current Redis database. TEST-ONLY; do not expose publicly.
        /// </summary>
        public async Task FlushDatabaseAsync()
        {
            // Flush on each connected primary endpoint
            var endpoints = _mux.GetEndPoints();
            foreach (var ep in endpoints)
            {
                var server = _mux.GetServer(ep);
                if (!server.IsConnected)
                {
                    continue;
                }

                // Never issue FLUSHDB against replicas; they will reject it.
                if (server.IsReplica)
                {
                    _logger.LogDebug("Skipping replica endpoint {Endpoint}", ep);
                    continue;
                }

                _logger.LogWarning("FLUSHDB issued on Redis endpoint {Endpoint}", ep);
                // Db.Database is the defaultDatabase index, so only that database is flushed on
                // each primary.
                await server.FlushDatabaseAsync(Db.Database);
            }
        }
    }
}
