using System.Text.Json;

namespace BBT_McpServer.Triggers;

/// <summary>Reads the trigger types out of a stored trigger JSON (the builder's outer object).</summary>
public static class BBT_UniversalTriggerInspector
{
    private const string IntervalTriggerType = "BBT_IntervalTrigger";

    /// <summary>The outer mainTriggerType, or null when the text is not such an object.</summary>
    public static string? TryGetMainTriggerType(string json) => ReadString(json, "mainTriggerType");

    /// <summary>
    /// The type of the trigger an interval trigger wraps (the mainTriggerType in the interval's
    /// own mainTriggerJson), or null when the main trigger is no interval.
    /// </summary>
    public static string? TryGetIntervalInnerTriggerType(string json) =>
        TryGetMainTriggerType(json) == IntervalTriggerType && ReadString(json, "mainTriggerJson") is { } intervalJson
            ? TryGetMainTriggerType(intervalJson)
            : null;

    private static string? ReadString(string json, string name)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
