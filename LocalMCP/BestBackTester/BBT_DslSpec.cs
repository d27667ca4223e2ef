/*
 * Parses a DSL config JSON into a tree of BBT_DslExpression nodes. ParseFromConfigJson finds the
 * spec object and hands its expression to ParseExpression, which dispatches on kind and recurses
 * into every child expression, so the whole tree is either built or an ArgumentException is
 * thrown. The private helpers check that each field is present and has the right type, and they
 * name the owning object in their messages. ParseIntradayBucketStat adds the range and weekday
 * rules of intraday_bucket_stat, with ParseWeekday turning one day into a bit of the weekday mask.
 */
using System.Globalization;
using System.Text.Json;

namespace BestBackTester;

/// <summary>A parsed DSL config: <c>{"dslSpec":{"outputType":..,"expression":{..}}}</c>.</summary>
public sealed class BBT_DslSpec
{
    /// <summary>
    /// Indexed by day number with 0 = Sunday. ParseWeekday matches a two-letter lower-case prefix
    /// and tries German first, so mo, fr and sa give the same index in both tables.
    /// </summary>
    private static readonly string[] GermanDays = ["so", "mo", "di", "mi", "do", "fr", "sa"];
    private static readonly string[] EnglishDays = ["su", "mo", "tu", "we", "th", "fr", "sa"];

    public string? EngineVersion { get; private init; }

    public string? OutputType { get; private init; }

    public required BBT_DslExpression Expression { get; init; }

    public static BBT_DslSpec ParseFromConfigJson(string configJson)
    {
        // The document is disposed on return, which is why the const case clones its value.
        using var doc = JsonDocument.Parse(configJson);
        var root = doc.RootElement;
        // Without a dslSpec property the root itself is the spec, so both the wrapped and the bare
        // form parse.
        var spec = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("dslSpec", out var inner) ? inner : root;
        if (spec.ValueKind != JsonValueKind.Object)
        {
            throw new ArgumentException("dslSpec must be a JSON object.");
        }

        return new BBT_DslSpec
        {
            EngineVersion = OptionalString(spec, "engineVersion"),
            OutputType = OptionalString(spec, "outputType"),
            Expression = ParseExpression(Child(spec, "expression", "dslSpec"))
        };
    }

    public static BBT_DslExpression ParseExpression(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Object)
        {
            throw new ArgumentException("A DSL expression must be a JSON object with a kind.");
        }

