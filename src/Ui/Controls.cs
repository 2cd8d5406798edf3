using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Blink.Ui;

/// <summary>
/// A drop-down list. fill is called when the picker is loaded and each time it is opened, and fills it through
/// SetOptions; Chosen reports the index the user picks (by mouse, or Up/Down on the closed picker).
/// Enter, Space or F4 opens and closes the list; Esc closes it.
/// </summary>
public sealed class Picker : Border
{
    readonly Action _fill;
    readonly TextBlock _text = Kit.T("", 13);
    readonly StackPanel _list = new();
    readonly Border _drop;
    readonly Popup _popup;
    List<(string Name, Brush? Brush)> _options = [];
    int _selected = -1;
    /// <summary>When the list last closed, so the click that closed it does not open it again.</summary>
    long _closedAt;

    public event Action<int>? Chosen;

    public Picker(Brush background, Action fill)
    {
        _fill = fill;
        Background = background;
        BorderBrush = Kit.Line;
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(6);
        Padding = new Thickness(10, 6, 8, 6);
        MinWidth = 220;
        HorizontalAlignment = HorizontalAlignment.Left;
        Cursor = Cursors.Hand;
        Focusable = true;

        var chevron = Kit.Glyph("\uE70D", 10, Kit.Dim);
        chevron.VerticalAlignment = VerticalAlignment.Center;
        chevron.Margin = new Thickness(10, 0, 0, 0);
        _text.VerticalAlignment = VerticalAlignment.Center;
        _text.TextTrimming = TextTrimming.CharacterEllipsis;
        var row = new DockPanel();
        DockPanel.SetDock(chevron, Dock.Right);
        row.Children.Add(chevron);
        row.Children.Add(_text);

        _drop = new Border
        {
            Background = background,
            BorderBrush = Kit.Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(0, 4, 0, 4),
            Margin = new Thickness(0, 2, 0, 0),
            Child = new ScrollViewer { MaxHeight = 320, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _list },
        };
        _popup = new Popup
        {
            PlacementTarget = this,
            Placement = PlacementMode.Bottom,
            StaysOpen = false,
            AllowsTransparency = true,
            Child = _drop,
        };
        _popup.Closed += (_, _) => _closedAt = Environment.TickCount64;

        // The popup sits in the picker's own tree (it takes no room), as a ComboBox's does.
        var root = new Grid();
        root.Children.Add(row);
        root.Children.Add(_popup);
        Child = root;

        Loaded += (_, _) => _fill();
        MouseLeftButtonDown += (_, e) =>
        {
            e.Handled = true;
            Focus();
            if (_popup.IsOpen) _popup.IsOpen = false;
            else if (Environment.TickCount64 - _closedAt > 300) Open();
        };
        KeyDown += (_, e) =>
        {
            switch (e.Key)
            {
                case Key.Enter or Key.Space or Key.F4:
                    if (_popup.IsOpen) _popup.IsOpen = false; else Open();
                    break;
                case Key.Escape when _popup.IsOpen:
                    _popup.IsOpen = false;
                    break;
                case Key.Down or Key.Up:
                    if (_options.Count == 0) break;
                    var to = Math.Clamp(_selected + (e.Key == Key.Down ? 1 : -1), 0, _options.Count - 1);
                    if (to != _selected) Pick(to);
                    if (_popup.IsOpen) Rows();
                    break;
                default:
                    return;
            }
            e.Handled = true;
        };
    }

    /// <summary>Replaces the options and shows selected (an index; out of range shows nothing).</summary>
    public void SetOptions(IEnumerable<(string Name, Brush? Brush)> options, int selected)
    {
        _options = options.ToList();
        _selected = selected >= 0 && selected < _options.Count ? selected : -1;
        _text.Text = _selected >= 0 ? _options[_selected].Name : "";
    }

    void Open()
    {
        _fill();
        Rows();
        _drop.MinWidth = ActualWidth;
        _popup.IsOpen = true;
    }

    void Rows()
    {
        _list.Children.Clear();
        for (int i = 0; i < _options.Count; i++)
        {
            var (name, brush) = _options[i];
            var line = new StackPanel { Orientation = Orientation.Horizontal };
            if (brush != null)
                line.Children.Add(new Ellipse { Width = 10, Height = 10, Fill = brush, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center });
            line.Children.Add(Kit.T(name, 13, i == _selected ? Kit.Accent : Kit.Fg, i == _selected));
            var item = new Border { Background = Brushes.Transparent, Padding = new Thickness(12, 6, 12, 6), Cursor = Cursors.Hand, Child = line };
            item.MouseEnter += (_, _) => item.Background = Kit.Line;
            item.MouseLeave += (_, _) => item.Background = Brushes.Transparent;
            int index = i;
            item.MouseLeftButtonUp += (_, e) =>
            {
                e.Handled = true;
                _popup.IsOpen = false;
                Pick(index);
            };
            _list.Children.Add(item);
        }
    }

