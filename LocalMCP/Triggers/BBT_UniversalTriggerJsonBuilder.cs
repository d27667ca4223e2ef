/*
 * Builds the backtester's trigger JSON from one snake_case spec trigger. BuildUniversalTriggerJson
 * picks an inner builder by the spec type and serializes the inner trigger to a string. It can
 * wrap that string in an interval trigger, then embeds the result as a string in an outer object
 * that may also carry floating settings. The inner builders share the small readers at the bottom,
 * which return null for absent or wrongly typed properties, so defaults such as 60000 ms accuracy
 * or quantity 1 apply then. Dates come from the spec trigger first and from the caller's defaults
 * second.
 */
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using BestBackTester;

namespace BBT_McpServer.Triggers;

/// <summary>
/// Turns one spec trigger (snake_case) into the backtester's trigger JSON: a compact outer object
/// whose mainTriggerJson holds the inner trigger serialized as a string.
/// </summary>
public static class BBT_UniversalTriggerJsonBuilder
{
    /// <summary>
    /// Default day masks: 62 sets bits 1 through 5 and 127 sets bits 0 through 6, in the same 1
    /// &lt;&lt; day layout that Bitmask builds from weekday lists.
    /// </summary>
    private const int MondayToFriday = 62;
    private const int AllDays = 127;
    /// <summary>
    /// Date and time to the second with no zone or offset, the form written into startTime and
    /// endTime.
    /// </summary>
    private const string DateTimeFormat = "yyyy-MM-dd'T'HH:mm:ss";
    /// <summary>
    /// Relaxed escaping leaves non-ASCII and HTML-sensitive characters as they are in every string
    /// written here; quotes inside the nested JSON strings are still escaped.
    /// </summary>
    private static readonly JsonSerializerOptions Compact = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <param name="schedule">The spec trigger's type: schedule, weekday, date_range or condition.</param>
    /// <param name="data">The spec trigger object.</param>
    public static string BuildUniversalTriggerJson(string schedule, JsonElement data, IReadOnlyDictionary<string, long> allowedIndicatorPorts,
        string? defaultFromDate, string? defaultToDate)
    {
        // weekday and date_range share BuildTimes and differ only in the default day mask (62
        // versus 127); schedule dispatches further on the schedule name. An unknown type throws
        // before anything is built.
        var (type, inner) = schedule switch
        {
            "schedule" => BuildSchedule(data, defaultFromDate, defaultToDate),
            "weekday" => BuildTimes(data, MondayToFriday, defaultFromDate, defaultToDate),
            "date_range" => BuildTimes(data, AllDays, defaultFromDate, defaultToDate),
            "condition" => BuildCondition(data, allowedIndicatorPorts),
            _ => throw new ArgumentException($"Unknown trigger type '{schedule}': use schedule, weekday, date_range or condition.")
        };
        // The inner trigger travels as a string, not as a nested object, and both the interval and
        // the outer object store it under mainTriggerJson.
        var json = inner.ToJsonString(Compact);

        // The interval wrapper is added only for a positive whole number; 0, a negative value, a
        // missing property or a non-number leave the trigger unwrapped.
        if (Long(data, "min_time_between_ms") is long minTimeBetweenMs && minTimeBetweenMs > 0)
        {
            // The interval object nests the inner JSON once more as a string, so reading the
            // wrapped type takes two parses; max_times_count is written as JSON null when absent.
            json = new JsonObject
            {
                ["minTimeBetweenMs"] = minTimeBetweenMs,
                ["maxTimesCount"] = Long(data, "max_times_count"),
                ["mainTriggerType"] = type,
                ["mainTriggerJson"] = json
            }.ToJsonString(Compact);
            // From here on the outer object and any floating base name the interval wrapper, not
            // the inner trigger.
            type = "BBT_IntervalTrigger";
        }

        // quantity defaults to 1 when absent or not a number; the two flags and the zero time zone
        // offset are always fixed values.
        var outer = new JsonObject
        {
            ["quantity"] = Long(data, "quantity") ?? 1,
            ["allowDuplicateTimestampsForInstance"] = false,
            ["disableLogInOptimization"] = false,
            ["algoTimeZoneOffsetInMinutes"] = 0,
            ["mainTriggerType"] = type,
            ["mainTriggerJson"] = json
        };

        // Only a JSON true turns floating on; a string "true" or the number 1 does not.
        if (data.TryGetProperty("use_floating", out var floating) && floating.ValueKind == JsonValueKind.True)
        {
            outer["useFloating"] = true;
            // The base copies the main type and JSON after any interval wrapping, so with both
            // options set the base is the interval trigger too.
            outer["baseTriggerType"] = type;
            outer["baseTriggerJson"] = json;
            // Written as JSON null when floating_attempt_interval_ms is absent.
            outer["attemptIntervalMs"] = Long(data, "floating_attempt_interval_ms");
            // Minutes to milliseconds: 5 becomes 300000. The lifted multiplication keeps an absent
            // value null, which is written as JSON null.
            outer["maxDurationMs"] = Long(data, "floating_max_duration_minutes") * 60000;
        }

        return outer.ToJsonString(Compact);
    }

