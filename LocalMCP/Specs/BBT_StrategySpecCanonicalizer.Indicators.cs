/*
 * Rules that act on the indicators array and on the triggers wired to them. They drop indicators
 * nothing reads, fold host or gate indicators into another indicator by moving their triggers,
 * collapse single-weekday intraday_bucket_stat indicators into debug outputs, and add EMA debug
 * outputs. Each public method hands a rule to Run, which parses the text, lets the rule edit the
 * JsonObject in place, and emits JSON only when the rule wrote a note, so every change needs a log
 * entry. Candidates are tested with OnlyCarries and merged with MoveTriggersAndRemove. Loops
 * mostly run over lists built beforehand, so removals from the JSON arrays during a loop do not
 * disturb enumeration.
 */
using System.Text.Json.Nodes;

namespace BBT_McpServer.Specs;

/// <summary>The rules on indicators: unused, redundant or mergeable ones, and their debug outputs.</summary>
public partial class BBT_StrategySpecCanonicalizer
{
    /// <summary>
    /// Operators accepted in the condition of an if-expression before EMA debug outputs are added,
    /// matched case-insensitively.
    /// </summary>
    private static readonly string[] Comparisons = ["gt", "gte", "ge", "lt", "lte", "le", "eq", "ne", "neq"];
    /// <summary>
    /// DSL node types that make IsClock treat a node graph as a clock.
    /// </summary>
    private static readonly string[] ClockNodeTypes = ["time", "minute_of_session"];

    public static bool TryCanonicalizeRemoveUntriggeredDataIndicators(string json, out string canonical, out List<string> notes) =>
        Run(json, out canonical, out notes, RemoveUntriggeredIndicators);

    public static bool TryCanonicalizeIntradayBucketStat_RemoveRedundantTimeHost(string json, out string canonical, out List<string> notes) =>
        Run(json, out canonical, out notes, (root, log) =>
        {
            // An intraday stat qualifies only when it already has an every-minute schedule of its
            // own.
            foreach (var stat in Indicators(root).Where(i => IsIntradayStat(i) && TriggersOn(root, Key(i)).Any(IsEveryMinute)))
            {
                // Indicators is read again for each stat, so a host removed for one stat is not
                // offered to the next; the host must be a data indicator whose triggers are all
                // weekday triggers at point times and that nothing else reads or depends on.
                if (Indicators(root).FirstOrDefault(h => Is(Str(h, "kind"), "data") && OnlyCarries(root, h, IsPointTimeWeekday)) is { } host)
                {
                    // The host's weekday triggers count as schedules, so the stat's every-minute
                    // schedule is dropped in their favour.
                    MoveTriggersAndRemove(root, host, stat, log, "er lieferte nur Zeitpunkte für den Intraday-Indikator");
                }
            }
        });

    public static bool TryCanonicalizeScheduleOnlyPulse01_RemoveRedundantCondition(string json, out string canonical, out List<string> notes) =>
        Run(json, out canonical, out notes, RemoveAlwaysOnePulseCondition);

    public static bool TryCanonicalizePulseIndicators_AddEmaDebugOutputs(string json, out string canonical, out List<string> notes) =>
        Run(json, out canonical, out notes, (root, log) => Indicators(root).ForEach(i => EditDsl(i, spec => AddEmaDebugOutputs(i, spec, log))));

    public static bool TryCanonicalizeIntradayBucketStat_ConsolidateWeekdayIndicatorsToDebugOutputs(string json, out string canonical, out List<string> notes) =>
        Run(json, out canonical, out notes, ConsolidateWeekdayStats);

    public static bool TryCanonicalizeIntradayBucketStat_RemoveRedundantClockHostDsl(string json, out string canonical, out List<string> notes) =>
        Run(json, out canonical, out notes, RemoveClockHost);