    void Pick(int index)
    {
        _selected = index;
        _text.Text = _options[index].Name;
        Chosen?.Invoke(index);
    }
}

/// <summary>A pill that is on or off. Clicking flips it and raises Toggled; setting On in code does not.</summary>
public sealed class Chip : Border
{
    readonly TextBlock _text;
    bool _on;

    public event Action? Toggled;

    public Chip(string text, bool on = false)
    {
        _text = Kit.T(text, 12.5);
        Child = _text;
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(14);
        Padding = new Thickness(12, 4, 12, 5);
        Margin = new Thickness(0, 0, 6, 6);
        Cursor = Cursors.Hand;
        _on = on;
        Paint();
        Kit.OnClick(this, () =>
        {
            On = !On;
            Toggled?.Invoke();
        });
    }

    public bool On
    {
        get => _on;
        set { _on = value; Paint(); }
    }

    void Paint()
    {
        Background = _on ? Kit.Accent : Brushes.Transparent;
        BorderBrush = _on ? Kit.Accent : Kit.Line;
        _text.Foreground = _on ? Kit.OnAccent : Kit.Dim;
    }
}

/// <summary>A tile: a label, a large value and a line under it.</summary>
public sealed class Stat : Border
{
    readonly TextBlock _value, _line;

    public Stat(string label, double valueSize)
    {
        Background = Kit.Panel;
        BorderBrush = Kit.Line;
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(10);
        Padding = new Thickness(16, 14, 16, 14);
        _value = Kit.T("–", valueSize, null, true, true);
        _line = Kit.T("", 12, Kit.Dim, false, true);
        Child = Kit.Stack(4, Kit.T(label, 12, Kit.Dim, false, true), _value, _line);
    }

    /// <summary>brush colours the value; null is the ordinary text colour.</summary>
    public void Set(string value, string line, Brush? brush = null)
    {
        _value.Text = value;
        _value.Foreground = brush ?? Kit.Fg;
        _line.Text = line;
    }
}

/// <summary>
/// A bar chart, one bar per value with its label under it and its Tip as a tool tip. With a goal above 0 the
/// values are percentages: the scale reaches at least 100 and a line marks the goal. Otherwise the tallest bar
/// fills the height.
/// </summary>
public sealed class Bars : Border
{
    readonly Grid _grid = new();

    /// <summary>The height of the bar area, without the labels.</summary>
    public double BarHeight { get; set; } = 140;

    public Bars() => Child = _grid;

    public void Set(IEnumerable<(string Label, double Value, string Tip)> bars, double goal, Func<double, Brush> colour)
    {
        var list = bars.ToList();
        _grid.Children.Clear();
        _grid.ColumnDefinitions.Clear();
        _grid.RowDefinitions.Clear();
        _grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(BarHeight) });
        _grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        if (list.Count == 0) return;

        static double Clean(double v) => double.IsFinite(v) && v > 0 ? v : 0;
        double top = list.Max(b => Clean(b.Value));
        double scale = goal > 0 ? Math.Max(100, top) : top;
        if (!(scale > 0)) scale = 1;

        var baseline = new Rectangle { Height = 1, Fill = Kit.Line, VerticalAlignment = VerticalAlignment.Bottom, IsHitTestVisible = false };
        Grid.SetColumnSpan(baseline, list.Count);
        _grid.Children.Add(baseline);

        for (int i = 0; i < list.Count; i++)
        {
            var (label, raw, tip) = list[i];
            var value = Clean(raw);
            _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // A value above nothing is at least 2 pixels tall, so it can be seen.
            double height = value <= 0 ? 0 : Math.Max(2, value / scale * BarHeight);
            var bar = new Border
            {
                Height = Math.Min(height, BarHeight),
                MaxWidth = 34,
                Margin = new Thickness(3, 0, 3, 0),
                VerticalAlignment = VerticalAlignment.Bottom,
                CornerRadius = new CornerRadius(3, 3, 0, 0),
                Background = colour(raw),
            };
            // The whole column carries the tool tip, so it shows above a short bar as well.
            var slot = new Border { Background = Brushes.Transparent, Child = bar, ToolTip = tip };
            Grid.SetColumn(slot, i);
            _grid.Children.Add(slot);

            var text = Kit.T(label, 11, Kit.Faint);
            text.HorizontalAlignment = HorizontalAlignment.Center;
            text.Margin = new Thickness(0, 6, 0, 0);
            Grid.SetColumn(text, i);
            Grid.SetRow(text, 1);
            _grid.Children.Add(text);
        }

        if (goal > 0)
        {
            var line = new Rectangle
            {
                Height = 1.5,
                Fill = Kit.Dim,
                Opacity = 0.6,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, Math.Min(goal, scale) / scale * BarHeight),
                IsHitTestVisible = false,
            };
            Grid.SetColumnSpan(line, list.Count);
            _grid.Children.Add(line);
        }
    }
}

