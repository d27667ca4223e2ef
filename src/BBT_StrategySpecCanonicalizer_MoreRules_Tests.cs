/*
 * Checks single canonicalizer rules on spec JSON text, with no database involved. Each Try method
 * returns a flag, the canonical text and notes, and the tests inspect the text directly or after
 * parsing it. Specs are assembled by string concatenation from shared fragments: every fragment
 * ends with a comma and only the final triggers part closes the object. Some assertions compare
 * exact substrings, so they also pin the property order that the rules write.
 */
using System.Text.Json;
using BBT_McpServer.Specs;
using Xunit;

namespace LocalMCP.Tests;

/// <summary>Canonicalizer branches the first commit's tests leave open.</summary>
public sealed class BBT_StrategySpecCanonicalizer_MoreRules_Tests
{
    /// <summary>
    /// Leaves out the opening brace, which each test adds; take_profit_pct 50 is given in percent
    /// points, the form the stop-loss and take-profit rule rewrites.
    /// </summary>
    private const string Head = """
        "version":"1","strategy":{"key":"s","name":"S","symbol":"SPXW","backtest_start_date":"2022-01-03","backtest_end_date":"2022-01-07"},
        "leg_groups":[{"key":"lg","name":"LG","take_profit_pct":50}],"legs":[],
        """;

    /// <summary>
    /// gate is a DSL indicator that is constantly 1; host is a plain minute data indicator used as
    /// the dependent host.
    /// </summary>
    private const string ConstIndicators = """
        "indicators":[
          {"key":"gate","kind":"dsl","dsl_json":{"dslSpec":{"outputType":"Int","expression":{"kind":"const","value":1}}}},
          {"key":"host","kind":"data","data_source":"SPX_MINUTE"}],
        """;

    [Fact]
    public void AlwaysWhenIndicatorTrue_PutsHostWithEveryMinuteScheduleOnMinuteGrid()
    {
        // An every-minute schedule on host plus a condition trigger gate Equals true on host: the
        // schedule is dropped and replaced by a weekday grid over the strategy's backtest dates.
        var json = "{" + Head + ConstIndicators + """
          "triggers":[
            {"key":"t_min","type":"schedule","schedule":"every_minute_in_backtest_range","indicator_key":"host","fire_type":3},
            {"key":"t_cond","type":"condition","indicator_key":"gate","dependent_indicator_key":"host","condition":"Equals","compare_to_value":true,"target_value":1,"fire_type":1}]}
          """;

        Assert.True(BBT_StrategySpecCanonicalizer.TryCanonicalizeAlwaysWhenIndicatorTrue_UseMinuteGrid(json, out var canonical, out var notes));
        Assert.NotEmpty(notes);
        Assert.DoesNotContain("\"key\":\"t_min\"", canonical);
        // The exact text fixes key, order and values: dates from the strategy, mask 62, the single
        // range 09:30-16:00 and the fire_type of the replaced schedule.
        Assert.Contains("\"key\":\"auto_host_minute_grid\",\"type\":\"weekday\",\"indicator_key\":\"host\",\"from_date\":\"2022-01-03\",\"to_date\":\"2022-01-07\",\"weekday_bitmask\":62,\"times_of_day\":[\"09:30-16:00\"],\"fire_type\":3", canonical);
    }

    [Fact]
    public void PolicyRule_WithoutItsFlag_LeavesTheSpecAsItCame()
    {
        var json = "{" + Head + ConstIndicators + """
          "triggers":[{"key":"t","type":"schedule","schedule":"every_minute_in_backtest_range","name":"Mo-Fr 10:30","indicator_key":"gate","fire_type":3}]}
          """;

        // Without enterprise_policy the flagged rule returns false, even though the trigger name
        // looks like a time.
        Assert.False(BBT_StrategySpecCanonicalizer.TryCanonicalizeEveryMinuteScheduleNamedLikeTimeToWeekdayPoint(json, out var canonical, out var notes));
        Assert.Empty(notes);
        // Same reference, not merely equal text: the unchanged spec is handed back as the very
        // input string.
        Assert.Same(json, canonical);
    }

