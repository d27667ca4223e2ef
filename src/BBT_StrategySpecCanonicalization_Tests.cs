/*
 * Runs the strategy-spec canonicalizer's rewrite passes one at a time, along with a private
 * heuristic of the apply service and one preflight validator rule. Each canonicalizer test builds
 * a spec JSON inline and calls a single static Try... method. That method returns whether anything
 * changed, the rewritten JSON and a notes collection. The result is checked either by parsing it
 * with JsonDocument or by searching the raw string. Tests share no state, and the only required
 * call order is inside the clock-host test, which passes the consolidation pass's output into a
 * second pass. Substring checks such as "key":"value" expect the canonical output to have no
 * whitespace between a key and its value.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using BBT_McpServer.Services;
using BBT_McpServer.Specs;
using BBT_McpServer.Specs.Validation;
using Xunit;

namespace LocalMCP.Tests;

/// <summary>
/// The class is sealed and has no fields. xUnit creates a fresh instance for each fact, and every
/// fact builds its own input, so the facts can run in any order.
/// </summary>
public sealed class BBT_StrategySpecCanonicalization_Tests
{
    /// <summary>
    /// Four indicators are declared, but both triggers point only at entry_pulse. spx_price, ema21
    /// and d1 are referenced by no trigger and by no other indicator's expression, because ema21
    /// reads SPX_MINUTE directly rather than another indicator. The pass is expected to drop all
    /// three, the two dsl indicators as well as the data one.
    /// </summary>
    [Fact]
    public void Canonicalizer_Removes_Untriggered_Unreferenced_Dsl_And_Data_Indicators()
    {
        var json = @"{
  ""version"": ""1"",
  ""apply_mode"": ""merge"",
  ""strategy"": { ""key"": ""s1"", ""name"": ""S1"", ""symbol"": ""SPXW"", ""backtest_start_date"":""2022-07-01"", ""backtest_end_date"":""2022-07-05"" },
  ""leg_groups"": [ { ""key"":""lg1"", ""name"":""LG"" } ],
  ""legs"": [],
  ""indicators"": [
    { ""key"":""spx_price"", ""kind"":""dsl"", ""name"":""SPX Price"", ""dsl_json"": { ""dslSpec"": { ""outputType"":""Decimal"", ""expression"": { ""kind"":""source"", ""data_source"":""SPX_MINUTE"", ""field"":""value"" } } } },
    { ""key"":""ema21"", ""kind"":""dsl"", ""name"":""EMA21"", ""dsl_json"": { ""dslSpec"": { ""outputType"":""Decimal"", ""expression"": { ""kind"":""ema"", ""period"": 21, ""expr"": { ""kind"":""source"", ""data_source"":""SPX_MINUTE"", ""field"":""value"" } } } } },
    { ""key"":""d1"", ""kind"":""data"", ""name"":""Data1"", ""data_source"":""SPX_MINUTE"" },
    { ""key"":""entry_pulse"", ""kind"":""dsl"", ""name"":""Entry Pulse"", ""expect"": { ""series"":""pulse_01"" }, ""dsl_json"": { ""dslSpec"": { ""outputType"":""Int"", ""expression"": { ""kind"":""if"", ""condition"": { ""kind"":""const"", ""value"": true }, ""then"": { ""kind"":""const"", ""value"": 1 }, ""else"": { ""kind"":""const"", ""value"": 0 } } } } }
  ],
  ""triggers"": [
    { ""key"":""t_sched"", ""type"":""weekday"", ""indicator_key"":""entry_pulse"", ""from_date"":""2022-07-01"", ""to_date"":""2022-07-05"", ""weekday_bitmask"":62, ""times_of_day"":[""10:14""], ""fire_type"":3 },
    { ""key"":""t_cond"", ""type"":""condition"", ""indicator_key"":""entry_pulse"", ""dependent_indicator_key"":""entry_pulse"", ""condition"":""Equals"", ""compare_to_value"":true, ""target_value"":1, ""fire_type"":1 }
  ]
}";

        // The test requires both a true change flag and at least one note, so a pass that rewrote
        // the spec without reporting it would fail here.
        var changed = BBT_StrategySpecCanonicalizer.TryCanonicalizeRemoveUntriggeredDataIndicators(json, out var canonical, out var notes);
        Assert.True(changed);
        Assert.NotEmpty(notes);

        // JsonDocument is disposable because it rents pooled buffers. The using declaration
        // returns them when the test ends.
        using var doc = JsonDocument.Parse(canonical);
        var indicators = doc.RootElement.GetProperty("indicators").EnumerateArray().ToArray();
        // Single requires exactly one remaining element, and the next line checks that it is the
        // triggered indicator. Removing the wrong indicator or keeping an extra one both fail.
        Assert.Single(indicators);
        Assert.Equal("entry_pulse", indicators[0].GetProperty("key").GetString());
    }

    /// <summary>
    /// The data indicator ind_host_time only carries the 09:31 weekday trigger, while ind_avg is
    /// driven by a separate every-minute schedule trigger. The expected result moves the weekday
    /// trigger onto ind_avg and drops both the host indicator and the schedule trigger. That leaves
    /// one indicator and one trigger.
    /// </summary>
    [Fact]
    public void Canonicalizer_IntradayBucketStat_Removes_Redundant_TimeHost_And_ComputeSchedule()
    {
        var json = @"{
  ""version"": ""1"",
  ""apply_mode"": ""merge"",
  ""strategy"": { ""key"": ""s1"", ""name"": ""S1"", ""symbol"": ""SPXW"", ""backtest_start_date"":""2022-07-01"", ""backtest_end_date"":""2022-07-05"" },
  ""leg_groups"": [ { ""key"":""lg1"", ""name"":""LG"" } ],
  ""legs"": [],
  ""indicators"": [
    { ""key"":""ind_host_time"", ""name"":""Host Time"", ""kind"":""data"", ""data_source"":""SPXW"" },
    {
      ""key"":""ind_avg"",
      ""name"":""Avg"",
      ""kind"":""dsl"",
      ""dsl_json"": {
        ""dslSpec"": {
          ""outputType"":""Decimal"",
          ""persistValuesToDatabase"": true,
          ""expression"": { ""kind"":""intraday_bucket_stat"", ""data_source"":""SPX_MINUTE"", ""metric"":""close_minus_open"", ""lookback_years"":3 }
        }
      }
    }
  ],
  ""triggers"": [
    { ""key"":""tr_entry"", ""type"":""weekday"", ""name"":""Entry 09:31"", ""indicator_key"":""ind_host_time"", ""from_date"":""2022-07-01"", ""to_date"":""2022-07-05"", ""weekday_bitmask"":62, ""times_of_day"":[""09:31""], ""fire_type"":3 },
    { ""key"":""tr_compute"", ""type"":""schedule"", ""name"":""Compute"", ""indicator_key"":""ind_avg"", ""schedule"":""every_minute_in_backtest_range"", ""fire_type"":3 }
  ]
}";

        // The pass takes only the JSON, with no user message. The rewrite must therefore be
        // inferred from the spec's own shape.
        var changed = BBT_StrategySpecCanonicalizer.TryCanonicalizeIntradayBucketStat_RemoveRedundantTimeHost(json, out var canonical, out var notes);
        Assert.True(changed);
        Assert.NotEmpty(notes);

        using var doc = JsonDocument.Parse(canonical);

        var indicators = doc.RootElement.GetProperty("indicators").EnumerateArray().ToArray();
        Assert.Single(indicators);
        Assert.Equal("ind_avg", indicators[0].GetProperty("key").GetString());

        // Checking both type and indicator_key shows which trigger survived: the weekday one, now
        // pointing at ind_avg, not the schedule one that already targeted it.
        var triggers = doc.RootElement.GetProperty("triggers").EnumerateArray().ToArray();
        Assert.Single(triggers);
        Assert.Equal("weekday", triggers[0].GetProperty("type").GetString());
        Assert.Equal("ind_avg", triggers[0].GetProperty("indicator_key").GetString());
    }

    /// <summary>
    /// ind_entry_pulse is declared as a pulse_01 series, and its expression is if(true) then 1 else
    /// 0, so it always yields 1. The condition trigger t_cond compares that same indicator to
    /// itself for Equals 1, which cannot filter anything. The pass should delete the condition
    /// trigger, keep the weekday schedule and strip the pulse_01 series expectation.
    /// </summary>
    [Fact]
    public void Canonicalizer_Removes_RedundantAlwaysOnePulse01_AndConditionEquals1_ScheduleOnly()
    {
        var json = @"{
  ""version"": ""1"",
  ""apply_mode"": ""merge"",
  ""strategy"": { ""key"": ""s1"", ""name"": ""S1"", ""symbol"": ""SPXW"", ""backtest_start_date"":""2022-01-01"", ""backtest_end_date"":""2022-01-03"" },
  ""leg_groups"": [ { ""key"":""lg1"", ""name"":""LG"" } ],
  ""legs"": [],
  ""indicators"": [
    {
      ""key"":""ind_entry_pulse"",
      ""kind"":""dsl"",
      ""name"":""Entry Pulse (always 1)"",
      ""expect"": { ""series"":""pulse_01"" },
      ""dsl_json"": {
        ""dslSpec"": {
          ""engineVersion"":""1"",
          ""outputType"":""Int"",
          ""expression"": {
            ""kind"":""if"",
            ""condition"": { ""kind"":""const"", ""value"": true },
            ""then"": { ""kind"":""const"", ""value"": 1 },
            ""else"": { ""kind"":""const"", ""value"": 0 }
          }
        }
      }
    }
  ],
  ""triggers"": [
    { ""key"":""t_sched"", ""type"":""weekday"", ""indicator_key"":""ind_entry_pulse"", ""from_date"":""2022-01-01"", ""to_date"":""2022-01-03"", ""weekday_bitmask"":62, ""times_of_day"":[""10:14""], ""fire_type"":3 },
    { ""key"":""t_cond"", ""type"":""condition"", ""indicator_key"":""ind_entry_pulse"", ""dependent_indicator_key"":""ind_entry_pulse"", ""condition"":""Equals"", ""compare_to_value"":true, ""target_value"":1, ""fire_type"":1 }
  ]
}";

        var changed = BBT_StrategySpecCanonicalizer.TryCanonicalizeScheduleOnlyPulse01_RemoveRedundantCondition(json, out var canonical, out var notes);
        Assert.True(changed);
        Assert.NotEmpty(notes);

        using var doc = JsonDocument.Parse(canonical);
        var root = doc.RootElement;

        // Only the trigger type is checked. It is enough to tell the kept weekday trigger apart
        // from the removed condition trigger.
        var triggers = root.GetProperty("triggers").EnumerateArray().ToArray();
        Assert.Single(triggers);
        Assert.Equal("weekday", triggers[0].GetProperty("type").GetString());

        var indicators = root.GetProperty("indicators");
        var pulse = indicators[0];
        // The expect object may be removed entirely or kept without its series entry. Either
        // outcome passes, so the check runs only while expect is still present.
        if (pulse.TryGetProperty("expect", out var expect))
            Assert.False(expect.TryGetProperty("series", out _));
    }

    /// <summary>
    /// The pulse condition compares SPX_MINUTE close against a 21-period ema of that same close.
    /// The pass is expected to attach debugOutputs so both operands can be charted next to the
    /// pulse.
    /// </summary>
    [Fact]
    public void Canonicalizer_PulseIndicator_Adds_Ema_DebugOutputs_For_Visualization()
    {
        var json = @"{
  ""version"": ""1"",
  ""apply_mode"": ""merge"",
  ""strategy"": { ""key"": ""s1"", ""name"": ""S1"", ""symbol"": ""SPXW"", ""backtest_start_date"":""2022-07-01"", ""backtest_end_date"":""2022-07-05"" },
  ""leg_groups"": [ { ""key"":""lg1"", ""name"":""LG"" } ],
  ""legs"": [],
  ""indicators"": [
    {
      ""key"":""entry_pulse"",
      ""kind"":""dsl"",
      ""name"":""Entry Pulse"",
      ""dsl_json"": {
        ""dslSpec"": {
          ""engineVersion"":""1"",
          ""outputType"":""Int"",
          ""persistValuesToDatabase"": true,
          ""session"": { ""open"":""09:30"", ""close"":""16:00"" },
          ""expression"": {
            ""kind"":""if"",
            ""condition"": {
              ""kind"":""binary"",
              ""op"":""gt"",
              ""left"": { ""kind"":""source"", ""data_source"":""SPX_MINUTE"", ""field"":""close"" },
              ""right"": { ""kind"":""ema"", ""period"": 21, ""expr"": { ""kind"":""source"", ""data_source"":""SPX_MINUTE"", ""field"":""close"" } }
            },
            ""then"": { ""kind"":""const"", ""value"": 1 },
            ""else"": { ""kind"":""const"", ""value"": 0 }
          }
        }
      }
    }
  ],
  ""triggers"": []
}";

        // The triggers array is empty here, so the outputs are added even though no trigger
        // references the indicator.
        var changed = BBT_StrategySpecCanonicalizer.TryCanonicalizePulseIndicators_AddEmaDebugOutputs(json, out var canonical, out var notes);
        Assert.True(changed);
        Assert.NotEmpty(notes);

        using var doc = JsonDocument.Parse(canonical);
        var indicator = doc.RootElement.GetProperty("indicators")[0];
        var spec = indicator.GetProperty("dsl_json").GetProperty("dslSpec");

        // GetProperty throws if debugOutputs is missing, so that case ends the test with an
        // exception rather than an assertion message. The Contains checks accept extra entries and
        // any order.
        var debug = spec.GetProperty("debugOutputs").EnumerateArray().ToArray();
        Assert.Contains(debug, x => x.GetProperty("name").GetString() == "ema_21");
        Assert.Contains(debug, x => x.GetProperty("name").GetString() == "spx_close");
    }

    /// <summary>
    /// The leg group already holds stop_loss_pct 150, a percent-point value. The user message
    /// (German: the stop loss should be factor 1,5 each) states a factor with a comma as the
    /// decimal separator. The expected rewrite replaces 150 with 1.5, so "1,5" has to be read as
    /// one and a half.
    /// </summary>
    [Fact]
    public void Canonicalizer_Rewrites_StopLossPct_FromFactorText_WhenSpecHasPercentPoints()
    {
        var json = @"{
  ""version"": ""1"",
  ""apply_mode"": ""merge"",
  ""strategy"": { ""key"": ""s1"", ""name"": ""S1"", ""symbol"": ""SPXW"", ""backtest_start_date"":""2022-01-01"", ""backtest_end_date"":""2022-01-03"" },
  ""leg_groups"": [
    { ""key"":""lg1"", ""name"":""LG"", ""stop_loss_pct"": 150 }
  ],
  ""legs"": [],
  ""indicators"": [],
  ""triggers"": []
}";

        var changed = BBT_StrategySpecCanonicalizer.TryCanonicalizeStopLossTakeProfitFromUserMessage(
            json,
            "Stop Loss soll jeweils Faktor 1,5 sein.",
            out var canonical,
            out var notes);

        Assert.True(changed);
        Assert.NotEmpty(notes);
        // Both substring checks rely on compact serialization. The DoesNotContain line ensures the
        // old value is gone rather than kept next to the new one.
        Assert.Contains("\"stop_loss_pct\":1.5", canonical);
        Assert.DoesNotContain("\"stop_loss_pct\":150", canonical);
    }

    /// <summary>
    /// Here the group has no stop_loss_pct at all, and the message (German: a stop loss on the put
    /// spread, at 100%) states a percentage. The expected stored value is 1.0, the same factor
    /// scale as the 1.5 in the previous test.
    /// </summary>
    [Fact]
    public void Canonicalizer_Sets_StopLossPct_FromPercentText_WhenMissing()
    {
        var json = @"{
  ""version"": ""1"",
  ""apply_mode"": ""merge"",
  ""strategy"": { ""key"": ""s1"", ""name"": ""S1"", ""symbol"": ""SPXW"", ""backtest_start_date"":""2022-01-01"", ""backtest_end_date"":""2022-01-03"" },
  ""leg_groups"": [
    { ""key"":""lg1"", ""name"":""LG"" }
  ],
  ""legs"": [],
  ""indicators"": [],
  ""triggers"": []
}";

        var changed = BBT_StrategySpecCanonicalizer.TryCanonicalizeStopLossTakeProfitFromUserMessage(
            json,
            "Ich will auf den Put Spread einen Stop Loss haben, bei 100%.",
            out var canonical,
            out var notes);

        Assert.True(changed);
        Assert.NotEmpty(notes);

        using var doc = JsonDocument.Parse(canonical);
        var group = doc.RootElement.GetProperty("leg_groups")[0];
        // GetDecimal compares numerically, so 1, 1.0 or 1.00 in the output all pass, unlike the
        // text matching used in the previous test.
        Assert.Equal(1.0m, group.GetProperty("stop_loss_pct").GetDecimal());
    }

    /// <summary>
    /// The message (German: please trade 5-8DTE) gives a range written without spaces. The expected
    /// result sets min_dte_days 5 and max_dte_days 8 on the only leg group.
    /// </summary>
    [Fact]
    public void Canonicalizer_SetsLegGroupDte_FromUserMessage_Range()
    {
        var json = @"{
  ""version"": ""1"",
  ""apply_mode"": ""merge"",
  ""strategy"": { ""key"": ""s1"", ""name"": ""S1"", ""symbol"": ""SPXW"", ""backtest_start_date"":""2022-01-01"", ""backtest_end_date"":""2022-01-03"" },
  ""leg_groups"": [
    { ""key"":""lg1"", ""name"":""LG 5-8DTE"" }
  ],
  ""legs"": [],
  ""indicators"": [],
  ""triggers"": []
}";

        var changed = BBT_StrategySpecCanonicalizer.TryCanonicalizeLegGroupDteFromUserMessage(
            json,
            "Bitte 5-8DTE handeln.",
            out var canonical,
            out var notes);

        Assert.True(changed);
        Assert.NotEmpty(notes);
        Assert.Contains("\"min_dte_days\":5", canonical);
        Assert.Contains("\"max_dte_days\":8", canonical);
    }

    /// <summary>
    /// For a single value (German: entry exactly at 5 DTE), the pass is expected to set both bounds
    /// to 5, which gives a one-value window.
    /// </summary>
    [Fact]
    public void Canonicalizer_SetsLegGroupDte_FromUserMessage_Exact()
    {
        var json = @"{
  ""version"": ""1"",
  ""apply_mode"": ""merge"",
  ""strategy"": { ""key"": ""s1"", ""name"": ""S1"", ""symbol"": ""SPXW"", ""backtest_start_date"":""2022-01-01"", ""backtest_end_date"":""2022-01-03"" },
  ""leg_groups"": [
    { ""key"":""lg1"", ""name"":""LG exakt 5 DTE"" }
  ],
  ""legs"": [],
  ""indicators"": [],
  ""triggers"": []
}";

        var changed = BBT_StrategySpecCanonicalizer.TryCanonicalizeLegGroupDteFromUserMessage(
            json,
            "Entry exakt bei 5 DTE.",
            out var canonical,
            out var notes);

        Assert.True(changed);
        Assert.NotEmpty(notes);
        Assert.Contains("\"min_dte_days\":5", canonical);
        Assert.Contains("\"max_dte_days\":5", canonical);
    }

    /// <summary>
    /// This pass is switched on by the enterprise_policy flag inside the spec itself. The trigger
    /// is an every-minute schedule whose name carries a weekday range and a clock time. The
    /// expected rewrite is a weekday trigger that fires only at that time, with the every-minute
    /// schedule value removed.
    /// </summary>
    [Fact]
    public void Canonicalizer_Rewrites_EveryMinuteSchedule_NamedLikeFixedTime_ToWeekdayPoint()
    {
        var json = @"{
  ""version"": ""1"",
  ""apply_mode"": ""merge"",
  ""enterprise_policy"": { ""version"": 1, ""canonicalize_every_minute_named_like_time_to_weekday"": true },
  ""strategy"": { ""key"": ""s1"", ""name"": ""S1"", ""symbol"": ""SPXW"", ""backtest_start_date"":""2022-01-01"", ""backtest_end_date"":""2022-01-03"" },
  ""leg_groups"": [],
  ""legs"": [],
  ""indicators"": [
    { ""key"":""gate_all"", ""kind"":""dsl"", ""name"":""Gate"", ""dsl_json"": { ""dslSpec"": { ""engineVersion"":""1"", ""outputType"":""Bool"", ""expression"": { ""kind"":""const"", ""value"": true } } } }
  ],
  ""triggers"": [
    { ""key"":""t_1030_weekday"", ""type"":""schedule"", ""schedule"":""every_minute_in_backtest_range"", ""name"":""Mo-Fr 10:30"", ""indicator_key"":""gate_all"", ""fire_type"": 3 }
  ]
}";

        // The pass receives no user message, so the 10:30 in the expected output can only come
        // from the trigger's name.
        var changed = BBT_StrategySpecCanonicalizer.TryCanonicalizeEveryMinuteScheduleNamedLikeTimeToWeekdayPoint(json, out var canonical, out var notes);
        Assert.True(changed);
        Assert.NotEmpty(notes);
        Assert.Contains("\"type\":\"weekday\"", canonical);
        // The compact array text requires exactly one time entry, 10:30. A second time or a range
        // string would not match.
        Assert.Contains("\"times_of_day\":[\"10:30\"]", canonical);
        Assert.DoesNotContain("\"schedule\":\"every_minute_in_backtest_range\"", canonical);
    }

    /// <summary>
    /// The strategy block uses start_date and end_date instead of the backtest_* keys. The pass
    /// should copy the values across unchanged and delete the old keys, so the range is not stored
    /// twice.
    /// </summary>
    [Fact]
    public void Canonicalizer_Rewrites_StrategyStartEndDates_ToBacktestDates()
    {
        var json = @"{
  ""version"": ""1"",
  ""apply_mode"": ""merge"",
  ""strategy"": { ""key"": ""s1"", ""name"": ""S1"", ""symbol"": ""SPXW"", ""start_date"":""2022-07-01"", ""end_date"":""2022-07-05"" },
  ""leg_groups"": [],
  ""legs"": [],
  ""indicators"": [],
  ""triggers"": []
}";

        // The input has no backtest_* keys at all, so change must be reported as true.
        var changed = BBT_StrategySpecCanonicalizer.TryCanonicalizeStrategyStartEndDatesToBacktestDates(json, out var canonical, out var notes);
        Assert.True(changed);
        Assert.NotEmpty(notes);

        using var doc = JsonDocument.Parse(canonical);
        var strategy = doc.RootElement.GetProperty("strategy");
        Assert.Equal("2022-07-01", strategy.GetProperty("backtest_start_date").GetString());
        Assert.Equal("2022-07-05", strategy.GetProperty("backtest_end_date").GetString());
        Assert.False(strategy.TryGetProperty("start_date", out _));
        Assert.False(strategy.TryGetProperty("end_date", out _));
    }

    /// <summary>
    /// This is the same renaming as the previous test, for the from_date and to_date spelling of
    /// the strategy range.
    /// </summary>
    [Fact]
    public void Canonicalizer_Rewrites_StrategyFromToDates_ToBacktestDates()
    {
        var json = @"{
  ""version"": ""1"",
  ""apply_mode"": ""merge"",
  ""strategy"": { ""key"": ""s1"", ""name"": ""S1"", ""symbol"": ""SPXW"", ""from_date"":""2022-07-01"", ""to_date"":""2022-07-05"" },
  ""leg_groups"": [],
  ""legs"": [],
  ""indicators"": [],
  ""triggers"": []
}";

        var changed = BBT_StrategySpecCanonicalizer.TryCanonicalizeStrategyFromToDatesToBacktestDates(json, out var canonical, out var notes);
        Assert.True(changed);
        Assert.NotEmpty(notes);

        using var doc = JsonDocument.Parse(canonical);
        var strategy = doc.RootElement.GetProperty("strategy");
        Assert.Equal("2022-07-01", strategy.GetProperty("backtest_start_date").GetString());
        Assert.Equal("2022-07-05", strategy.GetProperty("backtest_end_date").GetString());
        Assert.False(strategy.TryGetProperty("from_date", out _));
        Assert.False(strategy.TryGetProperty("to_date", out _));
    }

    /// <summary>
    /// The only leg has quantity 0 and is the only member of lg_debug. Removing it leaves the group
    /// empty, so the group is expected to go as well.
    /// </summary>
    [Fact]
    public void Canonicalizer_Removes_ZeroQuantity_Legs_And_Prunes_Empty_LegGroups()
    {
        var json = @"{
  ""version"": ""1"",
  ""apply_mode"": ""merge"",
  ""strategy"": { ""key"": ""s1"", ""name"": ""S1"", ""symbol"": ""SPXW"", ""backtest_start_date"":""2022-07-01"", ""backtest_end_date"":""2022-07-05"" },
  ""leg_groups"": [
    { ""key"":""lg_debug"", ""name"":""Debug"" }
  ],
  ""legs"": [
    { ""key"":""leg_dummy"", ""group_key"":""lg_debug"", ""name"":""Dummy"", ""execution_type"":""Buy"", ""option_type"":""C"", ""quantity"":0, ""criterion_name"":""DTE"", ""criterion_value1"":""0"" }
  ],
  ""indicators"": [],
  ""triggers"": []
}";

        // This one pass does both steps. After it runs, no leg and no leg group may remain.
        var changed = BBT_StrategySpecCanonicalizer.TryCanonicalizeRemoveZeroQuantityLegsAndPruneEmptyLegGroups(json, out var canonical, out var notes);
        Assert.True(changed);
        Assert.NotEmpty(notes);

        using var doc = JsonDocument.Parse(canonical);
        var root = doc.RootElement;

        // TryGetProperty followed by the ValueKind check tells an empty array apart from a missing
        // property or a null. Both arrays must stay present as empty arrays rather than being
        // deleted from the root.
        Assert.True(root.TryGetProperty("legs", out var legs));
        Assert.Equal(JsonValueKind.Array, legs.ValueKind);
        Assert.Equal(0, legs.GetArrayLength());

        Assert.True(root.TryGetProperty("leg_groups", out var groups));
        Assert.Equal(JsonValueKind.Array, groups.ValueKind);
        Assert.Equal(0, groups.GetArrayLength());
    }

    /// <summary>
    /// The every-minute schedule trigger has no from_date or to_date. The pass is expected to copy
    /// them from the strategy's backtest_start_date and backtest_end_date, so 2022-07-01 and
    /// 2022-07-05 appear on the trigger.
    /// </summary>
    [Fact]
    public void Canonicalizer_Fills_EveryMinuteInBacktestRange_ScheduleDates_FromStrategy()
    {
        var json = @"{
  ""version"": ""1"",
  ""apply_mode"": ""merge"",
  ""strategy"": { ""key"": ""s1"", ""name"": ""S1"", ""symbol"": ""SPXW"", ""backtest_start_date"":""2022-07-01"", ""backtest_end_date"":""2022-07-05"" },
  ""leg_groups"": [],
  ""legs"": [],
  ""indicators"": [
    { ""key"":""dbg_mon"", ""kind"":""dsl"", ""name"":""Mon"", ""dsl_json"": { ""dslSpec"": { ""outputType"":""Decimal"", ""persistValuesToDatabase"": true, ""expression"": { ""kind"":""intraday_bucket_stat"", ""data_source"":""SPX_MINUTE"", ""metric"":""close_minus_open"", ""lookback_years"":3, ""weekday_bitmask"":2 } } } }
  ],
  ""triggers"": [
    { ""key"":""t_every_min"", ""type"":""schedule"", ""schedule"":""every_minute_in_backtest_range"", ""indicator_key"":""dbg_mon"", ""fire_type"": 3 }
  ]
}";

        var changed = BBT_StrategySpecCanonicalizer.TryCanonicalizeEveryMinuteSchedule_FillDateRangeFromStrategy(json, out var canonical, out var notes);
        Assert.True(changed);
        Assert.NotEmpty(notes);

        using var doc = JsonDocument.Parse(canonical);
        var t0 = doc.RootElement.GetProperty("triggers")[0];
        Assert.Equal("2022-07-01", t0.GetProperty("from_date").GetString());
        Assert.Equal("2022-07-05", t0.GetProperty("to_date").GetString());
    }

    /// <summary>
    /// The condition trigger leaves out fire_type entirely, and the pass is expected to add it with
    /// the value 1. Other triggers in this file carry fire_type as a number, which is why GetInt32
    /// is used.
    /// </summary>
    [Fact]
    public void Canonicalizer_Defaults_ConditionTrigger_FireType_ToMust_WhenMissing()
    {
        var json = @"{
  ""version"": ""1"",
  ""apply_mode"": ""merge"",
  ""strategy"": { ""key"": ""s1"", ""name"": ""S1"", ""symbol"": ""SPXW"", ""backtest_start_date"":""2022-07-01"", ""backtest_end_date"":""2022-07-05"" },
  ""leg_groups"": [],
  ""legs"": [],
  ""indicators"": [
    { ""key"":""gate"", ""kind"":""dsl"", ""name"":""Gate"", ""dsl_json"": { ""dslSpec"": { ""outputType"":""Bool"", ""expression"": { ""kind"":""const"", ""value"": true } } } }
  ],
  ""triggers"": [
    { ""key"":""t_cond"", ""type"":""condition"", ""indicator_key"":""gate"", ""dependent_indicator_key"":""gate"", ""condition"":""Equals"", ""compare_to_value"":true, ""target_value"":1 }
  ]
}";

        var changed = BBT_StrategySpecCanonicalizer.TryCanonicalizeConditionTriggers_DefaultFireTypeMust(json, out var canonical, out var notes);
        Assert.True(changed);
        Assert.NotEmpty(notes);

        using var doc = JsonDocument.Parse(canonical);
        var t0 = doc.RootElement.GetProperty("triggers")[0];
        var fireType = t0.GetProperty("fire_type").GetInt32();
        Assert.Equal(1, fireType);
    }

    /// <summary>
    /// Five intraday_bucket_stat indicators differ only in weekday_bitmask: 2, 4, 8, 16 and 32.
    /// dbg_mon is driven by the every-minute schedule, and the other four are computed through
    /// condition triggers that depend on dbg_mon. The pass is expected to fold them all into
    /// dbg_mon and drop the four condition triggers, keeping only the schedule.
    /// </summary>
    [Fact]
    public void Canonicalizer_Consolidates_IntradayWeekdayIndicators_ToSingleIndicatorWithDebugOutputs()
    {
        var json = @"{
  ""version"": ""1"",
  ""apply_mode"": ""merge"",
  ""strategy"": { ""key"": ""s1"", ""name"": ""S1"", ""symbol"": ""SPXW"", ""backtest_start_date"":""2022-07-01"", ""backtest_end_date"":""2022-07-05"" },
  ""leg_groups"": [],
  ""legs"": [],
  ""indicators"": [
    { ""key"":""dbg_mon"", ""kind"":""dsl"", ""name"":""Mon"", ""dsl_json"": { ""dslSpec"": { ""outputType"":""Decimal"", ""persistValuesToDatabase"": true, ""expression"": { ""kind"":""intraday_bucket_stat"", ""data_source"":""SPX_MINUTE"", ""metric"":""close_minus_open"", ""lookback_years"":3, ""weekday_bitmask"":2 } } } },
    { ""key"":""dbg_tue"", ""kind"":""dsl"", ""name"":""Tue"", ""dsl_json"": { ""dslSpec"": { ""outputType"":""Decimal"", ""persistValuesToDatabase"": true, ""expression"": { ""kind"":""intraday_bucket_stat"", ""data_source"":""SPX_MINUTE"", ""metric"":""close_minus_open"", ""lookback_years"":3, ""weekday_bitmask"":4 } } } },
    { ""key"":""dbg_wed"", ""kind"":""dsl"", ""name"":""Wed"", ""dsl_json"": { ""dslSpec"": { ""outputType"":""Decimal"", ""persistValuesToDatabase"": true, ""expression"": { ""kind"":""intraday_bucket_stat"", ""data_source"":""SPX_MINUTE"", ""metric"":""close_minus_open"", ""lookback_years"":3, ""weekday_bitmask"":8 } } } },
    { ""key"":""dbg_thu"", ""kind"":""dsl"", ""name"":""Thu"", ""dsl_json"": { ""dslSpec"": { ""outputType"":""Decimal"", ""persistValuesToDatabase"": true, ""expression"": { ""kind"":""intraday_bucket_stat"", ""data_source"":""SPX_MINUTE"", ""metric"":""close_minus_open"", ""lookback_years"":3, ""weekday_bitmask"":16 } } } },
    { ""key"":""dbg_fri"", ""kind"":""dsl"", ""name"":""Fri"", ""dsl_json"": { ""dslSpec"": { ""outputType"":""Decimal"", ""persistValuesToDatabase"": true, ""expression"": { ""kind"":""intraday_bucket_stat"", ""data_source"":""SPX_MINUTE"", ""metric"":""close_minus_open"", ""lookback_years"":3, ""weekday_bitmask"":32 } } } }
  ],
  ""triggers"": [
    { ""key"":""t_sched"", ""type"":""schedule"", ""name"":""Every minute"", ""indicator_key"":""dbg_mon"", ""schedule"":""every_minute_in_backtest_range"", ""from_date"":""2022-07-01"", ""to_date"":""2022-07-05"", ""fire_type"":3 },
    { ""key"":""t_comp_tue"", ""type"":""condition"", ""name"":""Compute Tue"", ""indicator_key"":""dbg_tue"", ""dependent_indicator_key"":""dbg_mon"", ""condition"":""GreaterEqualThan"", ""compare_to_value"":true, ""target_value"":-999999999, ""fire_type"":3 },
    { ""key"":""t_comp_wed"", ""type"":""condition"", ""name"":""Compute Wed"", ""indicator_key"":""dbg_wed"", ""dependent_indicator_key"":""dbg_mon"", ""condition"":""GreaterEqualThan"", ""compare_to_value"":true, ""target_value"":-999999999, ""fire_type"":3 },
    { ""key"":""t_comp_thu"", ""type"":""condition"", ""name"":""Compute Thu"", ""indicator_key"":""dbg_thu"", ""dependent_indicator_key"":""dbg_mon"", ""condition"":""GreaterEqualThan"", ""compare_to_value"":true, ""target_value"":-999999999, ""fire_type"":3 },
    { ""key"":""t_comp_fri"", ""type"":""condition"", ""name"":""Compute Fri"", ""indicator_key"":""dbg_fri"", ""dependent_indicator_key"":""dbg_mon"", ""condition"":""GreaterEqualThan"", ""compare_to_value"":true, ""target_value"":-999999999, ""fire_type"":3 }
  ]
}";

        // The pass reads only the spec JSON. The user-message heuristic tested below is a separate
        // method.
        var changed = BBT_StrategySpecCanonicalizer.TryCanonicalizeIntradayBucketStat_ConsolidateWeekdayIndicatorsToDebugOutputs(json, out var canonical, out var notes);
        Assert.True(changed);
        Assert.NotEmpty(notes);

        using var doc = JsonDocument.Parse(canonical);
        var indicators = doc.RootElement.GetProperty("indicators").EnumerateArray().ToArray();
        Assert.Single(indicators);
        Assert.Equal("dbg_mon", indicators[0].GetProperty("key").GetString());

        var dsl = indicators[0].GetProperty("dsl_json");
        var spec = dsl.GetProperty("dslSpec");
        var dbgOut = spec.GetProperty("debugOutputs");
        // Five outputs from five indicators means the kept indicator's own weekday also becomes a
        // debug output, not only the four removed ones.
        Assert.Equal(5, dbgOut.GetArrayLength());

        var triggers = doc.RootElement.GetProperty("triggers").EnumerateArray().ToArray();
        Assert.Single(triggers);
        Assert.Equal("dbg_mon", triggers[0].GetProperty("indicator_key").GetString());
        // The surviving trigger must be the schedule, so the compute triggers are removed rather
        // than retargeted.
        Assert.Equal("schedule", triggers[0].GetProperty("type").GetString());
    }

    /// <summary>
    /// host_clock is a node-based dsl indicator that only emits the minute of the session, and both
    /// of its triggers point at it: a date_range at 09:31 and an every-minute schedule. The five
    /// avg_move_* indicators mirror the consolidation test. After both passes, only avg_move_mon
    /// and a single trigger on it should remain.
    /// </summary>
    [Fact]
    public void Canonicalizer_Removes_Redundant_ClockHostDsl_And_Moves_Schedule_To_IntradayDebugHost()
    {
        // 1) Build consolidated single intraday indicator with debugOutputs
        var json = @"{
  ""version"": ""1"",
  ""apply_mode"": ""merge"",
  ""strategy"": { ""key"": ""s1"", ""name"": ""S1"", ""symbol"": ""SPXW"", ""backtest_start_date"":""2022-07-01"", ""backtest_end_date"":""2022-07-05"" },
  ""leg_groups"": [],
  ""legs"": [],
  ""indicators"": [
    { ""key"":""host_clock"", ""kind"":""dsl"", ""name"":""Host Clock"", ""dsl_json"": { ""dslSpec"": { ""outputType"":""Int"", ""persistValuesToDatabase"":true, ""nodes"":[{""id"":""t"",""type"":""time""},{""id"":""m"",""type"":""minute_of_session"",""input"":""t""},{""id"":""out"",""type"":""identity"",""input"":""m""}], ""outputNodeId"":""out"" } } },
    { ""key"":""avg_move_mon"", ""kind"":""dsl"", ""name"":""Avg Mon"", ""dsl_json"": { ""dslSpec"": { ""outputType"":""Decimal"", ""persistValuesToDatabase"":true, ""expression"": { ""kind"":""intraday_bucket_stat"", ""data_source"":""SPX_MINUTE"", ""metric"":""close_minus_open"", ""lookback_years"":3, ""weekday_bitmask"":2 } } } },
    { ""key"":""avg_move_tue"", ""kind"":""dsl"", ""name"":""Avg Tue"", ""dsl_json"": { ""dslSpec"": { ""outputType"":""Decimal"", ""persistValuesToDatabase"":true, ""expression"": { ""kind"":""intraday_bucket_stat"", ""data_source"":""SPX_MINUTE"", ""metric"":""close_minus_open"", ""lookback_years"":3, ""weekday_bitmask"":4 } } } },
    { ""key"":""avg_move_wed"", ""kind"":""dsl"", ""name"":""Avg Wed"", ""dsl_json"": { ""dslSpec"": { ""outputType"":""Decimal"", ""persistValuesToDatabase"":true, ""expression"": { ""kind"":""intraday_bucket_stat"", ""data_source"":""SPX_MINUTE"", ""metric"":""close_minus_open"", ""lookback_years"":3, ""weekday_bitmask"":8 } } } },
    { ""key"":""avg_move_thu"", ""kind"":""dsl"", ""name"":""Avg Thu"", ""dsl_json"": { ""dslSpec"": { ""outputType"":""Decimal"", ""persistValuesToDatabase"":true, ""expression"": { ""kind"":""intraday_bucket_stat"", ""data_source"":""SPX_MINUTE"", ""metric"":""close_minus_open"", ""lookback_years"":3, ""weekday_bitmask"":16 } } } },
    { ""key"":""avg_move_fri"", ""kind"":""dsl"", ""name"":""Avg Fri"", ""dsl_json"": { ""dslSpec"": { ""outputType"":""Decimal"", ""persistValuesToDatabase"":true, ""expression"": { ""kind"":""intraday_bucket_stat"", ""data_source"":""SPX_MINUTE"", ""metric"":""close_minus_open"", ""lookback_years"":3, ""weekday_bitmask"":32 } } } }
  ],
  ""triggers"": [
    { ""key"":""t_host_date_range"", ""type"":""date_range"", ""name"":""Backtest range (host)"", ""indicator_key"":""host_clock"", ""from_date"":""2022-07-01"", ""to_date"":""2022-07-05"", ""times_of_day"":[""09:31""], ""fire_type"":3 },
    { ""key"":""t_host_every_minute"", ""type"":""schedule"", ""name"":""Every minute in range (host)"", ""indicator_key"":""host_clock"", ""schedule"":""every_minute_in_backtest_range"", ""from_date"":""2022-07-01"", ""to_date"":""2022-07-05"", ""fire_type"":3 }
  ]
}";

        // The second pass reads canonical1, not json, so its assertions depend on consolidation
        // having already produced the single avg_move_mon host with debug outputs.
        var changed1 = BBT_StrategySpecCanonicalizer.TryCanonicalizeIntradayBucketStat_ConsolidateWeekdayIndicatorsToDebugOutputs(json, out var canonical1, out var notes1);
        Assert.True(changed1);
        Assert.NotEmpty(notes1);

        // 2) Remove redundant clock host dsl indicator + move schedule indicator_key to the intraday debug host
        var changed2 = BBT_StrategySpecCanonicalizer.TryCanonicalizeIntradayBucketStat_RemoveRedundantClockHostDsl(canonical1, out var canonical2, out var notes2);
        Assert.True(changed2);
        Assert.NotEmpty(notes2);

        using var doc = JsonDocument.Parse(canonical2);
        var indicators = doc.RootElement.GetProperty("indicators").EnumerateArray().ToArray();
        Assert.Single(indicators);
        Assert.Equal("avg_move_mon", indicators[0].GetProperty("key").GetString());

        // One remaining trigger means the two triggers that both targeted host_clock collapse into
        // one. The check does not say which type survives.
        var triggers = doc.RootElement.GetProperty("triggers").EnumerateArray().ToArray();
        Assert.Single(triggers);
        Assert.Equal("avg_move_mon", triggers[0].GetProperty("indicator_key").GetString());
    }

    /// <summary>
    /// The main expression is pinned to weekday_bitmask 2, while debugOutputs already cover all
    /// five masks from 2 to 32. The pass is expected to remove the weekday filter from the main
    /// expression so that it no longer repeats one of the debug series.
    /// </summary>
    [Fact]
    public void Canonicalizer_Removes_Main_Weekday_Filter_When_DebugOutputs_MonToFri_Exist()
    {
        var json = @"{
  ""version"": ""1"",
  ""apply_mode"": ""merge"",
  ""strategy"": { ""key"": ""s1"", ""name"": ""S1"", ""symbol"": ""SPXW"", ""backtest_start_date"":""2022-07-01"", ""backtest_end_date"":""2022-07-05"" },
  ""leg_groups"": [],
  ""legs"": [],
  ""indicators"": [
    {
      ""key"":""avg_move"",
      ""kind"":""dsl"",
      ""name"":""Avg"",
      ""dsl_json"": {
        ""dslSpec"": {
          ""outputType"":""Decimal"",
          ""persistValuesToDatabase"":true,
          ""expression"": { ""kind"":""intraday_bucket_stat"", ""data_source"":""SPX_MINUTE"", ""metric"":""close_minus_open"", ""lookback_years"":3, ""weekday_bitmask"":2 },
          ""debugOutputs"": [
            { ""name"":""Mon"", ""outputType"":""Decimal"", ""expression"": { ""kind"":""intraday_bucket_stat"", ""data_source"":""SPX_MINUTE"", ""metric"":""close_minus_open"", ""lookback_years"":3, ""weekday_bitmask"":2 } },
            { ""name"":""Tue"", ""outputType"":""Decimal"", ""expression"": { ""kind"":""intraday_bucket_stat"", ""data_source"":""SPX_MINUTE"", ""metric"":""close_minus_open"", ""lookback_years"":3, ""weekday_bitmask"":4 } },
            { ""name"":""Wed"", ""outputType"":""Decimal"", ""expression"": { ""kind"":""intraday_bucket_stat"", ""data_source"":""SPX_MINUTE"", ""metric"":""close_minus_open"", ""lookback_years"":3, ""weekday_bitmask"":8 } },
            { ""name"":""Thu"", ""outputType"":""Decimal"", ""expression"": { ""kind"":""intraday_bucket_stat"", ""data_source"":""SPX_MINUTE"", ""metric"":""close_minus_open"", ""lookback_years"":3, ""weekday_bitmask"":16 } },
            { ""name"":""Fri"", ""outputType"":""Decimal"", ""expression"": { ""kind"":""intraday_bucket_stat"", ""data_source"":""SPX_MINUTE"", ""metric"":""close_minus_open"", ""lookback_years"":3, ""weekday_bitmask"":32 } }
          ]
        }
      }
    }
  ],
  ""triggers"": []
}";

        var changed = BBT_StrategySpecCanonicalizer.TryCanonicalizeIntradayBucketStat_DebugOutputs_MainShouldNotBeSingleWeekday(json, out var canonical, out var notes);
        Assert.True(changed);
        Assert.NotEmpty(notes);

        using var doc = JsonDocument.Parse(canonical);

        var ind0 = doc.RootElement.GetProperty("indicators")[0];
        var spec = ind0.GetProperty("dsl_json").GetProperty("dslSpec");
        var expr = spec.GetProperty("expression");

        // Both the bitmask and a weekday property are checked, so switching the filter to the
        // other spelling would not pass.
        Assert.False(expr.TryGetProperty("weekday_bitmask", out _));
        Assert.False(expr.TryGetProperty("weekday", out _));
    }

    /// <summary>
    /// Calls the apply service's private static heuristic through reflection. The German message
    /// asks for one DSL indicator with five debug value series, one for each day from Monday to
    /// Friday. It contains misspellings (indikaoren, verschienenen, vietren), and the heuristic
    /// must still return true.
    /// </summary>
    [Fact]
    public void ApplyService_ShouldPreferSingleIntradayIndicatorWithDebugOutputs_Tolerates_Typo_Indikaoren()
    {
        var msg =
@"Ich will, das du 1 DSL indikaoren erstellst mit 5 verschienenen Debug Value reihen
der erste mit werten nur von Mo
den zweiten Di
den dritten Mi
den vietren Do
den fünften Fr";

        // GetMethod needs both the NonPublic and Static flags to find a private static method. If
        // the method is renamed or made an instance method, it returns null and Assert.NotNull
        // fails before Invoke.
        var mi = typeof(BBT_StrategySpecApplyService).GetMethod("ShouldPreferSingleIntradayIndicatorWithDebugOutputs", BindingFlags.NonPublic | BindingFlags.Static);
        Assert.NotNull(mi);

        // Invoke takes the single string argument in an object array and returns a boxed bool. The
        // fallback false makes a null result fail Assert.True instead of throwing on the cast.
        var should = (bool)(mi!.Invoke(null, new object?[] { msg }) ?? false);
        Assert.True(should);
    }

    [Fact]
    public void ApplyService_ShouldPreferSingleIntradayIndicatorWithDebugOutputs_DoesNotConsolidate_WhenUserExplicitlyWantsFiveIndicators()
    {
        // The message (German: please create 5 indicators, Mo..Fr, no DebugOutputs) explicitly
        // asks for five indicators and rejects debug outputs, so the heuristic must return false.
        var msg = "Bitte erstelle 5 Indikatoren (Mo..Fr), keine DebugOutputs.";

        var mi = typeof(BBT_StrategySpecApplyService).GetMethod("ShouldPreferSingleIntradayIndicatorWithDebugOutputs", BindingFlags.NonPublic | BindingFlags.Static);
        Assert.NotNull(mi);

        // Here the fallback is true, the inverse of the previous test, so a null result still
        // fails Assert.False.
        var should = (bool)(mi!.Invoke(null, new object?[] { msg }) ?? true);
        Assert.False(should);
    }

    /// <summary>
    /// This pass is also switched on by an enterprise_policy flag. Two weekday triggers share the
    /// gate indicator: entry_1030 at 10:30 and exit_1555 at 15:55, which is named Exit 15:55 and
    /// has fire_type 1. The pass should put 15:55 on the leg group as early_exit_time, delete the
    /// exit trigger and keep the entry trigger.
    /// </summary>
    [Fact]
    public void Canonicalizer_MovesExitTimeTrigger_ToLegGroupEarlyExitTime_AndRemovesExitTrigger()
    {
        var json = @"{
  ""version"": ""1"",
  ""apply_mode"": ""merge"",
  ""enterprise_policy"": { ""version"": 1, ""canonicalize_exit_time_triggers_to_early_exit"": true },
  ""strategy"": { ""key"": ""s1"", ""name"": ""S1"", ""symbol"": ""SPXW"", ""backtest_start_date"":""2022-01-01"", ""backtest_end_date"":""2022-01-03"" },
  ""leg_groups"": [
    { ""key"":""lg1"", ""name"":""LG1"" }
  ],
  ""legs"": [],
  ""indicators"": [
    { ""key"":""gate"", ""kind"":""dsl"", ""name"":""Gate"", ""dsl_json"": { ""dslSpec"": { ""engineVersion"":""1"", ""outputType"":""Bool"", ""expression"": { ""kind"":""const"", ""value"": true } } } }
  ],
  ""triggers"": [
    { ""key"":""entry_1030"", ""type"":""weekday"", ""indicator_key"":""gate"", ""from_date"":""2022-01-01"", ""to_date"":""2022-01-03"", ""weekday_bitmask"":62, ""times_of_day"":[""10:30""], ""fire_type"": 3 },
    { ""key"":""exit_1555"", ""type"":""weekday"", ""indicator_key"":""gate"", ""from_date"":""2022-01-01"", ""to_date"":""2022-01-03"", ""weekday_bitmask"":62, ""times_of_day"":[""15:55""], ""name"":""Exit 15:55"", ""fire_type"": 1 }
  ]
}";

        // lg1 is the only leg group, so the early exit time can only land there.
        var changed = BBT_StrategySpecCanonicalizer.TryCanonicalizeExitTimeTriggersToLegGroupEarlyExit(json, out var canonical, out var notes);
        Assert.True(changed);
        Assert.NotEmpty(notes);

        Assert.Contains("\"early_exit_time\":\"15:55\"", canonical);
        Assert.DoesNotContain("\"key\":\"exit_1555\"", canonical);
        Assert.Contains("\"key\":\"entry_1030\"", canonical);
    }

    /// <summary>
    /// host_1030 is a const-true Bool indicator whose only role is to carry the 10:30 weekday
    /// trigger. gate_all, also const true, is tested by a condition trigger whose dependent is the
    /// host. The expected rewrite deletes the host and points both the weekday trigger and the
    /// dependent key at gate_all.
    /// </summary>
    [Fact]
    public void Canonicalizer_RemovesConstTrueScheduleHost_AndRewiresScheduleAndDependentToGate()
    {
        var json = @"{
  ""version"": ""1"",
  ""apply_mode"": ""merge"",
  ""strategy"": { ""key"": ""s1"", ""name"": ""S1"", ""symbol"": ""SPXW"", ""backtest_start_date"":""2022-01-01"", ""backtest_end_date"":""2022-01-03"" },
  ""leg_groups"": [],
  ""legs"": [],
  ""indicators"": [
    {
      ""key"": ""host_1030"",
      ""kind"": ""dsl"",
      ""name"": ""Host 10:30"",
      ""dsl_json"": { ""dslSpec"": { ""engineVersion"":""1"", ""outputType"":""Bool"", ""expression"": { ""kind"":""const"", ""value"": true } } }
    },
    {
      ""key"": ""gate_all"",
      ""kind"": ""dsl"",
      ""name"": ""Gate"",
      ""dsl_json"": { ""dslSpec"": { ""engineVersion"":""1"", ""outputType"":""Bool"", ""expression"": { ""kind"":""const"", ""value"": true } } }
    }
  ],
  ""triggers"": [
    { ""key"":""t_sched_host"", ""type"":""weekday"", ""indicator_key"":""host_1030"", ""from_date"":""2022-01-01"", ""to_date"":""2022-01-03"", ""weekday_bitmask"":62, ""times_of_day"":[""10:30""], ""fire_type"":3 },
    { ""key"":""t_cond_gate"", ""type"":""condition"", ""indicator_key"":""gate_all"", ""dependent_indicator_key"":""host_1030"", ""condition"":""Equals"", ""compare_to_value"":true, ""target_value"":1, ""fire_type"":1 }
  ]
}";

        // All checks below search the raw canonical text, so they depend on the compact key/value
        // formatting.
        var changed = BBT_StrategySpecCanonicalizer.TryCanonicalizeRedundantScheduleHosts(json, out var canonical, out var notes);
        Assert.True(changed);
        Assert.NotEmpty(notes);

        // host removed
        Assert.DoesNotContain("\"key\":\"host_1030\"", canonical);

        // gate remains
        Assert.Contains("\"key\":\"gate_all\"", canonical);

        // weekday trigger moved onto gate
        Assert.Contains("\"indicator_key\":\"gate_all\"", canonical);

        // dependent updated to gate
        Assert.Contains("\"dependent_indicator_key\":\"gate_all\"", canonical);
    }

    /// <summary>
    /// ind_gate is a Bool wrapper whose expression is just ind_pulse == 1, read through the
    /// INDICATOR data source with the pulse key as its field. The pass should delete the wrapper
    /// and move both its weekday trigger and its condition trigger onto ind_pulse, with the
    /// condition's dependent also on ind_pulse.
    /// </summary>
    [Fact]
    public void Canonicalizer_RemovesRedundantGateIndicator_AndRewiresTriggersToPulse()
    {
        var json = @"{
  ""version"": ""1"",
  ""apply_mode"": ""merge"",
  ""strategy"": { ""key"": ""s1"", ""name"": ""S1"", ""symbol"": ""SPXW"", ""backtest_start_date"":""2022-01-01"", ""backtest_end_date"":""2022-01-03"" },
  ""leg_groups"": [],
  ""legs"": [],
  ""indicators"": [
    {
      ""key"": ""ind_pulse"",
      ""kind"": ""dsl"",
      ""name"": ""Pulse"",
      ""accuracy_ms"": 60000,
      ""expect"": { ""series"": ""pulse_01"" },
      ""dsl_json"": { ""dslSpec"": { ""engineVersion"":""1"", ""outputType"":""Int"", ""expression"": { ""kind"":""if"", ""condition"": { ""kind"":""const"", ""value"": true }, ""then"": { ""kind"":""const"", ""value"": 1 }, ""else"": { ""kind"":""const"", ""value"": 0 } } } }
    },
    {
      ""key"": ""ind_gate"",
      ""kind"": ""dsl"",
      ""name"": ""Gate Wrapper"",
      ""accuracy_ms"": 60000,
      ""dsl_json"": { ""dslSpec"": { ""engineVersion"":""1"", ""outputType"":""Bool"", ""expression"": { ""kind"":""binary"", ""op"":""eq"", ""left"": { ""kind"":""source"", ""data_source"":""INDICATOR"", ""field"":""ind_pulse"" }, ""right"": { ""kind"":""const"", ""value"": 1 } } } }
    }
  ],
  ""triggers"": [
    { ""key"":""t_sched_pulse"", ""type"":""schedule"", ""schedule"":""every_minute_in_backtest_range"", ""indicator_key"":""ind_pulse"", ""fire_type"":3 },
    { ""key"":""t_weekday_gate"", ""type"":""weekday"", ""indicator_key"":""ind_gate"", ""from_date"":""2022-01-01"", ""to_date"":""2022-01-03"", ""weekday_bitmask"":62, ""times_of_day"":[""09:30-16:00""], ""fire_type"":3 },
    { ""key"":""t_cond_gate"", ""type"":""condition"", ""indicator_key"":""ind_gate"", ""dependent_indicator_key"":""ind_pulse"", ""condition"":""Equals"", ""compare_to_value"":true, ""target_value"":1, ""fire_type"":1 }
  ]
}";

        // The every-minute schedule already on ind_pulse is not inspected. Only the two triggers
        // that started on the gate are tracked below.
        var changed = BBT_StrategySpecCanonicalizer.TryCanonicalizeRedundantGateIndicators(json, out var canonical, out var notes);
        Assert.True(changed);
        Assert.NotEmpty(notes);

        using var doc = JsonDocument.Parse(canonical);
        var root = doc.RootElement;
        Assert.True(root.TryGetProperty("indicators", out var inds));
        Assert.Equal(JsonValueKind.Array, inds.ValueKind);

        var text = canonical;
        Assert.Contains("\"key\":\"ind_pulse\"", text);
        Assert.DoesNotContain("\"key\":\"ind_gate\"", text);

        Assert.True(root.TryGetProperty("triggers", out var trigs));
        Assert.Equal(JsonValueKind.Array, trigs.ValueKind);

        var movedWeekday = false;
        var canonicalizedCondition = false;

        // The scan skips non-object entries, and missing or non-string fields become null and
        // simply fail to match. Comparisons ignore case, so a rewrite that changes the casing of a
        // key still counts.
        foreach (var t in trigs.EnumerateArray())
        {
            if (t.ValueKind != JsonValueKind.Object) continue;

            var type = t.TryGetProperty("type", out var tt) && tt.ValueKind == JsonValueKind.String ? tt.GetString() : null;
            var ind = t.TryGetProperty("indicator_key", out var ik) && ik.ValueKind == JsonValueKind.String ? ik.GetString() : null;

            if (string.Equals(type, "weekday", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(ind, "ind_pulse", StringComparison.OrdinalIgnoreCase))
            {
                movedWeekday = true;
            }

            if (string.Equals(type, "condition", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(ind, "ind_pulse", StringComparison.OrdinalIgnoreCase))
            {
                var dep = t.TryGetProperty("dependent_indicator_key", out var dk) && dk.ValueKind == JsonValueKind.String
                    ? dk.GetString()
                    : null;

                // A condition trigger on ind_pulse must depend on ind_pulse itself. A dependent
                // left on ind_gate, or a missing one, fails here.
                Assert.Equal("ind_pulse", dep);
                canonicalizedCondition = true;
            }
        }

        // Both flags are required, and each assert's message names the rewrite that did not
        // happen.
        Assert.True(movedWeekday, "Expected weekday trigger to be moved from gate to pulse.");
        Assert.True(canonicalizedCondition, "Expected condition trigger to be canonicalized onto pulse.");
    }

    /// <summary>
    /// Uses the same pulse and wrapper pair as the previous test, but with two every-minute
    /// schedule triggers. It runs the spec through the parser and the preflight validator instead
    /// of the canonicalizer. The validator is expected to reject the spec with
    /// SPEC_REDUNDANT_GATE_INDICATOR and name both keys in its error details.
    /// </summary>
    [Fact]
    public void Preflight_RedundantGateIndicator_ReturnsSpecRedundantGateIndicator()
    {
        var json = @"{
  ""version"": ""1"",
  ""apply_mode"": ""merge"",
  ""strategy"": { ""key"": ""s1"", ""name"": ""S1"", ""symbol"": ""SPXW"", ""backtest_start_date"":""2022-01-01"", ""backtest_end_date"":""2022-01-03"" },
  ""leg_groups"": [],
  ""legs"": [],
  ""indicators"": [
    {
      ""key"": ""ind_pulse"",
      ""kind"": ""dsl"",
      ""name"": ""Pulse"",
      ""accuracy_ms"": 60000,
      ""expect"": { ""series"": ""pulse_01"" },
      ""dsl_json"": { ""dslSpec"": { ""engineVersion"":""1"", ""outputType"":""Int"", ""expression"": { ""kind"":""if"", ""condition"": { ""kind"":""const"", ""value"": true }, ""then"": { ""kind"":""const"", ""value"": 1 }, ""else"": { ""kind"":""const"", ""value"": 0 } } } }
    },
    {
      ""key"": ""ind_gate"",
      ""kind"": ""dsl"",
      ""name"": ""Gate Wrapper"",
      ""accuracy_ms"": 60000,
      ""dsl_json"": { ""dslSpec"": { ""engineVersion"":""1"", ""outputType"":""Bool"", ""expression"": { ""kind"":""binary"", ""op"":""eq"", ""left"": { ""kind"":""source"", ""data_source"":""INDICATOR"", ""field"":""ind_pulse"" }, ""right"": { ""kind"":""const"", ""value"": 1 } } } }
    }
  ],
  ""triggers"": [
    { ""key"":""t_sched_pulse"", ""type"":""schedule"", ""schedule"":""every_minute_in_backtest_range"", ""indicator_key"":""ind_pulse"", ""fire_type"":3 },
    { ""key"":""t_sched_gate"", ""type"":""schedule"", ""schedule"":""every_minute_in_backtest_range"", ""indicator_key"":""ind_gate"", ""fire_type"":3 }
  ]
}";

        var parser = new BBT_StrategySpecParser();
        // TryParseV1 reports failure through err, det and raw. They are folded into the assertion
        // message so that a parse failure shows its cause rather than a bare false.
        Assert.True(parser.TryParseV1(json, out var spec, out var err, out var det, out var raw), $"Parse failed unexpectedly: {err} {det} {System.Text.Json.JsonSerializer.Serialize(raw)}");

        var validator = new BBT_StrategySpecPreflightValidator();

        // The null-forgiving spec! relies on the parse assertion above having passed. If parsing
        // failed, the test has already stopped there.
        var res = validator.Validate(spec!);
        Assert.False(res.IsOk);
        Assert.Equal("SPEC_REDUNDANT_GATE_INDICATOR", res.ErrorCode);

        // ErrorDetails is serialized to JSON so its contents can be matched as text. The checks
        // expect the FIX_REMOVE_REDUNDANT_GATE_INDICATOR token and both keys as compact key/value
        // pairs, which tells the gate apart from the pulse it wraps.
        var ed = System.Text.Json.JsonSerializer.Serialize(res.ErrorDetails);
        Assert.Contains("FIX_REMOVE_REDUNDANT_GATE_INDICATOR", ed);
        Assert.Contains("\"gate_indicator_key\":\"ind_gate\"", ed);
        Assert.Contains("\"pulse_indicator_key\":\"ind_pulse\"", ed);
    }
}
