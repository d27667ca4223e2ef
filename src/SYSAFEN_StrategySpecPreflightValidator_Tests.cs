/*
 * Runs the strategy spec preflight validator against small v1 spec JSON strings and checks its
 * verdicts. Every test parses its JSON with SYSAFEN_StrategySpecParser.TryParseV1 and asserts that
 * parsing succeeded, so any failure that follows belongs to the validator. It then passes the
 * parsed spec to Validate and inspects IsOk, ErrorCode, Warnings or the serialized ErrorDetails.
 * The cases are an indicator with no trigger, repeated EMA helpers (a warning only), a pulse_01
 * indicator with no condition trigger, a redundant schedule host, several scheduling triggers on
 * one indicator, and two enterprise_policy checks.
 */
namespace LocalMCP.Tests;

using System;
using System.Text.Json;
using Xunit;
using SYSAFEN_McpServer.Specs;
using SYSAFEN_McpServer.Specs.Validation;

/// <summary>
/// There is no shared state: each fact builds its own parser and validator, so the tests do not
/// depend on run order.
/// </summary>
public sealed class SYSAFEN_StrategySpecPreflightValidator_Tests
{
    /// <summary>
    /// The only data indicator, i1, appears in no trigger's indicator_key because the triggers
    /// array is empty, and the validator must reject the spec with SPEC_INDICATOR_HAS_NO_TRIGGER.
    /// </summary>
    [Fact]
    public void Validate_IndicatorWithoutTrigger_ReturnsSpecIndicatorHasNoTrigger()
    {
        var spec = """
        {
          "version": "1",
          "strategy": { "key": "s1", "name": "S1", "symbol": "SPX" },
          "leg_groups": [],
          "legs": [],
          "indicators": [
            { "key": "i1", "name": "I1", "kind": "data", "data_source": "SPX_MINUTE", "accuracy_ms": 60000 }
          ],
          "triggers": []
        }
        """;

        var parser = new SYSAFEN_StrategySpecParser();
        // The failure message includes the parser's code, message and details, so a broken fixture
        // shows up as a parse error and is not mistaken for a validator result.
        Assert.True(parser.TryParseV1(spec, out var parsed, out var _parseCodeA, out var _parseMessageA, out var _parseDetailsA), $"Parser failed unexpectedly: {_parseCodeA} {_parseMessageA} {_parseDetailsA}"); 

        var v = new SYSAFEN_StrategySpecPreflightValidator();
        // Validate receives the parsed object, not the raw JSON, so the validator only sees what
        // TryParseV1 produced.
        var res = v.Validate(parsed);

        Assert.False(res.IsOk);
        Assert.Equal("SPEC_INDICATOR_HAS_NO_TRIGGER", res.ErrorCode);
    }

