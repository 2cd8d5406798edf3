/*
 * Shows one full-monitor break window, borderless, topmost and never activated, with a centred
 * card that fades in. Only the window built with index 0 is the main one; it also gets the tip,
 * its art, the busy note, the put-off buttons and the hold-Esc progress bar, while the others show
 * just the logo, the break name and the countdown. The caller keeps every screen current by
 * calling Refresh each tick and ShowTip when the tip changes; both skip the main-only controls on
 * secondary screens. Opaque picks a solid gradient background, otherwise a dim translucent one
 * with the card on a darker plate.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Blink.Core;

namespace Blink.Ui;

/// <summary>
/// A break covering one monitor.
/// </summary>
public sealed class BreakScreen : Window
{
    // Pre-frozen so opening the break never hitches during the countdown itself.
    static readonly System.Windows.Media.Brush Ink = Frozen("#FFEAF0F8"), Soft = Frozen("#FFA7B4C6"), Sky = Frozen("#FF8FB4F0"),
                          OnSky = Frozen("#FF0B1A30"), Rule = Frozen("#55A7B4C6"), Amber = Frozen("#FFF0B429"),
                          Dim = Frozen("#B00A0E14"), Plate = Frozen("#D00C121C"), Night = Gradient();
    /// <summary>
    /// Each brush is parsed from an ARGB hex string and frozen once, so every BreakScreen on every
    /// monitor shares the same read-only instance.
    /// </summary>
    static System.Windows.Media.Brush Frozen(string hex) { var b = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex)!); b.Freeze(); return b; }
    static System.Windows.Media.Brush Gradient()
    {
        // The 90-degree angle runs the gradient vertically, with the first colour at the top.
        var g = new LinearGradientBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF121B2B")!,
                                      (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF0A0F18")!, 90);
        g.Freeze();
        return g;
    }

    /// <summary>
    /// Kept for the SourceInitialized handler, which hands it to Native.SetWindowPos instead of
    /// going through WPF's Left, Top, Width and Height.
    /// </summary>
    readonly System.Drawing.Rectangle _bounds;
    readonly bool _main;
    /// <summary>
    /// _time is shown on every screen, but _tip, _note and _hint are only added to the tree on the
    /// main one; Refresh still writes _time everywhere.
    /// </summary>
    readonly TextBlock _time = Line(84, true), _tip = Line(21, false), _note = Line(14.5, false), _hint = Line(12.5, false);
    readonly Border _art = new() { HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 34, 0, 0) };
    /// <summary>
    /// Starts at zero width; Refresh sets it to 360 times EscProgress, so a progress of 0.5 gives a
    /// 180-wide bar.
    /// </summary>
    readonly Border _esc = new() { Height = 3, Width = 0, Background = Sky, HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        CornerRadius = new CornerRadius(2), Margin = new Thickness(0, 8, 0, 0) };

    /// <summary>
    /// Also decides AllowsTransparency, which WPF only accepts before the window is first shown, so
    /// it cannot change later.
    /// </summary>
    public bool Opaque { get; }

    static TextBlock Line(double size, bool bold) => new()
    {
        FontSize = size, Foreground = Ink, FontWeight = bold ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal,
        TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
    };

    public BreakScreen(Engine e, bool opaque, System.Drawing.Rectangle bounds, int index)
    {
        Opaque = opaque;
        _bounds = bounds;
        _main = index == 0;

        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        // No activation and no focus keep keyboard input with whatever the user was using, which
        // is what the on-screen hint promises.
        ShowActivated = false;
        Focusable = false;
        Topmost = true;
        // Only the translucent mode needs a transparent window, so the Dim background lets the
        // desktop show through.
        AllowsTransparency = !opaque;
        Background = opaque ? Night : Dim;
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
        UseLayoutRounding = true;
        Title = "Blink";
        WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
        Left = -10000;  // placed precisely by Native.SetWindowPos once the native handle exists
        // These are only a starting size; the native call in SourceInitialized resizes the window
        // to _bounds.
        Width = 400;
        Height = 300;

        // The card has a fixed 760 width; the Viewbox below shrinks it on monitors too small to
        // fit it.
        var card = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Width = 760, Margin = new Thickness(40) };
        var logo = BreakUi.Logo(40);
        logo.Opacity = .92;
        logo.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        var head = Line(24, true);
        // The heading is set once here, so it does not follow a later change of e.Kind.
        head.Text = Kind.Names[e.Kind];
        head.Margin = new Thickness(0, 16, 0, 0);
        _time.Margin = new Thickness(0, 10, 0, 0);
        card.Children.Add(logo);
        card.Children.Add(head);
        card.Children.Add(_time);

        if (_main)
        {
            _tip.Margin = new Thickness(0, 18, 0, 0);
            _tip.MaxWidth = 620;
            card.Children.Add(_art);
            card.Children.Add(_tip);

            _note.Foreground = Amber;
            _note.Margin = new Thickness(0, 26, 0, 0);
            card.Children.Add(_note);

            var buttons = BreakUi.PutOffButtons(e, Sky, OnSky, Ink, Rule, 14);
            // The row is added only when there is at least one button, so an empty row never
            // leaves a 30-pixel gap.
            if (buttons.Count > 0)
            {
                var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 30, 0, 0) };
                foreach (var b in buttons) { b.Margin = new Thickness(6, 0, 6, 0); row.Children.Add(b); }
                card.Children.Add(row);
            }

            _hint.Foreground = Soft;
            _hint.Margin = new Thickness(0, 34, 0, 0);
            _hint.Text = "Your keyboard is not blocked. To close this at any time, hold Esc for three seconds.";
            card.Children.Add(_hint);
            card.Children.Add(_esc);

            ShowTip(e);
        }

        var root = new Grid();
        // Translucent breaks float the card on a dim plate so the rest of the screen still reads; opaque breaks use the flat night sky.
        FrameworkElement content = card;
        if (!opaque)
        {
            content = new Border { Background = Plate, CornerRadius = new CornerRadius(28), HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(24), Child = card };
        }
        // DownOnly lets the Viewbox shrink the card to fit a small monitor but never enlarge it on
        // a large one.
        root.Children.Add(new Viewbox { StretchDirection = StretchDirection.DownOnly, Child = content });
        Content = root;

        SourceInitialized += (_, _) =>
        {
            BreakUi.NoFocus(this, topmost: true);
            // The native handle exists only from SourceInitialized onward, which is why placement
            // waits for this event.
            Native.SetWindowPos(new System.Windows.Interop.WindowInteropHelper(this).Handle, 0, _bounds.Left, _bounds.Top,
                                _bounds.Width, _bounds.Height, 20u);
        };
        // The root starts fully transparent and fades to 1 over 450 ms once the window has loaded.
        root.Opacity = 0;
        Loaded += (_, _) => root.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(450)));

        // Filling the countdown now means the first frame shows the time rather than an empty
        // line.
        Refresh(e);
    }

    public void ShowTip(Engine e)
    {
        if (!_main) return;
        _tip.Text = e.Tip?.Text ?? "Step away from the screen until the timer ends.";
        _art.Child = Art.Draw(e.Tip?.Art ?? "stand", 150, Sky, animate: true);
    }

    public void Refresh(Engine e)
    {
        _time.Text = Fmt.Running(e.BreakLeftMs);
        _time.Opacity = e.BreakBusy ? .45 : 1;  // dimmed while the pause veto holds it
        if (!_main) return;
        // Hidden rather than Collapsed keeps the note's space reserved, so the buttons below do
        // not jump when the pause starts or ends.
        _note.Text = e.BreakBusy ? "Paused while you are typing or moving the mouse. The break counts once you stop." : "";
        _note.Visibility = e.BreakBusy ? Visibility.Visible : Visibility.Hidden;
        _esc.Width = 360 * e.EscProgress;
    }
}
