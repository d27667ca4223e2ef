/*
 * Checks how the preflight validator treats a leg group's early_exit_time: "15:55" passes, "15-55"
 * fails, and setting early_exit_ms alongside it fails. Each test builds a minimal v1 spec with
 * empty legs, indicators and triggers. It parses the spec with BBT_StrategySpecParser.TryParseV1,
 * then validates it with BBT_StrategySpecPreflightValidator.Validate. Parsing must succeed in
 * every case, so any rejection comes from the validation stage and not from the parser.
 */
namespace LocalMCP.Tests;

using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using BBT_McpServer.Specs;
using BBT_McpServer.Specs.Validation;
using Xunit;

public sealed class BBT_StrategySpecEarlyExitTime_Tests
{
    [Fact]
    public void Validate_LegGroupEarlyExitTime_Hhmm_IsOk()
    {
        var full = """
        {
          "version": "1",
          "strategy": { "key": "s1", "name": "S1", "symbol": "SPXW" },
          "leg_groups": [
            { "key": "lg1", "name": "LG1", "early_exit_time": "15:55" }
          ],
          "legs": [],
          "indicators": [],
          "triggers": []
        }
        """;

        var parser = new BBT_StrategySpecParser();
        // If parsing fails, the assertion message shows the code, message and details, so a parser
        // regression is not mistaken for a validation result.
        Assert.True(parser.TryParseV1(full, out var spec, out var errorCode, out var errorMessage, out var details),
            $"Parser failed unexpectedly: {errorCode} {errorMessage} {details}");

        var validator = new BBT_StrategySpecPreflightValidator();
        // The null-forgiving operator relies on the assertion above, since a successful TryParseV1
        // is expected to have set spec.
        var res = validator.Validate(spec!);
        Assert.True(res.IsOk);
    }

    [Fact]
    public void Validate_LegGroupEarlyExitTime_Invalid_Fails()
    {
        // The hyphen in place of a colon is the only difference from the passing spec.
        var full = """
        {
          "version": "1",
          "strategy": { "key": "s1", "name": "S1", "symbol": "SPXW" },
          "leg_groups": [
            { "key": "lg1", "name": "LG1", "early_exit_time": "15-55" }
          ],
          "legs": [],
          "indicators": [],
          "triggers": []
        }
        """;

        var parser = new BBT_StrategySpecParser();
        // The malformed time must still get through the parser; this is what shows the format
        // check belongs to the validator.
        Assert.True(parser.TryParseV1(full, out var spec, out var errorCode, out var errorMessage, out var details),
            $"Parser failed unexpectedly: {errorCode} {errorMessage} {details}");

        var validator = new BBT_StrategySpecPreflightValidator();
        var res = validator.Validate(spec!);
        Assert.False(res.IsOk);
        // The error is found by a case-insensitive match on the field name in its text, so the
        // exact wording can change freely.
        Assert.Contains(res.ValidationErrors, e => e.ToString().Contains("early_exit_time", StringComparison.OrdinalIgnoreCase));
    }

    [Fact]
    public void Validate_LegGroupEarlyExitTime_AndMsMismatch_Fails()
    {
        // Both early_exit_time and early_exit_ms are set on the same leg group, and the validator
        // must report them as conflicting.
        var full = """
        {
          "version": "1",
          "strategy": { "key": "s1", "name": "S1", "symbol": "SPXW" },
          "leg_groups": [
            { "key": "lg1", "name": "LG1", "early_exit_time": "15:55", "early_exit_ms": 9300000 }
          ],
          "legs": [],
          "indicators": [],
          "triggers": []
        }
        """;

        var parser = new BBT_StrategySpecParser();
        Assert.True(parser.TryParseV1(full, out var spec, out var errorCode, out var errorMessage, out var details),
            $"Parser failed unexpectedly: {errorCode} {errorMessage} {details}");

        var validator = new BBT_StrategySpecPreflightValidator();
        var res = validator.Validate(spec!);
        Assert.False(res.IsOk);
        // The conflict is found by the word "Konflikt" in the error text, so rewording that
        // message in the validator breaks this test.
        Assert.Contains(res.ValidationErrors, e => e.ToString().Contains("Konflikt", StringComparison.OrdinalIgnoreCase));
    }
}
