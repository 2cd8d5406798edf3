using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Blink.Core;

namespace Blink.Ui;

/// <summary>
/// Owns every window the break UI opens. Its state is static and only touched from the UI thread,
/// through Sync, Toast and CloseAll.
/// </summary>
public static class BreakUi
{
    // Break windows are kept in lists so every monitor can be closed at once.
    static readonly List<BreakScreen> Screens = [];
    static readonly List<CornerCard> Toasts = [];
    static CornerCard? _heads, _card;
    /// <summary>
    /// -1 means no heads-up or break has been shown yet, so the first engine Seq always counts as
    /// new.
    /// </summary>
    static int _headsSeq = -1, _breakSeq = -1;
    static long _tipAt;

    const int WS_EX_TOPMOST = 0x8;

    /// <summary>How many windows are showing, for tests and screenshots.</summary>
    public static int CardCount => (_heads != null ? 1 : 0) + (_card != null ? 1 : 0);
    public static int ScreenCount => Screens.Count;
    public static int ToastCount => Toasts.Count;

    /// <summary>What the app is currently on: "card" (corner card, default), "overlay" or "full", empty when nothing is showing.</summary>
    public static string Showing => _card != null ? "card" : Screens.Count > 0 ? (Screens[0].Opaque ? "full" : "overlay") : "";

    /// <summary>Every window the app currently owns.</summary>
    public static IEnumerable<Window> Windows => Screens.Cast<Window>().Concat([.. new Window?[] { _heads, _card }.OfType<Window>(), .. Toasts]);

    // ---------------------------------------------------------------------------------------- break UI

    /// <summary>
    /// Call on every engine tick. Opens, refreshes and closes the heads-up card and the break windows to match the engine, so timing lives in one
    /// place and everything stays in sync with the engine's countdown.
    /// </summary>
    public static void Sync(Engine e, bool allowed)
    {
        // When showing is not allowed, the phase is treated as Counting, so everything closes the
        // same way as when the engine is idle.
        var phase = allowed ? e.Phase : Engine.Counting;
        if (phase == Engine.HeadsUp)
        {
            // A new Seq means a different upcoming break, so the old card is replaced rather than
            // refreshed with the new break's data.
            if (_heads == null || _headsSeq != e.Seq) { _heads?.Close(); _headsSeq = e.Seq; _heads = CornerCard.HeadsUp(e); _heads.Show(); }
            _heads.Refresh(e);
        }
        else if (_heads != null) { _heads.Close(); _heads = null; }

        if (phase == Engine.Break)
        {
            // Break windows are built once per break Seq; later ticks only refresh them, so the
            // countdown does not flicker or lose state.
            if (_breakSeq != e.Seq)
            {
                CloseBreak();
                _breakSeq = e.Seq;
                _tipAt = Environment.TickCount64; // keep the first tip on screen a while instead of rotating away at once
                var style = e.Profile.Breaks[e.Kind].Style;
                // Look.Card is the corner card; any other look opens one window per monitor, and
                // Look.Full makes those windows opaque ("full" in Showing).
                if (style == Look.Card) { _card = CornerCard.ForBreak(e); _card.Show(); }
                else
                {
                    var monitors = Monitors();
                    for (int i = 0; i < monitors.Count; i++) { var w = new BreakScreen(e, style == Look.Full, monitors[i], i); Screens.Add(w); w.Show(); }
                }
            }
            // on breaks of a minute or longer, rotate the tip every half minute
            if (e.BreakTotalMs >= 60000 && Environment.TickCount64 - _tipAt > 30000)
            {
                _tipAt = Environment.TickCount64;
                e.NextTip();
                _card?.ShowTip(e);
                foreach (var w in Screens) w.ShowTip(e);
            }
            _card?.Refresh(e);
            foreach (var w in Screens) w.Refresh(e);
        }
        else if (_card != null || Screens.Count > 0) { CloseBreak(); _breakSeq = -1; }
    }

    static void CloseBreak()
    {
        _card?.Close(); _card = null;
        // Copied first, so a window's close handler can change the list while it is being walked.
        foreach (var w in Screens.ToList()) w.Close();
        Screens.Clear();
    }

    /// <summary>Small corner notification, three at most.</summary>
    public static void Toast(string title, string text)
    {
        while (Toasts.Count >= 3) Toasts[0].Close();
        var t = CornerCard.Toast(title, text);
        Toasts.Add(t);
        // Removing the toast and restacking on close keeps the corner column free of gaps,
        // whatever the reason the toast closed.
        t.Closed += (_, _) => { Toasts.Remove(t); Restack(); };
        t.Show();
    }

    /// <summary>Closes everything the app shows: heads-up, break windows and toasts.</summary>
    public static void CloseAll()
    {
        _heads?.Close(); _heads = null;
        // Both Seqs are reset, so the next Sync reopens cards for the current phase instead of
        // treating it as already shown.
        CloseBreak(); _headsSeq = _breakSeq = -1;
        foreach (var t in Toasts.ToList()) t.Close();
    }