    public static bool TryCanonicalizeIntradayBucketStat_DebugOutputs_MainShouldNotBeSingleWeekday(string json, out string canonical, out List<string> notes) =>
        Run(json, out canonical, out notes, (root, log) => Indicators(root).Where(IsIntradayStat).ToList().ForEach(i => EditDsl(i, spec =>
        {
            // ORs the day masks of all debug outputs; e.g. outputs for Monday (bit 1) through
            // Friday (bit 5) give 2|4|8|16|32 = 62, which equals MondayToFriday.
            var covered = (spec["debugOutputs"] as JsonArray ?? []).Aggregate(0, (mask, d) => mask | (DayMask(Get(d, "expression")) ?? 0));
            // The non-short-circuit | removes both weekday and weekday_bitmask; false is returned
            // when neither existed, so EditDsl writes nothing back.
            if ((covered & MondayToFriday) != MondayToFriday || spec["expression"] is not JsonObject main || !(main.Remove("weekday") | main.Remove("weekday_bitmask")))
            {
                return false;
            }

            log.Add($"Indikator '{Key(i)}': Wochentagsfilter des Hauptausdrucks entfernt, die debugOutputs decken Mo..Fr ab.");
            return true;
        })));

    public static bool TryCanonicalizeRedundantScheduleHosts(string json, out string canonical, out List<string> notes) =>
        Run(json, out canonical, out notes, (root, log) => MergeHostsIntoGates(root, log,
            (gate, host) => IsConstOne(Expression(host)),
            "konstant wahr und nur Träger eines Zeitplans"));

    public static bool TryCanonicalizeRedundantGateIndicators(string json, out string canonical, out List<string> notes) =>
        Run(json, out canonical, out notes, (root, log) =>
        {
            foreach (var gate in Indicators(root))
            {
                var e = Expression(gate);
                var (left, right) = (Get(e, "left"), Get(e, "right"));
                // A gate compares an INDICATOR source with const 1 by eq, equals or ==, with the
                // operands in either order.
                var pulse = !Is(Kind(e), "binary") || !(Is(Str(e, "op"), "eq") || Is(Str(e, "op"), "equals") || Str(e, "op") == "==") ? null
                    : Indicator(root, IsConstOne(right) ? IndicatorSource(left) : IsConstOne(left) ? IndicatorSource(right) : null);
                // The gate is removed only when it is not the pulse itself, the referenced
                // indicator has expect.series pulse_01, and no DSL reads the gate, because those
                // readers would lose their source.
                if (pulse is not null && pulse != gate && IsPulse(pulse) && !Indicators(root).Any(i => ReadIndicators(i).Contains(Key(gate))))
                {
                    MoveTriggersAndRemove(root, gate, pulse, log, $"er prüft nur '{Key(pulse)}' == 1");
                }
            }
        });

    public static bool TryCanonicalizeSingleEntryIndicator_RemoveRedundantMinuteHost(string json, out string canonical, out List<string> notes) =>
        Run(json, out canonical, out notes, (root, log) => MergeHostsIntoGates(root, log,
            (gate, host) => IsPulse(gate) && (ConstValue(Expression(host)) is not null || Is(Str(host, "kind"), "data")) && TriggersOn(root, Key(host)).Any(IsEveryMinute),
            "Minuten-Host des Einstiegs-Pulses"), "single_entry_indicator");

    public static bool TryCanonicalizeAlwaysWhenIndicatorTrue_UseMinuteGrid(string json, out string canonical, out List<string> notes) =>
        Run(json, out canonical, out notes, UseMinuteGrid);

    private static bool IsIntradayStat(JsonObject indicator) => Is(Kind(Expression(indicator)), "intraday_bucket_stat");

    private static bool IsPointTimeWeekday(JsonObject trigger) =>
        Is(Str(trigger, "type"), "weekday") && trigger["times_of_day"] is JsonArray { Count: > 0 } times && times.All(t => IsPointTime(Text(t)));

    /// <summary>
    /// Returns the existing array, or attaches a new empty one; a non-array value under
    /// debugOutputs is replaced.
    /// </summary>
    private static JsonArray DebugOutputs(JsonObject spec) => spec["debugOutputs"] as JsonArray ?? (JsonArray)(spec["debugOutputs"] = new JsonArray())!;

