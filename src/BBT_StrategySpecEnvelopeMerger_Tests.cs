/*
 * Tests BBT_StrategySpecEnvelopeMerger.MergeMissingSpecFieldsFromSiblingArguments. It takes a spec
 * JSON string and a map of sibling arguments, returns a merged JSON string, and reports the names
 * it added through an out parameter. The first test shows that legs, indicators and triggers
 * missing from the spec are filled in from the siblings. The second shows that a field the spec
 * already has is kept, even an empty array, and is not reported as added.
 */
namespace LocalMCP.Tests;

using System;
using System.Collections.Generic;
using System.Text.Json;
using BBT_McpServer.Specs;
using Xunit;

public sealed class BBT_StrategySpecEnvelopeMerger_Tests
{
    [Fact]
    public void MergeMissingSpecFieldsFromSiblingArguments_MergesLegsIndicatorsTriggers_WhenMissingInSpecJson()
    {
        // The spec has no legs, indicators or triggers properties at all, so all three are
        // candidates for merging.
        var specJson = """
        {
          "version": "1",
          "apply_mode": "merge",
          "strategy": { "key": "s1", "name": "S1", "symbol": "SPXW" },
          "leg_groups": [ { "key":"lg1", "name":"LG1" } ]
        }
        """;

        // Sibling keys are compared case-insensitively. Each value is a one-element JSON array, so
        // a length of 1 in the output shows the sibling content was copied over.
        var siblings = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase)
        {
            ["legs"] = JsonSerializer.Deserialize<JsonElement>("""
            [{"key":"leg1","group_key":"lg1","execution_type":"Buy","option_type":"C","criterion_name":"Delta","criterion_value1":0.5}]
            """),
            ["indicators"] = JsonSerializer.Deserialize<JsonElement>("""
            [{"key":"i1","kind":"data","name":"Host","data_source":"SPX_MINUTE","accuracy_ms":60000}]
            """),
            ["triggers"] = JsonSerializer.Deserialize<JsonElement>("""
            [{"key":"t1","type":"schedule","indicator_key":"i1","schedule":"every_minute_in_backtest_range","fire_type":3}]
            """)
        };

        var merged = BBT_StrategySpecEnvelopeMerger.MergeMissingSpecFieldsFromSiblingArguments(specJson, siblings, out var added);
        // Only the non-emptiness of added is checked, not which names it holds.
        Assert.NotEmpty(added);

        // The merger returns text, so the result is parsed again to check its structure.
        using var doc = JsonDocument.Parse(merged);
        var root = doc.RootElement;
        Assert.True(root.TryGetProperty("legs", out var legs));
        Assert.Equal(JsonValueKind.Array, legs.ValueKind);
        Assert.Equal(1, legs.GetArrayLength());

        Assert.True(root.TryGetProperty("indicators", out var inds));
        Assert.Equal(JsonValueKind.Array, inds.ValueKind);
        Assert.Equal(1, inds.GetArrayLength());

        Assert.True(root.TryGetProperty("triggers", out var trgs));
        Assert.Equal(JsonValueKind.Array, trgs.ValueKind);
        Assert.Equal(1, trgs.GetArrayLength());
    }

    [Fact]
    public void MergeMissingSpecFieldsFromSiblingArguments_DoesNotOverrideExistingFields()
    {
        // This spec already declares legs, indicators and triggers as empty arrays.
        var specJson = """
        {
          "version": "1",
          "apply_mode": "merge",
          "strategy": { "key": "s1", "name": "S1", "symbol": "SPXW" },
          "legs": [],
          "indicators": [],
          "triggers": []
        }
        """;

        var siblings = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase)
        {
            ["legs"] = JsonSerializer.Deserialize<JsonElement>("""
            [{"key":"leg1","group_key":"lg1","execution_type":"Buy","option_type":"C","criterion_name":"Delta","criterion_value1":0.5}]
            """)
        };

        var merged = BBT_StrategySpecEnvelopeMerger.MergeMissingSpecFieldsFromSiblingArguments(specJson, siblings, out var added);
        // Nothing was missing from the spec, so added stays empty and the sibling legs are
        // ignored.
        Assert.Empty(added);

        using var doc = JsonDocument.Parse(merged);
        var root = doc.RootElement;
        Assert.True(root.TryGetProperty("legs", out var legs));
        // A length of 0 shows the existing empty array won over the one-element sibling array.
        Assert.Equal(0, legs.GetArrayLength());
    }
}
