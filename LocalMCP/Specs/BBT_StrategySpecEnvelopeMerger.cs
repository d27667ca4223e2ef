using System.Text.Json;
using System.Text.Json.Nodes;

namespace BBT_McpServer.Specs;

/// <summary>
/// Takes spec fields that a caller sent beside the spec (as sibling arguments) instead of inside it.
/// </summary>
public static class BBT_StrategySpecEnvelopeMerger
{
    private static readonly string[] SpecFields =
        ["version", "apply_mode", "enterprise_policy", "strategy", "leg_groups", "legs", "indicators", "triggers"];

    /// <summary>
    /// Copies each top-level spec field the spec lacks from the sibling argument of that name; a
    /// field the spec has, even empty, is kept. <paramref name="added"/> names the copied fields.
    /// </summary>
    public static string MergeMissingSpecFieldsFromSiblingArguments(string specJson, IReadOnlyDictionary<string, JsonElement> siblingArguments, out List<string> added)
    {
        var spec = JsonNode.Parse(specJson) as JsonObject ?? throw new ArgumentException("The spec must be a JSON object.");
        added = [];
        foreach (var field in SpecFields)
        {
            if (!spec.ContainsKey(field) && siblingArguments.TryGetValue(field, out var value))
            {
                spec[field] = JsonNode.Parse(value.GetRawText());
                added.Add(field);
            }
        }

        return spec.ToJsonString();
    }
}
