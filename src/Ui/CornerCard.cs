/*
 * Provides one small topmost, non-activating corner card in three modes, each built by its own
 * factory: a heads-up before a break, a countdown while the user keeps working, and a plain toast.
 * The private constructor builds the framed shell and hooks BreakUi.Restack to load, resize and
 * close, so the cards are laid out again whenever one appears, changes height or goes away. Each
 * factory fills _body in display order and records the mode. Callers then call Refresh on each
 * tick and ShowTip when the tip changes; both act only for the modes they serve, and a toast
 * ignores them and closes itself.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Blink.Core;

namespace Blink.Ui;

/// <summary>
/// The small shared card for heads up, start, and finished toasts. Same shape, same size, same place every time.
/// </summary>
public sealed class CornerCard : Window
{
    /// <summary>
    /// Everything inside the frame goes here, and the factories append children in the order they
    /// are displayed.
    /// </summary>
    readonly StackPanel _body = new();
    readonly TextBlock _title = Kit.T("", 14, null, true);
    readonly TextBlock _time = Kit.T("", 30, null, true);
    readonly TextBlock _text = Kit.T("", 12.5, Kit.Dim, false, true);
    readonly TextBlock _note = Kit.T("", 12, Kit.Watch, false, true);
    readonly Border _art = new() { Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Top };
    readonly Border _esc = new() { Height = 3, Background = Kit.Accent, HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
        CornerRadius = new CornerRadius(2), Width = 0, Margin = new Thickness(0, 10, 0, 0) };

    /// <summary>
    /// Set by the object initializer in each factory, which runs after the constructor, so the
    /// constructor cannot depend on it.
    /// </summary>
    int _mode;
    const int ModeHeads = 0, ModeBreak = 1, ModeToast = 2;

    CornerCard()
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Focusable = false;
        Topmost = true;
        AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
        UseLayoutRounding = true;
        Title = "Blink";
        Width = 380;
        // Width stays fixed at 380 while height follows the content, and each height change fires
        // SizeChanged and restacks the cards.
        SizeToContent = System.Windows.SizeToContent.Height;
        WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
        Left = -10000;

        // The 12 margin leaves room inside the transparent window for the drop shadow, which would
        // otherwise be clipped at the window edge.
        var frame = new Border
        {
            Background = Kit.Panel,
            BorderBrush = Kit.Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(18, 15, 18, 16),
            Margin = new Thickness(12),
            Effect = new DropShadowEffect { BlurRadius = 18, ShadowDepth = 3, Opacity = .28, Color = System.Windows.Media.Colors.Black },
            Child = _body,
        };
        Content = frame;

        // The no-focus and topmost styles are set once the native handle exists, before the card is
        // first shown.
        SourceInitialized += (_, _) => BreakUi.NoFocus(this, topmost: true);
        Loaded += (_, _) => BreakUi.Restack();
        SizeChanged += (_, _) => BreakUi.Restack();
        // Restack is queued with BeginInvoke so it runs after the Closed event has finished
        // instead of inside it.
        Closed += (_, _) => Dispatcher.BeginInvoke(BreakUi.Restack);
    }

    /// <summary>
    /// The logo docks left and the optional close glyph docks right; the title is added last, so it
    /// fills the space left between them.
    /// </summary>
    DockPanel Header(bool close)
    {
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        var logo = BreakUi.Logo(18);
        logo.Margin = new Thickness(0, 0, 9, 0);
        DockPanel.SetDock(logo, Dock.Left);
        row.Children.Add(logo);
        if (close)
        {
            var x = Kit.Glyph("\uE711", 10, Kit.Faint);
            x.Cursor = System.Windows.Input.Cursors.Hand;
            x.Padding = new Thickness(6);
            x.MouseLeftButtonUp += (_, _) => Close();
            DockPanel.SetDock(x, Dock.Right);
            row.Children.Add(x);
        }
        _title.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(_title);
        return row;
    }

    /// <summary>
    /// A WrapPanel lets buttons that do not fit the card's width move to a new line, and the right
    /// and bottom margins space them in both directions.
    /// </summary>
    static WrapPanel Row(IEnumerable<UIElement> buttons)
    {
        var row = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
        foreach (var b in buttons)
        {
            if (b is FrameworkElement f) f.Margin = new Thickness(0, 0, 8, 6);
            row.Children.Add(b);
        }
        return row;
    }

    /// <summary>
    /// Looked up from the application resources each time the property is read, not cached.
    /// </summary>
    static System.Windows.Media.Brush OnAccent => (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["OnAccent"];

    /// <summary>The warning shown before a break.</summary>
    public static CornerCard HeadsUp(Engine e)
    {
        // The title is left empty here because Refresh fills it with the live heads-up countdown.
        var card = new CornerCard { _mode = ModeHeads };
        card._body.Children.Add(card.Header(close: false));
        var cfg = e.Profile.Breaks[e.Kind];
        // The break length is read once from the profile entry for the current kind, so this line
        // stays fixed while the card is open.
        card._text.Text = $"{Fmt.Length(cfg.LengthSec)} away from the screen. Finish your sentence.";
        card._body.Children.Add(card._text);

        var buttons = new List<UIElement>
        {
            BreakUi.Button("Start now", true, Kit.Accent, OnAccent, Kit.Fg, Kit.Line, () => { e.StartNow(); App.Kick(); }, 12.5),
        };
        buttons.AddRange(BreakUi.PutOffButtons(e, Kit.Accent, OnAccent, Kit.Fg, Kit.Line, 12.5));
        card._body.Children.Add(Row(buttons));
        // Refreshing before returning means the title already shows the countdown when the card
        // first appears.
        card.Refresh(e);
        return card;
    }

    /// <summary>The countdown in the corner while someone keeps working anyway.</summary>
    public static CornerCard ForBreak(Engine e)
    {
        var card = new CornerCard { _mode = ModeBreak };
        card._body.Children.Add(card.Header(close: false));
        card._title.Text = Kind.Names[e.Kind];

        var line = new StackPanel();
        line.Children.Add(card._time);
        card._text.Margin = new Thickness(0, 2, 0, 0);
        line.Children.Add(card._text);

        var row = new DockPanel();
        // The art docks left, and the time and tip stack fills the rest of the row.
        DockPanel.SetDock(card._art, Dock.Left);
        row.Children.Add(card._art);
        row.Children.Add(line);
        card._body.Children.Add(row);

        card._note.Margin = new Thickness(0, 10, 0, 0);
        // Collapsed until Refresh sees the break is busy, so the card starts at its shorter
        // height.
        card._note.Visibility = Visibility.Collapsed;
        card._body.Children.Add(card._note);

        var buttons = BreakUi.PutOffButtons(e, Kit.Accent, OnAccent, Kit.Fg, Kit.Line, 12.5);
        if (buttons.Count > 0) card._body.Children.Add(Row(buttons));

        card._body.Children.Add(card._esc);
        // This works only because _mode was already set to ModeBreak by the initializer above.
        card.ShowTip(e);
        card.Refresh(e);
        return card;
    }

    public static CornerCard Toast(string title, string text)
    {
        var card = new CornerCard { _mode = ModeToast };
        card._body.Children.Add(card.Header(close: true));
        card._title.Text = title;
        card._text.Text = text;
        card._text.Foreground = Kit.Fg;
        card._text.FontSize = 13.5;
        card._body.Children.Add(card._text);
        // A click anywhere on the card closes a toast, as well as a click on the close glyph.
        card.MouseLeftButtonUp += (_, _) => card.Close();

        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(14) };
        timer.Tick += (_, _) => { timer.Stop(); card.Close(); };
        // Starting the timer on Loaded counts the 14 seconds from when the toast appears, not from
        // when it was built.
        card.Loaded += (_, _) => timer.Start();
        // Stopping on Closed keeps the timer from calling Close again after a click has already
        // closed the card.
        card.Closed += (_, _) => timer.Stop();
        return card;
    }

    public void ShowTip(Engine e)
    {
        if (_mode != ModeBreak) return;
        _text.Text = e.Tip?.Text ?? "Look away from the screen until the timer ends.";
        _art.Child = Art.Draw(e.Tip?.Art ?? "far", 54, Kit.Accent, animate: true);  // moving while they work, so the eye catches it
    }

    public void Refresh(Engine e)
    {
        // ModeToast has no case, so a toast ignores refreshes.
        switch (_mode)
        {
            case ModeHeads:
                _title.Text = $"{Kind.Names[e.Kind]} in {Fmt.Running(e.HeadsLeftMs)}";
                break;
            case ModeBreak:
                _time.Text = Fmt.Running(e.BreakLeftMs);
                // While busy, the countdown is drawn in the faint colour to show that it is held.
                _time.Foreground = e.BreakBusy ? Kit.Faint : Kit.Fg;
                _note.Text = "Paused while you are typing or moving the mouse. The break counts once you stop.";
                _note.Visibility = e.BreakBusy ? Visibility.Visible : Visibility.Collapsed;
                // 62 is the frame's horizontal padding (36), margin (24) and border (2); at the
                // 380 width a full bar is 318, half progress gives 159, and Math.Max stops a
                // negative width while ActualWidth is still 0 before layout.
                _esc.Width = Math.Max(0, (ActualWidth - 62) * e.EscProgress);
                break;
        }
    }
}
