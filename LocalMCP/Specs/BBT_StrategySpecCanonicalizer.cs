using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using BestBackTester;

namespace BBT_McpServer.Specs;

/// <summary>
/// Rules that bring a v1 strategy spec (snake_case JSON) into the form the apply service expects.
/// Each rule takes the spec as text; when it changed something it returns true, the compact JSON
/// and one German note per change, otherwise false, no notes and the text as it came.
/// This part holds the shared helpers; the rules on strategy, legs and triggers are in
/// BBT_StrategySpecCanonicalizer.Triggers.cs, those on indicators in BBT_StrategySpecCanonicalizer.Indicators.cs.
/// </summary>
public partial class BBT_StrategySpecCanonicalizer
{
    private const string EveryMinute = "every_minute_in_backtest_range";
    internal const int MondayToFriday = 62;
    private static readonly string[] ScheduleTypes = ["schedule", "weekday", "date_range"];
    private static readonly (string Trigger, string Strategy)[] DateFields = [("from_date", "backtest_start_date"), ("to_date", "backtest_end_date")];

    /// <summary>Parses the spec, runs <paramref name="rule"/> on it (only when the policy flag, if named, is true) and writes it back when it left notes.</summary>
    private static bool Run(string json, out string canonical, out List<string> notes, Action<JsonObject, List<string>> rule, string? policyFlag = null)
    {
        canonical = json;
        notes = [];
        JsonObject? root;
        try
        {
            root = JsonNode.Parse(json) as JsonObject;
        }
        catch (JsonException)
        {
            return false;
        }

        if (root is null || (policyFlag is not null && !(Get(root["enterprise_policy"], policyFlag) is JsonValue flag && flag.TryGetValue<bool>(out var on) && on)))
        {
            return false;
        }

        rule(root, notes);
        if (notes.Count == 0)
        {
            return false;
        }

        canonical = root.ToJsonString();
        return true;
    }

    private static JsonNode? Get(JsonNode? node, string name) => (node as JsonObject)?[name];

    private static string? Text(JsonNode? node) => node is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    private static string? Str(JsonNode? node, string name) => Text(Get(node, name));

    private static string Key(JsonNode? node) => Str(node, "key") ?? "";

    private static string? Kind(JsonNode? node) => Str(node, "kind");

    private static bool Is(string? a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>A number, a numeric string, or a bool as 1/0.</summary>
    private static decimal? Num(JsonNode? node)
    {
        if (node is not JsonValue v)
        {
            return null;
        }

        if (v.TryGetValue<decimal>(out var d) || (v.TryGetValue<string>(out var s) && decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out d)))
        {
            return d;
        }

        return v.TryGetValue<bool>(out var b) ? (b ? 1 : 0) : null;
    }

    private static bool IsOne(JsonNode? value) => Num(value) == 1;

    private static JsonNode? ConstValue(JsonNode? expression) => Is(Kind(expression), "const") ? Get(expression, "value") : null;

    private static bool IsConstOne(JsonNode? expression) => IsOne(ConstValue(expression));

    private static JsonArray List(JsonObject root, string name) => root[name] as JsonArray ?? [];

    private static List<JsonObject> Objects(JsonObject root, string name) => List(root, name).OfType<JsonObject>().ToList();

    private static List<JsonObject> Indicators(JsonObject root) => Objects(root, "indicators");

    private static List<JsonObject> Triggers(JsonObject root) => Objects(root, "triggers");

    private static JsonObject? Indicator(JsonObject root, string? key) => key is null ? null : Indicators(root).FirstOrDefault(i => Key(i) == key);

    private static List<JsonObject> TriggersOn(JsonObject root, string key) => Triggers(root).Where(t => Str(t, "indicator_key") == key).ToList();

    private static bool IsSchedule(JsonObject trigger) => ScheduleTypes.Any(type => Is(Str(trigger, "type"), type));

    private static bool IsEveryMinute(JsonObject trigger) => Is(Str(trigger, "type"), "schedule") && Is(Str(trigger, "schedule"), EveryMinute);

    private static bool IsCondition(JsonObject trigger) => Is(Str(trigger, "type"), "condition");

    private static bool IsPointTime(string? time) => time is not null && Regex.IsMatch(time, @"^\d{1,2}:\d{2}$");

    /// <summary>The trigger names its own days (weekday_bitmask or weekdays).</summary>
    private static bool HasOwnDays(JsonObject trigger) => trigger["weekday_bitmask"] is not null || trigger["weekdays"] is not null;

    private static bool IsPulse(JsonObject indicator) => Is(Str(Get(indicator, "expect"), "series"), "pulse_01");

    /// <summary>Sets the missing from_date/to_date of a trigger to the strategy's backtest dates.</summary>
    private static bool FillDates(JsonObject root, JsonObject trigger)
    {
        var changed = false;
        foreach (var (field, source) in DateFields)
        {
            if (trigger[field] is null && Str(root["strategy"], source) is { } date)
            {
                trigger[field] = date;
                changed = true;
            }
        }

        return changed;
    }

