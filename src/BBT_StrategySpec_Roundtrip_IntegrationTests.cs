/*
 * Runs an end-to-end round trip against a real database. A minimal spec is parsed, applied,
 * exported back by the strategy id the apply returns, and the exported spec is parsed again with
 * the same parser. The apply and export services share one database service, so the export reads
 * from the same store the apply wrote to. Without a connection string in the environment, the test
 * returns early.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using BBT_McpServer.Specs;
using BBT_McpServer.Services;
using BBT_McpServer.Specs.Validation;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace LocalMCP.Tests;

public sealed class BBT_StrategySpec_Roundtrip_IntegrationTests
{
    [Fact]
    public async Task Apply_ThenExport_ThenParse_Works_WhenTestDbIsConfigured()
    {
        var connectionString = Environment.GetEnvironmentVariable("BBT_TEST_DB_CONNECTION");
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            // Returning instead of failing lets the suite run where no test database exists, and
            // xUnit then reports the test as passed.
            return;
        }

        var db = new BBT_DatabaseService(connectionString, NullLogger<BBT_DatabaseService>.Instance);

        var parser = new BBT_StrategySpecParser();
        var validator = new BBT_StrategySpecPreflightValidator();

        var applyService = new BBT_StrategySpecApplyService(
            db: db,
            validator: validator,
            specParser: parser,
            logger: NullLogger<BBT_StrategySpecApplyService>.Instance);

        var exportService = new BBT_StrategySpecExportService(
            db: db,
            logger: NullLogger<BBT_StrategySpecExportService>.Instance);

        // Minimal valid spec: one data indicator and one schedule trigger.
        // Note: This is an integration test and requires a migrated DB.
        var applySpecJson = """
{
  "version": "1",
  "apply_mode": "merge",
  "strategy": { "key": "test_strategy_roundtrip", "name": "BBT_Test_Roundtrip", "symbol": "SPX" },
  "leg_groups": [],
  "legs": [],
  "indicators": [
    { "key": "i_host", "name": "Host", "kind": "data", "data_source": "SPX_MINUTE", "accuracy_ms": 60000 }
  ],
  "triggers": [
    {
      "key": "t_host",
      "type": "schedule",
      "schedule": "weekday_at_times",
      "name": "HostSchedule",
      "indicator_key": "i_host",
      "from_date": "2025-01-01",
      "to_date": "2025-01-03",
      "weekday_bitmask": 62,
      "times_of_day": ["09:30"],
      "fire_type": 3
    }
  ]
}
""";

        var parsed = parser.TryParseV1(
            json: applySpecJson,
            spec: out var spec,
            errorCode: out var parseCode,
            errorMessage: out var parseMessage,
            details: out var parseDetails);

        Assert.True(parsed, $"Spec parse failed: {parseCode} {parseMessage} {JsonSerializer.Serialize(parseDetails)}");

        // ApplyAsync returns a JSON string, not an object, so the result is read through
        // JsonDocument and must report ok as true.
        var applyResultJson = await applyService.ApplyAsync(spec!);

        using var applyDoc = JsonDocument.Parse(applyResultJson);
        Assert.True(applyDoc.RootElement.GetProperty("ok").GetBoolean());

        // GetProperty throws when a key is missing, and GetInt64 throws when the value is not a
        // number, so a malformed apply result fails the test at this point as well as through the
        // positive-id check.
        var strategyId = applyDoc.RootElement.GetProperty("created").GetProperty("strategy_id").GetInt64();
        Assert.True(strategyId > 0);

        var exportResultJson = await exportService.ExportAsync(strategyId);
        using var exportDoc = JsonDocument.Parse(exportResultJson);
        Assert.True(exportDoc.RootElement.GetProperty("ok").GetBoolean());

        // The exported spec sits under details.spec. GetRawText copies it out as a string so it
        // can be fed back to TryParseV1, which shows that the export output is accepted by the
        // same parser that reads input specs.
        var specElement = exportDoc.RootElement.GetProperty("details").GetProperty("spec");
        var exportedSpecJson = specElement.GetRawText();

        var reparsed = parser.TryParseV1(
            json: exportedSpecJson,
            spec: out var exportedSpec,
            errorCode: out var exportParseCode,
            errorMessage: out var exportParseMessage,
            details: out _);

        Assert.True(reparsed, $"Exported spec parse failed: {exportParseCode} {exportParseMessage}");
        // Only the version is compared here: the round trip checks that the export can be parsed,
        // not that it matches the applied spec field by field.
        Assert.Equal("1", exportedSpec!.Version);
    }
}
