using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Blink.Ui;

/// <summary>
/// The look: the themed colours and the small builders every page and dialog is made of. Every brush made by
/// Brush(light, dark) is kept (weakly) and left unfrozen, so SetDark recolours open windows at once. Use it on the
/// UI thread only: the brushes belong to the thread that first touches Kit.
/// </summary>
public static class Kit
{
    // Declared first: the static brushes below are registered in it as they are made.
    static readonly List<(WeakReference<SolidColorBrush> Brush, Color Light, Color Dark)> Themed = [];

    /// <summary>True while the dark colours are in use.</summary>
    public static bool IsDark { get; private set; }

    /// <summary>The window background.</summary>
    public static readonly SolidColorBrush Bg = Brush("#F3F5F7", "#15191D");
    /// <summary>Cards, tiles and other raised surfaces.</summary>
    public static readonly SolidColorBrush Panel = Brush("#FFFFFF", "#1F262C");
    /// <summary>Borders and rules.</summary>
    public static readonly SolidColorBrush Line = Brush("#DCE1E6", "#323C45");
    public static readonly SolidColorBrush Fg = Brush("#1B2128", "#E6EAEE");
    public static readonly SolidColorBrush Dim = Brush("#5A6571", "#A4AEB8");
    public static readonly SolidColorBrush Faint = Brush("#8A949E", "#6F7A85");
    public static readonly SolidColorBrush Accent = Brush("#2B66D9", "#6EA2F5");
    public static readonly SolidColorBrush Good = Brush("#1D8553", "#4CC38A");
    public static readonly SolidColorBrush Watch = Brush("#B26B00", "#E8A93C");
    public static readonly SolidColorBrush Bad = Brush("#C4302B", "#F07A72");
    /// <summary>Text on an Accent fill (the same colours as the app's "OnAccent" resource).</summary>
    internal static readonly SolidColorBrush OnAccent = Brush("#FFFFFF", "#0B1A30");
    /// <summary>The soft accent tint behind Btn's ordinary (not accent) buttons.</summary>
    static readonly SolidColorBrush AccentSoft = Brush("#E2EBFB", "#22324A");

    /// <summary>A brush that follows the theme: its colour is lightHex or darkHex, whichever mode is on.</summary>
    public static SolidColorBrush Brush(string lightHex, string darkHex)
    {
        var light = (Color)ColorConverter.ConvertFromString(lightHex)!;
        var dark = (Color)ColorConverter.ConvertFromString(darkHex)!;
        var b = new SolidColorBrush(IsDark ? dark : light);
        Themed.RemoveAll(t => !t.Brush.TryGetTarget(out _));
        Themed.Add((new WeakReference<SolidColorBrush>(b), light, dark));
        return b;
    }

    /// <summary>Switches every brush made by Brush(light, dark) to its dark or light colour.</summary>
    public static void SetDark(bool dark)
    {
        IsDark = dark;
        foreach (var (weak, light, darkColour) in Themed)
            if (weak.TryGetTarget(out var b) && !b.IsFrozen) b.Color = dark ? darkColour : light;
    }

    // ------------------------------------------------------------------------------------------------ text

    public static TextBlock T(string text, double size, Brush? brush = null, bool bold = false, bool wrap = false, bool italic = false) => new()
    {
        Text = text,
        FontSize = size,
        Foreground = brush ?? Fg,
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        FontStyle = italic ? FontStyles.Italic : FontStyles.Normal,
        TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
    };

    /// <summary>A TextBlock in the Segoe MDL2 Assets icon font.</summary>
    public static TextBlock Glyph(string glyph, double size, Brush brush) => new()
    {
        Text = glyph,
        FontSize = size,
        Foreground = brush,
        FontFamily = new FontFamily("Segoe MDL2 Assets"),
    };

    /// <summary>Accent-coloured clickable text, underlined under the mouse.</summary>
    public static TextBlock Link(string text, Action click)
    {
        var t = T(text, 13, Accent);
        t.Cursor = Cursors.Hand;
        t.MouseEnter += (_, _) => t.TextDecorations = TextDecorations.Underline;
        t.MouseLeave += (_, _) => t.TextDecorations = null;
        OnClick(t, click);
        return t;
    }

    // ------------------------------------------------------------------------------------------------ layout

    /// <summary>
    /// A vertical stack with gap between the children. The gap is added to each later child's top margin, so a
    /// collapsed child takes its gap with it and margins set before still count.
    /// </summary>
    public static StackPanel Stack(double gap, params UIElement[] children)
    {
        var p = new StackPanel();
        for (int i = 0; i < children.Length; i++)
        {
            var c = Free(children[i]);
            if (i > 0) c = Spaced(c, new Thickness(0, gap, 0, 0));
            p.Children.Add(c);
        }
        return p;
    }

