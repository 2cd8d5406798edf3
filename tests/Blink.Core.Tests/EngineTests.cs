using System.Diagnostics;

namespace Blink.Core.Tests;

public class EngineTests
{
    [Fact]
    public void Manual_break_that_runs_out_is_logged_as_taken()
    {
        using var box = new Box();
        box.Edit(p => p.Breaks[Kind.Short].LengthSec = 1);
        Assert.Equal(0, box.E.Today[Kind.Short].Taken);
        Assert.Null(box.E.BreakNow(Kind.Short));
        Assert.Equal((Engine.Break, true), (box.E.Phase, box.E.Manual));
        var clock = Stopwatch.StartNew();
        while (box.E.Phase != Engine.Counting && clock.ElapsedMilliseconds < 3000) { Thread.Sleep(50); box.E.Tick(); }
        Assert.Equal(Engine.Counting, box.E.Phase);
        var row = Assert.Single(box.Logged);
        Assert.Equal((Kind.Short, Outcome.Taken, "Normal"), (row.Kind, row.Outcome, row.Profile));
        Assert.Equal(1, box.E.Today[Kind.Short].Taken);
        Assert.Equal(1, box.E.ShortsSinceLong);
    }

    // While counting, SkipNext skips the eye rest that is next; with a due break on screen, Skip ends it.
    [Theory]
    [InlineData(false, Strictness.Gentle, Engine.Done, Engine.Done)]
    [InlineData(false, Strictness.Firm, Engine.NeedsConfirm, Engine.Done)]
    [InlineData(false, Strictness.Strict, Engine.Refused, Engine.Refused)]
    [InlineData(true, Strictness.Gentle, Engine.Done, Engine.Done)]
    [InlineData(true, Strictness.Firm, Engine.NeedsConfirm, Engine.Done)]
    [InlineData(true, Strictness.Strict, Engine.Refused, Engine.Refused)]
    public void Skipping_follows_strictness(bool onScreen, int strictness, int unconfirmed, int confirmed)
    {
        using var box = new Box();
        box.Strictness(strictness);
        if (onScreen)
        {
            box.DueRest();
            Assert.Equal((Engine.HeadsUp, false, Kind.Short), (box.E.Phase, box.E.Manual, box.E.Kind));
        }
        Func<bool, int> skip = onScreen ? box.E.Skip : box.E.SkipNext;
        Assert.Equal(unconfirmed, skip(false));
        if (unconfirmed != Engine.Done) Assert.Equal(confirmed, skip(true));
        int n = confirmed == Engine.Done ? 1 : 0;
        Assert.Equal(n, box.Count(Outcome.Skipped));
        Assert.Equal(n, box.E.Today[onScreen ? Kind.Short : Kind.Eye].Skipped);
        Assert.Equal(onScreen && n == 0 ? Engine.HeadsUp : Engine.Counting, box.E.Phase);
    }

    [Theory]
    [InlineData(Strictness.Gentle, 3)]
    [InlineData(Strictness.Firm, 2)]
    [InlineData(Strictness.Strict, 0)]
    public void Postponing_a_due_break_follows_strictness(int strictness, int allowed)
    {
        using var box = new Box();
        box.Strictness(strictness);
        Assert.False(box.E.Postpone());                          // nothing on screen
        for (int i = 0; i < 3; i++)
        {
            box.DueRest();
            Assert.Equal(i < allowed, box.E.Postpone());
        }
        Assert.Equal(allowed, box.Count(Outcome.Postponed));
        var t = box.E.Today[Kind.Short];
        Assert.Equal((allowed, 0), (t.Postponed, t.Due));
        box.E.Save();                                            // the count used up lasts over a restart
        using var again = new Engine(box.Db);
        again.Restore();
        Assert.Equal(box.E.PostponesLeft(Kind.Short), again.PostponesLeft(Kind.Short));
    }

