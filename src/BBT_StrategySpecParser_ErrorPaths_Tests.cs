/*
 * Covers how parsing fails and how the preflight validator checks references. TryParseV1 reports
 * errors through an error code, message and details, while the DSL parser it relies on throws
 * ArgumentException. The validator tests parse a spec first and then validate it, since parsing
 * accepts dangling keys that only validation rejects. Specs are built by joining the shared
 * strategy fragment with the parts under test.
 */
using BBT_McpServer.Specs;
using BBT_McpServer.Specs.Validation;
using BestBackTester;
using Xunit;

namespace LocalMCP.Tests;

/// <summary>The parse errors of the spec parser and the DSL they rest on, and the validator's reference checks.</summary>
public sealed class BBT_StrategySpecParser_ErrorPaths_Tests
{
    /// <summary>
    /// No opening brace and no backtest dates; each test adds the brace and the parts it needs.
    /// </summary>
    private const string Strategy = """ "version":"1", "strategy":{"key":"s","name":"S","symbol":"SPX"} """;

    /// <summary>
    /// Each row gives the input, the expected code and a text the message must contain; the empty
    /// text for invalid JSON matches any message. The window row gives window as a plain number,
    /// unlike the object form that parses successfully in a later test.
    /// </summary>
    [Theory]
    [InlineData("{ \"version\": ", "INVALID_JSON", "")]
    [InlineData("""{"version":"2","strategy":{"key":"s","name":"S","symbol":"SPX"}}""", "UNSUPPORTED_SPEC_VERSION", "2")]
    [InlineData("""{"version":"1","strategy":{"key":"s","name":"S"}}""", "SPEC_STRATEGY_INVALID", "symbol")]
    [InlineData("{" + Strategy + """, "indicators":[{"key":"bad_dsl","kind":"dsl","dsl_json":{"outputType":"Bool","expression":{"kind":"sqrt"}}}]}""", "DSL_INVALID", "bad_dsl")]
    [InlineData("{" + Strategy + """, "indicators":[{"key":"r","kind":"dsl","dsl_json":{"outputType":"Decimal","expression":{"kind":"rolling_mean","expr":{"kind":"source","data_source":"SPX_MINUTE"},"window":20}}}]}""", "DSL_INVALID", "window")]
    [InlineData("{" + Strategy + """, "indicators":[{"key":"graph","kind":"dsl","dsl_json":{"outputType":"Int","nodes":[{"id":"a","type":"time"}],"edges":[]}}]}""", "DSL_INVALID", "DSL_GRAPH_NOT_SUPPORTED")]
    [InlineData("{" + Strategy + """, "legs":[{"key":"l1","group_key":"g","criterion_name":"gamma_scalp"}]}""", "LEG_CRITERION_UNKNOWN", "gamma_scalp")]
    public void TryParseV1_ReturnsErrorCode_NeverThrows(string json, string code, string messagePart)
    {
        // Even on failure the details output is set, while spec stays null.
        Assert.False(new BBT_StrategySpecParser().TryParseV1(json, out var spec, out var errorCode, out var errorMessage, out var details));
        Assert.Null(spec);
        Assert.Equal(code, errorCode);
        Assert.Contains(messagePart, errorMessage);
        Assert.NotNull(details);
    }

    [Fact]
    public void TryParseV1_CanonicalizesLegCriterionNames_ByRangeAndDependency()
    {
        // premium with two values becomes Premium Range, and strike_offset_points with
        // depends_on_leg_key becomes Leg to Leg Strike Offset; criterion_value2 given as the
        // string "2" is read as 2.
        var json = "{" + Strategy + """
          , "legs":[
          {"key":"a","group_key":"g","criterion_name":"premium","criterion_value1":1,"criterion_value2":"2"},
          {"key":"b","group_key":"g","criterion_name":"strike_offset_points","criterion_value1":25,"depends_on_leg_key":"a"}]}
          """;
        Assert.True(new BBT_StrategySpecParser().TryParseV1(json, out var spec, out _, out _, out _));
        Assert.Equal(["Premium Range", "Leg to Leg Strike Offset"], spec.Legs.Select(l => l.CriterionName));
        Assert.Equal(2m, spec.Legs[0].CriterionValue2);
    }

