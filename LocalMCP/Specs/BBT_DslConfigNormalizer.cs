using System.Text.Json;
using System.Text.Json.Nodes;
using BestBackTester;

namespace BBT_McpServer.Specs;

/// <summary>
/// Brings a DSL config, as an LLM or an older store wrote it, into the one form the backtester
/// reads: compact <c>{"dslSpec":{"outputType":..,"expression":{..},..}}</c>.
/// </summary>
public static class BBT_DslConfigNormalizer
{
    private static readonly string[] OutputTypes = ["Decimal", "Int", "Bool"];
    private static readonly string[] GraphKeys = ["nodes", "edges", "root", "rootNodeKey", "outputNodeId"];

    public static string NormalizeDslConfigJson(JsonElement config)
    {
        var node = JsonNode.Parse(config.GetRawText());
        var spec = Unwrap(node) is JsonObject { } root && root.TryGetPropertyValue("dslSpec", out var inner) ? Unwrap(inner) : Unwrap(node);
        if (spec is not JsonObject dslSpec)
        {
            throw new ArgumentException("The DSL config must be an object: {\"dslSpec\":{\"outputType\":..,\"expression\":{..}}}.");
        }

        if (dslSpec.ContainsKey("debugValueSeries"))
        {
            throw new ArgumentException("debugValueSeries is not supported: use debugOutputs ([{\"name\":..,\"expression\":{..}}]).");
        }

        if (GraphKeys.Any(dslSpec.ContainsKey))
        {
            ReplaceConstGraphWithExpression(dslSpec);
        }

        var outputType = dslSpec["outputType"] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
        var canonicalType = OutputTypes.FirstOrDefault(t => string.Equals(t, outputType, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException($"outputType '{outputType}' is not supported: use Decimal, Int or Bool.");
        dslSpec["outputType"] = canonicalType;

        var normalized = new JsonObject { ["dslSpec"] = dslSpec.DeepClone() }.ToJsonString();
        BBT_DslSpec.ParseFromConfigJson(normalized);
        return normalized;
    }

    /// <summary>A JSON string that holds JSON is read as that JSON.</summary>
    private static JsonNode? Unwrap(JsonNode? node) =>
        node is JsonValue v && v.TryGetValue<string>(out var text) ? JsonNode.Parse(text) : node;

    private static void ReplaceConstGraphWithExpression(JsonObject dslSpec)
    {
        // The one graph that is repaired is the persisted shape of a constant: a single const
        // node, with no edges and no root.
        if (dslSpec["nodes"] is JsonArray { Count: 1 } nodes && nodes[0] is JsonObject only
            && string.Equals((string?)only["type"], "const", StringComparison.OrdinalIgnoreCase)
            && !dslSpec.ContainsKey("edges") && !dslSpec.ContainsKey("root") && !dslSpec.ContainsKey("expression"))
        {
            foreach (var key in GraphKeys)
            {
                dslSpec.Remove(key);
            }

            dslSpec["expression"] = new JsonObject { ["kind"] = "const", ["value"] = only["value"]?.DeepClone() };
            return;
        }

        throw new ArgumentException("DSL_GRAPH_NOT_SUPPORTED: node graphs (nodes/edges/root) are not supported; write the DSL as an expression tree.");
    }
}
