using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace BBT_McpServer.Specs;

/// <summary>
/// Reads a v1 spec. Each dsl indicator's dsl_json is normalized (BBT_DslConfigNormalizer) and each
/// leg's criterion_name made canonical (BBT_LegCriterionNameCatalog). Rule checks are the
/// preflight validator's; a parse error comes back as false with a code, never as an exception.
/// </summary>
public class BBT_StrategySpecParser
{
    public bool TryParseV1(string json, [MaybeNullWhen(false)] out BBT_StrategySpecV1 spec, out string errorCode, out string errorMessage, out object details)
    {
        try
        {
            spec = JsonSerializer.Deserialize<BBT_StrategySpecV1>(json, BBT_StrategySpecV1.JsonOptions);
        }
        catch (JsonException ex)
        {
            return Fail("INVALID_JSON", $"Die Spec ist kein gültiges JSON: {ex.Message}", new { path = ex.Path, line = ex.LineNumber }, out spec, out errorCode, out errorMessage, out details);
        }

        if (spec is null)
        {
            return Fail("INVALID_JSON", "Die Spec muss ein JSON-Objekt sein.", new { }, out spec, out errorCode, out errorMessage, out details);
        }

        if (spec.Version != "1")
        {
            var version = spec.Version;
            return Fail("UNSUPPORTED_SPEC_VERSION", $"Spec-Version '{version}' wird nicht unterstützt: version muss \"1\" sein.", new { version }, out spec, out errorCode, out errorMessage, out details);
        }

        var strategy = spec.Strategy ?? new();
        var missing = new[] { ("key", strategy.Key), ("name", strategy.Name), ("symbol", strategy.Symbol) }
            .Where(f => string.IsNullOrWhiteSpace(f.Item2)).Select(f => f.Item1).ToList();
        if (missing.Count > 0)
        {
            return Fail("SPEC_STRATEGY_INVALID", $"strategy braucht key, name und symbol; es fehlt: {string.Join(", ", missing)}.", new { missing_fields = missing }, out spec, out errorCode, out errorMessage, out details);
        }

        spec.LegGroups ??= [];
        spec.Legs ??= [];
        spec.Indicators ??= [];
        spec.Triggers ??= [];

        foreach (var indicator in spec.Indicators.Where(i => string.Equals(i.Kind, "dsl", StringComparison.OrdinalIgnoreCase)))
        {
            try
            {
                var raw = indicator.DslJson ?? throw new ArgumentException("dsl_json fehlt.");
                indicator.DslJson = JsonElement.Parse(BBT_DslConfigNormalizer.NormalizeDslConfigJson(raw));
            }
            catch (Exception ex) when (ex is ArgumentException or JsonException)
            {
                return Fail("DSL_INVALID", $"Indikator '{indicator.Key}': ungültiges dsl_json: {ex.Message}", new { indicator_key = indicator.Key, error = ex.Message }, out spec, out errorCode, out errorMessage, out details);
            }
        }

        foreach (var leg in spec.Legs)
        {
            var canonical = BBT_LegCriterionNameCatalog.NormalizeToCanonicalName(leg.CriterionName ?? "", leg.DependsOnLegKey is not null, leg.CriterionValue2 is not null);
            if (canonical is null)
            {
                var name = leg.CriterionName;
                return Fail("LEG_CRITERION_UNKNOWN", $"Leg '{leg.Key}': unbekanntes criterion_name '{name}'.", new { leg_key = leg.Key, criterion_name = name }, out spec, out errorCode, out errorMessage, out details);
            }

            leg.CriterionName = canonical;
        }

        errorCode = "";
        errorMessage = "";
        details = new { };
        return true;
    }

    private static bool Fail(string code, string message, object info, out BBT_StrategySpecV1? spec, out string errorCode, out string errorMessage, out object details)
    {
        spec = null;
        errorCode = code;
        errorMessage = message;
        details = info;
        return false;
    }
}
