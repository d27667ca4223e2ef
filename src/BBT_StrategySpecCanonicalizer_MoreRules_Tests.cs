using System.Text.Json;
using BBT_McpServer.Specs;
using Xunit;

namespace LocalMCP.Tests;

/// <summary>Canonicalizer branches the first commit's tests leave open.</summary>
public sealed class BBT_StrategySpecCanonicalizer_MoreRules_Tests
{
    private const string Head = """
        "version":"1","strategy":{"key":"s","name":"S","symbol":"SPXW","backtest_start_date":"2022-01-03","backtest_end_date":"2022-01-07"},
        "leg_groups":[{"key":"lg","name":"LG","take_profit_pct":50}],"legs":[],
        """;

    private const string ConstIndicators = """
        "indicators":[
          {"key":"gate","kind":"dsl","dsl_json":{"dslSpec":{"outputType":"Int","expression":{"kind":"const","value":1}}}},
          {"key":"host","kind":"data","data_source":"SPX_MINUTE"}],
        """;

    [Fact]
    public void AlwaysWhenIndicatorTrue_PutsHostWithEveryMinuteScheduleOnMinuteGrid()
    {
        var json = "{" + Head + ConstIndicators + """
          "triggers":[
            {"key":"t_min","type":"schedule","schedule":"every_minute_in_backtest_range","indicator_key":"host","fire_type":3},
            {"key":"t_cond","type":"condition","indicator_key":"gate","dependent_indicator_key":"host","condition":"Equals","compare_to_value":true,"target_value":1,"fire_type":1}]}
          """;

        Assert.True(BBT_StrategySpecCanonicalizer.TryCanonicalizeAlwaysWhenIndicatorTrue_UseMinuteGrid(json, out var canonical, out var notes));
        Assert.NotEmpty(notes);
        Assert.DoesNotContain("\"key\":\"t_min\"", canonical);
        Assert.Contains("\"key\":\"auto_host_minute_grid\",\"type\":\"weekday\",\"indicator_key\":\"host\",\"from_date\":\"2022-01-03\",\"to_date\":\"2022-01-07\",\"weekday_bitmask\":62,\"times_of_day\":[\"09:30-16:00\"],\"fire_type\":3", canonical);
    }

    [Fact]
    public void PolicyRule_WithoutItsFlag_LeavesTheSpecAsItCame()
    {
        var json = "{" + Head + ConstIndicators + """
          "triggers":[{"key":"t","type":"schedule","schedule":"every_minute_in_backtest_range","name":"Mo-Fr 10:30","indicator_key":"gate","fire_type":3}]}
          """;

        Assert.False(BBT_StrategySpecCanonicalizer.TryCanonicalizeEveryMinuteScheduleNamedLikeTimeToWeekdayPoint(json, out var canonical, out var notes));
        Assert.Empty(notes);
        Assert.Same(json, canonical);
    }

    [Fact]
    public void StopLossTakeProfit_FromPercentText_SetsMissingAndRewritesPercentPoints()
    {
        var json = "{" + Head + """ "indicators":[],"triggers":[]} """;

        Assert.True(BBT_StrategySpecCanonicalizer.TryCanonicalizeStopLossTakeProfitFromUserMessage(json, "Stop-Loss bei 200%, Take Profit bei 50%.", out var canonical, out _));
        var group = JsonDocument.Parse(canonical).RootElement.GetProperty("leg_groups")[0];
        Assert.Equal(2m, group.GetProperty("stop_loss_pct").GetDecimal());
        Assert.Equal(0.5m, group.GetProperty("take_profit_pct").GetDecimal());
    }

    [Fact]
    public void RemoveUntriggeredIndicators_KeepsWhatATriggeredDslReads_Transitively()
    {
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
        Assert.Equal(["a", "b", "c"], keys);
    }
}
