/*
 * Applies the fix_suggestions found in a failed preflight's error details to a v1 spec, in one
 * pass, and reports each change. The spec is serialized and parsed into a JSON tree, and each
 * suggestion is dispatched by its code. For pulse_01 wiring, missing trigger objects are appended.
 * For a redundant gate indicator, the canonicalizer rewrites the text and its output replaces the
 * tree. The caller gets the resulting JSON and one German note per change.
 */
using System.Text.Json.Nodes;
using BBT_McpServer.Specs.Validation;

namespace BBT_McpServer.Specs;

/// <summary>Applies the fix suggestions of a failed preflight to the spec, once.</summary>
public static class BBT_StrategySpecAutoRepair
{
    /// <returns>Whether anything was changed; nextSpecJson is the (repaired) spec as v1 JSON.</returns>
    public static bool TryApplyFixSuggestions(BBT_StrategySpecV1 spec, BBT_StrategySpecPreflightValidator.BBT_PreflightResult preflightResult,
        out string nextSpecJson, out List<string> repairs)
    {
        nextSpecJson = spec.ToJson();
        repairs = [];
        // When the enterprise policy turns auto-repair off, the unchanged JSON comes back with
        // false, but a note explaining the refusal is still added.
        if (spec.EnterprisePolicy?.DisableAutorepair == true)
        {
            repairs.Add("Auto-Repair ist abgeschaltet (enterprise_policy.disable_autorepair); keine Korrektur angewendet.");
            return false;
        }

        var root = JsonNode.Parse(nextSpecJson)!;
        var triggers = root["triggers"]!.AsArray();
        foreach (var fix in (preflightResult.ErrorDetails?["fix_suggestions"] as JsonArray ?? []).OfType<JsonObject>())
        {
            switch ((string?)fix["code"])
            {
                case "FIX_PULSE_01_WIRING":
                    // Keys present in the spec are collected before the loop, so a required
                    // trigger whose key already exists is not added again.
                    var keys = triggers.Select(t => (string?)t?["key"]).ToHashSet();
                    foreach (var required in (fix["required_triggers"] as JsonArray ?? []).Where(t => !keys.Contains((string?)t?["key"])))
                    {
                        triggers.Add(required!.DeepClone());
                        repairs.Add($"Trigger '{required!["key"]}' für pulse_01-Indikator '{fix["indicator_key"]}' ergänzt.");
                    }

                    break;
                case "FIX_REMOVE_REDUNDANT_GATE_INDICATOR":
                    if (BBT_StrategySpecCanonicalizer.TryCanonicalizeRedundantGateIndicators(root.ToJsonString(), out var canonical, out var notes))
                    {
                        // The canonicalizer works on text, so the tree is reparsed and the
                        // triggers reference refreshed; otherwise a later FIX_PULSE_01_WIRING case
                        // would add to the discarded array.
                        root = JsonNode.Parse(canonical)!;
                        triggers = root["triggers"]!.AsArray();
                        repairs.AddRange(notes);
                    }

                    break;
            }
        }

        nextSpecJson = root.ToJsonString();
        // Success is judged by notes, not by comparing JSON: suggestions that change nothing leave
        // no note and give false.
        return repairs.Count > 0;
    }
}
