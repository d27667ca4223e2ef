/*
 * Reads one stored strategy and its child rows back into a BBT_StrategySpecV1 and returns it as
 * JSON. ExportAsync loads the strategy row first and stops with STRATEGY_NOT_FOUND unless exactly
 * one row comes back. Otherwise it loads leg groups, legs, indicators and triggers, each ordered
 * by id. ReadAsync runs one query with the strategy id as parameter and maps each row through a
 * lambda, and Get, Json and Date turn a database NULL into null.
 */
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using BBT_McpServer.Specs;
using Microsoft.Extensions.Logging;
using Npgsql;
using static BBT_McpServer.Specs.BBT_StrategySpecV1;

namespace BBT_McpServer.Services;

/// <summary>Rebuilds the v1 spec of a stored strategy from its rows; the result parses and applies again.</summary>
public sealed class BBT_StrategySpecExportService(BBT_DatabaseService db, ILogger<BBT_StrategySpecExportService> logger)
{
    public async Task<string> ExportAsync(long strategyId)
    {
        await using var connection = await db.OpenConnectionAsync();
        // Version is fixed at 1; whether the strategy exists is decided by the row count, not by
        // an exception.
        var strategies = await ReadAsync(connection, "SELECT * FROM bbt_strategies WHERE id = @id", strategyId, r => new BBT_StrategySpecV1
        {
            Version = "1",
            ApplyMode = Get<string>(r, "apply_mode"),
            EnterprisePolicy = Json<Policy>(r, "enterprise_policy"),
            Strategy = new StrategyInfo
            {
                Key = Get<string>(r, "strategy_key"),
                Name = Get<string>(r, "name"),
                Symbol = Get<string>(r, "symbol"),
                BacktestStartDate = Date(r, "backtest_start_date"),
                BacktestEndDate = Date(r, "backtest_end_date")
            }
        });
        // Any row count other than one gives STRATEGY_NOT_FOUND.
        if (strategies is not [var spec])
        {
            logger.LogInformation("Export of strategy {Id}: not found", strategyId);
            return new JsonObject
            {
                ["ok"] = false,
                ["error_code"] = "STRATEGY_NOT_FOUND",
                ["error_message"] = $"Strategie {strategyId} nicht gefunden.",
                ["details"] = new JsonObject { ["strategy_id"] = strategyId }
            }.ToJsonString();
        }

        // The child rows are read in id order on the same connection, one query at a time, and
        // each reader is disposed before the next query runs.
        spec.LegGroups = await ReadAsync(connection, "SELECT * FROM bbt_leg_groups WHERE strategy_id = @id ORDER BY id", strategyId, r => new LegGroup
        {
            Key = Get<string>(r, "group_key"),
            Name = Get<string>(r, "name"),
            Quantity = Get<int?>(r, "quantity"),
            EarlyExitTime = Get<string>(r, "early_exit_time"),
            EarlyExitMs = Get<long?>(r, "early_exit_ms"),
            StopLossPct = Get<decimal?>(r, "stop_loss_pct"),
            TakeProfitPct = Get<decimal?>(r, "take_profit_pct"),
            MinDteDays = Get<int?>(r, "min_dte_days"),
            MaxDteDays = Get<int?>(r, "max_dte_days")
        });
        // The join brings back group_key, since a leg row only holds leg_group_id.
        spec.Legs = await ReadAsync(connection,
            "SELECT l.*, g.group_key FROM bbt_legs l JOIN bbt_leg_groups g ON g.id = l.leg_group_id WHERE l.strategy_id = @id ORDER BY l.id", strategyId, r => new Leg
            {
                Key = Get<string>(r, "leg_key"),
                GroupKey = Get<string>(r, "group_key"),
                Name = Get<string>(r, "name"),
                ExecutionType = Get<string>(r, "execution_type"),
                OptionType = Get<string>(r, "option_type"),
                Quantity = Get<int?>(r, "quantity"),
                CriterionName = Get<string>(r, "criterion_name"),
                CriterionValue1 = Get<decimal?>(r, "criterion_value1"),
                CriterionValue2 = Get<decimal?>(r, "criterion_value2"),
                DependsOnLegKey = Get<string>(r, "depends_on_leg_key")
            });
        // Only the series is stored, so Expect is rebuilt from it alone and is null when the
        // column is NULL.
        spec.Indicators = await ReadAsync(connection, "SELECT * FROM bbt_indicators WHERE strategy_id = @id ORDER BY id", strategyId, r => new Indicator
        {
            Key = Get<string>(r, "indicator_key"),
            Name = Get<string>(r, "name"),
            Kind = Get<string>(r, "kind"),
            DataSource = Get<string>(r, "data_source"),
            AccuracyMs = Get<int?>(r, "accuracy_ms"),
            Expect = Get<string>(r, "expect_series") is { } series ? new Expectation { Series = series } : null,
            DslJson = Json<JsonElement?>(r, "dsl_json")
        });
        // Triggers come back from spec_json, the trigger as apply stored it, not from
        // trigger_json.
        spec.Triggers = await ReadAsync(connection, "SELECT spec_json FROM bbt_triggers WHERE strategy_id = @id ORDER BY id", strategyId,
            r => Json<Trigger>(r, "spec_json")!);

        return new JsonObject
        {
            ["ok"] = true,
            ["details"] = new JsonObject { ["spec"] = JsonSerializer.SerializeToNode(spec, JsonOptions) }
        }.ToJsonString();
    }

    private static async Task<List<T>> ReadAsync<T>(NpgsqlConnection connection, string sql, long strategyId, Func<DbDataReader, T> map)
    {
        await using var command = new NpgsqlCommand(sql, connection);
        // The name id binds the @id in each query.
        command.Parameters.AddWithValue("id", strategyId);
        await using var reader = await command.ExecuteReaderAsync();
        var rows = new List<T>();
        while (await reader.ReadAsync())
        {
            rows.Add(map(reader));
        }

        return rows;
    }

    /// <summary>
    /// A NULL column gives default, which is null for reference and nullable types; a column name
    /// absent from the result throws in GetOrdinal.
    /// </summary>
    private static T? Get<T>(DbDataReader r, string column) => r.IsDBNull(r.GetOrdinal(column)) ? default : r.GetFieldValue<T>(r.GetOrdinal(column));

    /// <summary>
    /// The column is read as text and deserialized with the spec's options; NULL gives default.
    /// </summary>
    private static T? Json<T>(DbDataReader r, string column) =>
        Get<string>(r, column) is { } json ? JsonSerializer.Deserialize<T>(json, JsonOptions) : default;

    /// <summary>
    /// Formatted as yyyy-MM-dd with the invariant culture, a form that Date on the apply side
    /// parses back.
    /// </summary>
    private static string? Date(DbDataReader r, string column) =>
        Get<DateOnly?>(r, column)?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
