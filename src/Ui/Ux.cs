using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Blink.Ui;

/// <summary>Notices, quiet buttons and number fields, in Kit's look.</summary>
public static class Ux
{
    /// <summary>A notice: the text on a faint tint of brush, framed in brush.</summary>
    public static Grid Banner(string text, Brush brush)
    {
        var body = new DockPanel();
        var icon = Kit.Glyph("\uE946", 15, brush);
        icon.Margin = new Thickness(0, 1, 12, 0);
        icon.VerticalAlignment = VerticalAlignment.Top;
        DockPanel.SetDock(icon, Dock.Left);
        body.Children.Add(icon);
        body.Children.Add(Kit.T(text, 12.5, Kit.Fg, wrap: true));

        // The tint is the same brush at low opacity, so it follows the theme with it.
        var g = new Grid();
        g.Children.Add(new Border { Background = brush, Opacity = 0.1, CornerRadius = new CornerRadius(10) });
        g.Children.Add(new Border
        {
            BorderBrush = brush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(16, 12, 16, 12),
            Child = body,
        });
        return g;
    }

    /// <summary>
    /// A quiet outlined button: a Border whose Child is the TextBlock with the text. Clicks are ignored while
    /// the border or its text is disabled, and it is drawn faded then.
    /// </summary>
    public static Border Ghost(string text, Action click)
    {
        var t = Kit.T(text, 13, Kit.Fg);
        var b = new Border
        {
            Child = t,
            Background = Brushes.Transparent,
            BorderBrush = Kit.Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(7),
            Padding = new Thickness(14, 7, 14, 7),
            Margin = new Thickness(0, 0, 8, 0),
            Cursor = Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Center,
        };
        bool Enabled() => b.IsEnabled && t.IsEnabled;
        void Look()
        {
            b.Opacity = Enabled() ? 1 : 0.45;
            b.Cursor = Enabled() ? Cursors.Hand : Cursors.Arrow;
            if (!Enabled()) b.Background = Brushes.Transparent;
        }
        b.MouseEnter += (_, _) => { if (Enabled()) b.Background = Kit.Line; };
        b.MouseLeave += (_, _) => b.Background = Brushes.Transparent;
        b.IsEnabledChanged += (_, _) => Look();
        t.IsEnabledChanged += (_, _) => Look();
        Kit.OnClick(b, () => { if (Enabled()) click(); });
        return b;
    }

    public static TextBox Input(string text, double width) => new()
    {
        Text = text,
        Width = width,
        FontSize = 13,
        Padding = new Thickness(4, 3, 4, 3),
        Background = Kit.Panel,
        Foreground = Kit.Fg,
        CaretBrush = Kit.Fg,
        BorderBrush = Kit.Line,
        VerticalContentAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Left,
    };

    /// <summary>The box as a whole number: fallback when it cannot be read; either way clamped to [min, max].</summary>
    public static int Int(TextBox box, int fallback, int min, int max)
    {
        var text = box.Text.Trim();
        int value = int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n
            : int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out n) ? n
            : fallback;
        return Math.Clamp(value, min, Math.Max(min, max));
    }
}