    private static void RemoveUntriggeredIndicators(JsonObject root, List<string> log)
    {
        var indicators = Indicators(root);
        // The roots are the indicators that any trigger names, whether as indicator or as
        // dependent.
        var used = Triggers(root).SelectMany(t => new[] { Str(t, "indicator_key"), Str(t, "dependent_indicator_key") }).OfType<string>().ToHashSet();
        int count;
        // Each pass adds the indicators that used ones read, and the loop stops when a pass adds
        // nothing; e.g. trigger→A, A reads B, B reads C takes three passes.
        do
        {
            count = used.Count;
            // ToList materializes the reads first, because the Where filter reads the same set
            // that UnionWith modifies.
            used.UnionWith(indicators.Where(i => used.Contains(Key(i))).SelectMany(ReadIndicators).ToList());
        }
        while (used.Count > count);

        // Indicators with an empty key are never removed.
        foreach (var indicator in indicators.Where(i => Key(i) != "" && !used.Contains(Key(i))))
        {
            List(root, "indicators").Remove(indicator);
            log.Add($"Indikator '{Key(indicator)}' entfernt: kein Trigger nennt ihn und kein verbleibender DSL-Indikator liest ihn.");
        }
    }

    private static void RemoveAlwaysOnePulseCondition(JsonObject root, List<string> log)
    {
        foreach (var pulse in Indicators(root).Where(IsPulse))
        {
            var key = Key(pulse);
            var e = Expression(pulse);
            var own = TriggersOn(root, key);
            // Only Equals-1 conditions on this pulse whose dependent is absent or is the pulse
            // itself are taken.
            var conditions = own.Where(t => IsCondition(t) && Is(Str(t, "condition"), "Equals") && IsOne(t["target_value"])
                && (Str(t, "dependent_indicator_key") ?? key) == key).ToList();
            // The pulse is always 1 when its expression is const 1, or when it is if(const 1) then
            // const 1.
            var alwaysOne = IsConstOne(e) || (Is(Kind(e), "if") && IsConstOne(Get(e, "condition")) && IsConstOne(Get(e, "then")));
            // A schedule trigger of its own is required, so the pulse still fires by schedule
            // after its conditions are removed.
            if (!alwaysOne || !own.Any(IsSchedule) || conditions.Count == 0)
            {
                continue;
            }

            foreach (var t in conditions)
            {
                List(root, "triggers").Remove(t);
                log.Add($"Condition-Trigger '{Key(t)}' entfernt: '{key}' ist immer 1, der Zeitplan allein löst aus.");
            }

            // IsPulse matched expect.series through an object lookup, so expect is an object here;
            // expect is dropped entirely when series was its only field.
            var expect = (JsonObject)pulse["expect"]!;
            expect.Remove("series");
            if (expect.Count == 0)
            {
                pulse.Remove("expect");
            }

            log.Add($"Indikator '{key}': expect.series pulse_01 entfernt, er ist konstant 1.");
        }
    }

    /// <summary>For <c>if (a cmp b) then 1 else 0</c> with an EMA operand: adds a debug output per operand (ema_21, spx_close).</summary>
    private static bool AddEmaDebugOutputs(JsonObject indicator, JsonObject spec, List<string> log)
    {
        var e = spec["expression"];
        var condition = Get(e, "condition");
        // A non-const else makes Num return null, which is not 0, so anything but if(compare) then
        // 1 else 0 is rejected.
        if (!Is(Kind(e), "if") || !IsConstOne(Get(e, "then")) || Num(ConstValue(Get(e, "else"))) != 0
            || !Is(Kind(condition), "binary") || !Comparisons.Any(op => Is(Str(condition, "op"), op)))
        {
            return false;
        }

        var operands = new[] { Get(condition, "left"), Get(condition, "right") };
        var debug = spec["debugOutputs"] as JsonArray;
        // Operands with a name get a debug output unless one by that name exists; DistinctBy keeps
        // one when both operands give the same name, e.g. two ema_21.
        var added = operands.Select(o => (Operand: o, Name: OperandName(o)))
            .Where(x => x.Name is not null && !(debug ?? []).Any(d => Str(d, "name") == x.Name))
            .DistinctBy(x => x.Name).ToList();
        // At least one operand must be an EMA over a source node, and returning false when nothing
        // would be added keeps the rule from writing a note.
        if (!operands.Any(o => Is(Kind(o), "ema") && Is(Kind(Get(o, "expr")), "source")) || added.Count == 0)
        {
            return false;
        }

        foreach (var (operand, name) in added)
        {
            // DebugOutputs creates the array only once checks have passed, and the operand is
            // cloned because a JSON node can have only one parent.
            DebugOutputs(spec).Add(new JsonObject { ["name"] = name, ["outputType"] = "Decimal", ["expression"] = operand!.DeepClone() });
        }

        log.Add($"Indikator '{Key(indicator)}': EMA-Helper als debugOutputs ergänzt ({string.Join(", ", added.Select(x => x.Name))}).");
        return true;
    }

