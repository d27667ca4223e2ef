/*
 * Rules on the strategy block, legs, leg groups and triggers. They move strategy start/end dates
 * to backtest dates, fill trigger dates and a default fire_type, and remove zero-quantity legs and
 * the groups left empty. Every-minute schedules whose name holds a clock time become weekday
 * triggers at that time, and exit-time triggers become a group early_exit_time. Stop loss, take
 * profit and DTE are taken from the user's message. Each public method hands its rule to Run, and
 * two rules run only when their enterprise_policy flag is true.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace BBT_McpServer.Specs;

/// <summary>The rules on the strategy, the legs, the leg groups and the triggers.</summary>
public partial class BBT_StrategySpecCanonicalizer
{
    /// <summary>The leg group fields the user's message may set, each with the pattern of its keyword.</summary>
    private static readonly (string Field, string Keyword)[] ExitKeywords = [("stop_loss_pct", @"stop[\s-]*loss"), ("take_profit_pct", @"take[\s-]*profit")];

    /// <summary>The day names and abbreviations a trigger name may use (German and English).</summary>
    private const string DayNames = "Mon|Tue|Wed|Thu|Fri|Sat|Sun|Mo|Tu|We|Th|Su|Di|Mi|Do|Fr|Sa|So";

    public static bool TryCanonicalizeStrategyStartEndDatesToBacktestDates(string json, out string canonical, out List<string> notes) =>
        Run(json, out canonical, out notes, (root, log) => MoveStrategyDates(root, log, "start_date", "end_date"));

    public static bool TryCanonicalizeStrategyFromToDatesToBacktestDates(string json, out string canonical, out List<string> notes) =>
        Run(json, out canonical, out notes, (root, log) => MoveStrategyDates(root, log, "from_date", "to_date"));

    public static bool TryCanonicalizeEveryMinuteSchedule_FillDateRangeFromStrategy(string json, out string canonical, out List<string> notes) =>
        Run(json, out canonical, out notes, (root, log) =>
        {
            // FillDates runs inside the filter, so a trigger is logged only when it actually got a
            // date.
            foreach (var t in Triggers(root).Where(t => IsEveryMinute(t) && FillDates(root, t)))
            {
                log.Add($"Trigger '{Key(t)}': from_date/to_date aus dem Backtest-Zeitraum der Strategie gesetzt.");
            }
        });

    public static bool TryCanonicalizeConditionTriggers_DefaultFireTypeMust(string json, out string canonical, out List<string> notes) =>
        Run(json, out canonical, out notes, (root, log) =>
        {
            // The default 1 is set only when fire_type is absent or JSON null; existing values are
            // left alone.
            foreach (var t in Triggers(root).Where(t => IsCondition(t) && t["fire_type"] is null))
            {
                t["fire_type"] = 1;
                log.Add($"Condition-Trigger '{Key(t)}': fire_type fehlte, auf 1 (Must) gesetzt.");
            }
        });

    public static bool TryCanonicalizeRemoveZeroQuantityLegsAndPruneEmptyLegGroups(string json, out string canonical, out List<string> notes) =>
        Run(json, out canonical, out notes, RemoveZeroQuantityLegs);

    public static bool TryCanonicalizeEveryMinuteScheduleNamedLikeTimeToWeekdayPoint(string json, out string canonical, out List<string> notes) =>
        Run(json, out canonical, out notes, EveryMinuteNamedLikeTimeToWeekday, "canonicalize_every_minute_named_like_time_to_weekday");

    public static bool TryCanonicalizeExitTimeTriggersToLegGroupEarlyExit(string json, out string canonical, out List<string> notes) =>
        Run(json, out canonical, out notes, ExitTimeTriggersToEarlyExit, "canonicalize_exit_time_triggers_to_early_exit");

    public static bool TryCanonicalizeStopLossTakeProfitFromUserMessage(string json, string userMessage, out string canonical, out List<string> notes) =>
        Run(json, out canonical, out notes, (root, log) =>
        {
            // Each keyword is searched separately, so one message can set both stop loss and take
            // profit.
            foreach (var (field, keyword) in ExitKeywords)
            {
                if (FactorAfter(userMessage ?? "", keyword) is not decimal factor)
                {
                    continue;
                }

                // A group is updated when the field is missing or holds the same value in
                // percentage points; e.g. "Stop Loss 150%" gives factor 1.5 and a stored 150
                // becomes 1.5, while any other stored value is kept.
                foreach (var group in Objects(root, "leg_groups").Where(g => g[field] is null || Num(g[field]) == factor * 100))
                {
                    log.Add($"Leg-Gruppe '{Key(group)}': {field} {(group[field] is null ? "fehlte" : $"{group[field]} (Prozentpunkte)")}, laut Nachricht Faktor {factor.ToString(CultureInfo.InvariantCulture)} gesetzt.");
                    // Stored as a double so the factor is written as a JSON number.
                    group[field] = (double)factor;
                }
            }
        });

    public static bool TryCanonicalizeLegGroupDteFromUserMessage(string json, string userMessage, out string canonical, out List<string> notes) =>
        Run(json, out canonical, out notes, (root, log) =>
        {
            // Accepts one number or a range joined by a hyphen, an en dash, bis, und, to or and
            // before DTE; e.g. "7-14 DTE" gives 7 and 14, "0DTE" gives 0 and 0.
            var m = Regex.Match(userMessage ?? "", @"(?<a>\d+)\s*(?:(?:-|–|bis|und|to|and)\s*(?<b>\d+)\s*)?DTE", RegexOptions.IgnoreCase);
            if (!m.Success)
            {
                return;
            }

            var min = int.Parse(m.Groups["a"].Value, CultureInfo.InvariantCulture);
            var max = m.Groups["b"].Success ? int.Parse(m.Groups["b"].Value, CultureInfo.InvariantCulture) : min;
            // Groups already holding exactly these values are skipped and get no note.
            foreach (var group in Objects(root, "leg_groups").Where(g => Num(g["min_dte_days"]) != min || Num(g["max_dte_days"]) != max))
            {
                group["min_dte_days"] = min;
                group["max_dte_days"] = max;
                log.Add($"Leg-Gruppe '{Key(group)}': min_dte_days {min}, max_dte_days {max} laut Nachricht gesetzt.");
            }
        });

    private static void MoveStrategyDates(JsonObject root, List<string> log, string start, string end)
    {
        if (root["strategy"] is not JsonObject strategy)
        {
            return;
        }

        // The old field is always removed, and its value moves only when the target is empty;
        // otherwise the value is dropped and a note says so.
        foreach (var (old, target) in new[] { (start, "backtest_start_date"), (end, "backtest_end_date") })
        {
            if (!strategy.TryGetPropertyValue(old, out var value))
            {
                continue;
            }

            // Removing the old field first detaches the value node, which System.Text.Json
            // requires before the node can be set under the target name.
            strategy.Remove(old);
            if (strategy[target] is null)
            {
                strategy[target] = value;
                log.Add($"strategy.{old} nach strategy.{target} verschoben.");
            }
            else
            {
                log.Add($"strategy.{old} entfernt: strategy.{target} ist schon gesetzt.");
            }
        }
    }

    private static void RemoveZeroQuantityLegs(JsonObject root, List<string> log)
    {
        var emptied = new HashSet<string>();
        // Num also reads "0" strings and false as 0, while a missing quantity gives null and the
        // leg is kept.
        foreach (var leg in Objects(root, "legs").Where(l => Num(l["quantity"]) == 0))
        {
            List(root, "legs").Remove(leg);
            // Groups of removed legs are remembered, so only these can be pruned, and only when no
            // remaining leg uses them; groups that were already empty stay.
            emptied.Add(Str(leg, "group_key") ?? "");
            log.Add($"Leg '{Key(leg)}' entfernt: quantity 0.");
        }

        var used = Objects(root, "legs").Select(l => Str(l, "group_key")).ToHashSet();
        foreach (var group in Objects(root, "leg_groups").Where(g => emptied.Contains(Key(g)) && !used.Contains(Key(g))))
        {
            List(root, "leg_groups").Remove(group);
            log.Add($"Leg-Gruppe '{Key(group)}' entfernt: ohne die Legs mit quantity 0 hat sie keine Legs mehr.");
        }
    }

    private static void EveryMinuteNamedLikeTimeToWeekday(JsonObject root, List<string> log)
    {
        foreach (var t in Triggers(root).Where(IsEveryMinute))
        {
            var name = Str(t, "name") ?? "";
            // The time must stand alone as H:MM or HH:MM with hours 0–23, not touching other
            // digits or colons; names holding a range like "9:30-16:00" are skipped.
            var time = Regex.Match(name, @"(?<![\d:])([01]?\d|2[0-3]):([0-5]\d)(?![\d:])");
            if (!time.Success || Regex.IsMatch(name, @"\d:\d\d\s*(-|–|bis)\s*\d"))
            {
                continue;
            }

            // The hour is padded to two digits, e.g. 9:45 becomes 09:45.
            var point = $"{int.Parse(time.Groups[1].Value, CultureInfo.InvariantCulture):00}:{time.Groups[2].Value}";
            var mask = WeekdayMask(name);
            t["type"] = "weekday";
            t.Remove("schedule");
            // Days named in the trigger's name replace any existing days; without them an existing
            // weekday_bitmask or weekdays stays, and only a trigger without days gets 62.
            if (mask != 0 || !HasOwnDays(t))
            {
                t["weekday_bitmask"] = mask == 0 ? MondayToFriday : mask;
            }

            t["times_of_day"] = new JsonArray(point);
            FillDates(root, t);
            log.Add($"Trigger '{Key(t)}': Minuten-Zeitplan mit Namen '{name}' in einen Weekday-Trigger um {point} umgeschrieben.");
        }
    }

    /// <summary>The days a text names ("Mo-Fr", "Di", "Mon, Wed") as a weekday bitmask, 0 when none.</summary>
    private static int WeekdayMask(string text)
    {
        var mask = 0;
        foreach (Match m in Regex.Matches(text, $@"\b(?<a>{DayNames})\b(?:\s*(?:-|–|bis)\s*(?<b>{DayNames})\b)?"))
        {
            if (Day(m.Groups["a"].Value) is not int first)
            {
                continue;
            }

            // A range wraps around the week: Fri (5) to Mon (1) walks 5, 6, 0, 1, giving 32|64|1|2
            // = 99; an end day that cannot be parsed falls back to the start day.
            var last = m.Groups["b"].Success ? Day(m.Groups["b"].Value) ?? first : first;
            for (var d = first; ; d = (d + 1) % 7)
            {
                mask |= 1 << d;
                if (d == last)
                {
                    break;
                }
            }
        }

        return mask;
    }

    private static void ExitTimeTriggersToEarlyExit(JsonObject root, List<string> log)
    {
        var groups = Objects(root, "leg_groups");
        // Only weekday triggers with fire_type 1 are considered, and only when leg groups exist to
        // receive the time.
        foreach (var t in Triggers(root).Where(t => groups.Count > 0 && Is(Str(t, "type"), "weekday") && Num(t["fire_type"]) == 1))
        {
            var times = t["times_of_day"] as JsonArray;
            // Exactly one time is accepted and left-padded, e.g. "9:45" becomes "09:45".
            var time = times is { Count: 1 } ? Text(times[0])?.PadLeft(5, '0') : null;
            // The key or the name must contain "exit" in any letter case.
            if (!IsPointTime(time) || !$"{Key(t)} {Str(t, "name")}".Contains("exit", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Every leg group gets the same time; when several exit triggers match, the last one
            // processed wins.
            groups.ForEach(g => g["early_exit_time"] = time!);
            List(root, "triggers").Remove(t);
            log.Add($"Exit-Trigger '{Key(t)}' entfernt: {time} ist jetzt early_exit_time der Leg-Gruppen.");
        }
    }

    /// <summary>
    /// The first factor ("Faktor 1,5") or percentage ("100%", as 1.0) in the sentence after the
    /// keyword and before the next stop loss or take profit, or null.
    /// </summary>
    private static decimal? FactorAfter(string message, string keyword)
    {
        // After the keyword, text is consumed lazily up to the first "Faktor n"/"factor n" or "n
        // %". The match stops at sentence ends, though a dot between digits passes, and never
        // crosses the other keyword; e.g. "Take Profit 50%, Stop Loss Faktor 2" gives 0.5 and 2.
        var m = Regex.Match(message, keyword + $@"(?:(?!{string.Join('|', ExitKeywords.Select(k => k.Keyword))})(?:[^.!?\n]|(?<=\d)\.(?=\d)))*?(?:fa[kc]tor\s*(?<f>\d+(?:[.,]\d+)?)|(?<p>\d+(?:[.,]\d+)?)\s*%)", RegexOptions.IgnoreCase);
        if (!m.Success)
        {
            return null;
        }

        var isFactor = m.Groups["f"].Success;
        // A comma decimal becomes a dot before invariant parsing, e.g. "Faktor 1,5" gives 1.5.
        var value = decimal.Parse((isFactor ? m.Groups["f"] : m.Groups["p"]).Value.Replace(',', '.'), CultureInfo.InvariantCulture);
        return isFactor ? value : value / 100;
    }
}
