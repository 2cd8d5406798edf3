/*
 * Binds the settings controls to the stored settings record. Shown copies App.Engine.Cfg into the
 * controls while the _filling guard is up. Any user edit runs Apply, which reloads the settings
 * from App.Data, overwrites this page's fields from the controls, saves through
 * App.Engine.SaveSettings, calls App.Kick and then writes the stored values back into the text
 * boxes. Update refreshes the hotkey status labels and lists the conditions that App.Engine.Last
 * reports. Launch at sign-in is not part of the settings record: it is read from and written to
 * the per-user Run registry key directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Blink.Core;

namespace Blink.Ui;

/// <summary>What stops a break, the working days, the look and the start-up options.</summary>
public sealed class SettingsPage : PageBase
{
    public override string Title => "Settings";

    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// The order matters: chip i stands for bit i of Days, so Mon is bit 0 and Sun is bit 6. For
    /// example, Monday to Friday is 1+2+4+8+16 = 31.
    /// </summary>
    private static readonly string[] DayNames = { "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun" };

    /// <summary>
    /// The constructor wires every one of these checkboxes except _autostart to Apply. _autostart
    /// writes to the registry instead.
    /// </summary>
    private readonly CheckBox _full = Kit.Check("A full-screen app is in front (a film, a game, a slideshow)"),
                              _present = Kit.Check("Windows is in presentation mode"),
                              _dnd = Kit.Check("Focus assist (do not disturb) is on"),
                              _mic = Kit.Check("The microphone is in use (a call)"),
                              _cam = Kit.Check("The camera is in use (a video call)"),
                              _natural = Kit.Check("A pause as long as a break counts as that break"),
                              _hours = Kit.Check("Only run during my working hours"),
                              _sounds = Kit.Check("A soft sound at the start and end of a break"),
                              _soundsEye = Kit.Check("For eye rests too"),
                              _hotBreak = Kit.Check("Take a break now"),
                              _hotPause = Kit.Check("Pause for 30 minutes, or resume"),
                              _autostart = Kit.Check("Start Blink when I sign in to Windows"),
                              _weekly = Kit.Check("A weekly summary toast, the first time Blink runs each week");
    /// <summary>
    /// All six boxes apply their value when they lose focus or when Enter is pressed.
    /// </summary>
    private readonly TextBox _grace = Ux.Input("", 54), _away = Ux.Input("", 54), _from = Ux.Input("", 64),
                             _to = Ux.Input("", 64), _keyBreak = Ux.Input("", 40), _keyPause = Ux.Input("", 40);
    private readonly Chip[] _days = DayNames.Select(d => new Chip(d)).ToArray();
    private readonly TextBlock _hotBreakState = Kit.T("", 12, Kit.Dim),
                               _hotPauseState = Kit.T("", 12, Kit.Dim),
                               _now = Kit.T("", 12, Kit.Faint, false, true);
    /// <summary>
    /// Raised while code writes values into the controls, so that any change event raised by that
    /// writing does not start Apply and save a mix of old and new values.
    /// </summary>
    private bool _filling;
    /// <summary>
    /// Refilled on every Shown, so the selected theme pill matches the stored theme.
    /// </summary>
    private readonly StackPanel _themes = new();

    public SettingsPage()
    {
        foreach (var b in new[] { _full, _present, _dnd, _mic, _cam, _natural, _hours, _sounds, _soundsEye, _hotBreak, _hotPause, _weekly })
            b.Click += (_, _) => Apply();
        foreach (var d in _days) d.Toggled += Apply;
        foreach (var t in new[] { _grace, _away, _from, _to, _keyBreak, _keyPause })
        {
            t.LostFocus += (_, _) => Apply();
            t.KeyDown += (_, e) => { if (e.Key == Key.Enter) Apply(); };
        }
        // Each key box takes a single character, shown in upper case. Letter then accepts only A
        // to Z or 0 to 9.
        _keyBreak.MaxLength = _keyPause.MaxLength = 1;
        _keyBreak.CharacterCasing = _keyPause.CharacterCasing = CharacterCasing.Upper;
        _autostart.Click += (_, _) => SetAutostart(_autostart.IsChecked == true);

        var days = new WrapPanel();
        foreach (var d in _days) days.Children.Add(d);

        Content = Kit.Stack(14,
            Kit.Titled("Do not interrupt me while",
                Kit.Stack(10,
                    _full, _present, _dnd, _mic, _cam,
                    Kit.Line_(8, "Show the held reminder", _grace, "seconds after it ends."),
                    _now,
                    Kit.T("A reminder that falls due during any of these is held, not lost, and appears shortly after. Blink never opens the microphone or camera: it reads Windows' own record of whether an app is using them. \"Take a break now\" always works, whatever is being held.", 12, Kit.Faint, false, true))),
            Kit.Titled("What counts as working",
                Kit.Stack(10,
                    Kit.Line_(8, "I am away after", _away, "seconds without touching the keyboard or mouse."),
                    _natural,
                    Kit.T("Working time only runs while you are using the PC. With the second option on, being away for as long as a break lasts restarts that break's timer without a reminder, and logs the break as taken. Locking the PC, sleep and signing out count as being away.", 12, Kit.Faint, false, true))),
            Kit.Titled("Working hours",
                Kit.Stack(12,
                    _hours,
                    days,
                    Kit.Line_(8, "From", _from, "to", _to),
                    Kit.T("Outside these days and times Blink counts nothing and shows nothing.", 12, Kit.Faint, false, true))),
            Kit.Titled("Sound",
                Kit.Stack(10, _sounds, _soundsEye)),
            Kit.Titled("Shortcuts",
                Kit.Stack(10,
                    Kit.Line_(10, _hotBreak, "Ctrl + Alt +", _keyBreak, _hotBreakState),
                    Kit.Line_(10, _hotPause, "Ctrl + Alt +", _keyPause, _hotPauseState),
                    Kit.T("These use Windows' own shortcut registration. Blink does not watch the keyboard and sees no other key.", 12, Kit.Faint, false, true))),
            Kit.Titled("Look and start-up",
                Kit.Stack(12, _themes, _autostart, _weekly)));
    }

    public override void Shown()
    {
        _filling = true;
        var c = App.Engine.Cfg;
        _full.IsChecked = c.HoldFullscreen;
        _present.IsChecked = c.HoldPresenting;
        _dnd.IsChecked = c.HoldDnd;
        _mic.IsChecked = c.HoldMic;
        _cam.IsChecked = c.HoldCamera;
        _grace.Text = c.HoldGraceSec.ToString();
        _away.Text = c.AwaySec.ToString();
        _natural.IsChecked = c.NaturalPauses;
        _hours.IsChecked = c.HoursOn;
        // Chip i is on when bit i of Days is set. With Days = 31, Mon to Fri are on and Sat and
        // Sun are off.
        for (var i = 0; i < 7; i++) _days[i].On = (c.Days & (1 << i)) != 0;
        _from.Text = Fmt.Clock(c.FromMin);
        _to.Text = Fmt.Clock(c.ToMin);
        _sounds.IsChecked = c.Sounds;
        _soundsEye.IsChecked = c.SoundsEye;
        _hotBreak.IsChecked = c.HotBreakOn;
        _hotPause.IsChecked = c.HotPauseOn;
        // Hotkey keys are stored as character codes, so 75 is shown as "K".
        _keyBreak.Text = ((char)c.HotBreakKey).ToString();
        _keyPause.Text = ((char)c.HotPauseKey).ToString();
        _weekly.IsChecked = c.WeeklySummary;
        // Read from the registry rather than from Cfg.
        _autostart.IsChecked = AutostartOn();

        _themes.Children.Clear();
        // "light" selects pill 1, "dark" selects pill 2, and any other value selects pill 0 (Match
        // Windows).
        _themes.Children.Add(Kit.Pills([("Match Windows", 0), ("Light", 1), ("Dark", 2)],
            c.Theme == "light" ? 1 : c.Theme == "dark" ? 2 : 0,
            v =>
            {
                // Starts from the stored settings and changes only Theme: 2 gives "dark", 1 gives
                // "light" and anything else gives "system". Then it saves and tells the app to
                // restyle.
                var s = App.Data.LoadSettings();
                s.Theme = v == 2 ? "dark" : v == 1 ? "light" : "system";
                App.Engine.SaveSettings(s);
                App.ThemeChanged();
            }));
        _filling = false;
        // Runs after the guard is lowered. It reads only Cfg and raises no Apply.
        ShowHotkeys();
    }

    public override void Update(LiveData d)
    {
        ShowHotkeys();
        var r = App.Engine.Last;
        var seen = new List<string>();
        if (r.Fullscreen) seen.Add("a full-screen app");
        if (r.Presenting) seen.Add("presentation mode");
        if (r.Dnd) seen.Add("focus assist");
        if (r.Mic) seen.Add("the microphone");
        if (r.Camera) seen.Add("the camera");
        // Each condition reported true adds one phrase. For example, microphone and camera give
        // "Right now Blink sees: the microphone, the camera."
        _now.Text = "Right now Blink sees: " + (seen.Count == 0 ? "none of these." : string.Join(", ", seen) + ".");
    }

    private void ShowHotkeys()
    {
        // Each shortcut has three states. Off shows nothing; on but not working according to
        // App.HotkeyWorking (0 for the break, 1 for the pause) shows a warning; otherwise it shows
        // ready. These states come from Cfg, not from the checkboxes.
        var c = App.Engine.Cfg;
        (_hotBreakState.Text, _hotBreakState.Foreground) = !c.HotBreakOn ? ("", Kit.Dim)
            : !App.HotkeyWorking(0) ? ("taken by Windows or another app", Kit.Watch) : ("ready", Kit.Good);
        (_hotPauseState.Text, _hotPauseState.Foreground) = !c.HotPauseOn ? ("", Kit.Dim)
            : !App.HotkeyWorking(1) ? ("taken by Windows or another app", Kit.Watch) : ("ready", Kit.Good);
    }

    private void Apply()
    {
        if (_filling) return;
        // Starting from the stored record keeps the fields this page does not show, such as Theme,
        // unchanged.
        var s = App.Data.LoadSettings();
        s.HoldFullscreen = _full.IsChecked == true;
        s.HoldPresenting = _present.IsChecked == true;
        s.HoldDnd = _dnd.IsChecked == true;
        s.HoldMic = _mic.IsChecked == true;
        s.HoldCamera = _cam.IsChecked == true;
        // The stored value and the limits are passed to Ux.Int: 0 to 600 for the grace and 10 to
        // 900 for away.
        s.HoldGraceSec = Ux.Int(_grace, s.HoldGraceSec, 0, 600);
        s.AwaySec = Ux.Int(_away, s.AwaySec, 10, 900);
        s.NaturalPauses = _natural.IsChecked == true;
        s.HoursOn = _hours.IsChecked == true;
        // Rebuilds the day mask from the chips. Mon and Wed alone give 1 + 4 = 5.
        s.Days = Enumerable.Range(0, 7).Sum(i => _days[i].On ? 1 << i : 0);
        var f = Fmt.ParseClock(_from.Text);
        var t = Fmt.ParseClock(_to.Text);
        // A negative parse result leaves the stored time as it was. A parsed start above 1439 is
        // stored as 1439.
        if (f >= 0) s.FromMin = Math.Min(f, 1439);
        if (t >= 0) s.ToMin = t;
        s.Sounds = _sounds.IsChecked == true;
        s.SoundsEye = _soundsEye.IsChecked == true;
        s.HotBreakOn = _hotBreak.IsChecked == true;
        s.HotPauseOn = _hotPause.IsChecked == true;
        // Letter gives null for an empty or unsuitable box, so the old key is kept. The refill
        // below then shows that old key again.
        if (Letter(_keyBreak) is { } breakKey) s.HotBreakKey = breakKey;
        if (Letter(_keyPause) is { } pauseKey) s.HotPauseKey = pauseKey;
        s.WeeklySummary = _weekly.IsChecked == true;
        App.Engine.SaveSettings(s);
        App.Kick();
        // Writes the stored values back under the guard, so each box shows what was actually
        // saved. For example, an unreadable time goes back to the stored one.
        _filling = true;
        _grace.Text = s.HoldGraceSec.ToString();
        _away.Text = s.AwaySec.ToString();
        _from.Text = Fmt.Clock(s.FromMin);
        _to.Text = Fmt.Clock(s.ToMin);
        _keyBreak.Text = ((char)s.HotBreakKey).ToString();
        _keyPause.Text = ((char)s.HotPauseKey).ToString();
        _filling = false;
        ShowHotkeys();
    }

    private static int? Letter(TextBox box)
    {
        var s = box.Text.Trim().ToUpperInvariant();
        // Accepts exactly one letter or digit after trimming and upper-casing, and returns its
        // character code. "k" gives 75; "ab", "" or "-" give null.
        return s.Length == 1 && s[0] is (>= 'A' and <= 'Z') or (>= '0' and <= '9') ? s[0] : null;
    }

    private static bool AutostartOn()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            // Any value named Blink counts, whatever path it holds. A registry error reads as off.
            return key?.GetValue("Blink") is not null;
        }
        catch { return false; }
    }

    public static void SetAutostart(bool on)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            // The command is the quoted path of the running executable followed by --tray. Turning
            // it off deletes the value and does not fail if the value is absent. Errors are logged
            // and never thrown to the caller.
            if (on) key.SetValue("Blink", "\"" + Environment.ProcessPath + "\" --tray");
            else key.DeleteValue("Blink", false);
        }
        catch (Exception e) { Log.Write("Autostart: " + e.Message); }
    }

    /// <summary>
    ///  On the first run from the setup program, switch launch-at-sign-in on by default. A marker
    ///  keeps a later turning off from being undone, and nothing is written for a bare exe.
    /// </summary>
    public static void AutostartFirstRun()
    {
        try
        {
            // The presence of unins000.exe next to the executable is what marks a run from the
            // setup program.
            if (!File.Exists(Path.Combine(AppContext.BaseDirectory, "unins000.exe"))) return;
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\Blink");
            if (key.GetValue("AutostartSet") is not null) return;
            // The marker is written before SetAutostart. Because SetAutostart only logs its
            // errors, a failed write is not retried on the next run.
            key.SetValue("AutostartSet", 1);
            SetAutostart(true);
        }
        catch { }
    }
}
