/*
 * Checks the preflight rule for schedule triggers that use every_minute_in_backtest_range. When
 * enterprise_policy does not set allow_every_minute_schedule and the trigger has no throttle,
 * validation fails with VALIDATION_ERROR. When that flag is set to true, the same spec passes. The
 * two specs differ only in that flag, so the pair of tests isolates its effect.
 */
namespace LocalMCP.Tests;

using System;
using System.Text.Json;
using BBT_McpServer.Specs;
using BBT_McpServer.Specs.Validation;
using Xunit;

public sealed class BBT_StrategySpecEveryMinuteSchedulePolicy_Tests
{
    [Fact]
    public void Preflight_Rejects_EveryMinuteSchedule_WithoutThrottle_AndWithoutPolicy()
    {
        // The policy object carries only a version, so the every-minute permission is absent.
        var full = """
        {
          "version": "1",
          "apply_mode": "merge",
          "enterprise_policy": { "version": 1 },
          "strategy": { "key": "s1", "name": "S1", "symbol": "SPXW", "backtest_start_date":"2022-01-01", "backtest_end_date":"2022-01-03" },
          "leg_groups": [],
          "legs": [],
          "indicators": [
            { "key":"i1", "kind":"data", "name":"SPX Price", "data_source":"SPX_MINUTE", "accuracy_ms": 60000 }
          ],
          "triggers": [
            { "key":"t1", "type":"schedule", "schedule":"every_minute_in_backtest_range", "indicator_key":"i1", "fire_type":3 }
          ]
        }
        """;

        var parser = new BBT_StrategySpecParser();
        // Details are serialized to JSON so their contents appear in the failure message.
        Assert.True(parser.TryParseV1(full, out var spec, out var errorCode, out var errorMessage, out var details),
            $"Parse failed unexpectedly: {errorCode} {errorMessage} {JsonSerializer.Serialize(details)}");

        var validator = new BBT_StrategySpecPreflightValidator();
        var res = validator.Validate(spec!);
        // A rejection must carry the generic VALIDATION_ERROR code and an error whose text
        // mentions every_minute, matched case-insensitively.
        Assert.False(res.IsOk);
        Assert.Equal("VALIDATION_ERROR", res.ErrorCode);
        Assert.Contains(res.ValidationErrors, e => e.ToString().Contains("every_minute", StringComparison.OrdinalIgnoreCase));
    }

    [Fact]
    public void Preflight_Allows_EveryMinuteSchedule_WhenPolicyEnabled()
    {
        // Setting allow_every_minute_schedule to true is the only change from the rejected spec
        // above.
        var full = """
        {
          "version": "1",
          "apply_mode": "merge",
          "enterprise_policy": { "version": 1, "allow_every_minute_schedule": true },
          "strategy": { "key": "s1", "name": "S1", "symbol": "SPXW", "backtest_start_date":"2022-01-01", "backtest_end_date":"2022-01-03" },
          "leg_groups": [],
          "legs": [],
          "indicators": [
            { "key":"i1", "kind":"data", "name":"SPX Price", "data_source":"SPX_MINUTE", "accuracy_ms": 60000 }
          ],
          "triggers": [
            { "key":"t1", "type":"schedule", "schedule":"every_minute_in_backtest_range", "indicator_key":"i1", "fire_type":3 }
          ]
        }
        """;

        var parser = new BBT_StrategySpecParser();
        Assert.True(parser.TryParseV1(full, out var spec, out var errorCode, out var errorMessage, out var details),
            $"Parse failed unexpectedly: {errorCode} {errorMessage} {JsonSerializer.Serialize(details)}");

        var validator = new BBT_StrategySpecPreflightValidator();
        var res = validator.Validate(spec!);
        // With the policy flag set, the every-minute trigger passes preflight even though it still
        // has no throttle.
        Assert.True(res.IsOk);
    }
}