    [Fact]
    public void StopLossTakeProfit_FromPercentText_SetsMissingAndRewritesPercentPoints()
    {
        // The spec has no stop loss, so the message's 200% fills it in as 2, and the existing take
        // profit 50 becomes 0.5.
        var json = "{" + Head + """ "indicators":[],"triggers":[]} """;

        Assert.True(BBT_StrategySpecCanonicalizer.TryCanonicalizeStopLossTakeProfitFromUserMessage(json, "Stop-Loss bei 200%, Take Profit bei 50%.", out var canonical, out _));
        var group = JsonDocument.Parse(canonical).RootElement.GetProperty("leg_groups")[0];
        Assert.Equal(2m, group.GetProperty("stop_loss_pct").GetDecimal());
        Assert.Equal(0.5m, group.GetProperty("take_profit_pct").GetDecimal());
    }

    [Fact]
    public void UserMessage_ValuesAreReadOnlyUnderTheirOwnKeyword_AndDteRangesWithWords()
    {
        var json = "{" + Head + """ "indicators":[],"triggers":[]} """;

        // 2x Prämie is no percentage, and the 50% after Take Profit must not be taken for the stop
        // loss, so stop_loss_pct stays absent while the method still returns true.
        Assert.True(BBT_StrategySpecCanonicalizer.TryCanonicalizeStopLossTakeProfitFromUserMessage(json, "Stop Loss 2x Prämie, Take Profit 50%.", out var canonical, out _));
        Assert.False(JsonDocument.Parse(canonical).RootElement.GetProperty("leg_groups")[0].TryGetProperty("stop_loss_pct", out _));

        // A range written with words between the numbers; the substring check also fixes that min
        // comes before max.
        Assert.True(BBT_StrategySpecCanonicalizer.TryCanonicalizeLegGroupDteFromUserMessage(json, "zwischen 5 und 8 DTE", out canonical, out _));
        Assert.Contains("\"min_dte_days\":5,\"max_dte_days\":8", canonical);
    }

    [Fact]
    public void EveryMinuteNamedLikeTime_KeepsTheTriggersDays_AndReadsOnlyDayNames()
    {
        const string Flag = """ "enterprise_policy":{"canonicalize_every_minute_named_like_time_to_weekday":true}, """;
        // t1 has an explicit mask 2 that must survive; t2 has no mask and no day name in its name,
        // so it gets the weekday default 62.
        var json = "{" + Head + Flag + ConstIndicators + """
          "triggers":[
            {"key":"t1","type":"schedule","schedule":"every_minute_in_backtest_range","name":"Entry 10:30","weekday_bitmask":2,"indicator_key":"gate","fire_type":3},
            {"key":"t2","type":"schedule","schedule":"every_minute_in_backtest_range","name":"The 11:00 entry","indicator_key":"host","fire_type":3}]}
          """;

        Assert.True(BBT_StrategySpecCanonicalizer.TryCanonicalizeEveryMinuteScheduleNamedLikeTimeToWeekdayPoint(json, out var canonical, out _));
        var triggers = JsonDocument.Parse(canonical).RootElement.GetProperty("triggers");
        Assert.Equal(2, triggers[0].GetProperty("weekday_bitmask").GetInt32());
        Assert.Equal(62, triggers[1].GetProperty("weekday_bitmask").GetInt32());
    }

    [Fact]
    public void MinuteGrid_KeepsTheDaysAndDatesOfTheScheduleItReplaces()
    {
        var json = "{" + Head + ConstIndicators + """
          "triggers":[
            {"key":"t_min","type":"schedule","schedule":"every_minute_in_backtest_range","indicator_key":"host","from_date":"2022-01-04","weekday_bitmask":2,"fire_type":3},
            {"key":"t_cond","type":"condition","indicator_key":"gate","dependent_indicator_key":"host","condition":"Equals","compare_to_value":true,"target_value":1,"fire_type":1}]}
          """;

        // The grid is appended after t_cond once t_min is removed, hence index 1; it takes over
        // t_min's from_date and mask instead of the strategy's start date and 62.
        Assert.True(BBT_StrategySpecCanonicalizer.TryCanonicalizeAlwaysWhenIndicatorTrue_UseMinuteGrid(json, out var canonical, out _));
        var grid = JsonDocument.Parse(canonical).RootElement.GetProperty("triggers")[1];
        Assert.Equal("2022-01-04", grid.GetProperty("from_date").GetString());
        Assert.Equal(2, grid.GetProperty("weekday_bitmask").GetInt32());
    }