    /// <summary>
    /// A row: strings become dim text, elements are added as they are; all are centred vertically, with gap
    /// between them.
    /// </summary>
    public static StackPanel Line_(double gap, params object[] items)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal };
        for (int i = 0; i < items.Length; i++)
        {
            UIElement e = items[i] switch
            {
                UIElement u => Free(u),
                string s => T(s, 13, Dim),
                var other => T(other?.ToString() ?? "", 13, Dim),
            };
            if (e is FrameworkElement f) f.VerticalAlignment = VerticalAlignment.Center;
            if (i > 0) e = Spaced(e, new Thickness(gap, 0, 0, 0));
            p.Children.Add(e);
        }
        return p;
    }

    /// <summary>
    /// Takes the element out of the panel or border that holds it, if any, so a page that rebuilds its content
    /// can put an element it keeps (a note, say) into the new layout.
    /// </summary>
    static UIElement Free(UIElement e)
    {
        switch (LogicalTreeHelper.GetParent(e) ?? VisualTreeHelper.GetParent(e))
        {
            case System.Windows.Controls.Panel p: p.Children.Remove(e); break;
            case Decorator d when d.Child == e: d.Child = null; break;
            case ContentControl c when c.Content == e: c.Content = null; break;
        }
        return e;
    }

    /// <summary>Adds extra to the element's margin (wrapping a bare UIElement in a Border to carry it).</summary>
    static UIElement Spaced(UIElement e, Thickness extra)
    {
        if (e is not FrameworkElement f) return new Border { Margin = extra, Child = e };
        var m = f.Margin;
        f.Margin = new Thickness(m.Left + extra.Left, m.Top + extra.Top, m.Right + extra.Right, m.Bottom + extra.Bottom);
        return f;
    }

    /// <summary>A raised panel with rounded corners around the content.</summary>
    public static Border Card(UIElement content, double padding = 18) => new()
    {
        Child = Free(content),
        Background = Panel,
        BorderBrush = Line,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(10),
        Padding = new Thickness(padding),
    };

    /// <summary>A card with a heading over the content.</summary>
    public static Border Titled(string title, UIElement content) => Card(Stack(12, T(title, 15, null, true), content));

    /// <summary>Stat tiles side by side in one row, sharing the width equally.</summary>
    public static Grid Tiles(params Stat[] tiles)
    {
        const double gap = 12;
        var g = new Grid();
        for (int i = 0; i < tiles.Length; i++)
        {
            if (i > 0) g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(gap) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(tiles[i], i * 2);
            g.Children.Add(Free(tiles[i]));
        }
        return g;
    }

    // ------------------------------------------------------------------------------------------------ input

    /// <summary>
    /// One choice of several, as a row of pills. selected and the number chosen reports are option Values (not
    /// positions); clicking the pill already chosen does nothing.
    /// </summary>
    public static WrapPanel Pills((string Name, int Value)[] options, int selected, Action<int> chosen)
    {
        var panel = new WrapPanel();
        var pills = new List<(Border Pill, TextBlock Text, int Value)>();
        int current = selected;

        void Paint()
        {
            foreach (var (pill, text, value) in pills)
            {
                bool on = value == current;
                pill.Background = on ? Accent : Brushes.Transparent;
                pill.BorderBrush = on ? Accent : Line;
                text.Foreground = on ? OnAccent : Fg;
            }
        }

        foreach (var (name, value) in options)
        {
            var text = T(name, 12.5);
            var pill = new Border
            {
                Child = text,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(12, 4, 12, 5),
                Margin = new Thickness(0, 2, 6, 2),
                Cursor = Cursors.Hand,
            };
            OnClick(pill, () =>
            {
                if (value == current) return;
                current = value;
                Paint();
                chosen(value);
            });
            pills.Add((pill, text, value));
            panel.Children.Add(pill);
        }
        Paint();
        return panel;
    }

    /// <summary>A button: accent fills it with the accent colour (the one primary action); otherwise a soft tint.</summary>
    public static Button Btn(string text, Action click, bool accent = false)
    {
        var b = new Button
        {
            Content = text,
            Template = ButtonTemplate.Value,
            Background = accent ? Accent : AccentSoft,
            BorderBrush = accent ? Accent : AccentSoft,
            Foreground = accent ? OnAccent : Accent,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(14, 7, 14, 7),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Cursor = Cursors.Hand,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        };
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>
    /// A rounded border around the content; it fades a little under the mouse and more while pressed, on the
    /// template's border, so the button's own Opacity stays free for callers.
    /// </summary>
    static readonly Lazy<ControlTemplate> ButtonTemplate = new(() =>
    {
        var border = new FrameworkElementFactory(typeof(Border), "bd");
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(7));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(content);

        var template = new ControlTemplate(typeof(Button)) { VisualTree = border };
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(UIElement.OpacityProperty, 0.85, "bd"));
        var pressed = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
        pressed.Setters.Add(new Setter(UIElement.OpacityProperty, 0.7, "bd"));
        template.Triggers.Add(hover);
        template.Triggers.Add(pressed);
        return template;
    });

    public static CheckBox Check(string text) => new()
    {
        Content = text,
        FontSize = 13,
        Foreground = Fg,
        VerticalContentAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Left,
    };

    /// <summary>
    /// Calls click when the left button goes down and comes up on the element, the way a button does; nothing
    /// while the element is disabled.
    /// </summary>
    internal static void OnClick(UIElement e, Action click)
    {
        bool down = false;
        e.MouseLeftButtonDown += (_, a) =>
        {
            if (!e.IsEnabled) return;
            a.Handled = true;
            down = true;
            e.CaptureMouse();
        };
        e.MouseLeftButtonUp += (_, a) =>
        {
            if (!down) return;
            down = false;
            a.Handled = true;
            var p = a.GetPosition(e);
            e.ReleaseMouseCapture();
            var size = e.RenderSize;
            if (e.IsEnabled && p.X >= 0 && p.Y >= 0 && p.X <= size.Width && p.Y <= size.Height) click();
        };
        e.LostMouseCapture += (_, _) => down = false;
    }
}
