/*
 * Tests that the universal trigger builder turns a trigger type name plus JSON arguments into
 * nested trigger JSON, and that the inspector reads the trigger types back out. Each test goes
 * through Build, which supplies the shared port map and a default date range. The result's
 * mainTriggerJson values are JSON strings, so each nesting level must be parsed again. Error cases
 * check that each ArgumentException message names the offending input.
 */
using System.Text.Json;
using BBT_McpServer.Triggers;
using Xunit;

namespace LocalMCP.Tests;

/// <summary>Condition triggers on indicator ports, the interval (throttle) wrapper, and the builder's errors.</summary>
public sealed class BBT_UniversalTriggerJsonBuilder_ConditionAndInterval_Tests
{
    /// <summary>
    /// Indicator keys resolve to ports only through this map, so "gate" becomes 11 and "host"
    /// becomes 12; any other key, such as "nope", is expected to make the builder throw.
    /// </summary>
    private static readonly Dictionary<string, long> Ports = new() { ["gate"] = 11, ["host"] = 12 };

    /// <summary>
    /// Passing null for both dates lets a test reach the missing from_date error; otherwise a fixed
    /// one-day range is used.
    /// </summary>
    private static string Build(string type, string json, string? from = "2022-01-03", string? to = "2022-01-04") =>
        BBT_UniversalTriggerJsonBuilder.BuildUniversalTriggerJson(type, JsonDocument.Parse(json).RootElement, Ports, from, to);

    [Fact]
    public void Condition_UsesThePortsOfIndicatorAndDependent()
    {
        var outer = JsonDocument.Parse(Build("condition",
            """{"indicator_key":"gate","dependent_indicator_key":"host","condition":"Equals","compare_to_value":true,"target_value":1}""")).RootElement;
        // The inner trigger comes back as a JSON string rather than an object, so it needs a
        // second parse.
        var inner = JsonDocument.Parse(outer.GetProperty("mainTriggerJson").GetString()!).RootElement;

        Assert.Equal("BBT_ConditionTrigger", outer.GetProperty("mainTriggerType").GetString());
        Assert.Equal(11, inner.GetProperty("indicatorPort").GetInt64());
        Assert.Equal(12, inner.GetProperty("dependentIndicatorPort").GetInt64());
        Assert.Equal("Equals", inner.GetProperty("condition").GetString());
    }

    [Fact]
    public void Throttle_WrapsTheMainTriggerInAnIntervalTrigger()
    {
        // Adding min_time_between_ms and max_times_count is what makes the builder wrap the
        // weekday trigger in an interval trigger.
        var json = Build("weekday", """{"weekdays":["Di","Do"],"times_of_day":["10:05"],"min_time_between_ms":300000,"max_times_count":2}""");

        Assert.Equal("BBT_IntervalTrigger", BBT_UniversalTriggerInspector.TryGetMainTriggerType(json));
        Assert.Equal("BBT_WeekDayTrigger", BBT_UniversalTriggerInspector.TryGetIntervalInnerTriggerType(json));
        var interval = JsonDocument.Parse(JsonDocument.Parse(json).RootElement.GetProperty("mainTriggerJson").GetString()!).RootElement;
        Assert.Equal(300000, interval.GetProperty("minTimeBetweenMs").GetInt64());
        // The weekday trigger sits two string-encoded levels down: outer, then interval, then
        // weekday.
        var weekday = JsonDocument.Parse(interval.GetProperty("mainTriggerJson").GetString()!).RootElement;
        // The expected mask is 4 | 16 = 20, one bit for each of the two listed weekdays.
        Assert.Equal((1 << 2) | (1 << 4), weekday.GetProperty("weekDayBitmask").GetInt32());
    }

    [Fact]
    public void Schedule_NameIsReadRegardlessOfCase()
    {
        Assert.Equal("BBT_DateTimeRangeTrigger", BBT_UniversalTriggerInspector.TryGetMainTriggerType(
            Build("schedule", """{"schedule":"Every_Minute_In_Backtest_Range"}""")));
    }

    [Fact]
    public void Rejects_UnknownPort_MissingDates_UnknownType()
    {
        Assert.Contains("nope", Assert.Throws<ArgumentException>(() =>
            Build("condition", """{"indicator_key":"nope","dependent_indicator_key":"host","condition":"Equals"}""")).Message);
        Assert.Contains("from_date", Assert.Throws<ArgumentException>(() =>
            Build("weekday", """{"times_of_day":["10:05"]}""", null, null)).Message);
        Assert.Contains("sometimes", Assert.Throws<ArgumentException>(() => Build("sometimes", "{}")).Message);
        // A times_of_day list with two ranges is rejected, and the message is expected to contain
        // "only entry".
        Assert.Contains("only entry", Assert.Throws<ArgumentException>(() =>
            Build("weekday", """{"times_of_day":["09:30-11:30","14:00-16:00"]}""")).Message);
        // The inspector returns null instead of throwing when its input is not JSON.
        Assert.Null(BBT_UniversalTriggerInspector.TryGetMainTriggerType("not json"));
    }
}
