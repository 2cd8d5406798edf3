/*
 * Shows what the break timer is doing now and today's break figures, with buttons to take, pause
 * or skip a break and pills to switch profile. Update is given LiveData on every call. It
 * refreshes the text, tiles and per-kind table from App.Engine each time. It rebuilds the profile
 * pills only when the profile list or the chosen profile changes. It reloads the break log from
 * App.Data only when d.Version differs from the last one loaded. Shown resets that version so the
 * log always reloads when the page opens.
 */
using Blink.Core;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace Blink.Ui;

public sealed class TodayPage : PageBase
{
    private readonly TextBlock _now = Kit.T("", 24, bold: true);
    private readonly TextBlock _detail = Kit.T("", 13, Kit.Dim, wrap: true);
    private readonly System.Windows.Controls.Button _break;
    private readonly StackPanel _profiles = new() { Orientation = Orientation.Horizontal };
    private readonly System.Windows.Controls.Border _pause, _skip;
    private readonly Stat _taken = new("Breaks taken", 24);
    private readonly Stat _postponed = new("Postponed", 24);
    private readonly Stat _skipped = new("Skipped", 24);
    private readonly Stat _stretch = new("Longest stretch of work", 24);
    private readonly Stat _active = new("Active time", 24);
    private readonly Table _kinds = new(("Today", 2, false), ("Taken", 1, true), ("Natural pauses", 1.3, true), ("Postponed", 1, true), ("Skipped", 1, true), ("Kept", 1, true));
    private readonly Table _log = new(("Time", 1, false), ("Break", 2, false), ("What happened", 2, false));
    /// <summary>
    /// -1 marks the log as not loaded, so the first Update always fills it.
    /// </summary>
    private long _version = -1;
    private string _profileKey = "";

    public override string Title => "Today";

    public TodayPage()
    {
        _break = Kit.Btn("Take a break now", () => App.BreakNow(-1));
        _break.Margin = new System.Windows.Thickness(0, 0, 10, 0);
        // One button both pauses and resumes; its label is switched in Update to match.
        _pause = Ux.Ghost("Pause for 30 minutes", () => { if (App.Engine.Paused) App.Resume(); else App.Pause(30); });
        _skip = Ux.Ghost("Skip the next break", App.SkipNext);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new System.Windows.Thickness(0, 18, 0, 0) };
        buttons.Children.Add(_break); buttons.Children.Add(_pause); buttons.Children.Add(_skip);
        var profiles = Kit.Line_(12, Kit.T("Profile", 12.5, Kit.Dim), _profiles);
        profiles.Margin = new System.Windows.Thickness(0, 18, 0, 0);

