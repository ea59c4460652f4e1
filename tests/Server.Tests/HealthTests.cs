/*
 * Checks the server's health endpoints and its Redis stream bus. HealthTests uses the shared
 * server fixture and expects plain GETs to answer 200 on /health/live and /health/ready, and 400
 * on /ws. ReadinessTests starts a private redis-server, points a fresh server at it, then kills
 * Redis and expects liveness to stay 200 while readiness turns 503. RedisStreamTests calls
 * RedisManager directly to show that group reads return ids that acknowledge.
 */
using System.Net;
using Microsoft.Extensions.Logging.Abstractions;
using Server.Redis;
using Xunit;

namespace Server.Tests;

[Collection("server")]
public class HealthTests
{
    private readonly ServerFixture _f;
    public HealthTests(ServerFixture f) => _f = f;

    [Fact]
    public async Task LiveAndReadyAnswer200AndWsRefusesPlainHttp()
    {
        using var http = new HttpClient();
        Assert.Equal(HttpStatusCode.OK, (await http.GetAsync(_f.BaseUrl + "/health/live")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await http.GetAsync(_f.BaseUrl + "/health/ready")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await http.GetAsync(_f.BaseUrl + "/ws")).StatusCode);
    }
}

public class ReadinessTests
{
    [Fact]
    public async Task ReadyAnswers503WhenRedisStops()
    {
        int redisPort = ServerFixture.FreePort();
        // Snapshots and the append-only file are off, so the throwaway Redis writes no data files.
        var redis = System.Diagnostics.Process.Start("redis-server", $"--port {redisPort} --bind 127.0.0.1 --save \"\" --appendonly no")!;
        var f = new ServerFixture();
        try
        {
            await Task.Delay(300);
            // Must be set before StartAsync so the new server connects to this Redis.
            f.ExtraEnvironment["REDIS_PORT"] = redisPort.ToString();
            await f.StartAsync();
            redis.Kill();
            // Waiting for exit makes sure Redis is gone before readiness is probed.
            await redis.WaitForExitAsync();
            using var http = new HttpClient();
            Assert.Equal(HttpStatusCode.OK, (await http.GetAsync(f.BaseUrl + "/health/live")).StatusCode);
            Assert.Equal(HttpStatusCode.ServiceUnavailable, (await http.GetAsync(f.BaseUrl + "/health/ready")).StatusCode);
        }
        finally
        {
            // Covers failures that happen before the kill inside the try block.
            if (!redis.HasExited) redis.Kill();
            await f.DisposeAsync();
        }
    }
}

/// <summary>RedisManager's stream bus, called directly on the Redis that the tests use.</summary>
public class RedisStreamTests
{
    [Fact]
    public async Task GroupReadGivesIdsThatAcknowledgeTheMessages()
    {
        await using var redis = new RedisManager(NullLogger<RedisManager>.Instance);
        var stream = $"test:stream:{Guid.NewGuid():N}";
        try
        {
            Assert.Empty(await redis.StreamReadGroupAsync(stream, "g", "c"));   // creates the group at "$"
            // The group was created at "$", so only messages added after that point are delivered.
            await redis.StreamAddAsync(stream, "{\"n\":1}");
            var read = Assert.Single(await redis.StreamReadGroupAsync(stream, "g", "c"));
            Assert.Equal("{\"n\":1}", (string?)read.Value);
            await redis.AcknowledgeAsync(stream, "g", read.Id);
            // Zero pending entries shows that the id from the read acknowledged the message.
            Assert.Equal(0, (await redis.Db.StreamPendingAsync(stream, "g")).PendingMessageCount);
        }
        finally { await redis.Db.KeyDeleteAsync(stream); }
    }
}
