/*
 * Checks that the preflight validator, not the parser, rejects three spec shapes. Each test parses
 * an inline JSON spec with TryParseV1 and asserts that the parse succeeded, so a later failure
 * cannot come from parsing. It then runs Validate on the parsed spec and expects IsOk false with
 * one specific error code. The tests share no state, and each builds its own parser and validator.
 */
using System.Text.Json;
using BBT_McpServer.Services;
using BBT_McpServer.Specs;
using BBT_McpServer.Specs.Validation;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace LocalMCP.Tests;

public sealed class BBT_StrategySpec_FlagsOnlySemantics_Tests
{
    [Fact]
    public void Preflight_Rejects_CombinedGateDsl_WhenRequireSplitGatesEnabled()
    {
        // The single gate indicator joins two comparisons on the same SPX_MINUTE source under one
        // "and" node, while the policy sets require_split_gates; the trigger refers to gate_all
        // through indicator_key. weekday_bitmask 62 is 2+4+8+16+32, which sets bits 1 through 5.
        var json = """
{
  "version": "1",
  "apply_mode": "merge",
  "enterprise_policy": { "version": 1, "require_split_gates": true },
  "strategy": { "key": "s1", "name": "S1", "symbol": "SPXW", "backtest_start_date":"2022-01-01", "backtest_end_date":"2022-01-03" },
  "leg_groups": [],
  "legs": [],
  "indicators": [
    {
      "key":"gate_all",
      "kind":"dsl",
      "name":"Gate",
      "dsl_json": {
        "dslSpec": {
          "engineVersion":"1",
          "outputType":"Bool",
          "expression": {
            "kind":"binary",
            "op":"and",
            "left": { "kind":"binary", "op":"gt", "left": { "kind":"source", "data_source":"SPX_MINUTE" }, "right": { "kind":"const", "value": 1 } },
            "right": { "kind":"binary", "op":"lt", "left": { "kind":"source", "data_source":"SPX_MINUTE" }, "right": { "kind":"const", "value": 2 } }
          }
        }
      }
    }
  ],
  "triggers": [
    { "key":"t1", "type":"weekday", "indicator_key":"gate_all", "from_date":"2022-01-01", "to_date":"2022-01-03", "weekday_bitmask":62, "times_of_day":["10:30"], "fire_type":3 }
  ]
}
""";

        var parser = new BBT_StrategySpecParser();
        var parsed = parser.TryParseV1(json, out var spec, out var parseCode, out var parseMessage, out var parseDetails);
        // The message carries the parse code, the message and the serialized details, so a spec
        // that stops parsing fails here with its reason and not at the validator; the spec! below
        // relies on this assertion having passed.
        Assert.True(parsed, $"Parse failed unexpectedly: {parseCode} {parseMessage} {JsonSerializer.Serialize(parseDetails)}");

        var validator = new BBT_StrategySpecPreflightValidator();
        var result = validator.Validate(spec!);

        // Checking the exact error code, not just IsOk, keeps the test from passing when some
        // other preflight rule rejects the spec first.
        Assert.False(result.IsOk);
        Assert.Equal("SPEC_GATES_MUST_BE_SPLIT", result.ErrorCode);
    }

    [Fact]
    public void Preflight_Rejects_ExitTimeTrigger_WhenEarlyExitNotConfigured()
    {
        // Both triggers use the host data indicator with the same dates and bitmask, and differ
        // only in time (10:30 against 15:55) and fire_type (3 against 1). The leg group carries
        // only a key and a name and the policy sets no flags, and with that setup the spec must be
        // refused with SPEC_EXIT_TIME_TRIGGER_NOT_ALLOWED.
        var json = """
{
  "version": "1",
  "apply_mode": "merge",
  "enterprise_policy": { "version": 1 },
  "strategy": { "key": "s1", "name": "S1", "symbol": "SPXW", "backtest_start_date":"2022-01-01", "backtest_end_date":"2022-01-03" },
  "leg_groups": [
    { "key":"lg1", "name":"LG1" }
  ],
  "legs": [],
  "indicators": [
    { "key":"host", "kind":"data", "name":"SPX Price", "data_source":"SPX_MINUTE", "accuracy_ms": 60000 }
  ],
  "triggers": [
    { "key":"entry_1030", "type":"weekday", "indicator_key":"host", "from_date":"2022-01-01", "to_date":"2022-01-03", "weekday_bitmask":62, "times_of_day":["10:30"], "fire_type":3 },
    { "key":"exit_1555", "type":"weekday", "indicator_key":"host", "from_date":"2022-01-01", "to_date":"2022-01-03", "weekday_bitmask":62, "times_of_day":["15:55"], "name":"Exit 15:55", "fire_type":1 }
  ]
}
""";

        var parser = new BBT_StrategySpecParser();
        var parsed = parser.TryParseV1(json, out var spec, out var parseCode, out var parseMessage, out var parseDetails);
        Assert.True(parsed, $"Parse failed unexpectedly: {parseCode} {parseMessage} {JsonSerializer.Serialize(parseDetails)}");

        var validator = new BBT_StrategySpecPreflightValidator();
        var result = validator.Validate(spec!);

        Assert.False(result.IsOk);
        Assert.Equal("SPEC_EXIT_TIME_TRIGGER_NOT_ALLOWED", result.ErrorCode);
    }

    [Fact]
    public void Preflight_Rejects_ConditionTrigger_WithScheduleFields()
    {
        // This condition trigger uses i1 as both indicator and dependent indicator, yet also
        // carries weekdays, times_of_day and from/to dates like the weekday triggers above. The
        // parser must still accept these fields so that the validator is the one to reject them.
        var json = """
{
  "version": "1",
  "apply_mode": "merge",
  "enterprise_policy": { "version": 1 },
  "strategy": { "key": "s1", "name": "S1", "symbol": "SPXW", "backtest_start_date":"2022-01-01", "backtest_end_date":"2022-01-03" },
  "leg_groups": [],
  "legs": [],
  "indicators": [
    { "key":"i1", "kind":"dsl", "name":"Pulse", "expect": { "series":"pulse_01" },
      "dsl_json": { "dslSpec": { "engineVersion":"1", "outputType":"Int", "expression": { "kind":"const", "value": 0 } } }
    }
  ],
  "triggers": [
    { "key":"t_bad", "type":"condition", "indicator_key":"i1", "dependent_indicator_key":"i1", "condition":"Equals",
      "compare_to_value": true, "target_value": 1,
      "weekdays":[1,2,3], "times_of_day":["10:05"], "from_date":"2022-01-01", "to_date":"2022-01-03"
    }
  ]
}
""";

        var parser = new BBT_StrategySpecParser();
        var parsed = parser.TryParseV1(json, out var spec, out var parseCode, out var parseMessage, out var parseDetails);
        Assert.True(parsed, $"Parse failed unexpectedly: {parseCode} {parseMessage} {JsonSerializer.Serialize(parseDetails)}");

        var validator = new BBT_StrategySpecPreflightValidator();
        var result = validator.Validate(spec!);

        Assert.False(result.IsOk);
        Assert.Equal("SPEC_TRIGGER_FIELDS_INVALID_FOR_TYPE", result.ErrorCode);
    }
}
