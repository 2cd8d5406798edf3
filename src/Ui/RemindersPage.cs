/*
 * Lists the user's reminders with toggle, edit and delete links, and edits two daily settings: a
 * wind-down time and an active-time limit. Each reminder change saves through App.Data, and then
 * Changed reloads the engine, refills the list from the engine's reminders and kicks the app.
 * Shown loads the daily controls from the engine's settings. SaveDaily writes them over freshly
 * loaded settings and then calls Shown, so the boxes show what was stored.
 */
using System.Linq;
using System.Windows.Controls;
using Blink.Core;

namespace Blink.Ui;

/// <summary>REMINDERS: your own lines, and the two things that are not a break.</summary>
public sealed class RemindersPage : PageBase
{
    public override string Title { get { return "Reminders"; } }

    readonly StackPanel _list = new();
    readonly System.Windows.Controls.CheckBox _wind = Kit.Check("Remind me to wind down at");
    readonly System.Windows.Controls.CheckBox _limit = Kit.Check("Tell me when my active time today passes");
    readonly System.Windows.Controls.TextBox _windAt = Ux.Input("", 64);
    readonly System.Windows.Controls.TextBox _limitHours = Ux.Input("", 54);
    readonly TextBlock _note = Kit.T("", 12.5, Kit.Good);

    public RemindersPage()
    {
        var add = Kit.Btn("Add a reminder", () =>
        {
            var d = new ReminderDialog(new Reminder());
            d.ShowDialog();
            // A null Result leaves everything unchanged.
            if (d.Result == null) return;
            App.Data.SaveReminder(d.Result);
            Changed();
        });
        add.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        var save = Kit.Btn("Save", SaveDaily);

        Content = Kit.Stack(14,
            Kit.Titled("My own reminders", Kit.Stack(14, _list, add,
                Kit.T("Any text, on any interval of working time. A reminder appears as a small toast in the corner for a few seconds, never as a break screen, and waits like any other while you should not be interrupted.", 12, Kit.Faint, italic: true))),
            Kit.Titled("Daily", Kit.Stack(12,
                Kit.Line_(8, _wind, _windAt),
                Kit.Line_(8, _limit, _limitHours, "hours"),
                Kit.Line_(14, save, _note),
                Kit.T("Both are a single quiet toast. Nothing is switched off or locked when they appear.", 12, Kit.Faint, italic: true))));
    }

    public override void Shown()
    {
        var s = App.Engine.Cfg;
        _wind.IsChecked = s.WindDownOn;
        _windAt.Text = Fmt.Clock(s.WindDownMin);
        _limit.IsChecked = s.LimitOn;
        // Minutes are shown as hours with invariant formatting, so 90 shows as "1.5" and 120 shows
        // as "2".
        _limitHours.Text = (s.LimitMin / 60.0).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        _note.Text = "";
        Fill();
    }

    void SaveDaily()
    {
        var s = App.Data.LoadSettings();
        s.WindDownOn = _wind.IsChecked == true;
        var at = Fmt.ParseClock(_windAt.Text);
        // A negative parse result keeps the old time. Any other value is capped at 1439, the last
        // minute of a day.
        if (at >= 0) s.WindDownMin = Math.Min(at, 1439);
        s.LimitOn = _limit.IsChecked == true;
        // A comma is accepted as the decimal point. Values outside 0 to 24 hours (0 itself
        // excluded) keep the old limit, and 1.25 hours stores 75 minutes.
        if (double.TryParse(_limitHours.Text.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var hours) && hours > 0 && hours <= 24)
            s.LimitMin = (int)Math.Round(hours * 60);
        App.Engine.SaveSettings(s);
        // Shown reloads the controls and clears the note, so "Saved." is set after it.
        Shown();
        _note.Text = "Saved.";
    }

    void Changed()
    {
        App.Engine.Reload();
        Fill();
        App.Kick();
    }

    void Fill()
    {
        _list.Children.Clear();
        var items = App.Engine.Reminders;
        if (items.Count == 0)
            _list.Children.Add(Kit.T("No reminders yet.", 12.5, Kit.Faint));
        foreach (var r in items)
        {
            var on = new Chip(r.On ? "On" : "Off", r.On) { Margin = new System.Windows.Thickness(0, 0, 12, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center };
            // The toggle saves the reminder with its new state. Changed then rebuilds the whole
            // list, replacing this chip.
            on.Toggled += () => { r.On = on.On; App.Data.SaveReminder(r); Changed(); };
            var acts = Kit.Line_(14, Kit.Link("Edit", () =>
            {
                var d = new ReminderDialog(r);
                d.ShowDialog();
                if (d.Result == null) return;
                App.Data.SaveReminder(d.Result);
                Changed();
            }), Kit.Link("Delete", () => { App.Data.DeleteReminder(r.Id); Changed(); }));
            // The chip is docked left and the links and interval right. The text, added last,
            // fills the middle.
            var row = new System.Windows.Controls.DockPanel();
            row.Margin = new System.Windows.Thickness(0, 0, 0, 10);
            System.Windows.Controls.DockPanel.SetDock(on, System.Windows.Controls.Dock.Left);
            System.Windows.Controls.DockPanel.SetDock(acts, System.Windows.Controls.Dock.Right);
            row.Children.Add(on);
            row.Children.Add(acts);
            var every = Kit.T($"every {r.IntervalMin} min", 12.5, Kit.Dim);
            every.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            every.Margin = new System.Windows.Thickness(12, 0, 12, 0);
            System.Windows.Controls.DockPanel.SetDock(every, System.Windows.Controls.Dock.Right);
            row.Children.Add(every);
            var text = Kit.T(r.Text, 13.5, r.On ? Kit.Fg : Kit.Dim);
            text.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            row.Children.Add(text);
            _list.Children.Add(row);
        }
    }
}
