using System.Globalization;

namespace Blink.Core;

/// <summary>
/// Summaries for the stats page. Everything here works from per-day tallies so that
/// switching between days, weeks and months is just a different way of adding them up,
/// and nothing is recomputed when the unit changes.
/// </summary>
public sealed class Bucket
{
    public string Label = "";         // short label under the bar
    public string Tip = "";           // full description for the tooltip
    public Tally All = new();         // kept / due across every kind
    /// <summary>
    /// Three slots, one per Kind value 0 to 2; ByDay drops any other kind, so these indexes stay in
    /// range.
    /// </summary>
    public Tally[] Kinds = { new(), new(), new() };   // indexed by Kind
    public long ActiveMs;
    public long LongestMs;
}

public static class Stats
{
    public static Dictionary<string, Tally[]> ByDay(Db db, string fromDay)
    {
        var result = new Dictionary<string, Tally[]>();
        foreach (var (day, kind, outcome, n) in db.CountsByDay(fromDay, null))
        {
            // Kinds outside 0 to 2 have no slot in the three-element array and are skipped.
            if (kind < 0 || kind > 2) continue;
            // Only days with rows get an entry; a missing day means nothing was recorded for it.
            if (!result.TryGetValue(day, out var t)) result[day] = t = new[] { new Tally(), new Tally(), new Tally() };
            t[kind].Add(outcome, n);
        }
        return result;
    }

    public static Tally Sum(IEnumerable<Tally> parts)
    {
        var t = new Tally();
        foreach (var p in parts) t.Add(p);
        return t;
    }

    /// <summary>
    /// Consecutive days ending today on which the day was kept at or above the goal.
    /// A day with nothing due neither counts nor breaks the streak, and today being
    /// below the goal does not end it, since the day is not over yet.
    /// </summary>
    public static int Streak(Dictionary<string, Tally[]> byDay, int goalPct, DateTime today)
    {
        int streak = 0;
        // Looks back at most 400 days. A day with no entry or nothing due is skipped, not counted
        // as a miss.
        for (int i = 0; i < 400; i++)
        {
            if (!byDay.TryGetValue(Fmt.Day(today.AddDays(-i)), out var t)) continue;
            var d = Sum(t);
            if (d.Due == 0) continue;
            // With a goal of 80: today 50%, yesterday 90%, the day before absent, then 85%, then
            // 60% gives a streak of 2.
            if (d.Pct >= goalPct) streak++;
            else if (i > 0) break;
        }
        return streak;
    }

    /// <summary>
    /// Split the last <paramref name="count"/> buckets of a unit into one tally each.
    /// Days for months include days not yet reached, which simply contribute nothing.
    /// </summary>
    public static List<Bucket> Buckets(Dictionary<string, Tally[]> byDay, Dictionary<string, DayRow> days,
                                       int unit, int count, DateTime today)
    {
        var list = new List<Bucket>();
        // Truncated so every bucket starts at midnight and d steps over whole days.
        today = today.Date;
        // Counts down so the list runs oldest first, with the current day, week or month last.
        for (int i = count - 1; i >= 0; i--)
        {
            DateTime start, end;
            string label, tip;
            if (unit == 0)
            {
                start = end = today.AddDays(-i);
                // With more than ten days only every other bar is labelled; i = 0 keeps today's
                // label.
                label = i % 2 == 0 || count <= 10 ? start.ToString("d MMM", CultureInfo.InvariantCulture) : " ";
                tip = start.ToString("ddd d MMM", CultureInfo.InvariantCulture);
            }
            else if (unit == 1)
            {
                // Steps back to Monday: (DayOfWeek + 6) % 7 is days since Monday, so Wednesday (3)
                // gives 2 and Sunday (0) gives 6.
                start = today.AddDays(-(((int)today.DayOfWeek + 6) % 7) - 7 * i);
                end = start.AddDays(6);
                label = start.ToString("d MMM", CultureInfo.InvariantCulture);
                tip = "Week of " + start.ToString("d MMM", CultureInfo.InvariantCulture);
            }
            else
            {
                start = new DateTime(today.Year, today.Month, 1).AddMonths(-i);
                // Last day of the month, e.g. 1 Feb 2024 gives 29 Feb.
                end = start.AddMonths(1).AddDays(-1);
                label = start.ToString("MMM", CultureInfo.InvariantCulture);
                tip = start.ToString("MMMM yyyy", CultureInfo.InvariantCulture);
            }

            var b = new Bucket { Label = label };
            for (var d = start; d <= end; d = d.AddDays(1))
            {
                var key = Fmt.Day(d);
                if (byDay.TryGetValue(key, out var t))
                    for (int k = 0; k < 3; k++) { b.Kinds[k].Add(t[k]); b.All.Add(t[k]); }
                // Active time adds up across the days, but the longest stretch is the maximum over
                // them.
                if (days.TryGetValue(key, out var row)) { b.ActiveMs += row.ActiveMs; b.LongestMs = Math.Max(b.LongestMs, row.LongestMs); }
            }
            b.Tip = tip + (b.All.Due == 0 ? ": no breaks due" : $": kept {b.All.Kept} of {b.All.Due} ({b.All.Pct:0}%)");
            list.Add(b);
        }
        return list;
    }
}
