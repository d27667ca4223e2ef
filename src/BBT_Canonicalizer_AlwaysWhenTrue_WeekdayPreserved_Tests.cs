/*
 * Checks that the always-when-true canonicalizer leaves a spec alone when it already pairs a
 * single-time weekday trigger on a minute data indicator with a condition trigger on a constant
 * DSL gate. The test parses the normalized output and confirms the weekday trigger still exists
 * with its type and indicator key unchanged.
 */
using System.Linq;
using System.Text.Json;
using BBT_McpServer.Specs;
using Xunit;

namespace LocalMCP.Tests;

public sealed class BBT_Canonicalizer_AlwaysWhenTrue_WeekdayPreserved_Tests
{
    [Fact]
    public void TryCanonicalizeAlwaysWhenIndicatorTrue_UseMinuteGrid_DoesNotRewriteWeekdaySingleTime()
    {
        // The spec has two triggers: a weekday trigger firing once at 10:30 on the minute data
        // indicator, and a condition trigger whose DSL indicator is the constant 1.
        const string raw = """
{
  "version":"1",
  "apply_mode":"desired_state",
  "strategy":{"key":"s","name":"S","symbol":"SPXW","backtest_start_date":"2022-10-01","backtest_end_date":"2022-10-31"},
  "leg_groups":[{"key":"ic","name":"IronCondor","quantity":1}],
  "legs":[{"key":"l1","group_key":"ic","execution_type":"Sell","option_type":"P","criterion_name":"Premium Range","criterion_value1":1,"criterion_value2":2}],
  "indicators":[
    {"key":"host_spx_minute","kind":"data","data_source":"SPX_MINUTE","accuracy_ms":60000},
    {"key":"gate_all","kind":"dsl","dsl_json":{"dslSpec":{"engineVersion":"1","outputType":"Int","expression":{"kind":"const","value":1}}}}
  ],
  "triggers":[
    {"key":"t_weekday_1030","type":"weekday","indicator_key":"host_spx_minute","from_date":"2022-10-01","to_date":"2022-10-31","weekday_bitmask":62,"times_of_day":["10:30"],"fire_type":3},
    {"key":"t_cond_gate_all","type":"condition","indicator_key":"gate_all","dependent_indicator_key":"host_spx_minute","condition":"Equals","compare_to_value":true,"target_value":1,"fire_type":1}
  ]
}
""";

        var changed = BBT_StrategySpecCanonicalizer.TryCanonicalizeAlwaysWhenIndicatorTrue_UseMinuteGrid(
            raw,
            out var normalized,
            out var notes
        );

        // A false result and an empty notes list together mean the input needed no rewrite.
        Assert.False(changed);
        Assert.Empty(notes);

        // The normalized output is parsed even when nothing changed, so it must be valid JSON with
        // a triggers array, and Single throws if the weekday trigger has been removed or
        // duplicated.
        using var doc = JsonDocument.Parse(normalized);
        var triggers = doc.RootElement.GetProperty("triggers").EnumerateArray().ToArray();
        var weekday = triggers.Single(t => t.GetProperty("key").GetString() == "t_weekday_1030");
        Assert.Equal("weekday", weekday.GetProperty("type").GetString());
        Assert.Equal("host_spx_minute", weekday.GetProperty("indicator_key").GetString());
    }
}
