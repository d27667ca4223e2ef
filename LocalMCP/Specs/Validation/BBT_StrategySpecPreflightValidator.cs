using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using BestBackTester;
using static BBT_McpServer.Specs.BBT_StrategySpecV1;

namespace BBT_McpServer.Specs.Validation;

/// <summary>
/// Checks a parsed spec before it is applied. Policy rules, then structure rules, fail fast in a
/// fixed order; the remaining checks are collected and reported together as VALIDATION_ERROR, with
/// fix suggestions that BBT_StrategySpecAutoRepair can apply. Warnings never fail.
/// </summary>
public partial class BBT_StrategySpecPreflightValidator
{
    private static readonly string[] ScheduleTypes = ["schedule", "weekday", "date_range"];
    private static readonly string[] ScheduleFields = ["schedule", "weekdays", "weekday_bitmask", "times_of_day", "from_date", "to_date"];

    public sealed class BBT_PreflightResult
    {
        public bool IsOk => ErrorCode is null;

        public string? ErrorCode { get; init; }

        public string? ErrorMessage { get; init; }

        /// <summary>JSON with snake_case names: the keys involved, and fix_suggestions where there are any.</summary>
        public JsonObject? ErrorDetails { get; init; }

        public List<string> ValidationErrors { get; } = [];

        public List<string> Warnings { get; } = [];
    }

    public BBT_PreflightResult Validate(BBT_StrategySpecV1 spec)
    {
        var expressions = spec.Indicators
            .Where(i => i.DslJson is not null)
            .ToDictionary(i => i.Key ?? "", i => BBT_DslSpec.ParseFromConfigJson(i.DslJson!.Value.GetRawText()).Expression);
        var result = CheckPolicy(spec, expressions) ?? CheckStructure(spec, expressions) ?? CheckCollected(spec);
        if (expressions.Values.Count(e => e is BBT_DslEmaExpression) > 1)
        {
            result.Warnings.Add("Mehr als ein EMA-Helper-Indikator: jede EMA als eigener Indikator kostet eine eigene Berechnung; besser die EMA direkt im DSL des Signals verwenden.");
        }

        return result;
    }

    private static BBT_PreflightResult? CheckPolicy(BBT_StrategySpecV1 spec, Dictionary<string, BBT_DslExpression> expressions)
    {
        var policy = spec.EnterprisePolicy ?? new();
        if (policy.DisallowEmaHelpers == true && expressions.FirstOrDefault(e => e.Value is BBT_DslEmaExpression).Key is { } emaKey)
        {
            return Fail("SPEC_POLICY_EMA_HELPERS_NOT_ALLOWED", $"Indikator '{emaKey}' ist ein EMA-Helper; die Policy (disallow_ema_helpers) verbietet EMA-Helper-Indikatoren.", new() { ["indicator_key"] = emaKey });
        }

        var pulses = spec.Indicators.Where(i => i.IsPulse01).Select(i => i.Key).ToList();
        if (policy.RequireExactlyOnePulse01 == true && pulses.Count != 1)
        {
            return Fail("SPEC_POLICY_PULSE01_COUNT", $"Die Policy (require_exactly_one_pulse01) verlangt genau einen pulse_01-Indikator, gefunden: {pulses.Count}.", new() { ["pulse_indicator_keys"] = Array(pulses) });
        }

        if (policy.ForbidStatefulIndicatorsExceptPulse01 == true
            && expressions.FirstOrDefault(e => !pulses.Contains(e.Key) && e.Value.DescendantsAndSelf().Any(IsStateful)).Key is { } statefulKey)
        {
            return Fail("SPEC_POLICY_STATEFUL_INDICATOR_NOT_ALLOWED", $"Indikator '{statefulKey}' hat Zustand (ema, rolling, cross, intraday_bucket_stat); die Policy (forbid_stateful_indicators_except_pulse01) erlaubt das nur dem pulse_01-Indikator.", new() { ["indicator_key"] = statefulKey });
        }

        if (policy.RequireSplitGates == true
            && expressions.FirstOrDefault(e => e.Value.DescendantsAndSelf().Any(n => n is BBT_DslBinaryExpression { Op: "and" or "or" })).Key is { } gateKey)
        {
            return Fail("SPEC_GATES_MUST_BE_SPLIT", $"Indikator '{gateKey}' verknüpft Bedingungen mit and/or; die Policy (require_split_gates) verlangt je Bedingung ein eigenes Gate.", new() { ["indicator_key"] = gateKey });
        }

        return null;
    }

