/*
 * Shows how breaks went over the last 21 days, 12 weeks or 12 months, plus skips by hour over 30
 * days. Update recomputes only when the live data version changes or d.Now has moved 30000 past
 * the last run. A unit change, a goal save or Shown sets _version to -1 to ask for a recompute.
 * The first delegate passed to Load queries the data, and the second fills the tiles, bars, table
 * and hour chart from its result. Unit, goal and today are copied into locals before Load, so the
 * query uses the values from the time of the request.
 */
using System.Linq;
using System.Windows.Controls;
using Blink.Core;

namespace Blink.Ui;

/// <summary>HISTORY: how your breaks have gone.</summary>
public sealed class HistoryPage : PageBase
{
    public override string Title { get { return "History"; } }

    int _unit;              // 0 day, 1 week, 2 month
    /// <summary>
    /// d.Now at the last recompute. Setting it to 0 also lets the time test pass.
    /// </summary>
    long _at;
    readonly Stat _kept = new Stat("Breaks kept", 24);
    readonly Stat _streak = new Stat("Streak", 24);
    readonly Stat _active = new Stat("Active time", 24);
    readonly Stat _worst = new Stat("Most skipped at", 24);
    readonly Bars _bars = new Bars();
    readonly Bars _hours = new Bars { BarHeight = 100 };
    readonly Table _kinds = new Table([("In this view", 2, false), ("Due", 1, true), ("Taken", 1, true), ("Natural pauses", 1.3, true), ("Skipped", 1, true), ("Postponed", 1, true), ("Kept", 1, true)]);
    readonly TextBlock _hoursNote = Kit.T("", 12.5, Kit.Dim, italic: true);
    readonly TextBlock _view = Kit.T("", 12.5, Kit.Dim);
    readonly System.Windows.Controls.TextBox _goal = Ux.Input("", 54);

    public HistoryPage()
    {
        // A unit change resets _at and _version so the next Update redraws with the new bucket
        // size.
        var units = Kit.Pills([("By day", 0), ("By week", 1), ("By month", 2)], _unit, v => { _unit = v; _at = 0; _version = -1; });
        var goal = Kit.Line_(8, [
            "A day counts towards the streak when at least", _goal, "% of its breaks were kept",
            Kit.Btn("Save", () =>
            {
                var s = App.Data.LoadSettings();
                // The entry is read against the stored goal and the bounds 1 to 100.
                s.GoalPct = Ux.Int(_goal, s.GoalPct, 1, 100);
                App.Engine.SaveSettings(s);
                // The box is rewritten with the stored value, so it shows what was actually kept.
                _goal.Text = s.GoalPct.ToString();
                _version = -1;
            })
        ]);

        var head = new System.Windows.Controls.DockPanel();
        System.Windows.Controls.DockPanel.SetDock(_view, System.Windows.Controls.Dock.Right);
        _view.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        head.Children.Add(_view);
        head.Children.Add(units);

        Content = Kit.Stack(14,
            Kit.Tiles(_kept, _streak, _active, _worst),
            Kit.Titled("Share of breaks kept", Kit.Stack(16, head, _bars, goal)),
            Kit.Card(_kinds),
            Kit.Titled("When breaks get skipped, last 30 days", Kit.Stack(12, _hours, _hoursNote)),
            Kit.T("A break is kept when you took it, or were away from the keyboard and mouse for as long anyway (a natural pause). Skipped includes breaks closed with Esc or typed straight through. Postponing is counted separately: a postponed break still comes back.", 12, Kit.Faint, italic: true));
    }

    public override void Shown()
    {
        _goal.Text = App.Engine.Cfg.GoalPct.ToString();
        _version = -1;
    }

    long _version = -1;