    /// <summary>
    /// Two dsl indicators compute ema over the same SPX_MINUTE source, with periods 8 and 21, and
    /// each has its own weekday trigger. With no enterprise_policy present the validator must still
    /// return IsOk but add a warning. The policy test further down turns the same pattern into an
    /// error.
    /// </summary>
    [Fact]
    public void Validate_MultipleEmaHelpers_EmitsWarningButDoesNotFail()
    {
        var spec = """
        {
          "version": "1",
          "strategy": { "key": "s1", "name": "S1", "symbol": "SPX" },
          "leg_groups": [],
          "legs": [],
          "indicators": [
            {
              "key": "ema_8",
              "name": "EMA8",
              "kind": "dsl",
              "accuracy_ms": 60000,
              "dsl_json": { "expression": { "kind": "ema", "expr": { "kind": "source", "data_source": "SPX_MINUTE" }, "period": 8 }, "outputType": "Decimal" }
            },
            {
              "key": "ema_21",
              "name": "EMA21",
              "kind": "dsl",
              "accuracy_ms": 60000,
              "dsl_json": { "expression": { "kind": "ema", "expr": { "kind": "source", "data_source": "SPX_MINUTE" }, "period": 21 }, "outputType": "Decimal" }
            }
          ],
          "triggers": [
            {
              "key": "t1",
              "type": "weekday",
              "name": "AllDayGrid",
              "indicator_key": "ema_8",
              "from_date": "2022-01-01",
              "to_date": "2022-01-03",
              "weekday_bitmask": 62,
              "times_of_day": ["09:30-16:00"],
              "fire_type": 3
            },
            {
              "key": "t2",
              "type": "weekday",
              "name": "AllDayGrid2",
              "indicator_key": "ema_21",
              "from_date": "2022-01-01",
              "to_date": "2022-01-03",
              "weekday_bitmask": 62,
              "times_of_day": ["09:30-16:00"],
              "fire_type": 3
            }
          ]
        }
        """;

        var parser = new SYSAFEN_StrategySpecParser();
        Assert.True(parser.TryParseV1(spec, out var parsed, out var _parseCodeB, out var _parseMessageB, out var _parseDetailsB), $"Parser failed unexpectedly: {_parseCodeB} {_parseMessageB} {_parseDetailsB}"); 

        var v = new SYSAFEN_StrategySpecPreflightValidator();
        var res = v.Validate(parsed);

        Assert.True(res.IsOk);
        // The match is a case-insensitive substring, so the rest of the warning text can change
        // without breaking this test, but the EMA-Helper token must stay.
        Assert.Contains(res.Warnings, w => w.Contains("EMA-Helper", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The only trigger is a schedule trigger, so no condition trigger checks the pulse value. The
    /// validator must fail with the generic VALIDATION_ERROR code and put a suggested fix into
    /// ErrorDetails.
    /// </summary>
    [Fact]
    public void Validate_Pulse01MissingCondition_EmitsFixSuggestion()
    {
        // Expect a helper-level situation: pulse_01 series but the DSL always returns 1.
        var spec = """
        {
          "version": "1",
          "strategy": { "key": "s1", "name": "S1", "symbol": "SPX" },
          "leg_groups": [],
          "legs": [],
          "indicators": [
            {
              "key": "ind_entry_pulse",
              "name": "Entry Pulse",
              "kind": "dsl",
              "accuracy_ms": 60000,
              "expect": { "series": "pulse_01" },
              "dsl_json": {
                "dslSpec": {
                  "engineVersion": "1",
                  "outputType": "Int",
                  "expression": { "kind":"if", "condition": { "kind":"const", "value": true }, "then": { "kind":"const", "value": 1 }, "else": { "kind":"const", "value": 0 } }
                }
              }
            }
          ],
          "triggers": [
            { "key":"t_sched", "type":"schedule", "indicator_key":"ind_entry_pulse", "schedule":"every_minute_in_backtest_range", "fire_type": 3 }
          ]
        }
        """;

        var parser = new SYSAFEN_StrategySpecParser();
        Assert.True(parser.TryParseV1(spec, out var parsed, out var _parseCodeC, out var _parseMessageC, out var _parseDetailsC), $"Parser failed unexpectedly: {_parseCodeC} {_parseMessageC} {_parseDetailsC}"); 

        var v = new SYSAFEN_StrategySpecPreflightValidator();
        var res = v.Validate(parsed);

        Assert.False(res.IsOk);
        Assert.Equal("VALIDATION_ERROR", res.ErrorCode);

        // ErrorDetails is serialized as object so that its runtime shape is written out. The
        // substring checks below then depend on snake_case property names and on the serializer's
        // default compact output, which has no space after colons.
        var detailsJson = JsonSerializer.Serialize<object>(res.ErrorDetails);
        Assert.Contains("FIX_PULSE_01_WIRING", detailsJson);
        // The expected key embeds the indicator key ind_entry_pulse between an auto_ prefix and a
        // _condition_equals_1 suffix, so renaming the indicator in the fixture changes this
        // expectation.
        Assert.Contains("\"key\":\"auto_ind_entry_pulse_condition_equals_1\"", detailsJson);
        Assert.Contains("\"type\":\"condition\"", detailsJson);
        // The 1 is unquoted in the match, so target_value must be serialized as a number, not as
        // the string "1".
        Assert.Contains("\"target_value\":1", detailsJson);
    }

    /// <summary>
    /// Two indicators each carry their own every_minute_in_backtest_range schedule trigger: the
    /// data indicator host_every_minute and the dsl_gate. The validator must reject this with
    /// SPEC_REDUNDANT_SCHEDULE_HOST, and the details must name the host indicator.
    /// </summary>
    [Fact]
    public void Validate_RedundantScheduleHost_WithScheduleType_IsRejected()
    {
        var spec = """
        {
          "version": "1",
          "strategy": { "key": "s1", "name": "S1", "symbol": "SPX", "backtest_start_date":"2022-01-01", "backtest_end_date":"2022-01-02" },
          "leg_groups": [],
          "legs": [],
          "indicators": [
            { "key": "host_every_minute", "name": "Host Every Minute", "kind": "data", "data_source": "SPX_MINUTE", "accuracy_ms": 60000 },
            { "key": "dsl_gate", "name": "Gate", "kind": "dsl", "accuracy_ms": 60000, "dsl_json": { "expression": { "kind":"const", "value": true }, "outputType": "Bool" } }
          ],
          "triggers": [
            { "key":"t_host_sched", "type":"schedule", "schedule":"every_minute_in_backtest_range", "indicator_key":"host_every_minute", "fire_type":3 },
            { "key":"t_dsl_sched", "type":"schedule", "schedule":"every_minute_in_backtest_range", "indicator_key":"dsl_gate", "fire_type":3 }
          ]
        }
        """;

        var parser = new SYSAFEN_StrategySpecParser();
        // Unlike the first three tests, the parse details go through JsonSerializer before being
        // placed in the failure message.
        Assert.True(parser.TryParseV1(spec, out var parsed, out var _parseCode, out var _parseMessage, out var _parseDetails), $"Parse failed unexpectedly: {_parseCode} {_parseMessage} {JsonSerializer.Serialize(_parseDetails)}");

        var v = new SYSAFEN_StrategySpecPreflightValidator();
        var res = v.Validate(parsed);

        Assert.False(res.IsOk);
        // Only the code and the host key are checked, so the test does not fix which of the two
        // schedule triggers the details list.
        Assert.Equal("SPEC_REDUNDANT_SCHEDULE_HOST", res.ErrorCode);
        var detailsJson = JsonSerializer.Serialize<object>(res.ErrorDetails);
        Assert.Contains("host_every_minute", detailsJson);
    }

    /// <summary>
    /// Indicator i1 has a schedule trigger and also a date_range trigger. Rejection with
    /// SPEC_MULTIPLE_SCHEDULE_TRIGGERS shows that date_range counts as a scheduling trigger
    /// alongside schedule.
    /// </summary>
    [Fact]
    public void Validate_MultipleScheduleTriggersOnSameIndicator_IsRejected()
    {
        var spec = """
        {
          "version": "1",
          "strategy": { "key": "s1", "name": "S1", "symbol": "SPX", "backtest_start_date":"2022-01-01", "backtest_end_date":"2022-01-02" },
          "leg_groups": [],
          "legs": [],
          "indicators": [
            { "key": "i1", "name": "I1", "kind": "dsl", "accuracy_ms": 60000, "dsl_json": { "expression": { "kind":"const", "value": true }, "outputType": "Bool" } }
          ],
          "triggers": [
            { "key":"t_sched", "type":"schedule", "schedule":"every_minute_in_backtest_range", "name":"EveryMinute", "indicator_key":"i1", "fire_type":3 },
            { "key":"t_range", "type":"date_range", "name":"DateRange", "indicator_key":"i1", "from_date":"2022-01-01", "to_date":"2022-01-02", "times_of_day":["09:30"], "fire_type":3 }
          ]
        }
        """;

        var parser = new SYSAFEN_StrategySpecParser();
        Assert.True(parser.TryParseV1(spec, out var parsed, out var _parseCode, out var _parseMessage, out var _parseDetails), $"Parse failed unexpectedly: {_parseCode} {_parseMessage} {JsonSerializer.Serialize(_parseDetails)}");

        var v = new SYSAFEN_StrategySpecPreflightValidator();
        var res = v.Validate(parsed);

        Assert.False(res.IsOk);
        Assert.Equal("SPEC_MULTIPLE_SCHEDULE_TRIGGERS", res.ErrorCode);
        var detailsJson = JsonSerializer.Serialize<object>(res.ErrorDetails);
        // The indicator key is matched together with its quoted property name, and each trigger
        // key is matched on its own, so the details must mention the indicator and both triggers.
        Assert.Contains("\"indicator_key\":\"i1\"", detailsJson);
        Assert.Contains("t_sched", detailsJson);
        Assert.Contains("t_range", detailsJson);
    }

    /// <summary>
    /// With disallow_ema_helpers set, the presence of the ema_8 indicator must yield
    /// SPEC_POLICY_EMA_HELPERS_NOT_ALLOWED. The pulse_01 indicator in this spec does have a
    /// schedule trigger and an Equals-1 condition trigger that names itself as dependent. The other
    /// policy flags are also set, and the expected code shows which result comes out.
    /// </summary>
    [Fact]
    public void Validate_EnterprisePolicy_DisallowEmaHelpers_FailsFast()
    {
        var spec = """
        {
          "version": "1",
          "enterprise_policy": {
            "version": 1,
            "single_entry_indicator": true,
            "disallow_ema_helpers": true,
            "require_exactly_one_pulse01": true,
            "forbid_stateful_indicators_except_pulse01": true
          },
          "strategy": { "key": "s1", "name": "S1", "symbol": "SPX", "backtest_start_date":"2022-01-01", "backtest_end_date":"2022-01-02" },
          "leg_groups": [],
          "legs": [],
          "indicators": [
            {
              "key": "ema_8",
              "name": "EMA8",
              "kind": "dsl",
              "accuracy_ms": 60000,
              "dsl_json": { "dslSpec": { "engineVersion":"1", "outputType":"Decimal", "expression": { "kind": "ema", "expr": { "kind": "source", "data_source": "SPX_MINUTE" }, "period": 8 } } }
            },
            {
              "key": "ind_entry_pulse",
              "name": "Entry Pulse",
              "kind": "dsl",
              "accuracy_ms": 60000,
              "expect": { "series": "pulse_01" },
              "dsl_json": { "dslSpec": { "engineVersion":"1", "outputType":"Int", "expression": { "kind":"if", "condition": { "kind":"const", "value": true }, "then": { "kind":"const", "value": 1 }, "else": { "kind":"const", "value": 0 } } } }
            }
          ],
          "triggers": [
            { "key":"t_sched", "type":"schedule", "schedule":"every_minute_in_backtest_range", "name":"EveryMinute", "indicator_key":"ind_entry_pulse", "fire_type":3 },
            { "key":"t_cond", "type":"condition", "name":"Equals1", "indicator_key":"ind_entry_pulse", "dependent_indicator_key":"ind_entry_pulse", "condition":"Equals", "compare_to_value":true, "target_value":1, "fire_type":1 }
          ]
        }
        """;

        var parser = new SYSAFEN_StrategySpecParser();
        Assert.True(parser.TryParseV1(spec, out var parsed, out var _parseCode, out var _parseMessage, out var _parseDetails), $"Parse failed unexpectedly: {_parseCode} {_parseMessage} {JsonSerializer.Serialize(_parseDetails)}");

        var v = new SYSAFEN_StrategySpecPreflightValidator();
        var res = v.Validate(parsed);

        Assert.False(res.IsOk);
        // Only the error code is asserted, so any further policy findings that the spec might
        // produce are not checked here.
        Assert.Equal("SPEC_POLICY_EMA_HELPERS_NOT_ALLOWED", res.ErrorCode);
    }

    /// <summary>
    /// The policy asks for exactly one pulse_01 indicator, but the only indicator is a Bool dsl
    /// with no expect block. The count is therefore zero and the result must be
    /// SPEC_POLICY_PULSE01_COUNT. The case of more than one pulse_01 indicator is not covered.
    /// </summary>
    [Fact]
    public void Validate_EnterprisePolicy_RequireExactlyOnePulse01_FailsWhenMissing()
    {
        var spec = """
        {
          "version": "1",
          "enterprise_policy": { "version": 1, "require_exactly_one_pulse01": true },
          "strategy": { "key": "s1", "name": "S1", "symbol": "SPX", "backtest_start_date":"2022-01-01", "backtest_end_date":"2022-01-02" },
          "leg_groups": [],
          "legs": [],
          "indicators": [
            { "key": "i1", "name": "I1", "kind": "dsl", "accuracy_ms": 60000, "dsl_json": { "dslSpec": { "engineVersion":"1", "outputType":"Bool", "expression": { "kind":"const", "value": true } } } }
          ],
          "triggers": [
            { "key":"t1", "type":"schedule", "schedule":"every_minute_in_backtest_range", "indicator_key":"i1", "fire_type":3 }
          ]
        }
        """;

        var parser = new SYSAFEN_StrategySpecParser();
        Assert.True(parser.TryParseV1(spec, out var parsed, out var _parseCode, out var _parseMessage, out var _parseDetails), $"Parse failed unexpectedly: {_parseCode} {_parseMessage} {JsonSerializer.Serialize(_parseDetails)}");

        var v = new SYSAFEN_StrategySpecPreflightValidator();
        var res = v.Validate(parsed);

        Assert.False(res.IsOk);
        Assert.Equal("SPEC_POLICY_PULSE01_COUNT", res.ErrorCode);
    }
}