    [Fact]
    public void DslParse_Rejects_UnknownKind_And_MissingChild_ByName()
    {
        // Unlike TryParseV1, the DSL parser throws, and names the unknown kind in its message.
        var unknown = Assert.Throws<ArgumentException>(() => BBT_DslSpec.ParseFromConfigJson("""{"dslSpec":{"expression":{"kind":"sqrt"}}}"""));
        Assert.Contains("sqrt", unknown.Message);
        // An if without else is refused with the missing child named.
        var missing = Assert.Throws<ArgumentException>(() => BBT_DslSpec.ParseFromConfigJson("""{"dslSpec":{"expression":{"kind":"if","condition":{"kind":"const","value":true},"then":{"kind":"const","value":1}}}}"""));
        Assert.Contains("else", missing.Message);
    }

    [Fact]
    public void Validate_CollectsUnknownReferences_AsValidationError()
    {
        var json = "{" + Strategy + """
          ,
          "leg_groups":[{"key":"g1","name":"G"}],
          "legs":[{"key":"l1","group_key":"nope_group","criterion_name":"Delta","criterion_value1":0.3}],
          "indicators":[{"key":"i1","kind":"data","data_source":"SPX_MINUTE"}],
          "triggers":[{"key":"t1","type":"weekday","indicator_key":"i1","from_date":"2022-01-03","to_date":"2022-01-04","times_of_day":["10:00"],"fire_type":3},
                      {"key":"t2","type":"condition","indicator_key":"nope_gate","dependent_indicator_key":"i1","condition":"Equals","compare_to_value":true,"target_value":1,"fire_type":1}]}
          """;
        // Unknown keys still parse; the code and message are shown if parsing fails.
        Assert.True(new BBT_StrategySpecParser().TryParseV1(json, out var spec, out var code, out var message, out _), $"{code} {message}");

        // Both bad references must be reported in the one result, not only the first.
        var result = new BBT_StrategySpecPreflightValidator().Validate(spec);

        Assert.Equal("VALIDATION_ERROR", result.ErrorCode);
        Assert.Contains(result.ValidationErrors, e => e.Contains("nope_group"));
        Assert.Contains(result.ValidationErrors, e => e.Contains("nope_gate"));
    }

    [Fact]
    public void Validate_DataHostsOnDifferentWeekdays_AreNotRedundant()
    {
        // Two data indicators on the same source, each triggered on a different single weekday, do
        // not fire at the same moments, so validation passes.
        var json = "{" + Strategy + """
          ,
          "indicators":[{"key":"a","kind":"data","data_source":"SPX_MINUTE"},{"key":"b","kind":"data","data_source":"SPX_MINUTE"}],
          "triggers":[{"key":"ta","type":"weekday","indicator_key":"a","weekdays":["Mo"],"times_of_day":["10:00"],"fire_type":3},
                      {"key":"tb","type":"weekday","indicator_key":"b","weekdays":["Fr"],"times_of_day":["10:00"],"fire_type":3}]}
          """;
        Assert.True(new BBT_StrategySpecParser().TryParseV1(json, out var spec, out _, out _, out _));

        Assert.True(new BBT_StrategySpecPreflightValidator().Validate(spec).IsOk);
    }

    [Fact]
    public void Validate_ForbidStatefulIndicators_AllowsThemOnlyOnThePulse()
    {
        // With this flag the rolling mean, which keeps state, is refused unless its indicator is
        // the pulse.
        var json = "{" + Strategy + """
          ,
          "enterprise_policy":{"forbid_stateful_indicators_except_pulse01":true},
          "indicators":[{"key":"trend","kind":"dsl","dsl_json":{"outputType":"Decimal","expression":{"kind":"rolling_mean","expr":{"kind":"source","data_source":"SPX_MINUTE"},"window":{"unit":"minutes","size":5}}}}],
          "triggers":[{"key":"t1","type":"weekday","indicator_key":"trend","from_date":"2022-01-03","to_date":"2022-01-04","times_of_day":["10:00"],"fire_type":3}]}
          """;
        Assert.True(new BBT_StrategySpecParser().TryParseV1(json, out var spec, out _, out _, out _));
        var validator = new BBT_StrategySpecPreflightValidator();

        Assert.Equal("SPEC_POLICY_STATEFUL_INDICATOR_NOT_ALLOWED", validator.Validate(spec).ErrorCode);

        // The spec is changed in place and checked again with the same validator; declaring the
        // series pulse_01 must lift this error, though other errors may remain.
        spec.Indicators[0].Expect = new BBT_StrategySpecV1.Expectation { Series = "pulse_01" };
        Assert.NotEqual("SPEC_POLICY_STATEFUL_INDICATOR_NOT_ALLOWED", validator.Validate(spec).ErrorCode);
    }
}