    public override void Update(LiveData d)
    {
        if (d.Version == _version && d.Now - _at < 30000) return;
        _version = d.Version; _at = d.Now;

        var unit = _unit;
        var goal = App.Engine.Cfg.GoalPct;
        var today = App.Engine.Now;
        Load(() =>
        {
            // 400 days of daily stats cover 12 monthly buckets and the streak count.
            var recent = Stats.ByDay(App.Data, Fmt.Day(today.AddDays(-400)));
            var days = App.Data.Days(Fmt.Day(today.AddDays(-400)));
            // By-day views use 21 buckets, weeks and months use 12. ByHour covers only the last 30
            // days.
            return (ByDay: recent, Buckets: Stats.Buckets(recent, days, unit, unit == 0 ? 21 : 12, today), ByHour: App.Data.ByHour(Fmt.Day(today.AddDays(-30))));
        }, r =>
        {
            var all = Stats.Sum(r.Buckets.Select(b => b.All));
            // With nothing due, a dash is shown instead of a percentage. The tile turns Good only
            // when the goal is met.
            _kept.Set(all.Due == 0 ? "–" : $"{all.Pct:0}%", all.Due == 0 ? "nothing due in this view" : $"{all.Kept} of {all.Due} in this view",
                all.Due > 0 && all.Pct >= goal ? Kit.Good : null);

            var streak = Stats.Streak(r.ByDay, goal, today);
            _streak.Set(streak == 1 ? "1 day" : $"{streak} days", $"keeping {goal}% or more", streak > 0 ? Kit.Good : null);

            var active = r.Buckets.Sum(b => b.ActiveMs);
            var worked = r.Buckets.Count(b => b.ActiveMs > 0);
            // The average divides only by buckets with active time. For example, 10 hours over 5
            // worked days out of 21 gives about 2 hours a day.
            _active.Set(Fmt.Span(active), worked <= 0 ? "in this view" : $"about {Fmt.Span(active / worked)} a {(unit == 0 ? "day" : unit == 1 ? "week" : "month")} worked");

            // Buckets with nothing due are drawn at 0. Any bucket with breaks due is drawn at 1 or
            // more, so a 0% bucket still shows.
            _bars.Set([.. r.Buckets.Select(b => (b.Label, b.All.Due == 0 ? 0.0 : Math.Max(1, b.All.Pct), b.Tip))], goal, v => v >= goal ? Kit.Good : Kit.Accent);

            _view.Text = unit == 0 ? "last 21 days" : unit == 1 ? "last 12 weeks" : "last 12 months";
            _kinds.SetRows([.. Enumerable.Range(0, 3).Select(k =>
            {
                var t = Stats.Sum(r.Buckets.Select(b => b.Kinds[k]));
                return new[] { Kind.Names[k], t.Due.ToString(), t.Taken.ToString(), t.Natural.ToString(), t.Skipped.ToString(), t.Postponed.ToString(), t.Due == 0 ? "–" : $"{t.Pct:0}%" };
            })], emptyText: "Nothing to show yet.");

            var (due, skipped) = r.ByHour;
            // Only every third hour gets a label (00, 03, 06 and so on). The others get a blank.
            _hours.Set([.. Enumerable.Range(0, 24).Select(h => (h % 3 == 0 ? h.ToString("00") : " ", skipped[h], $"{h:00}:00 to {(h + 1) % 24:00}:00: skipped {skipped[h]} of {due[h]}"))], 0, _ => Kit.Watch);
            // Takes up to three hours with skips, most skips first and the earlier hour first on
            // ties, then reorders them by hour. Skips of 09:5, 14:5, 16:2 and 20:1 give 09, 14 and
            // 16.
            var worst = Enumerable.Range(0, 24).Where(h => skipped[h] > 0).OrderByDescending(h => skipped[h]).ThenBy(h => h).Take(3).OrderBy(h => h).ToList();
            // The tile sorts by count again. The sort is stable, so in the example 09:00 wins the
            // tie with 14:00.
            _worst.Set(worst.Count == 0 ? "–" : $"{worst.OrderByDescending(h => skipped[h]).First():00}:00",
                worst.Count == 0 ? "nothing skipped in 30 days" : "the hour with most skips", worst.Count > 0 ? Kit.Watch : null);
            _hoursNote.Text = worst.Count == 0
                ? "No break has been skipped in the last 30 days."
                : "Over the last 30 days you skipped most in the hours starting " + string.Join(", ", worst.Select(h => $"{h:00}:00")) + ".";
        });
    }
}