    /// <summary>ema_&lt;period&gt; for an EMA, &lt;data source prefix&gt;_&lt;field&gt; for a source (SPX_MINUTE close: spx_close).</summary>
    private static string? OperandName(JsonNode? operand) => Kind(operand)?.ToLowerInvariant() switch
    {
        "ema" => $"ema_{Num(Get(operand, "period"))}",
        "source" => $"{Str(operand, "data_source")?.Split('_')[0]}_{Str(operand, "field")}".ToLowerInvariant(),
        _ => null
    };

    private static void ConsolidateWeekdayStats(JsonObject root, List<string> log)
    {
        // A single day means exactly one bit set (m & (m-1) == 0); e.g. 8 (Wednesday, bit 3)
        // passes, 62 fails.
        var singleDay = Indicators(root).Where(i => IsIntradayStat(i) && DayMask(Expression(i)) is int m && m > 0 && (m & (m - 1)) == 0);
        // Grouping by the expression without its day fields brings together stats that differ only
        // in the day; groups of one are left as they are.
        foreach (var group in singleDay.GroupBy(i => WithoutDay(Expression(i)!)).Where(g => g.Count() > 1).ToList())
        {
            var kept = group.First();
            var removed = group.Skip(1).Select(Key).ToHashSet();
            // The kept indicator's own expression also becomes a debug output, so every day of the
            // group is present.
            var outputs = group.Select(i => new JsonObject
            {
                ["name"] = Str(i, "name") ?? Key(i),
                ["outputType"] = Str(Dsl(i), "outputType") ?? "Decimal",
                ["expression"] = Expression(i)!.DeepClone()
            }).ToList();
            EditDsl(kept, spec =>
            {
                outputs.ForEach(DebugOutputs(spec).Add);
                return true;
            });
            log.Add($"Indikator '{Key(kept)}': die Wochentags-Indikatoren {string.Join(", ", group.Select(i => $"'{Key(i)}'"))} als {outputs.Count} debugOutputs zusammengefasst.");

            foreach (var t in Triggers(root))
            {
                var (indicatorKey, dependentKey) = (Str(t, "indicator_key") ?? "", Str(t, "dependent_indicator_key") ?? "");
                // A trigger is removed when it targets a removed stat, or depends on one while its
                // indicator is not the kept one; a trigger on the kept indicator that depends on a
                // removed stat is redirected to the kept one instead.
                if (removed.Contains(indicatorKey) || (removed.Contains(dependentKey) && indicatorKey != Key(kept)))
                {
                    List(root, "triggers").Remove(t);
                    log.Add($"Trigger '{Key(t)}' entfernt: er diente nur einem zusammengefassten Wochentags-Indikator.");
                }
                else if (removed.Contains(dependentKey))
                {
                    t["dependent_indicator_key"] = Key(kept);
                }
            }

            foreach (var indicator in group.Skip(1))
            {
                List(root, "indicators").Remove(indicator);
                log.Add($"Indikator '{Key(indicator)}' entfernt: er ist jetzt ein debugOutput von '{Key(kept)}'.");
            }
        }
    }

    private static string WithoutDay(JsonNode expression)
    {
        // Works on a clone so the original is untouched; the remaining properties keep their
        // order, so expressions differing only in key order land in separate groups.
        var copy = expression.DeepClone().AsObject();
        copy.Remove("weekday");
        copy.Remove("weekday_bitmask");
        return copy.ToJsonString();
    }