    [Fact]
    public void Manual_break_can_be_postponed_or_ended_under_any_strictness()
    {
        using var box = new Box();
        box.Strictness(Strictness.Strict);
        Assert.Null(box.E.BreakNow(Kind.Long));
        Assert.Equal(Strictness.Gentle, box.E.StrictnessNow);
        Assert.NotNull(box.E.BreakNow());
        Assert.True(box.E.Postpone());
        Assert.Equal((Engine.Counting, false), (box.E.Phase, box.E.Manual));
        box.E.BreakNow(Kind.Long);
        Assert.Equal(Engine.Done, box.E.Skip(false));
        Assert.Equal(Engine.Counting, box.E.Phase);
        Assert.Empty(box.Logged);
    }

    [Theory]
    [InlineData(30)]
    [InlineData(0)]
    public void Pause_ends_a_manual_break_lasts_over_a_restart_and_resumes(int minutes)
    {
        using var box = new Box();
        box.E.BreakNow(Kind.Eye);
        Assert.True(box.E.Pause(minutes));
        Assert.Equal((Engine.Counting, true, "paused", minutes == 0), (box.E.Phase, box.E.Paused, box.E.State, box.E.PausedUntilTomorrow));
        Assert.Empty(box.Logged);

        box.E.Save();
        using var again = new Engine(box.Db);
        again.Restore();
        Assert.Equal((true, minutes == 0), (again.Paused, again.PausedUntilTomorrow));
        Assert.InRange(again.PauseLeftMs, minutes * 60_000 - 5000, minutes * 60_000);
        again.Resume();
        Assert.Equal((false, "counting"), (again.Paused, again.State));

        again.Pause(minutes);
        Assert.Null(again.BreakNow());
        Assert.Equal((false, Engine.Break), (again.Paused, again.Phase));
    }

    [Theory]
    [InlineData(Strictness.Gentle, true)]
    [InlineData(Strictness.Firm, false)]
    public void Pause_on_a_due_break_only_when_gentle(int strictness, bool ok)
    {
        using var box = new Box();
        box.Strictness(strictness);
        box.DueRest();
        Assert.True(box.E.StartNow());
        Assert.Equal(ok, box.E.Pause(30));
        Assert.Equal((ok, ok ? Engine.Counting : Engine.Break), (box.E.Paused, box.E.Phase));
        Assert.Equal(ok ? 1 : 0, box.Count(Outcome.Skipped));
    }

    [Fact]
    public void Switching_profile_persists_and_ends_only_an_unasked_break()
    {
        using var box = new Box();
        long deadline = box.E.Profiles.Single(p => p.Name == "Deadline").Id;
        long relaxed = box.E.Profiles.Single(p => p.Name == "Relaxed").Id;
        box.DueRest();
        Assert.True(box.E.SetProfile(deadline));
        Assert.Equal(("Deadline", Engine.Counting), (box.E.Profile.Name, box.E.Phase));
        using (var again = new Engine(box.Db)) Assert.Equal("Deadline", again.Profile.Name);

        box.E.BreakNow();
        Assert.True(box.E.SetProfile(relaxed));
        Assert.Equal(("Relaxed", Engine.Break), (box.E.Profile.Name, box.E.Phase));
        Assert.False(box.E.SetProfile(9999));
        Assert.Equal(relaxed, box.Db.LoadSettings().ProfileId);
    }

    [Fact]
    public void Without_a_licence_everything_stops()
    {
        using var box = new Box();
        box.E.Pause(30);
        box.E.ReleaseAll("test");
        Assert.False(box.E.Paused);
        box.E.BreakNow();
        box.E.Allowed = () => false;
        Assert.Equal("locked", box.E.State);
        box.E.ReleaseAll("licence ended");
        Assert.Equal((Engine.Counting, false), (box.E.Phase, box.E.Manual));
        Assert.NotNull(box.E.BreakNow());
        Assert.False(box.E.Pause(30));
        Assert.Equal(Engine.Refused, box.E.SkipNext(true));
        box.DueRest();
        Assert.Equal(Engine.Counting, box.E.Phase);
        Assert.Empty(box.Logged);
    }

    [Fact]
    public void Outside_working_hours_nothing_counts()
    {
        using var box = new Box();
        var s = box.Db.LoadSettings();
        (s.HoursOn, s.FromMin, s.ToMin) = (true, 0, 24 * 60);
        s.Days = 127 & ~(1 << (((int)DateTime.Now.DayOfWeek + 6) % 7));    // every day but today
        box.E.SaveSettings(s);
        Thread.Sleep(20); box.E.Tick();
        Assert.Equal(("off-hours", 0.0), (box.E.State, box.E.ActiveTodayMs));
        s.Days = 127;
        box.E.SaveSettings(s);
        Thread.Sleep(20); box.E.Tick();
        Assert.Equal("counting", box.E.State);
        Assert.True(box.E.ActiveTodayMs > 0);
    }

