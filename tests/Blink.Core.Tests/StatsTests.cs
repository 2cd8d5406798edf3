/*
 * Checks the statistics layer: breaks are written into a Db held by a disposable Box, folded per
 * day by Stats.ByDay, then grouped into day, week or month buckets, scanned for a goal streak,
 * counted per hour, or summed in a Tally.
 */
namespace Blink.Core.Tests;

public class StatsTests
{
    static readonly DateTime Today = new(2025, 3, 12, 15, 0, 0);   // a Wednesday

    /// <summary>
    /// The kind is a plain int so a test can pass one that Stats drops, as with 7 below.
    /// </summary>
    static void Add(Db db, int month, int day, int hour, int kind, params int[] outcomes)
    {
        foreach (var o in outcomes) db.AddBreak(new DateTime(2025, month, day, hour, 10, 0), kind, o, "Normal");
    }

    /// <summary>
    /// For example, 9 kept and 1 skipped make a 90% day.
    /// </summary>
    static void Day(Db db, DateTime d, int kept, int skipped)
    {
        for (int i = 0; i < kept; i++) db.AddBreak(d.AddMinutes(i), Kind.Eye, Outcome.Taken, "Normal");
        for (int i = 0; i < skipped; i++) db.AddBreak(d.AddMinutes(i), Kind.Short, Outcome.Skipped, "Normal");
    }

    [Theory]
    [InlineData(0, "Tue 11 Mar: no breaks due", "Wed 12 Mar: kept 2 of 3 (67%)", 7_200_000, 1_200_000)]
    [InlineData(1, "Week of 3 Mar: kept 2 of 3 (67%)", "Week of 10 Mar: kept 3 of 5 (60%)", 10_800_000, 1_800_000)]
    [InlineData(2, "February 2025: kept 1 of 1 (100%)", "March 2025: kept 5 of 9 (56%)", 10_800_000, 1_800_000)]
    public void Buckets_add_up_days_weeks_and_months(int unit, string firstTip, string lastTip, long active, long longest)
    {
        using var box = new Box();
        var db = box.Db;
        Add(db, 2, 28, 23, Kind.Eye, Outcome.Taken);
        Add(db, 3, 1, 9, Kind.Eye, Outcome.Skipped);
        Add(db, 3, 3, 9, Kind.Eye, Outcome.WorkedThrough);
        Add(db, 3, 3, 9, Kind.Short, Outcome.Taken);
        Add(db, 3, 9, 23, Kind.Long, Outcome.Natural);           // Sunday, the end of the week of 3 Mar
        Add(db, 3, 10, 0, Kind.Long, Outcome.Taken);
        Add(db, 3, 10, 0, Kind.Eye, Outcome.Emergency);
        Add(db, 3, 12, 10, Kind.Eye, Outcome.Taken, Outcome.Skipped);
        Add(db, 3, 12, 10, Kind.Short, Outcome.Natural, Outcome.Postponed);
        Add(db, 3, 12, 10, 7, Outcome.Taken);                      // no such kind: dropped
        db.SaveDay("2025-03-10", 3_600_000, 1_800_000);
        db.SaveDay("2025-03-12", 7_200_000, 1_200_000);

        var byDay = Stats.ByDay(db, "2025-01-01");
        // Asks for the last two buckets, ending at Today. Tuesday still gets a bucket with nothing
        // due, and weeks start on Monday.
        var b = Stats.Buckets(byDay, db.Days("2025-01-01"), unit, 2, Today);

        Assert.Equal([firstTip, lastTip], b.Select(x => x.Tip));
        // b[1] holds Today. For the week of 10 Mar, 3 kept (taken, taken, natural) of 5 due
        // (adding emergency and skipped) gives 60%, with kind 7 and the postponed break left out.
        // Active time is 3,600,000 + 7,200,000, and the longest is the larger of the two saved
        // days.
        Assert.Equal((active, longest), (b[1].ActiveMs, b[1].LongestMs));
        Assert.Equal((1, 1), (b[1].All.Postponed, b[1].Kinds[Kind.Short].Postponed));
    }

    // The example in Streak's comment: goal 80, today 50%, yesterday 90%, the day before absent, then 85%, then 60%.
    // Then today at goal, and the gap holding only a postponed break (nothing due).
    [Theory]
    [InlineData(1, 1, false, 2)]
    [InlineData(4, 0, true, 3)]
    public void Streak_counts_days_at_goal_and_today_only_when_met(int keptToday, int skippedToday, bool postponedGap, int streak)
    {
        using var box = new Box();
        Day(box.Db, Today, keptToday, skippedToday);
        if (postponedGap) box.Db.AddBreak(Today.AddDays(-2), Kind.Eye, Outcome.Postponed, "Normal");
        Day(box.Db, Today.AddDays(-1), 9, 1);
        Day(box.Db, Today.AddDays(-3), 17, 3);
        Day(box.Db, Today.AddDays(-4), 3, 2);
        // The chain breaks at 60%, so this full day never counts.
        Day(box.Db, Today.AddDays(-5), 5, 0);
        Assert.Equal(streak, Stats.Streak(Stats.ByDay(box.Db, "2025-01-01"), 80, Today));
    }

    [Fact]
    public void By_hour_counts_missed_breaks_and_leaves_out_postponed()
    {
        using var box = new Box();
        Add(box.Db, 3, 12, 9, Kind.Eye, Outcome.Taken, Outcome.Skipped, Outcome.Postponed, Outcome.Emergency);
        Add(box.Db, 3, 12, 14, Kind.Short, Outcome.WorkedThrough, Outcome.Natural);
        Add(box.Db, 3, 1, 9, Kind.Eye, Outcome.Skipped);                  // before the first day asked for
        var (total, missed) = box.Db.ByHour("2025-03-02");
        // Hour 9 counts 3 breaks, leaving out the postponed one, and 2 of them (skipped and
        // emergency) are missed. Hour 14 misses only the worked-through break.
        Assert.Equal((3, 2, 2, 1), (total[9], missed[9], total[14], missed[14]));
        Assert.Equal((5, 3), (total.Sum(), missed.Sum()));
    }

    [Fact]
    public void Tally_keeps_taken_and_natural_and_counts_postponed_apart()
    {
        var t = new Tally();
        Assert.Equal(0, t.Pct);
        // Each weight is a power of two, so every total shows which outcomes fed it. Skipped
        // gathers 4 + 16 + 32, and Due is Kept plus Skipped, without Postponed.
        t.Add(Outcome.Taken, 1);
        t.Add(Outcome.Natural, 2);
        t.Add(Outcome.Skipped, 4);
        t.Add(Outcome.Postponed, 8);
        t.Add(Outcome.Emergency, 16);
        t.Add(Outcome.WorkedThrough, 32);
        Assert.Equal((1, 2, 3, 52, 8, 55), (t.Taken, t.Natural, t.Kept, t.Skipped, t.Postponed, t.Due));
        // Pct is 100 × Kept / Due, here 300/55. An empty tally gives 0.
        Assert.Equal(300.0 / 55, t.Pct, 9);
        var sum = Stats.Sum([t, t]);
        Assert.Equal((2, 4, 104, 16), (sum.Taken, sum.Natural, sum.Skipped, sum.Postponed));
    }
}
