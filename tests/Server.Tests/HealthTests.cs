/*
 * Checks the HTTP health endpoints on the shared server, and separately starts a private server
 * against its own Redis process to see readiness fail when Redis stops while liveness holds.
 */
using System.Net;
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
        // A plain GET to /ws with no WebSocket upgrade is answered 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.GetAsync(_f.BaseUrl + "/ws")).StatusCode);
    }
}

/// <summary>
/// Outside the shared collection because it starts and stops its own server and Redis.
/// </summary>
public class ReadinessTests
{
    [Fact]
    public async Task ReadyAnswers503WhenRedisStops()
    {
        int redisPort = ServerFixture.FreePort();
        // Persistence is turned off so the throwaway instance writes nothing to disk.
        var redis = System.Diagnostics.Process.Start("redis-server", $"--port {redisPort} --bind 127.0.0.1 --save \"\" --appendonly no")!;
        var f = new ServerFixture();
        try
        {
            // Gives Redis time to start listening before the server connects to it.
            await Task.Delay(300);
            f.ExtraEnvironment["REDIS_PORT"] = redisPort.ToString();
            await f.StartAsync();
            redis.Kill();
            await redis.WaitForExitAsync();
            using var http = new HttpClient();
            Assert.Equal(HttpStatusCode.OK, (await http.GetAsync(f.BaseUrl + "/health/live")).StatusCode);
            Assert.Equal(HttpStatusCode.ServiceUnavailable, (await http.GetAsync(f.BaseUrl + "/health/ready")).StatusCode);
        }
        finally
        {
            // Kills Redis when the test ended before its own kill, such as a failed start or
            // assertion.
            if (!redis.HasExited) redis.Kill();
            await f.DisposeAsync();
        }
    }
}
