/*
 * Wraps one NpgsqlDataSource built from the connection string; each OpenConnectionAsync call
 * returns an open connection that the caller must dispose.
 */
using Microsoft.Extensions.Logging;
using Npgsql;

namespace BBT_McpServer.Services;

/// <summary>Opens connections to the backtester's PostgreSQL database (schema: db/schema.sql).</summary>
public sealed class BBT_DatabaseService(string connectionString, ILogger<BBT_DatabaseService> logger)
{
    private readonly NpgsqlDataSource dataSource = NpgsqlDataSource.Create(connectionString);

    public async Task<NpgsqlConnection> OpenConnectionAsync()
    {
        logger.LogDebug("Opening a database connection");
        return await dataSource.OpenConnectionAsync();
    }
}