/// <summary>
/// A table: a header row and rows of text under it, the columns sharing the width by their relative Width, a
/// column right-aligned when Right. Setting the same rows again changes nothing on screen.
/// </summary>
public sealed class Table : Border
{
    readonly (string Header, double Width, bool Right)[] _columns;
    readonly Grid _grid = new();
    List<string[]>? _rows;
    Brush?[][] _brushes = [];
    string _empty = "";

    public Table(params (string Header, double Width, bool Right)[] columns)
    {
        _columns = columns;
        foreach (var c in columns)
            _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(c.Width > 0 ? c.Width : 1, GridUnitType.Star) });
        Child = _grid;
        SetRows([]);
    }

    /// <summary>
    /// Shows rows (one string per column). colour(row, column) gives a cell's text colour, null for the
    /// ordinary one. emptyText shows under the header when there are no rows.
    /// </summary>
    public void SetRows(List<string[]> rows, Func<int, int, Brush?>? colour = null, string emptyText = "")
    {
        int n = _columns.Length;
        var brushes = rows.Select((_, r) => Enumerable.Range(0, n).Select(c => colour?.Invoke(r, c)).ToArray()).ToArray();
        if (Same(rows, brushes, emptyText)) return;
        _rows = rows.Select(r => r.ToArray()).ToList();
        _brushes = brushes;
        _empty = emptyText;

        _grid.Children.Clear();
        _grid.RowDefinitions.Clear();

        _grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (int c = 0; c < n; c++)
            Add(Cell(_columns[c].Header, c, 12, Kit.Dim, true, new Thickness(0, 0, 0, 8)), 0, c);

        for (int r = 0; r < rows.Count; r++)
        {
            Rule(r + 1);
            for (int c = 0; c < n; c++)
            {
                var text = c < rows[r].Length ? rows[r][c] : "";
                Add(Cell(text, c, 13, brushes[r][c] ?? Kit.Fg, false, new Thickness(0, 7, 0, 7)), r + 1, c);
            }
        }

        if (rows.Count == 0 && emptyText != "")
        {
            Rule(1);
            var empty = Kit.T(emptyText, 12.5, Kit.Faint, false, true);
            empty.Margin = new Thickness(0, 8, 0, 2);
            Grid.SetColumnSpan(empty, Math.Max(1, n));
            Add(empty, 1, 0);
        }
    }

    /// <summary>A new row, with the rule across its top.</summary>
    void Rule(int row)
    {
        _grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var rule = new Border { BorderBrush = Kit.Line, BorderThickness = new Thickness(0, 1, 0, 0) };
        Grid.SetColumnSpan(rule, Math.Max(1, _columns.Length));
        Add(rule, row, 0);
    }

    TextBlock Cell(string text, int column, double size, Brush brush, bool bold, Thickness margin)
    {
        var right = _columns[column].Right;
        var t = Kit.T(text, size, brush, bold);
        t.TextTrimming = TextTrimming.CharacterEllipsis;
        t.TextAlignment = right ? TextAlignment.Right : TextAlignment.Left;
        t.Margin = new Thickness(margin.Left + (right && column > 0 ? 8 : 0), margin.Top,
                                 margin.Right + (!right && column < _columns.Length - 1 ? 8 : 0), margin.Bottom);
        t.VerticalAlignment = VerticalAlignment.Center;
        return t;
    }

    void Add(UIElement e, int row, int column)
    {
        Grid.SetRow(e, row);
        Grid.SetColumn(e, column);
        _grid.Children.Add(e);
    }

    bool Same(List<string[]> rows, Brush?[][] brushes, string emptyText)
    {
        if (_rows == null || _rows.Count != rows.Count || _empty != emptyText) return false;
        for (int r = 0; r < rows.Count; r++)
        {
            if (!_rows[r].SequenceEqual(rows[r])) return false;
            for (int c = 0; c < brushes[r].Length; c++)
                if (!ReferenceEquals(_brushes[r][c], brushes[r][c])) return false;
        }
        return true;
    }
}
