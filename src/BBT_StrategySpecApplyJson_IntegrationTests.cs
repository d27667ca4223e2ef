using System;
using System.Text.Json;
using System.Threading.Tasks;
using BBT_McpServer.Services;
using BBT_McpServer.Specs;
using BBT_McpServer.Specs.Validation;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace LocalMCP.Tests;

/// <summary>Needs the test database (BBT_TEST_DB_CONNECTION), as the round-trip test.</summary>
public sealed class BBT_StrategySpecApplyJson_IntegrationTests
{
    [Fact]
    public async Task ApplyJsonAsync_CanonicalizesWithUserMessage_StoresCanonicalValues()
    {
        var connectionString = Environment.GetEnvironmentVariable("BBT_TEST_DB_CONNECTION");
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            return;
        }

        var db = new BBT_DatabaseService(connectionString, NullLogger<BBT_DatabaseService>.Instance);
        var applyService = new BBT_StrategySpecApplyService(db, new BBT_StrategySpecPreflightValidator(), new BBT_StrategySpecParser(),
            NullLogger<BBT_StrategySpecApplyService>.Instance);
        var exportService = new BBT_StrategySpecExportService(db, NullLogger<BBT_StrategySpecExportService>.Instance);

        // Legacy start_date/end_date, and a stop loss given only in the user's message.
        const string specJson = """
{
  "version": "1",
  "strategy": { "key": "test_apply_json", "name": "BBT_Test_ApplyJson", "symbol": "SPXW", "start_date": "2022-07-01", "end_date": "2022-07-05" },
  "leg_groups": [ { "key": "lg1", "name": "LG" } ],
  "legs": [ { "key": "leg1", "group_key": "lg1", "execution_type": "Sell", "option_type": "P", "quantity": 1, "criterion_name": "delta", "criterion_value1": 0.2 } ],
  "indicators": [ { "key": "host", "kind": "data", "name": "SPX", "data_source": "SPX_MINUTE", "accuracy_ms": 60000 } ],
  "triggers": [ { "key": "entry", "type": "weekday", "indicator_key": "host", "weekday_bitmask": 62, "times_of_day": ["10:30"], "fire_type": 3 } ]
}
""";

        var result = await applyService.ApplyJsonAsync(specJson, "Stop Loss bei Faktor 1,5.");
        using var applied = JsonDocument.Parse(result);
        Assert.True(applied.RootElement.GetProperty("ok").GetBoolean(), result);
        Assert.NotEmpty(applied.RootElement.GetProperty("canonicalization_notes").EnumerateArray());

        var export = await exportService.ExportAsync(applied.RootElement.GetProperty("created").GetProperty("strategy_id").GetInt64());
        var spec = JsonDocument.Parse(export).RootElement.GetProperty("details").GetProperty("spec");
        Assert.Equal("2022-07-01", spec.GetProperty("strategy").GetProperty("backtest_start_date").GetString());
        Assert.Equal(1.5m, spec.GetProperty("leg_groups")[0].GetProperty("stop_loss_pct").GetDecimal());
        Assert.Equal("Delta", spec.GetProperty("legs")[0].GetProperty("criterion_name").GetString());
    }
}