    /// <summary>
    /// Finds an indicator's dslSpec, whether dsl_json is <c>{"dslSpec":{..}}</c>, the dslSpec
    /// alone, or a JSON string of either, and lets <paramref name="edit"/> change it; when it
    /// does and dsl_json was a string, the change is written back as a string.
    /// </summary>
    private static bool EditDsl(JsonObject indicator, Func<JsonObject, bool> edit)
    {
        var text = Text(indicator["dsl_json"]);
        JsonNode? config;
        try
        {
            config = text is null ? indicator["dsl_json"] : JsonNode.Parse(text);
        }
        catch (JsonException)
        {
            return false;
        }

        var spec = config is JsonObject o && o.ContainsKey("dslSpec") ? o["dslSpec"] as JsonObject : config as JsonObject;
        if (spec is null || !edit(spec))
        {
            return false;
        }

        if (text is not null)
        {
            indicator["dsl_json"] = config!.ToJsonString();
        }

        return true;
    }

    private static JsonObject? Dsl(JsonObject indicator)
    {
        JsonObject? found = null;
        EditDsl(indicator, spec =>
        {
            found = spec;
            return false;
        });
        return found;
    }

    private static JsonNode? Expression(JsonObject indicator) => Get(Dsl(indicator), "expression");

    /// <summary>The node and every object below it.</summary>
    private static IEnumerable<JsonObject> Nodes(JsonNode? node) => node switch
    {
        JsonObject o => o.Select(p => p.Value).SelectMany(Nodes).Prepend(o),
        JsonArray a => a.SelectMany(Nodes),
        _ => []
    };

    /// <summary>The key of the indicator a DSL source node <c>{"kind":"source","data_source":"INDICATOR","field":key}</c> reads.</summary>
    private static string? IndicatorSource(JsonNode? node) =>
        Is(Kind(node), "source") && Is(Str(node, "data_source"), "INDICATOR") ? Str(node, "field") : null;

    private static IEnumerable<string> ReadIndicators(JsonObject indicator) => Nodes(Dsl(indicator)).Select(IndicatorSource).OfType<string>();

    /// <summary>
    /// The indicator has triggers of its own, all of them <paramref name="trigger"/>, no DSL
    /// reads it, and it is a dependent only of triggers on <paramref name="gate"/>.
    /// </summary>
    private static bool OnlyCarries(JsonObject root, JsonObject indicator, Func<JsonObject, bool> trigger, string? gate = null)
    {
        var key = Key(indicator);
        var own = TriggersOn(root, key);
        return own.Count > 0 && own.All(trigger)
            && !Triggers(root).Any(t => Str(t, "dependent_indicator_key") == key && Str(t, "indicator_key") != gate)
            && !Indicators(root).Any(i => ReadIndicators(i).Contains(key));
    }

    /// <summary>
    /// Moves every trigger of <paramref name="from"/> (as indicator or as dependent) onto
    /// <paramref name="to"/> and drops <paramref name="from"/>; a schedule that comes along
    /// replaces the every-minute schedule <paramref name="to"/> had, so it keeps one.
    /// </summary>
    private static void MoveTriggersAndRemove(JsonObject root, JsonObject from, JsonObject to, List<string> notes, string reason)
    {
        string fromKey = Key(from), toKey = Key(to);
        if (TriggersOn(root, fromKey).Any(IsSchedule))
        {
            foreach (var t in TriggersOn(root, toKey).Where(IsEveryMinute))
            {
                List(root, "triggers").Remove(t);
                notes.Add($"Trigger '{Key(t)}' entfernt: der Zeitplan von '{fromKey}' ersetzt den Minuten-Zeitplan von '{toKey}'.");
            }
        }

        foreach (var t in Triggers(root))
        {
            foreach (var field in new[] { "indicator_key", "dependent_indicator_key" })
            {
                if (Str(t, field) == fromKey)
                {
                    t[field] = toKey;
                }
            }
        }

        List(root, "indicators").Remove(from);
        notes.Add($"Indikator '{fromKey}' entfernt: {reason}; seine Trigger hängen jetzt an '{toKey}'.");
    }

    /// <summary>The conditions whose indicator (gate) and dependent (host) are two existing indicators.</summary>
    private static IEnumerable<(JsonObject Condition, JsonObject Gate, JsonObject Host)> GateHostPairs(JsonObject root) =>
        from t in Triggers(root)
        where IsCondition(t)
        let gate = Indicator(root, Str(t, "indicator_key"))
        let host = Indicator(root, Str(t, "dependent_indicator_key"))
        where gate is not null && host is not null && gate != host
        select (t, gate!, host!);

    /// <summary>A weekday name or number as 0..6 (0 = Sunday), or null.</summary>
    private static int? Day(JsonNode? day)
    {
        try
        {
            return BBT_DslSpec.ParseWeekday(JsonSerializer.SerializeToElement(day));
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>The weekday filter of a DSL expression as a bitmask (weekday_bitmask, or 1 &lt;&lt; weekday), or null.</summary>
    private static int? DayMask(JsonNode? expression) =>
        Num(Get(expression, "weekday_bitmask")) is decimal mask ? (int)mask
        : Get(expression, "weekday") is { } day && Day(day) is int d ? 1 << d : null;
}
