/*
 * Hosts one ASP.NET Core process that serves admin Razor pages, API controllers, health endpoints,
 * a WebSocket endpoint and a raw TCP listener for game clients. Services are registered first. The
 * database is then initialized and the dungeon and crafting handlers are loaded before any client
 * listener opens. A diagnostic block resolves the serializer, the message handlers and the router,
 * and logs them. WebSocket and TCP connections both go to the same NetworkManager singleton, which
 * also runs the tick loop, and both loops end on the application-stopping token.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using DataServer.Data;
using Server.Game.Dungeon;
using Server.Networking;
using Server.Networking.Handling;
using Server.Networking.Messages;
using Server.Redis;
using Server.Services;
using Server.Services.Auth;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Diagnostics.HealthChecks;

internal class Program
{
    private static async Task Main(string[] args)
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
        
        builder.Services.AddControllers();

        builder.Services.AddRazorPages(options =>
        {
            options.RootDirectory = "/Services/Admin/Pages";
        });
        // AddSession stores its data in an IDistributedCache, and here that cache is in process
        // memory, so admin sessions are lost on restart and are not shared between instances.
        builder.Services.AddDistributedMemoryCache();
        builder.Services.AddSession(options =>
        {
            options.IdleTimeout = TimeSpan.FromHours(8);
            options.Cookie.HttpOnly = true;
            options.Cookie.IsEssential = true;
            options.Cookie.Name = ".VoidScavengers.Admin";
        });

        // Built once from environment variables and reused by both the DbContext and
        // DatabaseOptions, so the two always point at the same database.
        string mysqlConnectionString = ConnectionStringFactory.BuildMySqlFromEnv();
        builder.Services.AddSingleton<NetworkManager>();

        // The context and its options are both scoped, so a context must be resolved inside a
        // scope, as the initializer below does.
        builder.Services.AddDbContext<GameDbContext>(options =>
                options.UseMySql(mysqlConnectionString, ServerVersion.AutoDetect(mysqlConnectionString)),
            ServiceLifetime.Scoped, ServiceLifetime.Scoped);

        // ValidateOnStart makes a blank connection string fail while the host is starting, rather
        // than on first database use.
        builder.Services.AddOptions<DatabaseOptions>()
            .Configure(o =>
            {
                o.ConnectionString = mysqlConnectionString;
                // Each setting falls back to a default when its variable is unset or not an
                // integer: DB_COMMAND_TIMEOUT_S "60" gives 60, while unset or "abc" gives 30.
                o.CommandTimeoutSeconds = int.TryParse(Environment.GetEnvironmentVariable("DB_COMMAND_TIMEOUT_S"), out int timeout)
                    ? timeout : 30;
                o.MaxRetryCount = int.TryParse(Environment.GetEnvironmentVariable("DB_MAX_RETRY"), out int retry)
                    ? retry : 3;
                o.RetryBaseDelayMs = int.TryParse(Environment.GetEnvironmentVariable("DB_RETRY_BASE_MS"), out int baseDelay)
                    ? baseDelay : 100;
            })
            .Validate(o => !string.IsNullOrWhiteSpace(o.ConnectionString), "DB connection string required")
            .ValidateOnStart();

        builder.Services.AddSingleton<IDatabaseManager, DatabaseManager>();
        builder.Services.AddSingleton<IRedisManager, RedisManager>();

        builder.Services.AddScoped<IAccountsRepository, AccountsRepository>();
        builder.Services.AddScoped<ISessionAudit, SessionAudit>();
        builder.Services.AddSingleton<IPasswordHasher, Pbkdf2PasswordHasher>();
        builder.Services.AddScoped<Server.Services.Auth.IAuthService, Server.Services.Auth.AuthService>();
        builder.Services.AddSingleton<ISessionRegistry, SessionRegistry>();
        builder.Services.AddSingleton<IMessageSerializer, JsonSerializerAdapter>();
        
        // =========================================================
        // AUTH SERVICES (Dependency Injection)
        // =========================================================
        builder.Services.AddSingleton<IClientMessageHandler, Server.Services.Auth.AuthHandler>();

        // =========================================================
        // DUNGEON/CRAFTING HANDLERS (Dependency Injection)
        // =========================================================
        // DungeonHandler as singleton so it can be injected directly into other services
        builder.Services.AddSingleton<DungeonHandler>();
        
        // Register it also as IClientMessageHandler for MessageRouter
        builder.Services.AddSingleton<IClientMessageHandler>(sp => sp.GetRequiredService<DungeonHandler>());
        
        // LootService and CraftingHandler are registered only as their concrete types, so they are
        // not among the IClientMessageHandler services that are enumerated below.
        builder.Services.AddSingleton<LootService>();
        builder.Services.AddSingleton<CraftingHandler>();
        
        // =========================================================

        builder.Services.AddSingleton<MessageRouter>();
        builder.Services.AddSingleton<IAdminAuthService, AdminAuthService>();
        builder.Services.AddSingleton<ICdnBrowserService, MinioCdnBrowserService>();
        builder.Services.AddSingleton<IServerBroadcastService, ServerBroadcastService>();
        builder.Services.AddHttpClient();
        builder.Services.AddHealthChecks()
            .AddCheck<DatabaseHealthCheck>("mysql", tags: new[] { "ready" });


        // The service collection is fixed from here on, so no registration can follow.
        WebApplication app = builder.Build();
        
        // =========================================================
        // DUNGEON/CRAFTING INITIALIZATION
        // =========================================================
        using (var scope = app.Services.CreateScope())
            await DatabaseInitializer.InitializeAsync(scope.ServiceProvider.GetRequiredService<GameDbContext>());

        // Runs only after the database initializer has completed, and the scope used there has
        // already been disposed.
        DungeonHandler dungeonHandler = app.Services.GetRequiredService<DungeonHandler>();
        await dungeonHandler.InitializeAsync();
        
        CraftingHandler craftingHandler = app.Services.GetRequiredService<CraftingHandler>();
        await craftingHandler.InitializeAsync();
        
        // =========================================================

        // Debug: Check if DI can build MessageRouter
        app.Logger.LogInformation("=== DI Debug Start ===");
        // The try covers only the serializer, so a resolution failure for MessageRouter further
        // down still stops startup.
        try
        {
            var serializer = app.Services.GetRequiredService<IMessageSerializer>();
            app.Logger.LogInformation("IMessageSerializer resolved: {Type}", serializer.GetType().Name);
        }
        catch (Exception ex)
        {
            app.Logger.LogError(ex, "Failed to resolve IMessageSerializer");
        }
        
        // With the registrations above, this yields AuthHandler and the single DungeonHandler
        // instance, so the logged count is 2.
        var handlers = app.Services.GetServices<IClientMessageHandler>().ToList();
        app.Logger.LogInformation("IClientMessageHandler count: {Count}", handlers.Count);
        foreach (var h in handlers)
        {
            app.Logger.LogInformation("  Handler: {Type} with opcodes: {OpCodes}", 
                h.GetType().Name, string.Join(", ", h.SupportedOpCodes));
        }
        
        var router = app.Services.GetRequiredService<MessageRouter>();
        app.Logger.LogInformation("MessageRouter resolved OK");
        
        app.Logger.LogInformation("=== DI Debug End ===");

        // The liveness endpoint checks no dependency, so it answers 200 while the process is
        // running.
        app.MapGet("/health/live", () => Results.Ok(new { status = "live" }));
        // The readiness endpoint needs a Redis ping plus every health check tagged "ready", which
        // here is only the mysql check. A thrown exception or an unhealthy report gives 503, and
        // success includes the ping round-trip in milliseconds.
        app.MapGet("/health/ready", async (IRedisManager redis, HealthCheckService healthChecks) =>
        {
            try
            {
                var pong = await redis.Db.PingAsync();
                var report = await healthChecks.CheckHealthAsync(r => r.Tags.Contains("ready"));
                var ok = report.Status == HealthStatus.Healthy;
                return ok ? Results.Ok(new { status = "ready", redisLatencyMs = pong.TotalMilliseconds }) : Results.StatusCode(503);
            }
            catch { return Results.StatusCode(503); }
        });

        // Files under wwwroot (the admin layout's css/tailwind.css) are answered before the session
        // middleware, so a stylesheet request loads no session.
        app.UseStaticFiles();
        // Placed before MapRazorPages and MapControllers, so the admin pages and controllers can
        // read the session.
        app.UseSession();
        // Must run before the /ws endpoint so that WebSocket upgrade requests are recognized. It
        // sends keep-alive pings every 20 seconds.
        app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(20) });

        // A plain HTTP request gets 400. An upgrade request is accepted and then held until the
        // manager's task for that socket completes.
        app.Map("/ws", async (HttpContext httpContext, NetworkManager manager) =>
        {
            if (!httpContext.WebSockets.IsWebSocketRequest)
            {
                httpContext.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }

            WebSocket ws = await httpContext.WebSockets.AcceptWebSocketAsync();
            await manager.AcceptWebSocketAsync(httpContext, ws);
        });

        // TCP_PORT selects the port, and an unset or non-numeric value falls back to 40000.
        int tcpPort = int.TryParse(Environment.GetEnvironmentVariable("TCP_PORT"), out int parsed) ? parsed : 40000;
        // Declared outside the try so the shutdown callback below can stop the listener.
        TcpListener? tcpListener = null;
        try
        {
            tcpListener = new TcpListener(IPAddress.Any, tcpPort);
            tcpListener.Start();
            app.Logger.LogInformation("TCP listening on {Port}", tcpPort);
        }
        catch (Exception ex)
        {
            app.Logger.LogCritical(ex, "Failed to start TCP listener on port {Port}", tcpPort);
            // Rethrowing ends Main, so the web host never starts when the port cannot be bound.
            throw;
        }

        // This is the same singleton that the /ws endpoint receives, so TCP and WebSocket clients
        // share one manager.
        NetworkManager networkManager = app.Services.GetRequiredService<NetworkManager>();
        // Both loops are started without awaiting so RunAsync can begin. They receive the stopping
        // token so they end on shutdown.
        _ = networkManager.AcceptTcpLoopAsync(tcpListener, app.Lifetime.ApplicationStopping);
        _ = networkManager.RunTickLoopAsync(app.Lifetime.ApplicationStopping);

        // Stopping the listener on shutdown releases the port, and any exception is swallowed so
        // the rest of shutdown continues.
        app.Lifetime.ApplicationStopping.Register(() =>
        {
            try { tcpListener?.Stop(); } catch { }
        });

        app.MapControllers();
        app.MapRazorPages();

        app.Logger.LogInformation("Admin panel available at /admin");
        // Blocks until the host shuts down, which is what triggers the stopping token used above.
        await app.RunAsync();
    }
}
