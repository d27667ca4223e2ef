/*
 * Turns a strategy spec, given either as LLM-written JSON or as a parsed object, into database
 * rows. ApplyJsonAsync runs the canonicalization rules in sequence, parses the result and hands it
 * to ApplyAsync. ApplyAsync validates, tries one auto-repair and validates again, then writes the
 * strategy, leg groups, legs, indicators and triggers inside one transaction. Each insert returns
 * its new id, and the key-to-id dictionaries built along the way resolve the references of later
 * rows, so the insert order matters. Every outcome is a JSON string with ok and either the created
 * ids or an error code.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using BBT_McpServer.Specs;
using BBT_McpServer.Specs.Validation;
using BBT_McpServer.Triggers;
using Microsoft.Extensions.Logging;
using Npgsql;
using NpgsqlTypes;

namespace BBT_McpServer.Services;

/// <summary>
/// Writes a spec to the database: validate (with one auto-repair pass when that fails), then one
/// transaction that adds a new strategy with its leg groups, legs, indicators and triggers.
/// The result is JSON, ok or an error code; a bad spec never throws.
/// </summary>
public sealed partial class BBT_StrategySpecApplyService(
    BBT_DatabaseService db, BBT_StrategySpecPreflightValidator validator, BBT_StrategySpecParser specParser, ILogger<BBT_StrategySpecApplyService> logger)
{
    /// <summary>
    /// The signature shared by the canonicalizer's Try methods: true when the rule rewrote json,
    /// with the rewritten text and its notes.
    /// </summary>
    private delegate bool CanonicalizationRule(string json, out string canonical, out List<string> notes);

    /// <summary>
    /// Applies the JSON an LLM wrote: the canonicalizer's rules first (see CanonicalizationRules),
    /// then the parser, then ApplyAsync. The result also carries the rules' notes.
    /// </summary>
    public async Task<string> ApplyJsonAsync(string specJson, string? userMessage = null)
    {
        var notes = new List<string>();
        // Each rule runs on the output of the one before; a rule that returns false leaves the
        // text as it was, and its notes are dropped.
        foreach (var rule in CanonicalizationRules(userMessage))
        {
            if (rule(specJson, out var canonical, out var ruleNotes))
            {
                specJson = canonical;
                notes.AddRange(ruleNotes);
            }
        }

        // Both outcomes are parsed back into a JsonNode so the notes can be attached to either. A
        // parse failure skips ApplyAsync and returns the parser's code and details.
        var result = specParser.TryParseV1(specJson, out var spec, out var code, out var message, out var details)
            ? JsonNode.Parse(await ApplyAsync(spec))!
            : JsonNode.Parse(Error(code, message, JsonSerializer.SerializeToNode(details), []))!;
        // Present even when empty, on success and on error alike.
        result["canonicalization_notes"] = Strings(notes);
        return result.ToJsonString();
    }

    /// <summary>
    /// The rules in an order in which none undoes another: dates and legs first, then the
    /// rewrites of triggers, then those that merge or drop indicators (which may move schedules),
    /// the minute grid and the removal of unused indicators, and last the dates of every-minute
    /// schedules. The policy rules check their flags themselves.
    /// </summary>
    private static IEnumerable<CanonicalizationRule> CanonicalizationRules(string? userMessage)
    {
        yield return BBT_StrategySpecCanonicalizer.TryCanonicalizeStrategyStartEndDatesToBacktestDates;
        yield return BBT_StrategySpecCanonicalizer.TryCanonicalizeStrategyFromToDatesToBacktestDates;
        yield return BBT_StrategySpecCanonicalizer.TryCanonicalizeRemoveZeroQuantityLegsAndPruneEmptyLegGroups;
        // The user-message rules need a non-blank message; the lambdas capture it to fit the
        // three-argument delegate.
        if (!string.IsNullOrWhiteSpace(userMessage))
        {
            yield return (string json, out string canonical, out List<string> notes) =>
                BBT_StrategySpecCanonicalizer.TryCanonicalizeStopLossTakeProfitFromUserMessage(json, userMessage, out canonical, out notes);
            yield return (string json, out string canonical, out List<string> notes) =>
                BBT_StrategySpecCanonicalizer.TryCanonicalizeLegGroupDteFromUserMessage(json, userMessage, out canonical, out notes);
        }

        yield return BBT_StrategySpecCanonicalizer.TryCanonicalizeEveryMinuteScheduleNamedLikeTimeToWeekdayPoint;
        yield return BBT_StrategySpecCanonicalizer.TryCanonicalizeExitTimeTriggersToLegGroupEarlyExit;
        yield return BBT_StrategySpecCanonicalizer.TryCanonicalizeConditionTriggers_DefaultFireTypeMust;
        // Consolidation runs only when the message asks for one indicator with per-weekday debug
        // outputs.
        if (!string.IsNullOrWhiteSpace(userMessage) && ShouldPreferSingleIntradayIndicatorWithDebugOutputs(userMessage))
        {
            yield return BBT_StrategySpecCanonicalizer.TryCanonicalizeIntradayBucketStat_ConsolidateWeekdayIndicatorsToDebugOutputs;
        }

        yield return BBT_StrategySpecCanonicalizer.TryCanonicalizeIntradayBucketStat_DebugOutputs_MainShouldNotBeSingleWeekday;
        yield return BBT_StrategySpecCanonicalizer.TryCanonicalizeIntradayBucketStat_RemoveRedundantClockHostDsl;
        yield return BBT_StrategySpecCanonicalizer.TryCanonicalizeIntradayBucketStat_RemoveRedundantTimeHost;
        yield return BBT_StrategySpecCanonicalizer.TryCanonicalizeRedundantGateIndicators;
        yield return BBT_StrategySpecCanonicalizer.TryCanonicalizeRedundantScheduleHosts;
        yield return BBT_StrategySpecCanonicalizer.TryCanonicalizeSingleEntryIndicator_RemoveRedundantMinuteHost;
        yield return BBT_StrategySpecCanonicalizer.TryCanonicalizeScheduleOnlyPulse01_RemoveRedundantCondition;
        yield return BBT_StrategySpecCanonicalizer.TryCanonicalizePulseIndicators_AddEmaDebugOutputs;
        yield return BBT_StrategySpecCanonicalizer.TryCanonicalizeAlwaysWhenIndicatorTrue_UseMinuteGrid;
        yield return BBT_StrategySpecCanonicalizer.TryCanonicalizeRemoveUntriggeredDataIndicators;
        yield return BBT_StrategySpecCanonicalizer.TryCanonicalizeEveryMinuteSchedule_FillDateRangeFromStrategy;
    }

    public async Task<string> ApplyAsync(BBT_StrategySpecV1 spec)
    {
        var preflight = validator.Validate(spec);
        var repairs = new List<string>();
        // Repair is tried only after a failed validation. The out argument replaces the empty
        // list, so the repairs reported are the ones the repair pass returned.
        if (!preflight.IsOk && BBT_StrategySpecAutoRepair.TryApplyFixSuggestions(spec, preflight, out var repairedJson, out repairs))
        {
            // The repaired JSON goes through the parser again; a parse failure ends the method
            // here, with the repairs listed.
            if (!specParser.TryParseV1(repairedJson, out var repaired, out var code, out var message, out var details))
            {
                return Error(code, message, JsonSerializer.SerializeToNode(details), repairs);
            }

            spec = repaired;
            // There is one repair pass; a spec that still fails is reported below and not repaired
            // again.
            preflight = validator.Validate(spec);
        }

        if (!preflight.IsOk)
        {
            // ErrorCode and ErrorMessage are read as set whenever IsOk is false.
            return Error(preflight.ErrorCode!, preflight.ErrorMessage!, preflight.ErrorDetails?.DeepClone(), repairs);
        }

        await using var connection = await db.OpenConnectionAsync();
        await using var transaction = await connection.BeginTransactionAsync();
        try
        {
            var created = await WriteAsync(connection, spec);
            // The commit comes only after WriteAsync has inserted every row.
            await transaction.CommitAsync();
            logger.LogInformation("Applied strategy spec {Key} as strategy {Id}", spec.Strategy.Key, created["strategy_id"]);
            return new JsonObject
            {
                ["ok"] = true,
                ["created"] = created,
                ["warnings"] = Strings(preflight.Warnings),
                ["repairs"] = Strings(repairs)
            }.ToJsonString();
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException)
        {
            // Only ArgumentException and FormatException, for example from Date on bad date text,
            // are turned into a TRIGGER_INVALID result; other exceptions leave the method.
            await transaction.RollbackAsync();
            return Error("TRIGGER_INVALID", ex.Message, null, repairs);
        }
    }

    /// <summary>
    /// Whether the user asks for one (DSL) indicator with several debug value series, one per
    /// weekday, rather than an indicator per weekday. Typos in the words are tolerated.
    /// </summary>
    private static bool ShouldPreferSingleIntradayIndicatorWithDebugOutputs(string userMessage)
    {
        // Lower-casing first lets the lower-case patterns and the keine debug check ignore case.
        var text = userMessage.ToLowerInvariant();
        // An explicit no-debug phrase or a count of two or more indicators rules out
        // consolidation.
        if (text.Contains("keine debug") || ManyIndicators().IsMatch(text))
        {
            return false;
        }

        // Matches are cut to two letters so that mo and mon count once. Example: 'ein indikator
        // mit debug für mo und di' gives weekdays 2, matches OneIndicator and returns true.
        var weekdays = Weekday().Matches(text).Select(m => m.Value[..2]).Distinct().Count();
        return text.Contains("debug") && OneIndicator().IsMatch(text) && weekdays >= 2;
    }

    private static async Task<JsonObject> WriteAsync(NpgsqlConnection connection, BBT_StrategySpecV1 spec)
    {
        var s = spec.Strategy;
        // The strategy row goes first; its id is the foreign key of every later row.
        var strategyId = await InsertAsync(connection, "bbt_strategies",
            ("strategy_key", s.Key), ("name", s.Name), ("symbol", s.Symbol),
            ("backtest_start_date", Date(s.BacktestStartDate)), ("backtest_end_date", Date(s.BacktestEndDate)),
            ("apply_mode", spec.ApplyMode), ("enterprise_policy", Jsonb(spec.EnterprisePolicy)));

        var groupIds = new Dictionary<string, long>();
        foreach (var g in spec.LegGroups)
        {
            // The keys map to new ids for the legs below. A repeated key inserts a second row, and
            // the dictionary keeps the later id.
            groupIds[g.Key!] = await InsertAsync(connection, "bbt_leg_groups", ("strategy_id", strategyId), ("group_key", g.Key), ("name", g.Name),
                ("quantity", g.Quantity), ("early_exit_time", g.EarlyExitTime), ("early_exit_ms", g.EarlyExitMs), ("stop_loss_pct", g.StopLossPct),
                ("take_profit_pct", g.TakeProfitPct), ("min_dte_days", g.MinDteDays), ("max_dte_days", g.MaxDteDays));
        }

        var legIds = new Dictionary<string, long>();
        foreach (var l in spec.Legs)
        {
            // A GroupKey without a matching leg group throws KeyNotFoundException here, which the
            // catch in ApplyAsync does not cover.
            legIds[l.Key!] = await InsertAsync(connection, "bbt_legs", ("strategy_id", strategyId), ("leg_group_id", groupIds[l.GroupKey!]),
                ("leg_key", l.Key), ("name", l.Name), ("execution_type", l.ExecutionType), ("option_type", l.OptionType), ("quantity", l.Quantity),
                ("criterion_name", l.CriterionName), ("criterion_value1", l.CriterionValue1), ("criterion_value2", l.CriterionValue2),
                ("depends_on_leg_key", l.DependsOnLegKey));
        }

        var indicatorIds = new Dictionary<string, long>();
        foreach (var i in spec.Indicators)
        {
            // Indicators are written before triggers because the triggers look up indicator ids by
            // key.
            indicatorIds[i.Key!] = await InsertAsync(connection, "bbt_indicators", ("strategy_id", strategyId), ("indicator_key", i.Key),
                ("name", i.Name), ("kind", i.Kind), ("data_source", i.DataSource), ("accuracy_ms", i.AccuracyMs),
                ("expect_series", i.Expect?.Series), ("dsl_json", Jsonb(i.DslJson)));
        }

        var triggerIds = new Dictionary<string, long>();
        foreach (var t in spec.Triggers)
        {
            // The trigger is serialized with the spec's JSON options. The builder receives it
            // together with its lower-cased type (empty when null), the indicator ids and the
            // backtest dates.
            var data = JsonSerializer.SerializeToElement(t, BBT_StrategySpecV1.JsonOptions);
            var triggerJson = BBT_UniversalTriggerJsonBuilder.BuildUniversalTriggerJson(
                (t.Type ?? "").ToLowerInvariant(), data, indicatorIds, s.BacktestStartDate, s.BacktestEndDate);
            // indicator_id requires IndicatorKey to name a written indicator, and
            // dependent_indicator_id is NULL without a DependentIndicatorKey. spec_json keeps the
            // trigger as given, and the export service reads it back from there.
            triggerIds[t.Key!] = await InsertAsync(connection, "bbt_triggers", ("strategy_id", strategyId),
                ("indicator_id", indicatorIds[t.IndicatorKey!]),
                ("dependent_indicator_id", t.DependentIndicatorKey is { } dependent ? indicatorIds[dependent] : null),
                ("trigger_key", t.Key), ("name", t.Name), ("trigger_type", t.Type), ("fire_type", t.FireType),
                ("trigger_json", triggerJson), ("spec_json", Jsonb(t)));
        }

        return new JsonObject
        {
            ["strategy_id"] = strategyId,
            ["leg_groups"] = Ids(groupIds),
            ["legs"] = Ids(legIds),
            ["indicators"] = Ids(indicatorIds),
            ["triggers"] = Ids(triggerIds)
        };
    }

    /// <summary>INSERT of the given columns, values as parameters; returns the new id.</summary>
    private static async Task<long> InsertAsync(NpgsqlConnection connection, string table, params (string Column, object? Value)[] values)
    {
        // Table and column names are spliced into the SQL, all of them from literals in this
        // class; values go only through parameters.
        var names = string.Join(", ", values.Select(v => v.Column));
        // The placeholders @p0, @p1, ... follow the order of values.
        var parameters = string.Join(", ", values.Select((_, n) => "@p" + n));
        await using var command = new NpgsqlCommand($"INSERT INTO {table} ({names}) VALUES ({parameters}) RETURNING id", connection);
        for (var n = 0; n < values.Length; n++)
        {
            // A value that already is an NpgsqlParameter, as Jsonb returns, is added as it is and
            // then renamed to pN to match its placeholder; null becomes DBNull.
            command.Parameters.Add(values[n].Value as NpgsqlParameter ?? new NpgsqlParameter("p" + n, values[n].Value ?? DBNull.Value));
            command.Parameters[n].ParameterName = "p" + n;
        }

        // RETURNING id yields the new key; the cast needs it to come back as a long.
        return (long)(await command.ExecuteScalarAsync())!;
    }

    /// <summary>
    /// Serialized with the spec's options and typed jsonb; null becomes SQL NULL.
    /// </summary>
    private static NpgsqlParameter Jsonb(object? value) => new()
    {
        NpgsqlDbType = NpgsqlDbType.Jsonb,
        Value = value is null ? DBNull.Value : JsonSerializer.Serialize(value, BBT_StrategySpecV1.JsonOptions)
    };

    /// <summary>
    /// Unparsable text throws FormatException, which ApplyAsync turns into TRIGGER_INVALID.
    /// </summary>
    private static DateOnly? Date(string? text) => text is null ? null : DateOnly.Parse(text, CultureInfo.InvariantCulture);

    private static JsonObject Ids(Dictionary<string, long> ids) => new(ids.Select(p => KeyValuePair.Create(p.Key, (JsonNode?)p.Value)));

    private static JsonArray Strings(IEnumerable<string> items) => new(items.Select(i => (JsonNode?)i).ToArray());

    /// <summary>
    /// Example: 'einen dsl-indikator' matches, as does 'one indicator'.
    /// </summary>
    [GeneratedRegex(@"\b(1|ein|einen|einem|one|a single)\s+(dsl[\s-]*)?indi\w*")]
    private static partial Regex OneIndicator();

    /// <summary>
    /// Example: '3 indikatoren' and 'zwei dsl indikatoren' both match.
    /// </summary>
    [GeneratedRegex(@"\b([2-9]|\d{2,}|zwei|drei|vier|fünf|two|three|four|five)\s+(dsl[\s-]*)?indi\w*")]
    private static partial Regex ManyIndicators();

    /// <summary>
    /// Only short forms count: 'monday' matches neither mo nor mon, since \b needs a word end right
    /// after them.
    /// </summary>
    [GeneratedRegex(@"\b(mo|di|mi|do|fr|mon|tue|wed|thu|fri)\b")]
    private static partial Regex Weekday();

    /// <summary>
    /// The shared failure shape; details may be null.
    /// </summary>
    private static string Error(string code, string message, JsonNode? details, List<string> repairs) => new JsonObject
    {
        ["ok"] = false,
        ["error_code"] = code,
        ["error_message"] = message,
        ["details"] = details,
        ["repairs"] = Strings(repairs)
    }.ToJsonString();
}
