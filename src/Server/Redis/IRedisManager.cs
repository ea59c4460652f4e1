/*
 * Gives access to a StackExchange.Redis database and subscriber, and stores a value as JSON under
 * a key with an optional expiry.
 */
using StackExchange.Redis;

namespace Server.Redis
{
    public interface IRedisManager
    {
        IDatabase Db { get; }
        ISubscriber Bus { get; }
        Task<bool> SetJsonAsync<T>(string key, T value, TimeSpan? ttl = null);
    }
}
