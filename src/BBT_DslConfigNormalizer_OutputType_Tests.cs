/*
 * Pins the input shapes that NormalizeDslConfigJson accepts, repairs or rejects. It takes a parsed
 * JsonElement and either returns the normalized config as a string or throws ArgumentException.
 * The rejection tests check that the error message names the offending field and, where there is
 * one, the field to use instead.
 */
using System;
using BBT_McpServer.Specs;
using Xunit;

namespace LocalMCP.Tests;

public sealed class BBT_DslConfigNormalizer_OutputType_Tests
{
    [Fact]
    public void NormalizeDslConfigJson_Rejects_OutputType_Float()
    {
        // Here outputType and expression sit at the top level with no dslSpec wrapper, so that
        // shape must reach the outputType check.
        const string raw = """
{
  "outputType": "Float",
  "expression": { "kind": "const", "value": 1 }
}
""";
        using var doc = System.Text.Json.JsonDocument.Parse(raw);
        var ex = Assert.Throws<ArgumentException>(() => BBT_DslConfigNormalizer.NormalizeDslConfigJson(doc.RootElement));
        // Both checks are case-insensitive substring matches, so only the presence of the two
        // words is pinned, not the exact message.
        Assert.Contains("outputType", ex.Message, StringComparison.OrdinalIgnoreCase);
        Assert.Contains("Decimal", ex.Message, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public void NormalizeDslConfigJson_Accepts_StringWrappedDslSpec()
    {
        // Some venues/tools accidentally store dslSpec as a JSON-encoded string.
        const string dslObj = """
{
  "dslSpec": {
    "outputType": "Decimal",
    "expression": { "kind": "const", "value": 1 }
  }
}
""";

        // Serializing a string yields a JSON string literal, so the root element handed to the
        // normalizer is a string rather than an object and must be unwrapped.
        var wrapped = System.Text.Json.JsonSerializer.Serialize(dslObj);
        using var doc = System.Text.Json.JsonDocument.Parse(wrapped);
        var normalized = BBT_DslConfigNormalizer.NormalizeDslConfigJson(doc.RootElement);
        Assert.Contains("\"dslSpec\"", normalized, StringComparison.OrdinalIgnoreCase);
        Assert.Contains("\"expression\"", normalized, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public void NormalizeDslConfigJson_Rejects_GraphDsl()
    {
        // The graph form uses nodes, edges and root in place of an expression tree.
        const string raw = """
{
  "dslSpec": {
    "outputType": "Decimal",
    "nodes": [ { "id": "c1", "type": "const", "value": 1 } ],
    "edges": [],
    "root": "c1"
  }
}
""";
        using var doc = System.Text.Json.JsonDocument.Parse(raw);
        var ex = Assert.Throws<ArgumentException>(() => BBT_DslConfigNormalizer.NormalizeDslConfigJson(doc.RootElement));
        // This input has edges and a root field, while the repair test below has a single const
        // node and rootNodeKey, so this pair pins which of the two shapes is rejected and which is
        // rewritten.
        Assert.Contains("DSL_GRAPH_NOT_SUPPORTED", ex.Message, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public void NormalizeDslConfigJson_AutoRepairs_TrivialConstGraph_ToAst()
    {
        // Match the known-broken persisted shape: nodes[] const + rootNodeKey.
        const string raw = """
{
  "dslSpec": {
    "outputType": "Int",
    "persistValuesToDatabase": true,
    "nodes": [ { "key": "c0", "type": "const", "value": 0 } ],
    "rootNodeKey": "c0"
  }
}
""";

        using var doc = System.Text.Json.JsonDocument.Parse(raw);
        var normalized = BBT_DslConfigNormalizer.NormalizeDslConfigJson(doc.RootElement);
        Assert.Contains("\"expression\"", normalized, StringComparison.OrdinalIgnoreCase);
        // The match on "kind":"const" has no space after the colon, so it relies on compact
        // output.
        Assert.Contains("\"kind\":\"const\"", normalized, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public void NormalizeDslConfigJson_Rejects_DebugValueSeries()
    {
        const string raw = """
{
  "outputType": "Decimal",
  "persistValuesToDatabase": true,
  "debugValueSeries": ["dbg_mo","dbg_di","dbg_mi","dbg_do","dbg_fr"],
  "expression": { "kind":"intraday_bucket_stat", "data_source":"SPX_MINUTE", "metric":"close_minus_open", "lookback_years": 3 }
}
""";
        using var doc = System.Text.Json.JsonDocument.Parse(raw);
        var ex = Assert.Throws<ArgumentException>(() => BBT_DslConfigNormalizer.NormalizeDslConfigJson(doc.RootElement));
        // These checks use Ordinal, unlike the others, so the exact casing of both field names in
        // the message is pinned.
        Assert.Contains("debugValueSeries", ex.Message, StringComparison.Ordinal);
        Assert.Contains("debugOutputs", ex.Message, StringComparison.Ordinal);
    }
}