        Content = Kit.Stack(14,
            Kit.Card(Kit.Stack(6, _now, _detail, buttons, profiles), 20),
            Kit.Tiles(_taken, _postponed, _skipped, _stretch, _active),
            Kit.Card(_kinds),
            Kit.Card(_log),
            Kit.T("Working time is counted only while the keyboard or mouse is in use. Blink asks " +
                  "Windows how long ago the last input was; it never sees what you type or which program " +
                  "you are in.", 12, Kit.Faint, wrap: true));
    }

    public override void Shown() => _version = -1;

    public override void Update(LiveData d)
    {
        var e = App.Engine;
        _now.Text = App.Describe();
        _detail.Text = Detail(e);
        ((System.Windows.Controls.TextBlock)_pause.Child).Text = e.Paused ? "Resume now" : "Pause for 30 minutes";
        // While a break is on screen a new break cannot be started.
        _break.IsEnabled = e.Phase != Engine.Break;
        _break.Opacity = _break.IsEnabled ? 1 : 0.5;
        // Skipping is turned off while paused, since no break will fall due then.
        _skip.IsEnabled = !e.Paused;

        // Joins each profile's id and name, then the current id; profiles a/Work and b/Home with b
        // chosen give "aWork|bHome>b". A rename, an added or removed profile, or a new choice
        // changes the key and rebuilds the pills.
        string key = string.Join("|", e.Profiles.Select(p => p.Id + p.Name)) + ">" + e.Profile.Id;
        if (key != _profileKey)
        {
            _profileKey = key;
            _profiles.Children.Clear();
            _profiles.Children.Add(Kit.Pills(e.Profiles.Select((p, i) => (p.Name, i)).ToArray(),
                e.Profiles.FindIndex(p => p.Id == e.Profile.Id), i => App.SetProfile(App.Engine.Profiles[i].Id)));
        }

        var today = e.Today;
        var sum = Stats.Sum(today);
        // The subtitle shows natural pauses if there were any, otherwise the share of breaks due,
        // otherwise that none are due yet. The figure turns green once the share reaches the goal.
        _taken.Set(sum.Kept.ToString(), sum.Natural > 0 ? $"{sum.Natural} of them natural pauses"
            : sum.Due > 0 ? $"{sum.Pct:0}% of those due" : "none due yet",
            sum.Due > 0 && sum.Pct >= e.Cfg.GoalPct ? Kit.Good : null);
        _postponed.Set(sum.Postponed.ToString(), "today");
        _skipped.Set(sum.Skipped.ToString(), "today", sum.Skipped > 0 ? Kit.Watch : null);
        // The current stretch is mentioned only once it reaches 60000 ms, one minute.
        _stretch.Set(Fmt.Span(e.LongestMs), e.StretchMs >= 60000 ? $"current: {Fmt.Span(e.StretchMs)}" : "without a break");
        // The limit is in minutes and is turned into ms; 480 minutes is 28,800,000 ms. The tile
        // uses the warning colour once active time reaches it.
        _active.Set(Fmt.Span(e.ActiveTodayMs), e.Cfg.LimitOn ? "limit " + Fmt.Span(e.Cfg.LimitMin * 60000.0) : "at the keyboard or mouse",
            e.Cfg.LimitOn && e.ActiveTodayMs >= e.Cfg.LimitMin * 60000.0 ? Kit.Watch : null);
        // One row for each of the three break kinds; a kind with nothing due shows a dash instead
        // of a percentage.
        _kinds.SetRows(Enumerable.Range(0, 3).Select(k => new[]
        {
            Kind.Names[k] + (e.Profile.Breaks[k].On ? "" : "  (off)"),
            today[k].Taken.ToString(), today[k].Natural.ToString(), today[k].Postponed.ToString(), today[k].Skipped.ToString(),
            today[k].Due == 0 ? "–" : $"{today[k].Pct:0}%"
        }).ToList(), null, "Nothing to show yet.");

        // Everything above is refreshed on every call; the log below is reloaded only for a new
        // data version.
        if (d.Version == _version) return;
        _version = d.Version;
        string day = Fmt.Day(e.Now);
        Load(() => App.Data.BreaksOn(day), rows => _log.SetRows(
            rows.Take(14).Select(r => new[] { Fmt.Local(r.Ts).ToString("HH:mm"), Kind.Names[r.Kind], Outcome.Names[r.Outcome] }).ToList(),
            (row, c) => c == 2 ? (Outcome.Kept(rows[row].Outcome) ? Kit.Good : Outcome.Missed(rows[row].Outcome) ? Kit.Watch : Kit.Dim) : null,
            "No breaks have fallen due yet today."));
    }

    /// <summary>
    /// Checks in order of priority: paused, outside working hours (unless a break is already on
    /// screen), a break on screen, and otherwise the countdowns.
    /// </summary>
    private static string Detail(Engine e)
    {
        if (e.Paused) return "Timers and reminders are paused. Nothing is counted until you resume.";
        if (e.OffHours && e.Phase != Engine.Break)
            return $"Blink runs {Fmt.Clock(e.Cfg.FromMin)} to {Fmt.Clock(e.Cfg.ToMin)} on the days you chose. Nothing is counted now.";
        if (e.Phase == Engine.Break)
            return e.BreakBusy ? "The countdown is waiting for you to stop typing and moving the mouse." : "Away from the screen until the countdown ends.";
        var parts = new List<string>();
        // An infinite time left means no eye rest is coming, so none is listed.
        if (!double.IsInfinity(e.EyeLeftMs)) parts.Add("Eye rest in " + Fmt.Until(e.EyeLeftMs));
        // A negative rest kind means no rest break is counting down.
        int rest = e.RestKind;
        if (rest >= 0) parts.Add($"{Kind.Lower[rest]} in {Fmt.Until(e.RestLeftMs)}");
        if (rest == Kind.Short && e.Profile.Breaks[Kind.Long].On)
        {
            // Max keeps a LongAfter of 0 from counting as 0; with LongAfter 4 and one short break
            // since the last long one, it shows 3.
            int left = System.Math.Max(1, e.Profile.LongAfter) - e.ShortsSinceLong;
            parts.Add($"long break after {left} short {(left == 1 ? "break" : "breaks")}");
        }
        string text = parts.Count == 0 ? "Switch a break on under Breaks." : string.Join("  ·  ", parts) + ", counted in working time.";
        // A held reminder is put before the countdowns so it is read first.
        if (e.Held != "") text = $"A reminder is due and is being held: {e.Held}. It will appear shortly after.  " + text;
        return text;
    }
}