    private static BBT_PreflightResult? CheckStructure(BBT_StrategySpecV1 spec, Dictionary<string, BBT_DslExpression> expressions)
    {
        var triggerFields = spec.Triggers.Select(t => (Trigger: t, Json: JsonSerializer.SerializeToElement(t, JsonOptions)));
        if (triggerFields.FirstOrDefault(t => t.Trigger.IsCondition && ScheduleFields.Any(f => t.Json.TryGetProperty(f, out _))).Trigger is { } badCondition)
        {
            return Fail("SPEC_TRIGGER_FIELDS_INVALID_FOR_TYPE", $"Condition-Trigger '{badCondition.Key}' trägt Schedule-Felder ({string.Join(", ", ScheduleFields)}); diese gehören an einen schedule-, weekday- oder date_range-Trigger.", new() { ["trigger_key"] = badCondition.Key });
        }

        var hasEarlyExit = spec.LegGroups.Any(g => g.EarlyExitTime is not null || g.EarlyExitMs is not null);
        if (!hasEarlyExit && spec.Triggers.FirstOrDefault(t => IsSchedule(t) && t.FireType == 1 && SaysExit(t)) is { } exitTrigger)
        {
            return Fail("SPEC_EXIT_TIME_TRIGGER_NOT_ALLOWED", $"Trigger '{exitTrigger.Key}' ist ein Exit zu einer Uhrzeit; dafür early_exit_time an der Leg-Group setzen statt eines Triggers.", new() { ["trigger_key"] = exitTrigger.Key });
        }

        var schedulesByIndicator = spec.Triggers.Where(IsSchedule).GroupBy(t => t.IndicatorKey ?? "").ToList();
        if (schedulesByIndicator.FirstOrDefault(g => g.Count() > 1) is { } multiple)
        {
            var keys = multiple.Select(t => t.Key).ToList();
            return Fail("SPEC_MULTIPLE_SCHEDULE_TRIGGERS", $"Indikator '{multiple.Key}' hat mehrere Schedule-Trigger ({string.Join(", ", keys)}); erlaubt ist einer.", new() { ["indicator_key"] = multiple.Key, ["trigger_keys"] = Array(keys) });
        }

        var conditionKeys = spec.Triggers.Where(t => t.IsCondition).SelectMany(t => new[] { t.IndicatorKey, t.DependentIndicatorKey }).ToHashSet();
        foreach (var host in spec.Indicators.Where(i => string.Equals(i.Kind, "data", StringComparison.OrdinalIgnoreCase) && !conditionKeys.Contains(i.Key)))
        {
            var own = spec.Triggers.Where(t => t.IndicatorKey == host.Key || t.DependentIndicatorKey == host.Key).ToList();
            if (own is [var only] && IsSchedule(only)
                && spec.Triggers.Any(t => t.IndicatorKey != host.Key && IsSchedule(t) && ScheduleSignature(t) == ScheduleSignature(only)))
            {
                return Fail("SPEC_REDUNDANT_SCHEDULE_HOST", $"Daten-Indikator '{host.Key}' trägt nur einen Schedule, den ein anderer Indikator auch hat; er ist überflüssig.", new() { ["indicator_key"] = host.Key, ["trigger_key"] = only.Key });
            }
        }

        var pulseKeys = spec.Indicators.Where(i => i.IsPulse01).Select(i => i.Key).ToHashSet();
        foreach (var (gateKey, expression) in expressions)
        {
            if (ReadsIndicatorEqualsOne(expression) is { } pulseKey && pulseKeys.Contains(pulseKey))
            {
                var fix = new JsonObject { ["code"] = "FIX_REMOVE_REDUNDANT_GATE_INDICATOR", ["gate_indicator_key"] = gateKey, ["pulse_indicator_key"] = pulseKey };
                return Fail("SPEC_REDUNDANT_GATE_INDICATOR", $"Indikator '{gateKey}' prüft nur '{pulseKey}' == 1; die Trigger gehören direkt an '{pulseKey}'.", new() { ["fix_suggestions"] = new JsonArray(fix) });
            }
        }

        var named = spec.Triggers.SelectMany(t => new[] { t.IndicatorKey, t.DependentIndicatorKey }).ToHashSet();
        if (spec.Indicators.FirstOrDefault(i => !i.IsPulse01 && !named.Contains(i.Key)) is { } untriggered)
        {
            return Fail("SPEC_INDICATOR_HAS_NO_TRIGGER", $"Indikator '{untriggered.Key}' hat keinen Trigger und wird nie berechnet.", new() { ["indicator_key"] = untriggered.Key });
        }

        return null;
    }