    /// <summary>Lines the cards up in the corner, bottom-up: the break card, then the heads-up, then toasts.</summary>
    public static void Restack()
    {
        var wa = SystemParameters.WorkArea;
        double bottom = wa.Bottom - 8;
        foreach (var c in new CornerCard?[] { _card, _heads }.Concat(Toasts))
        {
            // Cards that are not loaded yet have no ActualWidth or ActualHeight, so they are
            // skipped; they get their place on a later Restack.
            if (c == null || !c.IsLoaded) continue;
            c.Left = wa.Right - c.ActualWidth - 8;
            c.Top = bottom - c.ActualHeight;
            // Subtracting height minus 12 makes each card overlap the one below by 12 pixels.
            bottom -= c.ActualHeight - 12;
        }
    }

    static List<System.Drawing.Rectangle> Monitors()
    {
        // dev/demo switches: one window in the corner (or several, to demo the "every monitor" path, which
        // otherwise cannot be seen on a one-screen machine)
        if (Dev.Windowed)
        {
            var wa = System.Windows.Forms.Screen.PrimaryScreen!.WorkingArea;
            int n = Math.Max(1, Dev.FakeScreens), w = 560, h = 380;
            // Fake screens go leftwards from the bottom-right corner: with w=560, the first
            // window's right edge is 12 pixels in from the right of the work area, and the next is
            // another 572 pixels further left.
            return Enumerable.Range(0, n).Select(i => new System.Drawing.Rectangle(wa.Right - (w + 12) * (i + 1), wa.Bottom - h - 12, w, h)).ToList();
        }
        // The primary screen comes first, so window index 0 is always on the primary monitor.
        return [.. System.Windows.Forms.Screen.AllScreens.OrderByDescending(s => s.Primary).Select(s => s.Bounds)];
    }

    /// <summary>
    /// The window handle only exists once the window has been shown, so this must be called after
    /// that point. The extra styles stop the window from taking focus and keep it off the taskbar
    /// and Alt+Tab.
    /// </summary>
    internal static void NoFocus(Window w, bool topmost)
    {
        var h = new WindowInteropHelper(w).Handle;
        var x = Native.GetWindowLongPtr(h, Native.GWL_EXSTYLE);
        Native.SetWindowLongPtr(h, Native.GWL_EXSTYLE, x | Native.WS_EX_NOACTIVATE | Native.WS_EX_TOOLWINDOW | (topmost ? WS_EX_TOPMOST : 0));
    }

    // ---------------------------------------------------------------------------------------- shared bits

    internal static Image Logo(double size)
    {
        var img = new Image { Width = size, Height = size, Source = new BitmapImage(new Uri("pack://application:,,,/Assets/logo.png")) };
        RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
        return img;
    }

    /// <summary>Button look: primary fills with accent, secondary is a quiet outline.</summary>
    internal static Border Button(string text, bool primary, Brush accent, Brush onAccent, Brush ink, Brush line, Action click, double size = 12.5)
    {
        var t = new TextBlock { Text = text, FontSize = size, FontWeight = FontWeights.SemiBold, Foreground = primary ? onAccent : ink };
        var b = new Border
        {
            Background = primary ? accent : Brushes.Transparent, BorderBrush = primary ? accent : line, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(7), Padding = new Thickness(size + 1, size / 2, size + 1, size / 2), Margin = new Thickness(0, 0, 8, 0), Cursor = Cursors.Hand, Child = t, Focusable = false,
        };
        b.MouseEnter += (_, _) => b.Opacity = .82;
        b.MouseLeave += (_, _) => b.Opacity = 1;
        // Marking the click as handled stops it from bubbling to the window, which may have its
        // own mouse handling.
        b.MouseLeftButtonUp += (_, e) => { e.Handled = true; click(); };
        return b;
    }

    internal static void Text(Border button, string text) => ((TextBlock)button.Child).Text = text;

    /// <summary>
    /// The put-off buttons, shared by the heads-up and the break window so they look identical: End break for manual breaks,
    /// otherwise Postpone while postpones are left and Skip, which may ask for confirmation first. Nothing when strict.
    /// </summary>
    internal static List<Border> PutOffButtons(Engine e, Brush accent, Brush onAccent, Brush ink, Brush line, double size = 12.5)
    {
        var buttons = new List<Border>();
        if (e.StrictnessNow == Strictness.Strict) return buttons;
        if (e.Manual) buttons.Add(Button("End break", false, accent, onAccent, ink, line, () => { e.Skip(true); App.Kick(); }, size));
        else
        {
            // A negative count is read as unlimited: the button shows, but with no "left today"
            // note.
            int left = e.PostponesLeft(e.Kind);
            if (left != 0) buttons.Add(Button($"Postpone {e.Profile.PostponeMin} min" + (left > 0 ? $" ({left} left today)" : ""), false, accent, onAccent, ink, line, () => { e.Postpone(); App.Kick(); }, size));
            // Declared before the lambda so the lambda can relabel its own button.
            Border skip = null!;
            bool asked = false;
            skip = Button("Skip", false, accent, onAccent, ink, line, () =>
            {
                // NeedsConfirm means the engine wants confirmation. The next click then passes
                // asked=true and the skip goes through.
                if (e.Skip(asked) == Engine.NeedsConfirm)
                {
                    asked = true;
                    Text(skip, "Skip: are you sure?");
                    // The confirmation lapses after 6 seconds: the label goes back and the next
                    // click asks again.
                    var back = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
                    back.Tick += (_, _) => { back.Stop(); asked = false; Text(skip, "Skip"); };
                    back.Start();
                }
                App.Kick();
            }, size);
            buttons.Add(skip);
        }
        return buttons;
    }

}
