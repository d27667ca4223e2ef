/*
 * Exercises the strategy-spec auto-repair flow end to end. A JSON spec is parsed with
 * BBT_StrategySpecParser and checked by BBT_StrategySpecPreflightValidator, and the failing
 * preflight result is handed to BBT_StrategySpecAutoRepair.TryApplyFixSuggestions. The first test
 * uses a pulse_01 indicator with an empty triggers list, inspects the serialized error details for
 * the expected fix suggestion, and then requires the repaired JSON to parse and pass preflight.
 * The second test turns auto-repair off through enterprise_policy and expects no repair, plus a
 * reason that names the flag. Validation must run before repair, since repair takes the preflight
 * result as input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using BBT_McpServer.Specs;
using BBT_McpServer.Specs.Validation;
using Xunit;

namespace LocalMCP.Tests
{
    public sealed class BBT_StrategySpecAutoRepair_Tests
    {
        /// <summary>
        /// Round trip: preflight fails, the fix suggestion is located, the repair is applied, and
        /// the repaired spec passes a second preflight.
        /// </summary>
        [Fact]
        public void AutoRepair_Pulse01FixSuggestion_BuildsValidConditionTrigger()
        {
            BBT_StrategySpecParser parser = new BBT_StrategySpecParser();
            BBT_StrategySpecPreflightValidator validator = new BBT_StrategySpecPreflightValidator();

            // The indicator declares expect.series pulse_01 while triggers is empty; the
            // assertions below expect preflight to reject this and to suggest the wiring fix.
            string specJson = @"{
  ""version"": ""1"",
  ""apply_mode"": ""merge"",
  ""strategy"": {
    ""key"": ""bbt_test_pulse01_autorepair"",
    ""name"": ""BBT_Test_Pulse01_AutoRepair"",
    ""symbol"": ""SPXW"",
    ""backtest_start_date"": ""2022-01-01"",
    ""backtest_end_date"": ""2022-01-03""
  },
  ""leg_groups"": [],
  ""legs"": [],
  ""indicators"": [
    {
      ""key"": ""ind_entry_pulse"",
      ""kind"": ""dsl"",
      ""name"": ""Entry Pulse"",
      ""accuracy_ms"": 60000,
      ""expect"": { ""series"": ""pulse_01"" },
      ""dsl_json"": {
        ""dslSpec"": {
          ""engineVersion"": ""1"",
          ""outputType"": ""Int"",
          ""nullHandling"": ""PropagateNulls"",
          ""forceRecompute"": false,
          ""persistValuesToDatabase"": true,
          ""session"": { ""open"": ""09:30"", ""close"": ""16:00"" },
          ""expression"": {
            ""kind"": ""if"",
            ""condition"": { ""kind"": ""const"", ""value"": 1 },
            ""then"": { ""kind"": ""const"", ""value"": 1 },
            ""else"": { ""kind"": ""const"", ""value"": 0 }
          }
        }
      }
    }
  ],
  ""triggers"": []
}";

            // Parse error code and text are folded into the assertion message, so a malformed
            // fixture shows why it failed.
            Assert.True(parser.TryParseV1(specJson, out BBT_StrategySpecV1 beforeSpec, out var ec, out var ee, out var pe), "Parse failed: " + ec + " " + ee);

            BBT_StrategySpecPreflightValidator.BBT_PreflightResult before = validator.Validate(beforeSpec);
            Assert.False(before.IsOk);
            // The details object is serialized and reparsed as JSON, so the test reads fields by
            // their serialized names, such as fix_suggestions, independent of the details object's
            // CLR type.
            Assert.NotNull(before.ErrorDetails);

            using JsonDocument rd = JsonDocument.Parse(JsonSerializer.Serialize(before.ErrorDetails));
            JsonElement root = rd.RootElement;

            Assert.True(root.TryGetProperty("fix_suggestions", out JsonElement fixes));
            Assert.Equal(JsonValueKind.Array, fixes.ValueKind);

            JsonElement? pulseFix = null;
            // Finds the first object entry whose code is the string FIX_PULSE_01_WIRING;
            // non-object entries and entries without a code are skipped rather than failing the
            // test.
            foreach (JsonElement f in fixes.EnumerateArray())
            {
                if (f.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                if (!f.TryGetProperty("code", out JsonElement code))
                {
                    continue;
                }

                if (code.ValueKind == JsonValueKind.String && code.GetString() == "FIX_PULSE_01_WIRING")
                {
                    pulseFix = f;
                    break;
                }
            }

            Assert.True(pulseFix.HasValue, "Expected FIX_PULSE_01_WIRING in fix_suggestions.");

            Assert.True(pulseFix.Value.TryGetProperty("required_triggers", out JsonElement reqTriggers));
            Assert.Equal(JsonValueKind.Array, reqTriggers.ValueKind);

            bool foundCondition = false;
            // Every condition-typed entry, matched case-insensitively, must name ind_entry_pulse
            // as its dependent indicator; other trigger types are ignored, and at least one
            // condition entry must exist.
            foreach (JsonElement rt in reqTriggers.EnumerateArray())
            {
                if (rt.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                // A missing or non-string type yields null, which never equals condition, so such
                // entries are skipped.
                string t = rt.TryGetProperty("type", out JsonElement tp) && tp.ValueKind == JsonValueKind.String ? tp.GetString() : null;
                if (!string.Equals(t, "condition", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                foundCondition = true;
                Assert.True(rt.TryGetProperty("dependent_indicator_key", out JsonElement dep), "condition trigger must contain dependent_indicator_key.");
                Assert.Equal("ind_entry_pulse", dep.GetString());
            }

            Assert.True(foundCondition, "Expected a condition trigger in required_triggers.");

            // Repair is driven by the preflight result just obtained and yields new spec JSON in
            // nextSpecJson; the repairs list is not checked here.
            Assert.True(BBT_StrategySpecAutoRepair.TryApplyFixSuggestions(beforeSpec, before, out var nextSpecJson, out var repairs));

            // The repaired JSON goes back through the parser, so the repair output must be a
            // complete, parseable v1 spec.
            Assert.True(parser.TryParseV1(nextSpecJson, out BBT_StrategySpecV1 afterSpec, out var ea, out var eg, out var pg), "Repaired spec parse failed: " + ea + " " + eg);

            BBT_StrategySpecPreflightValidator.BBT_PreflightResult after = validator.Validate(afterSpec);
            // Error code and message are included so any remaining preflight failure is visible.
            Assert.True(after.IsOk, "Repaired preflight should be OK but failed: " + after.ErrorCode + " " + after.ErrorMessage);
        }

        [Fact]
        public void AutoRepair_DisabledByEnterprisePolicy_DoesNotApplyFixes()
        {
            BBT_StrategySpecParser parser = new BBT_StrategySpecParser();
            BBT_StrategySpecPreflightValidator validator = new BBT_StrategySpecPreflightValidator();

            // Apart from enterprise_policy and the strategy key and name, this fixture matches the
            // first one, except that its DSL spec omits the session and null-handling fields.
            const string specJson = @"{
  ""version"": ""1"",
  ""apply_mode"": ""merge"",
  ""enterprise_policy"": { ""version"": 1, ""disable_autorepair"": true },
  ""strategy"": {
    ""key"": ""bbt_test_disable_autorepair"",
    ""name"": ""BBT_Test_Disable_AutoRepair"",
    ""symbol"": ""SPXW"",
    ""backtest_start_date"": ""2022-01-01"",
    ""backtest_end_date"": ""2022-01-03""
  },
  ""leg_groups"": [],
  ""legs"": [],
  ""indicators"": [
    {
      ""key"": ""ind_entry_pulse"",
      ""kind"": ""dsl"",
      ""name"": ""Entry Pulse"",
      ""accuracy_ms"": 60000,
      ""expect"": { ""series"": ""pulse_01"" },
      ""dsl_json"": {
        ""dslSpec"": {
          ""engineVersion"": ""1"",
          ""outputType"": ""Int"",
          ""expression"": {
            ""kind"": ""if"",
            ""condition"": { ""kind"": ""const"", ""value"": 1 },
            ""then"": { ""kind"": ""const"", ""value"": 1 },
            ""else"": { ""kind"": ""const"", ""value"": 0 }
          }
        }
      }
    }
  ],
  ""triggers"": []
}";

            Assert.True(parser.TryParseV1(specJson, out BBT_StrategySpecV1 spec, out var e1, out var e2, out var _), "Parse failed: " + e1 + " " + e2);

            BBT_StrategySpecPreflightValidator.BBT_PreflightResult pr = validator.Validate(spec);
            // The spec must still fail preflight, so the refusal below comes from the policy and
            // not from there being nothing to fix.
            Assert.False(pr.IsOk);

            // Returns false despite the failing preflight; the discarded JSON output is not
            // inspected.
            bool did = BBT_StrategySpecAutoRepair.TryApplyFixSuggestions(spec, pr, out var _, out List<string> repairs);
            Assert.False(did);
            // The refusal reason is reported through the repairs list and matched as a
            // case-insensitive substring.
            Assert.Contains(repairs, (string r) => r.Contains("disable_autorepair", StringComparison.OrdinalIgnoreCase));
        }
    }
}
