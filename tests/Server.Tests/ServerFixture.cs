/*
 * Runs the real server as a child dotnet process for integration tests, handing it fresh HTTP and
 * TCP ports, a database name unique to this process and a Redis database index of its own, all
 * through environment variables. InitializeAsync empties that Redis database and then calls
 * StartAsync, which polls the readiness endpoint until it answers 200, the process exits or two
 * minutes pass. The child's output goes into a locked log that startup errors quote. The SQL and
 * Redis helpers open a new connection per call against the same names the server was given.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using MySqlConnector;
using StackExchange.Redis;
using Xunit;

namespace Server.Tests;

/// <summary>
/// Starts the real server (src/Server's built Server.dll) on free ports against a database of its
/// own, and stops it and drops that database at the end. MariaDB and Redis must be running
/// (scripts/services.sh); DB_HOST, DB_PORT, DB_USER, DB_PASSWORD and REDIS_PORT override the
/// defaults of that script.
/// </summary>
public sealed class ServerFixture : IAsyncLifetime
{
    public const string BootstrapKey = "test-bootstrap-key";
    private Process? _process;
    private readonly StringWriter _log = new();

    /// <summary>
    /// The process id plus a random number below 100000 keeps names apart between concurrent runs;
    /// the fixture never creates this database, it only drops it at the end.
    /// </summary>
    public string DbName { get; } = $"gs_test_{Environment.ProcessId}_{Random.Shared.Next(100000)}";
    public int HttpPort { get; private set; }
    public int TcpPort { get; private set; }
    public string BaseUrl => $"http://127.0.0.1:{HttpPort}";
    /// <summary>
    /// The counter is static, so with the default base of 9 the first fixture gets 9, the seventh
    /// 15, and the eighth wraps to (9 + 8 - 1) % 16 = 0.
    /// </summary>
    private static int _instances;
    /// <summary>Each fixture gets a Redis database of its own (TEST_REDIS_DB for the first), so
    /// servers that run side by side don't share the keys of equal account ids.</summary>
    public int RedisDb { get; } = (int.Parse(Env("TEST_REDIS_DB", "9")) + Interlocked.Increment(ref _instances) - 1) % 16;
    /// <summary>
    /// StartAsync applies these after its own defaults, so they override any variable set there;
    /// they must be added before StartAsync runs.
    /// </summary>
    public Dictionary<string, string> ExtraEnvironment { get; } = new();

    /// <summary>
    /// An empty variable counts as unset and also falls back.
    /// </summary>
    public static string Env(string name, string fallback) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v : fallback;
    public static string DbHost => Env("DB_HOST", "127.0.0.1");
    public static string DbPort => Env("DB_PORT", "3306");
    public static string DbUser => Env("DB_USER", "game");
    public static string DbPassword => Env("DB_PASSWORD", "gamepass");
    public static string RedisPort => Env("REDIS_PORT", "6379");

    /// <summary>
    /// Only null selects DbName; any other string, even an empty one, is used as given.
    /// </summary>
    public string ConnectionString(string? database = null) =>
        $"Server={DbHost};Port={DbPort};User ID={DbUser};Password={DbPassword};Database={database ?? DbName}";

    /// <summary>
    /// Takes the same lock as the output handlers, which write from other threads.
    /// </summary>
    public string Log { get { lock (_log) return _log.ToString(); } }

    public static int FreePort()
    {
        // Port 0 makes the OS pick an unused port; the listener is stopped at once so the server
        // can bind it.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public static string ServerDll()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "src", "Server", "Server.csproj"))) dir = dir.Parent;
        if (dir == null) throw new InvalidOperationException("repository root not found");
        // Release is chosen only when the test binaries' own path has a Release segment, so the
        // server must be built in the same configuration as the tests.
        string config = AppContext.BaseDirectory.Contains($"{Path.DirectorySeparatorChar}Release{Path.DirectorySeparatorChar}") ? "Release" : "Debug";
        return Path.Combine(dir.FullName, "src", "Server", "bin", config, "net10.0", "Server.dll");
    }

    public async Task InitializeAsync()
    {
        // allowAdmin is needed for the flush, which removes keys left in this index by an earlier
        // run.
        using (var redis = await ConnectionMultiplexer.ConnectAsync($"127.0.0.1:{RedisPort},allowAdmin=true"))
            await redis.GetServer($"127.0.0.1:{RedisPort}").FlushDatabaseAsync(RedisDb);
        await StartAsync();
    }

    /// <summary>Starts the server process and waits until /health/ready answers 200.</summary>
    public async Task StartAsync()
    {
        // Ports are picked anew on every start, so after StopAsync a restart moves BaseUrl.
        HttpPort = FreePort();
        TcpPort = FreePort();
        var dll = ServerDll();
        var psi = new ProcessStartInfo("dotnet", $"\"{dll}\"")
        {
            WorkingDirectory = Path.GetDirectoryName(dll)!,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        var env = psi.Environment;
        // Null removes a value inherited from the test's environment, so only the separate
        // settings below reach the child.
        env["DB_CONNECTION_STRING"] = null;
        env["DB_HOST"] = DbHost; env["DB_PORT"] = DbPort; env["DB_NAME"] = DbName;
        env["DB_USER"] = DbUser; env["DB_PASSWORD"] = DbPassword;
        env["REDIS_CONNECTION_STRING"] = null;
        env["REDIS_HOST"] = "127.0.0.1"; env["REDIS_PORT"] = RedisPort; env["REDIS_DB"] = RedisDb.ToString();
        env["TCP_PORT"] = TcpPort.ToString();
        env["ASPNETCORE_URLS"] = BaseUrl;
        env["ASPNETCORE_ENVIRONMENT"] = "Production";
        env["Logging__LogLevel__Default"] = "Warning";
        env["BOOTSTRAP_ADMIN_KEY"] = BootstrapKey;
        foreach (var (k, v) in ExtraEnvironment) env[k] = v;

        // The handlers are attached before reading begins, so no line is raised without a
        // listener.
        _process = Process.Start(psi)!;
        _process.OutputDataReceived += (_, e) => { lock (_log) _log.WriteLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (_log) _log.WriteLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        using var http = new HttpClient();
        var deadline = DateTime.UtcNow.AddSeconds(120);
        // Connection errors and non-200 answers while the server boots are retried every 250 ms.
        while (DateTime.UtcNow < deadline)
        {
            if (_process.HasExited) throw new InvalidOperationException("server exited:\n" + Log);
            try
            {
                var r = await http.GetAsync(BaseUrl + "/health/ready");
                if (r.StatusCode == HttpStatusCode.OK) return;
            }
            catch (HttpRequestException) { }
            await Task.Delay(250);
        }
        throw new TimeoutException("server did not become ready:\n" + Log);
    }

    public async Task StopAsync()
    {
        if (_process is { HasExited: false })
        {
            // Kills the process and its descendants; skipped when it was never started or has
            // already exited, so a second call does nothing.
            _process.Kill(entireProcessTree: true);
            await _process.WaitForExitAsync();
        }
    }

    public async Task DisposeAsync()
    {
        await StopAsync();
        try
        {
            await using var conn = new MySqlConnection(ConnectionString(""));
            await conn.OpenAsync();
            await using var cmd = new MySqlCommand($"DROP DATABASE IF EXISTS `{DbName}`", conn);
            await cmd.ExecuteNonQueryAsync();
        }
        catch { }
    }

    /// <summary>Runs one SQL statement with parameters against the test database.</summary>
    public async Task<object?> ScalarAsync(string sql, params (string name, object? value)[] args)
    {
        await using var conn = new MySqlConnection(ConnectionString());
        await conn.OpenAsync();
        await using var cmd = new MySqlCommand(sql, conn);
        foreach (var (n, v) in args) cmd.Parameters.AddWithValue(n, v);
        // Returns the first column of the first row, or null when there are no rows.
        return await cmd.ExecuteScalarAsync();
    }

    public async Task<int> ExecuteAsync(string sql, params (string name, object? value)[] args)
    {
        await using var conn = new MySqlConnection(ConnectionString());
        await conn.OpenAsync();
        await using var cmd = new MySqlCommand(sql, conn);
        foreach (var (n, v) in args) cmd.Parameters.AddWithValue(n, v);
        return await cmd.ExecuteNonQueryAsync();
    }

    public async Task<IDatabase> RedisAsync()
    {
        // Selects the same index the server received as REDIS_DB.
        var mux = await ConnectionMultiplexer.ConnectAsync($"127.0.0.1:{RedisPort}");
        return mux.GetDatabase(RedisDb);
    }
}

/// <summary>
/// Test classes marked with this collection share one fixture, hence one server and database, and
/// xUnit runs them one after another.
/// </summary>
[CollectionDefinition("server")]
public sealed class ServerCollection : ICollectionFixture<ServerFixture> { }