    private static (string Type, JsonObject Inner) BuildSchedule(JsonElement data, string? defaultFromDate, string? defaultToDate)
    {
        var name = String(data, "schedule");
        // Matched case-insensitively; a missing or non-string schedule falls to default and throws
        // with an empty name in the message.
        switch (name?.ToLowerInvariant())
        {
            // One range trigger from 09:30 on the start date to 16:00 on the end date: 2022-01-03
            // to 2022-01-07 gives startTime 2022-01-03T09:30:00 and endTime 2022-01-07T16:00:00,
            // on weekdays 62 unless the trigger sets its own days.
            case "every_minute_in_backtest_range":
                var (from, to) = Dates(data, defaultFromDate, defaultToDate);
                return DateTimeRange(data, MondayToFriday, from.ToDateTime(new TimeOnly(9, 30)), to.ToDateTime(new TimeOnly(16, 0)));
            case "weekday_at_times":
                // Same path as the weekday type, so times_of_day decides between a range trigger
                // and point times.
                return BuildTimes(data, MondayToFriday, defaultFromDate, defaultToDate);
            default:
                throw new ArgumentException($"Unknown schedule '{name}': use every_minute_in_backtest_range or weekday_at_times.");
        }
    }

    /// <summary>
    /// A time range ("09:30-16:00") in times_of_day gives a date-time range trigger; point times
    /// ("10:05") give a weekday trigger; no times at all give the whole day (00:00-23:59).
    /// </summary>
    private static (string Type, JsonObject Inner) BuildTimes(JsonElement data, int defaultBitmask, string? defaultFromDate, string? defaultToDate)
    {
        // Every branch below needs the dates, so missing ones throw here before times_of_day is
        // read.
        var (from, to) = Dates(data, defaultFromDate, defaultToDate);
        // A missing or non-array times_of_day counts as no times; a JSON null entry becomes an
        // empty string.
        var times = data.TryGetProperty("times_of_day", out var t) && t.ValueKind == JsonValueKind.Array
            ? t.EnumerateArray().Select(x => x.GetString() ?? "").ToList()
            : [];

        if (times.Count == 0)
        {
            // No times: the whole span from 00:00 on the start date to 23:59 on the end date, with
            // the caller's default mask.
            return DateTimeRange(data, defaultBitmask, from.ToDateTime(TimeOnly.MinValue), to.ToDateTime(new TimeOnly(23, 59)));
        }

        // Only the first entry decides: a hyphen there means a range, and that range must then be
        // the sole entry.
        if (times[0].Contains('-'))
        {
            var range = times.Count == 1 ? times[0].Split('-') : throw new ArgumentException("times_of_day: a time range (\"09:30-16:00\") must be the only entry.");
            // "09:30-16:00" splits into "09:30" and "16:00", giving the start date at 09:30 and
            // the end date at 16:00.
            return DateTimeRange(data, defaultBitmask, from.ToDateTime(Time(range[0])), to.ToDateTime(Time(range[^1])));
        }

        // Point times are parsed and rewritten as HH:mm, so "9:45" is stored as "09:45"; here the
        // dates carry no time of day, unlike the range form.
        return ("BBT_WeekDayTrigger", new JsonObject
        {
            ["startDate"] = from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ["endDate"] = to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ["weekDayBitmask"] = Bitmask(data, defaultBitmask),
            ["timesOfDay"] = new JsonArray(times.Select(x => (JsonNode?)Time(x).ToString("HH:mm", CultureInfo.InvariantCulture)).ToArray()),
            ["accuracyInMs"] = Long(data, "accuracy_ms") ?? 60000
        });
    }

