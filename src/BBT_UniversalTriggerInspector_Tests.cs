/*
 * Checks how the trigger inspector reads nested trigger JSON in which each layer's mainTriggerJson
 * holds the next layer as a serialized string, not as a nested object. TryGetMainTriggerType reads
 * the type named by the outer layer. TryGetIntervalInnerTriggerType looks one layer deeper, and
 * these tests expect the wrapped type when the outer type is the interval trigger and null
 * otherwise.
 */
using System.Text.Json;
using BBT_McpServer.Triggers;
using Xunit;

namespace LocalMCP.Tests;

public sealed class BBT_UniversalTriggerInspector_Tests
{
    [Fact]
    public void TryGetIntervalInnerTriggerType_ReturnsInnerType_ForIntervalWrappedDateTimeRange()
    {
        // inner: DateTimeRange with weekday_bitmask
        var innerJson = new
        {
            startTime = "2025-01-01T09:30:00",
            endTime = "2025-01-02T16:00:00",
            operator_ = "GreaterEqualThan",
            targetValue = -1000000000000000000m,
            accuracyInMs = 60000,
            weekday_bitmask = 62
        };

        // Serializing to a string here, and again at each outer level, builds the double-encoded
        // layout that the inspector has to unwrap.
        var innerAsJson = JsonSerializer.Serialize(innerJson);

        // interval trigger wrapping DateTimeRange
        var midJson = new
        {
            minTimeBetweenMs = 1,
            maxTimesCount = (int?)null,
            mainTriggerType = "BBT_DateTimeRangeTrigger",
            mainTriggerJson = innerAsJson
        };

        var midAsJson = JsonSerializer.Serialize(midJson);

        var mainWrappedJson = JsonSerializer.Serialize(new
        {
            quantity = 3,
            allowDuplicateTimestampsForInstance = false,
            disableLogInOptimization = false,
            algoTimeZoneOffsetInMinutes = 0,
            mainTriggerType = "BBT_IntervalTrigger",
            mainTriggerJson = midAsJson
        });

        // The outer layer names the interval trigger, so the main type is the interval trigger,
        // while the inner type is the date-time range trigger, found two string decodings down.
        var mainTypeExtracted = BBT_UniversalTriggerInspector.TryGetMainTriggerType(mainWrappedJson);
        Assert.Equal("BBT_IntervalTrigger", mainTypeExtracted);

        var innerType = BBT_UniversalTriggerInspector.TryGetIntervalInnerTriggerType(mainWrappedJson);
        Assert.Equal("BBT_DateTimeRangeTrigger", innerType);
    }

    [Fact]
    public void TryGetIntervalInnerTriggerType_ReturnsNull_ForNonIntervalUniversalMain()
    {
        var mainWrappedJson = JsonSerializer.Serialize(new
        {
            quantity = 3,
            allowDuplicateTimestampsForInstance = false,
            disableLogInOptimization = false,
            algoTimeZoneOffsetInMinutes = 0,
            mainTriggerType = "BBT_DateTimeRangeTrigger",
            mainTriggerJson = JsonSerializer.Serialize(new
            {
                startTime = "2025-01-01T09:30:00",
                endTime = "2025-01-02T16:00:00",
                operator_ = "GreaterEqualThan",
                targetValue = -1000000000000000000m,
                accuracyInMs = 60000,
                weekday_bitmask = 62
            })
        });

        var mainTypeExtracted = BBT_UniversalTriggerInspector.TryGetMainTriggerType(mainWrappedJson);
        Assert.Equal("BBT_DateTimeRangeTrigger", mainTypeExtracted);

        // The same date-time range payload sits directly under the outer layer, so there is no
        // interval layer to look into and the inner lookup yields null.
        var innerType = BBT_UniversalTriggerInspector.TryGetIntervalInnerTriggerType(mainWrappedJson);
        Assert.Null(innerType);
    }
}