    [Fact]
    public void ExitTimeTrigger_WithOneDigitHour_GivesAnEarlyExitTheValidatorAccepts()
    {
        const string Flag = """ "enterprise_policy":{"canonicalize_exit_time_triggers_to_early_exit":true}, """;
        // The exit trigger's time 9:45 has a one-digit hour.
        var json = "{" + Head + Flag + ConstIndicators + """
          "triggers":[{"key":"exit","type":"weekday","indicator_key":"host","times_of_day":["9:45"],"fire_type":1}]}
          """;

        Assert.True(BBT_StrategySpecCanonicalizer.TryCanonicalizeExitTimeTriggersToLegGroupEarlyExit(json, out var canonical, out _));
        // The early exit is written zero-padded as 09:45.
        Assert.Contains("\"early_exit_time\":\"09:45\"", canonical);
    }

    [Fact]
    public void RedundantGate_WrittenWithEquals_IsRemovedAsTheValidatorSuggests()
    {
        // gate only tests pulse equals 1 through a binary equals, which adds nothing to the pulse
        // itself, so the rule removes it.
        var json = "{" + Head + """
          "indicators":[
            {"key":"pulse","kind":"dsl","expect":{"series":"pulse_01"},"dsl_json":{"dslSpec":{"outputType":"Int","expression":{"kind":"const","value":1}}}},
            {"key":"gate","kind":"dsl","dsl_json":{"dslSpec":{"outputType":"Bool","expression":{"kind":"binary","op":"equals","left":{"kind":"source","data_source":"INDICATOR","field":"pulse"},"right":{"kind":"const","value":1}}}}}],
          "triggers":[{"key":"t","type":"weekday","indicator_key":"gate","times_of_day":["10:30"],"fire_type":3}]}
          """;

        Assert.True(BBT_StrategySpecCanonicalizer.TryCanonicalizeRedundantGateIndicators(json, out var canonical, out _));
        Assert.DoesNotContain("\"key\":\"gate\"", canonical);
    }

    [Fact]
    public void RemoveUntriggeredIndicators_KeepsWhatATriggeredDslReads_Transitively()
    {
        // a feeds b through an ema, b feeds c through gt, and only c is triggered; z is read by
        // nothing.
        var json = "{" + Head + """
          "indicators":[
            {"key":"a","kind":"data","data_source":"SPX_MINUTE"},
            {"key":"b","kind":"dsl","dsl_json":{"dslSpec":{"outputType":"Decimal","expression":{"kind":"ema","period":8,"expr":{"kind":"source","data_source":"INDICATOR","field":"a"}}}}},
            {"key":"c","kind":"dsl","dsl_json":{"dslSpec":{"outputType":"Bool","expression":{"kind":"binary","op":"gt","left":{"kind":"source","data_source":"INDICATOR","field":"b"},"right":{"kind":"const","value":1}}}}},
            {"key":"z","kind":"data","data_source":"VIX_MINUTE"}],
          "triggers":[{"key":"t","type":"weekday","indicator_key":"c","times_of_day":["10:00"],"fire_type":3}]}
          """;

        Assert.True(BBT_StrategySpecCanonicalizer.TryCanonicalizeRemoveUntriggeredDataIndicators(json, out var canonical, out _));
        var keys = JsonDocument.Parse(canonical).RootElement.GetProperty("indicators").EnumerateArray().Select(i => i.GetProperty("key").GetString());
        // The whole chain back from the triggered c is kept in its original order, and only z is
        // dropped.
        Assert.Equal(["a", "b", "c"], keys);
    }
}