        // The switch compares the lower-cased kind, while the messages and the rolling suffix use
        // the kind text as written.
        var kind = RequiredString(e, "kind", "expression");
        switch (kind.ToLowerInvariant())
        {
            case "const":
                return new BBT_DslConstExpression(Child(e, "value", kind).Clone());
            case "source":
                return new BBT_DslSourceExpression(RequiredString(e, "data_source", kind), OptionalString(e, "field"));
            case "ema":
                return new BBT_DslEmaExpression(ParseExpression(Child(e, "expr", kind)), RequiredInt(e, "period", kind));
            case "rolling":
            case "rolling_mean":
            case "rolling_std":
                // For rolling_std, which is longer than rolling_, the operator is the suffix std;
                // for plain rolling it comes from op. The case of the kind text survives here and
                // is lowered at construction.
                var op = kind.Length > "rolling_".Length ? kind["rolling_".Length..] : RequiredString(e, "op", kind);
                // A window that is not an object passes this check but then fails as missing unit.
                var window = Child(e, "window", kind);
                return new BBT_DslRollingExpression(op.ToLowerInvariant(), ParseExpression(Child(e, "expr", kind)),
                    RequiredString(window, "unit", "window"), RequiredInt(window, "size", "window"));
            case "cross_up":
                return new BBT_DslCrossUpExpression(ParseExpression(Child(e, "left", kind)), ParseExpression(Child(e, "right", kind)));
            case "cross_down":
                return new BBT_DslCrossDownExpression(ParseExpression(Child(e, "left", kind)), ParseExpression(Child(e, "right", kind)));
            case "if":
                return new BBT_DslIfExpression(ParseExpression(Child(e, "condition", kind)),
                    ParseExpression(Child(e, "then", kind)), ParseExpression(Child(e, "else", kind)));
            case "binary":
                return new BBT_DslBinaryExpression(RequiredString(e, "op", kind).ToLowerInvariant(),
                    ParseExpression(Child(e, "left", kind)), ParseExpression(Child(e, "right", kind)));
            case "intraday_bucket_stat":
                return ParseIntradayBucketStat(e);
            default:
                throw new ArgumentException($"Unknown DSL expression kind '{kind}'.");
        }
    }

    /// <summary>
    /// A weekday as a day number (0 = Sunday ... 6 = Saturday): the number itself, or a German or
    /// English day name of which the first two letters count ("Mo", "Di", "Thu").
    /// </summary>
    public static int ParseWeekday(JsonElement day)
    {
        // A number outside 0..6 falls through; the text is then empty and matches no day name, so
        // the method throws.
        if (day.ValueKind == JsonValueKind.Number && day.TryGetInt32(out var n) && n is >= 0 and <= 6)
        {
            return n;
        }

        var text = day.ValueKind == JsonValueKind.String ? day.GetString()!.Trim().ToLowerInvariant() : "";
        // A string such as "3" also counts as a day number.
        if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) && n is >= 0 and <= 6)
        {
            return n;
        }

        // Example: "Thursday" gives the prefix th, which is absent from the German table and found
        // at index 4 in the English one.
        var prefix = text.Length >= 2 ? text[..2] : text;
        var index = Array.IndexOf(GermanDays, prefix);
        index = index >= 0 ? index : Array.IndexOf(EnglishDays, prefix);
        return index >= 0 ? index : throw new ArgumentException($"Unknown weekday '{day}': use 0..6 (0 = Sunday) or a day name such as Mo.");
    }

    private static BBT_DslIntradayBucketStatExpression ParseIntradayBucketStat(JsonElement e)
    {
        const string kind = "intraday_bucket_stat";
        // An explicit null counts as absent; a present value that is not an integer throws instead
        // of being ignored.
        int? lookback = e.TryGetProperty("lookback_years", out var ly) && ly.ValueKind != JsonValueKind.Null ? RequiredInt(e, "lookback_years", kind) : null;
        var from = OptionalDate(e, "from_date");
        var to = OptionalDate(e, "to_date");
        // Dates given together with lookback_years are kept as well.
        if (lookback is null && (from is null || to is null))
        {
            throw new ArgumentException("intraday_bucket_stat needs lookback_years or both from_date and to_date.");
        }

        int? mask = null;
        // weekday_bitmask wins when both it and weekday are present.
        if (e.TryGetProperty("weekday_bitmask", out var wb) && wb.ValueKind != JsonValueKind.Null)
        {
            mask = RequiredInt(e, "weekday_bitmask", kind);
        }
        else if (e.TryGetProperty("weekday", out var wd) && wd.ValueKind != JsonValueKind.Null)
        {
            // Example: weekday "Mo" is day 1, giving mask 1 << 1 = 2; Sunday gives 1.
            mask = 1 << ParseWeekday(wd);
        }

        return new BBT_DslIntradayBucketStatExpression(RequiredString(e, "data_source", kind), RequiredString(e, "metric", kind), lookback, from, to, mask);
    }

    /// <summary>
    /// A JSON null counts as missing, as does any name looked up on a non-object element.
    /// </summary>
    private static JsonElement Child(JsonElement e, string name, string owner) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var child) && child.ValueKind != JsonValueKind.Null
            ? child
            : throw new ArgumentException($"{owner} is missing '{name}'.");

    private static string? OptionalString(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// An empty string or a non-string value is reported as missing.
    /// </summary>
    private static string RequiredString(JsonElement e, string name, string owner) =>
        OptionalString(e, name) is { Length: > 0 } s ? s : throw new ArgumentException($"{owner} is missing '{name}'.");

    /// <summary>
    /// An absent field fails in Child with a missing message; 2.5 or "5" fail here as not an
    /// integer.
    /// </summary>
    private static int RequiredInt(JsonElement e, string name, string owner) =>
        Child(e, name, owner) is { ValueKind: JsonValueKind.Number } v && v.TryGetInt32(out var i)
            ? i
            : throw new ArgumentException($"{owner}: '{name}' must be an integer.");

    private static DateOnly? OptionalDate(JsonElement e, string name)
    {
        var s = OptionalString(e, name);
        if (s is null)
        {
            return null;
        }

        // The exact format rejects single-digit months and days.
        return DateOnly.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d
            : throw new ArgumentException($"'{name}' must be a date yyyy-MM-dd.");
    }
}