    private static BBT_PreflightResult CheckCollected(BBT_StrategySpecV1 spec)
    {
        var errors = new List<string>();
        var fixes = new JsonArray();
        foreach (var group in spec.LegGroups)
        {
            if (group.EarlyExitTime is { } time && !HhMm().IsMatch(time))
            {
                errors.Add($"Leg-Group '{group.Key}': early_exit_time '{time}' ist keine Uhrzeit HH:mm.");
            }
            else if (group.EarlyExitTime is { } t && group.EarlyExitMs is { } ms
                && TimeOnly.ParseExact(t, "HH:mm", CultureInfo.InvariantCulture).ToTimeSpan().TotalMilliseconds != ms)
            {
                errors.Add($"Leg-Group '{group.Key}': Konflikt zwischen early_exit_time '{t}' und early_exit_ms {ms}.");
            }
        }

        if (spec.EnterprisePolicy?.AllowEveryMinuteSchedule != true)
        {
            errors.AddRange(spec.Triggers.Where(t => t.IsEveryMinuteSchedule && !(t.MinTimeBetweenMs > 0))
                .Select(t => $"Trigger '{t.Key}': every_minute_in_backtest_range ohne Drossel (min_time_between_ms > 0) ist nicht erlaubt (enterprise_policy.allow_every_minute_schedule)."));
        }

        var indicatorKeys = spec.Indicators.Select(i => i.Key).ToHashSet();
        foreach (var trigger in spec.Triggers)
        {
            if (!indicatorKeys.Contains(trigger.IndicatorKey))
            {
                errors.Add($"Trigger '{trigger.Key}': indicator_key '{trigger.IndicatorKey}' nennt keinen Indikator.");
            }

            if (trigger.DependentIndicatorKey is { } dependent && !indicatorKeys.Contains(dependent))
            {
                errors.Add($"Trigger '{trigger.Key}': dependent_indicator_key '{dependent}' nennt keinen Indikator.");
            }
        }

        var groupKeys = spec.LegGroups.Select(g => g.Key).ToHashSet();
        errors.AddRange(spec.Legs.Where(l => !groupKeys.Contains(l.GroupKey)).Select(l => $"Leg '{l.Key}': group_key '{l.GroupKey}' nennt keine Leg-Group."));

        foreach (var pulse in spec.Indicators.Where(i => i.IsPulse01))
        {
            if (!spec.Triggers.Any(t => t.IsCondition && t.IndicatorKey == pulse.Key && t.DependentIndicatorKey == pulse.Key
                && string.Equals(t.Condition, "Equals", StringComparison.OrdinalIgnoreCase) && t.TargetValue == 1))
            {
                errors.Add($"pulse_01-Indikator '{pulse.Key}' hat keinen Condition-Trigger auf sich selbst (Equals 1).");
                fixes.Add(Pulse01WiringFix(spec, pulse.Key!));
            }
        }

        return errors.Count == 0
            ? new BBT_PreflightResult()
            : Fail("VALIDATION_ERROR", string.Join(" ", errors), new() { ["errors"] = Array(errors), ["fix_suggestions"] = fixes }, errors);
    }