    private static void RemoveClockHost(JsonObject root, List<string> log)
    {
        // Only stats with non-empty debugOutputs that no trigger names in either field are
        // candidates.
        var stats = Indicators(root).Where(i => IsIntradayStat(i) && Get(Dsl(i), "debugOutputs") is JsonArray { Count: > 0 }
            && !Triggers(root).Any(t => Str(t, "indicator_key") == Key(i) || Str(t, "dependent_indicator_key") == Key(i)));
        foreach (var stat in stats)
        {
            // The first clock indicator that carries only schedules is used; when none exists the
            // rule stops entirely instead of going on to the next stat.
            if (Indicators(root).FirstOrDefault(c => IsClock(c) && OnlyCarries(root, c, IsSchedule)) is not { } clock)
            {
                return;
            }

            var schedules = TriggersOn(root, Key(clock));
            // An every-minute schedule is preferred; OnlyCarries guaranteed at least one trigger,
            // so schedules[0] exists.
            var kept = schedules.FirstOrDefault(IsEveryMinute) ?? schedules[0];
            foreach (var t in schedules.Where(t => t != kept))
            {
                List(root, "triggers").Remove(t);
                log.Add($"Trigger '{Key(t)}' entfernt: der Intraday-Indikator braucht nur einen Zeitplan ('{Key(kept)}').");
            }

            MoveTriggersAndRemove(root, clock, stat, log, "Uhr-Indikator ohne Daten, nur Träger von Zeitplänen");
        }
    }

    /// <summary>A DSL that reads no data: a node graph of time / minute_of_session nodes, or a constant.</summary>
    private static bool IsClock(JsonObject indicator)
    {
        var spec = Dsl(indicator);
        // No node anywhere in the DSL may name a data_source or be a source node; the expression
        // must then be a const, or the nodes array must hold a time or minute_of_session node.
        return spec is not null && !Nodes(spec).Any(n => n.ContainsKey("data_source") || Is(Kind(n), "source"))
            && (ConstValue(spec["expression"]) is not null || Nodes(spec["nodes"]).Any(n => ClockNodeTypes.Any(type => Is(Str(n, "type"), type))));
    }

    /// <summary>A host that only carries schedules and is the dependent of conditions on one gate moves into that gate.</summary>
    private static void MergeHostsIntoGates(JsonObject root, List<string> log, Func<JsonObject, JsonObject, bool> fits, string reason)
    {
        foreach (var (_, gate, host) in GateHostPairs(root))
        {
            // The host is looked up again by key, so one removed by an earlier pair in the same
            // pass is skipped; passing the gate key lets the host be a dependent of conditions on
            // that gate only.
            if (Indicator(root, Key(host)) is not null && fits(gate, host) && OnlyCarries(root, host, IsSchedule, Key(gate)))
            {
                MoveTriggersAndRemove(root, host, gate, log, reason);
            }
        }
    }

    private static void UseMinuteGrid(JsonObject root, List<string> log)
    {
        foreach (var (condition, _, host) in GateHostPairs(root))
        {
            var key = Key(host);
            var schedules = TriggersOn(root, key).Where(IsSchedule).ToList();
            // All is true on an empty list, so a host with no schedules also gets a grid; the
            // check for the auto_<key>_minute_grid key makes a second run do nothing.
            if (!Is(Str(condition, "condition"), "Equals") || !IsOne(condition["target_value"]) || !schedules.All(IsEveryMinute)
                || Triggers(root).Any(t => Key(t) == $"auto_{key}_minute_grid"))
            {
                continue;
            }

            schedules.ForEach(t => List(root, "triggers").Remove(t));
            var grid = new JsonObject { ["key"] = $"auto_{key}_minute_grid", ["type"] = "weekday", ["indicator_key"] = key };
            // Date and day fields come from the first removed schedule, if any; FillDates then
            // supplies missing dates from the strategy's backtest range.
            foreach (var field in new[] { "from_date", "to_date", "weekday_bitmask", "weekdays" })
            {
                if (schedules.FirstOrDefault()?[field] is { } value)
                {
                    grid[field] = value.DeepClone();
                }
            }

            FillDates(root, grid);
            // A grid with no days of its own uses MondayToFriday (62).
            if (!HasOwnDays(grid))
            {
                grid["weekday_bitmask"] = MondayToFriday;
            }

            grid["times_of_day"] = new JsonArray("09:30-16:00");
            grid["fire_type"] = 3;
            List(root, "triggers").Add(grid);
            log.Add($"Host '{key}': Minutenraster 09:30-16:00 ('{Key(grid)}') gesetzt{(schedules.Count == 0 ? "" : ", statt des Minuten-Zeitplans")}.");
        }
    }
}