    // Waits 16 s of real time: only a gap of more than 15 s between two ticks is taken as the machine having slept.
    [Fact]
    public void A_sleep_after_a_fifth_of_the_eye_interval_is_a_natural_eye_rest()
    {
        using var box = new Box();
        box.Edit(p => (p.Breaks[Kind.Eye].IntervalMin, p.Breaks[Kind.Eye].LengthSec) = (1, 10));
        box.Restart("EyeWork", 15_000);                          // a quarter of the eye interval worked
        box.E.Tick();
        Thread.Sleep(16_000);
        box.E.Tick();
        var row = Assert.Single(box.Logged);
        Assert.Equal((Kind.Eye, Outcome.Natural), (row.Kind, row.Outcome));
        Assert.Equal(60_000, box.E.EyeLeftMs);
    }

    [Fact]
    public void Daily_limit_wind_down_and_weekly_summary_each_toast_once()
    {
        using var box = new Box();
        // The weekly summary is first looked at a minute after the machine started; the wind-down names the minute.
        Thread.Sleep((int)Math.Max(0, 61_000 - Environment.TickCount64));
        if (DateTime.Now.Second > 57) Thread.Sleep(3000);
        var now = DateTime.Now;
        var s = box.Db.LoadSettings();
        (s.LimitOn, s.LimitMin, s.WindDownOn, s.WindDownMin) = (true, 60, true, now.Hour * 60 + now.Minute);
        box.Db.SaveSettings(s);
        box.Db.SaveDay(Fmt.Day(now), 2 * 3_600_000, 0);        // read back at start
        var monday = now.Date.AddDays(-(((int)now.DayOfWeek + 6) % 7) - 7);
        box.Db.SaveDay(Fmt.Day(monday), 90 * 60_000, 0);
        box.Db.AddBreak(monday.AddHours(10), Kind.Eye, Outcome.Taken, "Normal");
        box.Db.AddBreak(monday.AddDays(6).AddHours(23), Kind.Short, Outcome.Skipped, "Normal");
        box.Db.AddBreak(now, Kind.Short, Outcome.Skipped, "Normal");   // this week's: not in the summary
        box.Db.SetState("summaryWeek", "2000-W01");
        using var e = new Engine(box.Db);
        var toasts = new List<(string, string)>();
        e.Notify += (title, text) => toasts.Add((title, text));
        e.Restore();
        e.Tick(); e.Tick();
        Assert.Equal([("Daily limit reached", "You have been active for 2 h 00 min today, the limit you set."),
                      ("Time to wind down", $"It is {now:HH:mm}, the time you set for finishing up."),
                      ("Your week with Blink", "Last week you kept 50% of your breaks (1 of 2) across 1 h 30 min of active time. 1 skipped.")],
                     toasts);
    }

    [Fact]
    public void Breaks_show_only_switched_on_suggestions_and_eye_rests_only_eye_ones()
    {
        using var box = new Box();
        foreach (var t in box.Db.Suggestions()) box.Db.DeleteSuggestion(t.Id);
        Suggestion eye = new() { Text = "Look far away" }, off = new() { Text = "Blink slowly", On = false },
                   gone = new() { Text = "Palm your eyes" }, stretch = new() { Group = 1, Text = "Stretch" };
        foreach (var t in new[] { eye, off, gone, stretch }) box.Db.SaveSuggestion(t);
        box.Db.DeleteSuggestion(gone.Id);
        for (int i = 0; i < 12; i++)
        {
            bool rest = i % 3 == 2;                              // two eye rests in a row, then a short break
            box.E.BreakNow(rest ? Kind.Short : Kind.Eye);
            Assert.Contains(box.E.Tip!.Id, rest ? [eye.Id, stretch.Id] : new[] { eye.Id });
            box.E.Skip(false);
        }
    }
}
