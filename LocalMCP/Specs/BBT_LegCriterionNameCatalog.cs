namespace BBT_McpServer.Specs;

/// <summary>Maps the free-form leg criterion names an LLM writes to the backtester's names.</summary>
public static class BBT_LegCriterionNameCatalog
{
    private static readonly Dictionary<string, string> Aliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["delta"] = "Delta",
        ["premium"] = "Fixed Premium",
        ["fixed premium"] = "Fixed Premium",
        ["premium range"] = "Premium Range",
        ["strike offset"] = "Strike Offset",
        ["strike offset points"] = "Strike Offset",
        ["leg to leg strike offset"] = "Leg to Leg Strike Offset",
        ["dte"] = "DTE",
        ["days to expiration"] = "DTE"
    };

    /// <summary>
    /// The canonical name, or null for an unknown one. A plain "premium" given with two values
    /// (range) is a Premium Range; strike offset points on a leg that depends on another leg are
    /// the leg-to-leg offset.
    /// </summary>
    public static string? NormalizeToCanonicalName(string name, bool dependsOnLeg, bool range)
    {
        var key = string.Join(' ', (name ?? "").Replace('_', ' ').Replace('-', ' ').Split(' ', StringSplitOptions.RemoveEmptyEntries));
        if (!Aliases.TryGetValue(key, out var canonical))
        {
            return null;
        }

        return key.ToLowerInvariant() switch
        {
            "premium" when range => "Premium Range",
            "strike offset points" when dependsOnLeg => "Leg to Leg Strike Offset",
            _ => canonical
        };
    }
}
