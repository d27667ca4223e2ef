/*
 * Checks that the single-entry canonicalizer removes a minute-scheduled host indicator and moves
 * its triggers onto the pulse_01 entry indicator. The test calls
 * TryCanonicalizeSingleEntryIndicator_RemoveRedundantMinuteHost directly on the raw spec text,
 * with enterprise_policy.single_entry_indicator set. It then parses the returned string with
 * JsonDocument and inspects the indicators and triggers arrays.
 */
namespace LocalMCP.Tests;

using System.Linq;
using System.Text.Json;
using SYSAFEN_McpServer.Specs;
using Xunit;

public sealed class SYSAFEN_StrategySpecSingleEntry_RemoveRedundantHost_Tests
{
    /// <summary>
    /// The host indicator outputs a constant 0 and is scheduled every minute, and the entry
    /// condition trigger uses it as dependent_indicator_key. After canonicalization only the pulse
    /// indicator should remain. It should have its own schedule trigger, and the condition trigger
    /// should depend on the pulse itself.
    /// </summary>
    [Fact]
    public void Canonicalize_SingleEntryIndicator_RemovesRedundantMinuteHostAndRewiresTriggers()
    {
        // Minimal, generic v1 spec that represents the problematic pattern:
        // - entry pulse gated by a scheduled host tick, with
        // - a pulse-gating edge CONDITION on the dependent host indicator.
        var spec = """
        {
          "version":"1",
          "apply_mode":"desired_state",
          "strategy":{"key":"s","name":"S","symbol":"SPXW","backtest_start_date":"2022-01-01","backtest_end_date":"2022-01-02"},
          "leg_groups":[{"key":"lg","name":"LG"}],
          "legs":[{"key":"leg1","group_key":"lg","execution_type":"Buy","option_type":"C","criterion_name":"Delta","criterion_value1":0.5}],
          "indicators":[
            {"key":"pulse_crossup_and_above50","kind":"dsl","name":"Pulse","expect":{"series":"pulse_01"},"dsl_json":{"dslSpec":{"engineVersion":"1","outputType":"Int","expression":{"kind":"if","condition":{"kind":"const","value":true},"then":{"kind":"const","value":1},"else":{"kind":"const","value":0}}}}},
            {"key":"host_every_minute","kind":"dsl","name":"HOST","dsl_json":{"dslSpec":{"engineVersion":"1","outputType":"Int","expression":{"kind":"const","value":0}}}}
          ],
          "triggers":[
            {"key":"t_host_every_minute","type":"schedule","indicator_key":"host_every_minute","schedule":"every_minute_in_backtest_range","fire_type":3},
            {"key":"t_entry_when_pulse_is_1","type":"condition","indicator_key":"pulse_crossup_and_above50","dependent_indicator_key":"host_every_minute","condition":"Equals","compare_to_value":true,"target_value":1,"fire_type":1}
          ],
          "enterprise_policy":{"version":1,"single_entry_indicator":true}
        }
        """;

        var ok = SYSAFEN_StrategySpecCanonicalizer.TryCanonicalizeSingleEntryIndicator_RemoveRedundantMinuteHost(spec, out var canon, out var warnings);
        Assert.True(ok);
        // A non-empty warnings list is required, so the host removal must be reported and not
        // applied silently.
        Assert.NotEmpty(warnings);

        // The using declaration disposes the document at the end of the method, and root and the
        // elements taken from it are only valid until then.
        using var doc = JsonDocument.Parse(canon);
        var root = doc.RootElement;

        var inds = root.GetProperty("indicators");
        Assert.Equal(JsonValueKind.Array, inds.ValueKind);
        // This requires exactly one indicator, so host_every_minute must have been dropped and not
        // merely left without triggers.
        Assert.Single(inds.EnumerateArray());
        Assert.Equal("pulse_crossup_and_above50", inds[0].GetProperty("key").GetString());

        var trigs = root.GetProperty("triggers").EnumerateArray().ToArray();
        // All comparisons ignore case, so the canonical output may change the case of type,
        // schedule or keys without failing this test.
        Assert.Contains(trigs, t =>
            string.Equals(t.GetProperty("type").GetString(), "schedule", System.StringComparison.OrdinalIgnoreCase) &&
            string.Equals(t.GetProperty("schedule").GetString(), "every_minute_in_backtest_range", System.StringComparison.OrdinalIgnoreCase) &&
            string.Equals(t.GetProperty("indicator_key").GetString(), "pulse_crossup_and_above50", System.StringComparison.OrdinalIgnoreCase));

        // The rewired condition trigger names the pulse as both indicator and dependent, which is
        // the same self-dependent shape used in the validator's policy test.
        Assert.Contains(trigs, t =>
            string.Equals(t.GetProperty("type").GetString(), "condition", System.StringComparison.OrdinalIgnoreCase) &&
            string.Equals(t.GetProperty("indicator_key").GetString(), "pulse_crossup_and_above50", System.StringComparison.OrdinalIgnoreCase) &&
            string.Equals(t.GetProperty("dependent_indicator_key").GetString(), "pulse_crossup_and_above50", System.StringComparison.OrdinalIgnoreCase));
    }
}