    /// <summary>
    /// Shared by the every-minute schedule and by the range and all-day cases of BuildTimes; start
    /// and end are full date-times, while the days come from Bitmask with the caller's default.
    /// </summary>
    private static (string Type, JsonObject Inner) DateTimeRange(JsonElement data, int defaultBitmask, DateTime start, DateTime end) =>
        ("BBT_DateTimeRangeTrigger", new JsonObject
        {
            ["startTime"] = start.ToString(DateTimeFormat, CultureInfo.InvariantCulture),
            ["endTime"] = end.ToString(DateTimeFormat, CultureInfo.InvariantCulture),
            ["weekDayBitmask"] = Bitmask(data, defaultBitmask),
            ["accuracyInMs"] = Long(data, "accuracy_ms") ?? 60000
        });

    /// <summary>
    /// Both ports must be keys of the allowed map or Port throws. compare_to_value and target_value
    /// are copied as raw JSON of any kind, so true stays a boolean and 1 stays a number; absent
    /// ones and a missing condition are written as null.
    /// </summary>
    private static (string Type, JsonObject Inner) BuildCondition(JsonElement data, IReadOnlyDictionary<string, long> ports) =>
        ("BBT_ConditionTrigger", new JsonObject
        {
            ["indicatorPort"] = Port(data, "indicator_key", ports),
            ["dependentIndicatorPort"] = Port(data, "dependent_indicator_key", ports),
            ["condition"] = String(data, "condition"),
            ["compareToValue"] = data.TryGetProperty("compare_to_value", out var compare) ? JsonNode.Parse(compare.GetRawText()) : null,
            ["targetValue"] = data.TryGetProperty("target_value", out var target) ? JsonNode.Parse(target.GetRawText()) : null
        });

    private static long Port(JsonElement data, string name, IReadOnlyDictionary<string, long> ports)
    {
        var key = String(data, name) ?? throw new ArgumentException($"Condition trigger is missing '{name}'.");
        // A key that is absent, not a string, or not in the map throws an ArgumentException naming
        // the property.
        return ports.TryGetValue(key, out var port) ? port : throw new ArgumentException($"Unknown indicator '{key}' in '{name}'.");
    }

    /// <summary>weekday_bitmask, else the bits of the day numbers or names in weekdays, else the default.</summary>
    private static int Bitmask(JsonElement data, int defaultBitmask)
    {
        // An explicit numeric mask wins over weekdays and is cast to int without a range check.
        if (Long(data, "weekday_bitmask") is long mask)
        {
            return (int)mask;
        }

        // Shift binds tighter than |, so each day adds the bit 1 << its parsed index. Duplicates
        // change nothing, and an empty array gives 0 rather than the default.
        return data.TryGetProperty("weekdays", out var days) && days.ValueKind == JsonValueKind.Array
            ? days.EnumerateArray().Aggregate(0, (bits, day) => bits | 1 << BBT_DslSpec.ParseWeekday(day))
            : defaultBitmask;
    }

    private static (DateOnly From, DateOnly To) Dates(JsonElement data, string? defaultFromDate, string? defaultToDate)
    {
        // Spec dates win over the caller's defaults; a non-string from_date counts as absent.
        var from = String(data, "from_date") ?? defaultFromDate ?? throw new ArgumentException("The trigger needs from_date (or a default start date).");
        var to = String(data, "to_date") ?? defaultToDate ?? throw new ArgumentException("The trigger needs to_date (or a default end date).");
        // The invariant culture makes ISO dates such as 2022-01-03 read the same on every machine;
        // unparsable text throws a FormatException.
        return (DateOnly.Parse(from, CultureInfo.InvariantCulture), DateOnly.Parse(to, CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Surrounding spaces are trimmed, so " 10:05" parses like "10:05".
    /// </summary>
    private static TimeOnly Time(string text) => TimeOnly.Parse(text.Trim(), CultureInfo.InvariantCulture);

    /// <summary>
    /// Null for a missing property or any non-string kind, which lets callers fall back with ??.
    /// </summary>
    private static string? String(JsonElement data, string name) =>
        data.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Null unless the value is a JSON number, so a number given as a string is ignored; GetInt64
    /// throws for a number that is not a whole Int64.
    /// </summary>
    private static long? Long(JsonElement data, string name) =>
        data.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : null;
}
