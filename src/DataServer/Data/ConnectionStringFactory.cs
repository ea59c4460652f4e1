/*
 * Builds a MySQL connection string from environment variables. A full explicit string is used when
 * one is set. Otherwise the string is assembled from separate host, port, database, credential and
 * pool variables.
 */
using System;
using MySqlConnector;

namespace DataServer.Data;

public static class ConnectionStringFactory
{
    // Constructs a MySqlConnector connection string from environment variables.
    public static string BuildMySqlFromEnv()
    {
        string? conn = Environment.GetEnvironmentVariable("DB_CONNECTION_STRING");
        // A non-blank DB_CONNECTION_STRING wins outright: it is returned unchanged, and none of
        // the other variables are read or checked.
        if (!string.IsNullOrWhiteSpace(conn)) return conn!; // allow explicit override

        var host = Req("DB_HOST");
        // When DB_PORT is missing or not an integer, the port falls back to 3306; for example,
        // "abc" yields 3306.
        var port = int.TryParse(Environment.GetEnvironmentVariable("DB_PORT"), out var p) ? p : 3306;
        var db = Req("DB_NAME");
        var user = Req("DB_USER");
        var pass = Req("DB_PASSWORD");

        // DB_MAX_POOL is clamped to at least 1, so "0" gives 1. When it is unset or unparseable,
        // the pool size is 50.
        var csb = new MySqlConnectionStringBuilder
        {
            Server = host,
            Port = (uint)port,
            Database = db,
            UserID = user,
            Password = pass,
            Pooling = true,
            MinimumPoolSize = 0,
            MaximumPoolSize = (uint)(int.TryParse(Environment.GetEnvironmentVariable("DB_MAX_POOL"), out var mp) ? Math.Max(1, mp) : 50),
        };

        return csb.ConnectionString;
    }

    static string Req(string name, bool required = true)
    {
        var v = Environment.GetEnvironmentVariable(name);
        if (required && string.IsNullOrWhiteSpace(v))
            throw new InvalidOperationException($"Missing required environment variable: {name}");
        return v ?? string.Empty;
    }
}
