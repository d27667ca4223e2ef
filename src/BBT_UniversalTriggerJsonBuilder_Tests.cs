/*
 * Checks the universal trigger builder, which turns a schedule name and a JSON data object into
 * wrapper JSON whose mainTriggerJson holds the concrete trigger as a serialized string. The tests
 * decode that string with a second JsonDocument and check which trigger type was chosen and the
 * weekday bitmask it carries. The floating case also checks the base trigger and the timing fields
 * the builder adds to the wrapper.
 */
using System.Collections.Generic;
using System.Text.Json;
using Xunit;
using BBT_McpServer.Triggers;

namespace LocalMCP.Tests;

public sealed class BBT_UniversalTriggerJsonBuilder_Tests
{
    [Fact]
    public void BuildUniversalTriggerJson_EveryMinuteInBacktestRange_DefaultsToWeekdaysOnly()
    {
        // The data holds only a schedule name, with no dates or weekdays, so the dates must come
        // from defaultFromDate and defaultToDate and the weekday mask from the builder itself.
        var data = ParseJsonObject(
            """
            {
              "schedule": "every_minute_in_backtest_range"
            }
            """);

        // The map stays empty because none of the data refers to an indicator key.
        var allowedIndicatorPorts = new Dictionary<string, long>(System.StringComparer.OrdinalIgnoreCase);

        var resultJson = BBT_UniversalTriggerJsonBuilder.BuildUniversalTriggerJson(
            schedule: "schedule",
            data: data,
            allowedIndicatorPorts: allowedIndicatorPorts,
            defaultFromDate: "2025-01-01",
            defaultToDate: "2025-01-10");

        using var doc = JsonDocument.Parse(resultJson);
        var root = doc.RootElement;

        Assert.Equal("BBT_DateTimeRangeTrigger", root.GetProperty("mainTriggerType").GetString());

        // If mainTriggerJson is JSON null, GetString returns null and the fallback parses an empty
        // object, so the next GetProperty throws KeyNotFoundException and the test fails there
        // instead of with a null reference.
        var innerJson = root.GetProperty("mainTriggerJson").GetString() ?? "{}";
        using var innerDoc = JsonDocument.Parse(innerJson);
        var inner = innerDoc.RootElement;

        // 62 is 2+4+8+16+32, with bits 1 through 5 set; the builder writes it under the
        // weekDayBitmask spelling, not the weekday_bitmask used in the input.
        Assert.Equal(62, inner.GetProperty("weekDayBitmask").GetInt32());
    }

    [Fact]
    public void BuildUniversalTriggerJson_WeekdayRangeConversion_PreservesWeekdayBitmask()
    {
        // Verifies that explicit weekday_bitmask is preserved (e.g., 0x3E = 62 = Mon-Fri)
        var data = ParseJsonObject(
            """
            {
              "from_date": "2025-01-01",
              "to_date": "2025-01-31",
              "weekday_bitmask": 62,
              "times_of_day": ["09:30-16:00"]
            }
            """);

        // Because the times_of_day entry is a range, 09:30-16:00, the weekday schedule is expected
        // to yield a date-time range trigger and not a weekday trigger.
        var resultJson = BBT_UniversalTriggerJsonBuilder.BuildUniversalTriggerJson(
            schedule: "weekday",
            data: data,
            allowedIndicatorPorts: new Dictionary<string, long>(),
            defaultFromDate: null,
            defaultToDate: null);

        using var doc = JsonDocument.Parse(resultJson);
        var root = doc.RootElement;

        Assert.Equal("BBT_DateTimeRangeTrigger", root.GetProperty("mainTriggerType").GetString());

        var innerJson = root.GetProperty("mainTriggerJson").GetString() ?? "{}";
        using var innerDoc = JsonDocument.Parse(innerJson);
        var inner = innerDoc.RootElement;

        Assert.Equal(62, inner.GetProperty("weekDayBitmask").GetInt32());
    }

    [Fact]
    public void BuildUniversalTriggerJson_WeekdayPoint_WithFloating_AddsBaseTriggerAndMaxDuration()
    {
        // weekday point time + floating
        var data = ParseJsonObject(
            """
            {
              "from_date": "2022-01-01",
              "to_date": "2023-12-31",
              "weekday_bitmask": 14,
              "times_of_day": ["10:05"],
              "use_floating": true,
              "floating_max_duration_minutes": 20,
              "floating_attempt_interval_ms": 60000
            }
            """);

        // A single point time with use_floating set is expected to yield a weekday trigger with
        // floating fields on the wrapper; mask 14 is 2+4+8, with bits 1 through 3 set.
        var resultJson = BBT_UniversalTriggerJsonBuilder.BuildUniversalTriggerJson(
            schedule: "weekday",
            data: data,
            allowedIndicatorPorts: new Dictionary<string, long>(),
            defaultFromDate: null,
            defaultToDate: null);

        using var doc = JsonDocument.Parse(resultJson);
        var root = doc.RootElement;

        Assert.True(root.GetProperty("useFloating").GetBoolean());
        Assert.Equal("BBT_WeekDayTrigger", root.GetProperty("mainTriggerType").GetString());
        Assert.Equal("BBT_WeekDayTrigger", root.GetProperty("baseTriggerType").GetString());
        Assert.Equal(60000, root.GetProperty("attemptIntervalMs").GetInt32());
        // maxDurationMs is floating_max_duration_minutes in milliseconds, 20 × 60,000 = 1,200,000,
        // while attemptIntervalMs is floating_attempt_interval_ms passed through unchanged.
        Assert.Equal(1200000, root.GetProperty("maxDurationMs").GetInt32());

        var mainJson = root.GetProperty("mainTriggerJson").GetString() ?? "{}";
        var baseJson = root.GetProperty("baseTriggerJson").GetString() ?? "{}";

        // The base trigger must be the same serialized JSON as the main trigger, compared as exact
        // strings.
        Assert.Equal(mainJson, baseJson);
    }

    /// <summary>
    /// Clone copies the root out of the document, which is disposed when this method returns;
    /// returning RootElement directly would leave an element whose reads throw
    /// ObjectDisposedException.
    /// </summary>
    private static JsonElement ParseJsonObject(string json)
    {
        using var doc = JsonDocument.Parse(json);
        return doc.RootElement.Clone();
    }
}
