using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Blink.Ui;

/// <summary>
/// A modal window sized to its content, in Kit's colours, owned by the main window when that is on screen.
/// Subclasses set Title and Body and close themselves; Esc closes any dialog (as a cancel). Show it with
/// ShowDialog.
/// </summary>
public class Dialog : Window
{
    readonly Border _frame = new() { Padding = new Thickness(22, 20, 22, 20) };

    public Dialog()
    {
        Title = "Blink";
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        // Keeps long wrapping text from stretching the window across the screen.
        MaxWidth = 760;
        Background = Kit.Bg;
        Foreground = Kit.Fg;
        FontFamily = new FontFamily("Segoe UI");
        FontSize = 13;
        UseLayoutRounding = true;
        Content = _frame;

        // Owned by the main window only while it is on screen: an owner that is hidden or minimised would hide
        // the dialog too, and the break windows and cards come and go on their own.
        var main = Application.Current?.MainWindow;
        if (main is not null and not Dialog and not CornerCard and not BreakScreen
            && main.IsVisible && main.WindowState != WindowState.Minimized)
        {
            Owner = main;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
        }
        else
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ShowInTaskbar = true;
        }

        KeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            e.Handled = true;
            Close();
        };
    }

    /// <summary>What the dialog shows, inside its padding.</summary>
    public UIElement? Body
    {
        get => _frame.Child;
        set => _frame.Child = value;
    }

    /// <summary>A question's wrapped text, kept to a readable width.</summary>
    static TextBlock Said(string text)
    {
        var said = Kit.T(text, 13, null, false, true);
        said.MaxWidth = 420;
        said.HorizontalAlignment = HorizontalAlignment.Left;
        return said;
    }

    /// <summary>
    /// Asks for a line of text. Returns it trimmed, or null when cancelled (Cancel, Esc or closing the window).
    /// Enter is OK; OK does nothing while the box is blank.
    /// </summary>
    public static string? Prompt(string title, string text, string value = "")
    {
        var d = new Dialog { Title = title };
        string? result = null;
        var box = Ux.Input(value, 340);
        var said = Said(text);

        void Ok()
        {
            var v = box.Text.Trim();
            if (v.Length == 0) { box.Focus(); return; }
            result = v;
            d.Close();
        }

        box.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            Ok();
        };
        d.Body = Kit.Stack(14, said, box, Kit.Line_(8, Kit.Btn("OK", Ok, accent: true), Kit.Btn("Cancel", d.Close)));
        d.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
        d.ShowDialog();
        return result;
    }

    /// <summary>Asks a yes-or-no question; true only when the button named yes is clicked.</summary>
    public static bool Confirm(string title, string text, string yes)
    {
        var d = new Dialog { Title = title };
        bool result = false;
        var said = Said(text);
        var cancel = Kit.Btn("Cancel", d.Close);
        d.Body = Kit.Stack(18, said, Kit.Line_(8, Kit.Btn(yes, () => { result = true; d.Close(); }, accent: true), cancel));
        // The safe answer has the focus, so a stray Enter or Space does not confirm.
        d.Loaded += (_, _) => cancel.Focus();
        d.ShowDialog();
        return result;
    }
}
