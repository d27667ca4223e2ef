/*
 * Exercises the spec apply service end to end. JSON text goes through ApplyJsonAsync, or an
 * already parsed spec goes through ApplyAsync, and the returned JSON is checked for ok,
 * error_code, canonicalization_notes, repairs and created ids. Tests that write read
 * BBT_TEST_DB_CONNECTION, and when it is unset they return early and pass without asserting. The
 * refusal test instead points at an address where no database is expected, so its results must
 * come from checks made before any write. Export reads back what was stored.
 */
using System.Text.Json;
using BBT_McpServer.Services;
using BBT_McpServer.Specs;
using BBT_McpServer.Specs.Validation;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace LocalMCP.Tests;

/// <summary>
/// ApplyJsonAsync, and apply results for specs that are refused before anything is written (no
/// database needed). The tests that write need BBT_TEST_DB_CONNECTION, as the round-trip test.
/// </summary>
public sealed class BBT_StrategySpecApplyService_Tests
{
    /// <summary>
    /// DISABLE is replaced with true or false before parsing, toggling
    /// enterprise_policy.disable_autorepair. The spec has a single pulse indicator expecting series
    /// pulse_01 and no triggers, which the repair step fills in only when repair is allowed.
    /// </summary>
    private const string PulseWithoutTriggers = """
        {"version":"1","enterprise_policy":{"disable_autorepair":DISABLE},
         "strategy":{"key":"test_apply_repair","name":"BBT_Test_ApplyRepair","symbol":"SPX","backtest_start_date":"2022-01-03","backtest_end_date":"2022-01-07"},
         "indicators":[{"key":"pulse","kind":"dsl","expect":{"series":"pulse_01"},
           "dsl_json":{"dslSpec":{"outputType":"Int","expression":{"kind":"if","condition":{"kind":"const","value":true},"then":{"kind":"const","value":1},"else":{"kind":"const","value":0}}}}}],
         "triggers":[]}
        """;

    /// <summary>
    /// Each call builds a new service for the given connection string, with logs discarded by the
    /// null logger.
    /// </summary>
    private static BBT_DatabaseService Db(string connectionString) => new(connectionString, NullLogger<BBT_DatabaseService>.Instance);

    /// <summary>
    /// Uses the real preflight validator and parser, so these tests cover the whole pipeline rather
    /// than the service alone.
    /// </summary>
    private static BBT_StrategySpecApplyService ApplyService(BBT_DatabaseService db) =>
        new(db, new BBT_StrategySpecPreflightValidator(), new BBT_StrategySpecParser(), NullLogger<BBT_StrategySpecApplyService>.Instance);

    [Fact]
    public async Task ApplyJsonAsync_CanonicalizesWithUserMessage_StoresCanonicalValues()
    {
        // Without a test database the test ends here and counts as passed.
        var connectionString = Environment.GetEnvironmentVariable("BBT_TEST_DB_CONNECTION");
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            return;
        }

        var db = Db(connectionString);
        var applyService = ApplyService(db);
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

        // The user message gives the stop loss as 1,5 with a decimal comma; the export below
        // expects it stored as 1.5.
        var result = await applyService.ApplyJsonAsync(specJson, "Stop Loss bei Faktor 1,5.");
        using var applied = JsonDocument.Parse(result);
        // The raw result is the failure message, so a refused apply shows its whole error JSON.
        Assert.True(applied.RootElement.GetProperty("ok").GetBoolean(), result);
        // Canonicalization must have rewritten something here, so the notes may not be empty.
        Assert.NotEmpty(applied.RootElement.GetProperty("canonicalization_notes").EnumerateArray());