    /// <summary>The triggers a pulse_01 indicator needs: a condition Equals 1 on itself, and a minute grid when it has no schedule.</summary>
    private static JsonObject Pulse01WiringFix(BBT_StrategySpecV1 spec, string key)
    {
        var required = new JsonArray(new JsonObject
        {
            ["key"] = $"auto_{key}_condition_equals_1", ["type"] = "condition", ["indicator_key"] = key, ["dependent_indicator_key"] = key,
            ["condition"] = "Equals", ["compare_to_value"] = true, ["target_value"] = 1, ["fire_type"] = 1
        });
        if (!spec.Triggers.Any(t => t.IndicatorKey == key && IsSchedule(t)))
        {
            required.Add(new JsonObject
            {
                ["key"] = $"auto_{key}_minute_grid", ["type"] = "weekday", ["indicator_key"] = key,
                ["from_date"] = spec.Strategy.BacktestStartDate, ["to_date"] = spec.Strategy.BacktestEndDate,
                ["weekday_bitmask"] = BBT_StrategySpecCanonicalizer.MondayToFriday, ["times_of_day"] = new JsonArray("09:30-16:00"), ["fire_type"] = 3
            });
        }

        return new JsonObject { ["code"] = "FIX_PULSE_01_WIRING", ["indicator_key"] = key, ["required_triggers"] = required };
    }

    /// <summary>The pulse key when the expression is only INDICATOR &lt;key&gt; == 1 (either side).</summary>
    private static string? ReadsIndicatorEqualsOne(BBT_DslExpression expression) => expression switch
    {
        BBT_DslBinaryExpression { Op: "eq" or "==" or "equals", Left: BBT_DslSourceExpression s, Right: BBT_DslConstExpression { NumericValue: 1 } } when IsIndicatorSource(s) => s.Field,
        BBT_DslBinaryExpression { Op: "eq" or "==" or "equals", Left: BBT_DslConstExpression { NumericValue: 1 }, Right: BBT_DslSourceExpression s } when IsIndicatorSource(s) => s.Field,
        _ => null
    };

    private static bool IsIndicatorSource(BBT_DslSourceExpression source) => string.Equals(source.DataSource, "INDICATOR", StringComparison.OrdinalIgnoreCase);

    private static bool IsStateful(BBT_DslExpression e) =>
        e is BBT_DslEmaExpression or BBT_DslRollingExpression or BBT_DslCrossExpression or BBT_DslIntradayBucketStatExpression;

    private static bool IsSchedule(Trigger t) => ScheduleTypes.Contains(t.Type, StringComparer.OrdinalIgnoreCase);

    private static bool SaysExit(Trigger t) =>
        (t.Key ?? "").Contains("exit", StringComparison.OrdinalIgnoreCase) || (t.Name ?? "").Contains("exit", StringComparison.OrdinalIgnoreCase);

    private static string ScheduleSignature(Trigger t) =>
        string.Join('|', t.Type?.ToLowerInvariant(), t.Schedule, t.FromDate, t.ToDate, t.WeekdayBitmask, t.Weekdays?.GetRawText(), string.Join(',', t.TimesOfDay ?? []));

    private static JsonArray Array(IEnumerable<string?> items) => new(items.Select(i => (JsonNode?)i).ToArray());

    private static BBT_PreflightResult Fail(string code, string message, JsonObject details, IEnumerable<string>? errors = null)
    {
        var result = new BBT_PreflightResult { ErrorCode = code, ErrorMessage = message, ErrorDetails = details };
        result.ValidationErrors.AddRange(errors ?? [message]);
        return result;
    }

    [GeneratedRegex(@"^([01]\d|2[0-3]):[0-5]\d$")]
    private static partial Regex HhMm();
}
