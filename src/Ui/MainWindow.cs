using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Blink.Core;

namespace Blink.Ui;

/// <summary>The eight pages in a side list. Closing the window hides it to the tray.</summary>
public sealed class MainWindow : Window
{
    readonly PageBase[] _pages = [new TodayPage(), new BreaksPage(), new RemindersPage(), new SuggestionsPage(),
                                  new HistoryPage(), new SettingsPage(), new LicencePage(), new AboutPage()];
    readonly ListBox _side = new() { Width = 190, IsTextSearchEnabled = false, BorderThickness = new Thickness(0), Padding = new Thickness(0, 12, 0, 0) };
    readonly ScrollViewer _host = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(28, 24, 28, 28) };
    PageBase _shown;

    /// <summary>Made at once, hidden or not, so the hotkeys can be registered on it.</summary>
    public IntPtr Handle { get; }

    public MainWindow()
    {
        Title = "Blink";
        Width = 1060; Height = 760; MinWidth = 760; MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
        Background = Kit.Bg;
        Foreground = Kit.Fg;
        _side.Background = Kit.Panel;

        foreach (var p in _pages) _side.Items.Add(new ListBoxItem { Content = p.Title, Foreground = Kit.Fg, Padding = new Thickness(18, 9, 18, 9) });
        _side.SelectionChanged += (_, _) => { if (_side.SelectedIndex >= 0) Open(_pages[_side.SelectedIndex]); };
        var root = new DockPanel();
        DockPanel.SetDock(_side, Dock.Left);
        root.Children.Add(_side);
        root.Children.Add(_host);
        Content = root;

        _shown = _pages[0];
        _side.SelectedIndex = 0;
        Closing += (_, e) => { e.Cancel = true; Hide(); };
        IsVisibleChanged += (_, _) => { if (IsVisible) _shown.Shown(); Watch(); };

        Handle = new WindowInteropHelper(this).EnsureHandle();
        HwndSource.FromHwnd(Handle).AddHook((IntPtr _, int msg, IntPtr wParam, IntPtr _, ref bool handled) =>
        {
            if (msg == Native.WM_HOTKEY) { handled = true; App.Hotkey(wParam.ToInt32()); }
            return IntPtr.Zero;
        });
    }

    void Open(PageBase page)
    {
        _shown = page;
        _host.Content = page;
        page.Shown();
        Watch();
        page.Update(new LiveData(App.Engine.Version, Fmt.NowMs));
    }

    /// <summary>The Settings page's "Right now Blink sees" line needs full readings while it is on screen.</summary>
    void Watch() => App.Engine.Watch = IsVisible && _shown is SettingsPage;

    public void Update(LiveData d)
    {
        if (IsVisible) _shown.Update(d);
    }

    /// <summary>Without a licence or a running trial only the Licence page can be opened.</summary>
    public void Lock(bool locked)
    {
        for (int i = 0; i < _pages.Length; i++)
            ((ListBoxItem)_side.Items[i]).Visibility = locked && _pages[i] is not LicencePage ? Visibility.Collapsed : Visibility.Visible;
        _side.SelectedIndex = locked ? Array.FindIndex(_pages, p => p is LicencePage) : 0;
    }
}