        var export = await exportService.ExportAsync(applied.RootElement.GetProperty("created").GetProperty("strategy_id").GetInt64());
        var spec = JsonDocument.Parse(export).RootElement.GetProperty("details").GetProperty("spec");
        // The legacy start_date comes back under backtest_start_date.
        Assert.Equal("2022-07-01", spec.GetProperty("strategy").GetProperty("backtest_start_date").GetString());
        Assert.Equal(1.5m, spec.GetProperty("leg_groups")[0].GetProperty("stop_loss_pct").GetDecimal());
        // The lower-case criterion delta is stored in its canonical spelling.
        Assert.Equal("Delta", spec.GetProperty("legs")[0].GetProperty("criterion_name").GetString());
    }

    [Fact]
    public async Task ApplyJsonAsync_NamedExitScheduleBecomesEarlyExit_TriggerWithoutTypeIsRefused()
    {
        var connectionString = Environment.GetEnvironmentVariable("BBT_TEST_DB_CONNECTION");
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            return;
        }

        var service = ApplyService(Db(connectionString));
        // Both policy flags are on. The entry trigger uses weekday points, while t_exit is an
        // every-minute schedule named like a time with exit fire_type 1, the shape the exit rule
        // turns into a leg-group early exit.
        const string Spec = """
            {"version":"1","enterprise_policy":{"canonicalize_every_minute_named_like_time_to_weekday":true,"canonicalize_exit_time_triggers_to_early_exit":true},
             "strategy":{"key":"test_apply_exit","name":"BBT_Test_ApplyExit","symbol":"SPX","backtest_start_date":"2022-01-03","backtest_end_date":"2022-01-07"},
             "leg_groups":[{"key":"g","name":"G"}],
             "indicators":[{"key":"h","kind":"data","data_source":"SPX_MINUTE"}],
             "triggers":[{"key":"entry","type":"weekday","indicator_key":"h","times_of_day":["10:30"],"fire_type":3},
                         {"key":"t_exit","type":"schedule","schedule":"every_minute_in_backtest_range","name":"Exit 15:55","indicator_key":"h","min_time_between_ms":60000,"fire_type":1}]}
            """;

        var applied = JsonDocument.Parse(await service.ApplyJsonAsync(Spec)).RootElement;
        Assert.True(applied.GetProperty("ok").GetBoolean(), applied.GetRawText());
        // Success alone is not enough: a note must mention early_exit_time, showing that the exit
        // trigger was converted.
        Assert.Contains(applied.GetProperty("canonicalization_notes").EnumerateArray(), n => n.GetString()!.Contains("early_exit_time"));

        // Only the entry trigger contains "type":"weekday", so the replace leaves exactly that
        // trigger without a type, which must be refused with TRIGGER_INVALID.
        var untyped = JsonDocument.Parse(await service.ApplyJsonAsync(Spec.Replace("\"type\":\"weekday\",", ""))).RootElement;
        Assert.Equal("TRIGGER_INVALID", untyped.GetProperty("error_code").GetString());
    }

    [Fact]
    public async Task RefusedSpecs_GiveErrorJson_WithoutTouchingTheDatabase()
    {
        // Port 1 on the loopback address, where no database is expected to listen; the asserted
        // error codes therefore have to come before any database work.
        var service = ApplyService(Db("Host=127.0.0.1;Port=1;Database=unused"));

        // Version 2 is refused, yet the response still carries non-empty canonicalization notes.
        var parseError = JsonDocument.Parse(await service.ApplyJsonAsync("""{"version":"2","strategy":{"key":"s","name":"S","symbol":"SPX","start_date":"2022-01-03"}}""")).RootElement;
        Assert.False(parseError.GetProperty("ok").GetBoolean());
        Assert.Equal("UNSUPPORTED_SPEC_VERSION", parseError.GetProperty("error_code").GetString());
        Assert.NotEmpty(parseError.GetProperty("canonicalization_notes").EnumerateArray());

        // The spec is parsed here and handed to ApplyAsync as an object, so this path is tested
        // without ApplyJsonAsync.
        Assert.True(new BBT_StrategySpecParser().TryParseV1(PulseWithoutTriggers.Replace("DISABLE", "true"), out var spec, out _, out _, out _));
        var refused = JsonDocument.Parse(await service.ApplyAsync(spec)).RootElement;
        Assert.False(refused.GetProperty("ok").GetBoolean());
        Assert.Equal("VALIDATION_ERROR", refused.GetProperty("error_code").GetString());
        // With autorepair disabled the spec is refused, and the first repair entry mentions
        // disable_autorepair.
        Assert.Contains("disable_autorepair", refused.GetProperty("repairs")[0].GetString());
    }

    [Fact]
    public async Task AutoRepairedSpec_IsApplied_AndUnknownStrategyIsNotFound()
    {
        var connectionString = Environment.GetEnvironmentVariable("BBT_TEST_DB_CONNECTION");
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            return;
        }

        var db = Db(connectionString);
        // The same spec with autorepair allowed is applied, lists its repairs, and its created
        // triggers include the generated auto_pulse_condition_equals_1.
        Assert.True(new BBT_StrategySpecParser().TryParseV1(PulseWithoutTriggers.Replace("DISABLE", "false"), out var spec, out _, out _, out _));
        var applied = JsonDocument.Parse(await ApplyService(db).ApplyAsync(spec)).RootElement;
        Assert.True(applied.GetProperty("ok").GetBoolean(), applied.GetRawText());
        Assert.NotEmpty(applied.GetProperty("repairs").EnumerateArray());
        Assert.True(applied.GetProperty("created").GetProperty("triggers").TryGetProperty("auto_pulse_condition_equals_1", out _));

        var export = new BBT_StrategySpecExportService(db, NullLogger<BBT_StrategySpecExportService>.Instance);
        // -1 is not a stored id, so export answers with error JSON instead of throwing.
        var missing = JsonDocument.Parse(await export.ExportAsync(-1)).RootElement;
        Assert.False(missing.GetProperty("ok").GetBoolean());
        Assert.Equal("STRATEGY_NOT_FOUND", missing.GetProperty("error_code").GetString());
    }
}
