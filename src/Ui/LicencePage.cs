/*
 * Shows the licence state and lets the user enter a key, re-check, deactivate, open the store or
 * account pages, and check for and install updates. Render rebuilds the status card from
 * Licensing.Status; it runs when the page is built, each time it is shown, and on every
 * Licensing.Changed event. Each button action goes through Busy, which lets only one run at a
 * time. Licence actions write the status they get back through Licensing.Set and report in _note.
 * Update actions keep the offered update in Licensing.PendingUpdate between CheckUpdate and
 * Install, and report in _updateText.
 */
using Blink.Core;
using Mint.Client;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Blink.Ui;

public sealed class LicencePage : PageBase
{
    private readonly TextBlock _state, _message, _detail, _note;
    private readonly TextBox _key;
    private readonly Button _activate, _buy, _check, _deactivate, _manage;
    private readonly StackPanel _keyPanel, _ownerPanel;
    private readonly TextBlock _updateText;
    private readonly Button _updateCheck, _install;
    private bool _busy;

    public override string Title => "Licence";

    private static Button Btn(string text) => new()
    {
        Content = text,
        Margin = new Thickness(0, 0, 10, 0)
    };

    /// <summary>
    /// Lays the given elements out in a row, each centred vertically so the text box and buttons
    /// line up.
    /// </summary>
    private static StackPanel Line(params UIElement[] kids)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var k in kids)
        {
            if (k is FrameworkElement f) f.VerticalAlignment = VerticalAlignment.Center;
            p.Children.Add(k);
        }
        return p;
    }

    public LicencePage()
    {
        _state = Kit.T("", 24, bold: true);
        _message = Kit.T("", 13.5, wrap: true);
        _detail = Kit.T("", 12.5, Kit.Dim, wrap: true);
        _note = Kit.T("", 12.5, Kit.Dim, wrap: true);
        _key = new TextBox { Width = 330, TextAlignment = TextAlignment.Left, CharacterCasing = CharacterCasing.Upper };

        _activate = Btn("Activate");
        _buy = Btn("Buy a licence");
        _check = Btn("Check licence now");
        _deactivate = Btn("Deactivate this PC");
        _manage = Btn("Manage licence online");
        _updateText = Kit.T("", 13, wrap: true);
        _updateCheck = Btn("Check for updates");
        _install = Btn("Download and install");

        _key.Margin = new Thickness(0, 0, 10, 0);

        _keyPanel = Kit.Stack(12, Kit.T("Enter the licence key from your purchase email to use Blink on this PC.", 13, Kit.Dim, wrap: true),
            Line(_key, _activate, _buy));
        _activate.Content = "Enter licence key";
        _ownerPanel = Kit.Stack(0, Line(_check, _deactivate, _manage));

        _activate.Click += async (_, _) => await Activate();
        // Enter in the key box does the same as the button; Busy drops the second call if an
        // activation is already running.
        _key.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await Activate(); };
        _buy.Click += (_, _) => Open(Licensing.StoreUrl);
        _manage.Click += (_, _) => Open(Licensing.ManageUrl);
        _check.Click += async (_, _) => await Check();
        _deactivate.Click += async (_, _) => await Deactivate();
        _updateCheck.Click += async (_, _) => await CheckUpdate();
        _install.Click += async (_, _) => await Install();

        Content = Kit.Stack(14,
            Kit.Card(Kit.Stack(8, _state, _message, _detail), 16),
            Kit.Card(Kit.Stack(12, _keyPanel, _ownerPanel, _note), 16),
            Kit.Titled("How the licence works", Kit.Stack(10,
                Kit.T("Blink needs a licence. The 14-day trial has everything; when it ends without " +
                      "a licence, Blink stops and only this page opens: every timer and reminder stops, " +
                      "any break on screen closes and the keyboard shortcuts are given back to Windows. " +
                      "Nothing is deleted: your settings, profiles and history stay on " +
                      "this PC and work again as soon as a licence is active.", 12.5, Kit.Dim, wrap: true),
                Kit.T("A licence is a one-time purchase for one PC and covers every version released " +
                      "in the following 12 months. The version you have keeps working after that.", 12.5, Kit.Dim, wrap: true))),
            Kit.Titled("Updates", Kit.Stack(12, _updateText, Line(_updateCheck, _install))));

        _updateText.Text = "You have version " + Licensing.Version + ".";
        _install.Visibility = Visibility.Collapsed;

        // Any change to the licence status, from this page or elsewhere, redraws the card.
        Licensing.Changed += Render;
        Render();
    }

    /// <summary>
    /// Clears the previous action's note so an old result is not shown on a later visit, then shows
    /// any update found earlier.
    /// </summary>
    public override void Shown()
    {
        _note.Text = "";
        Render();
        ShowPendingUpdate();
    }

    private void Render()
    {
        var s = Licensing.Status;
        _state.Text = Licensing.ShortLabel(s);
        // Green when licensed, accent while Blink can still run (for example during the trial),
        // and the warning colour once it has stopped.
        _state.Foreground = s.State == LicenceState.Licensed ? Kit.Good : (s.CanRun ? Kit.Accent : Kit.Watch);

        _message.Text = s.State switch
        {
            LicenceState.Trial => "Everything is unlocked during the trial. When it ends, Blink stops " +
                                  "reminding and opens only this page until a licence key is entered.",
            LicenceState.Expired => "The trial has ended, so Blink has stopped: no timer is running and " +
                                    "no reminder or break screen will appear. Enter a licence key, or buy " +
                                    "one, to use it again. Your settings, profiles and history are still " +
                                    "on this PC.",
            LicenceState.Licensed => s.Message,
            _ => s.Message + " Blink has stopped reminding until this is put right."
        };

        var lines = new List<string>();
        if (s.Licence != null)
        {
            lines.Add($"Covers versions released until {s.Licence.UpdatesUntil:d MMM yyyy}.");
            // A null OfflineUntil means the licence never needs the server again; otherwise the
            // local date is shown.
            lines.Add(s.Licence.OfflineUntil is { } until
                ? $"Works without reaching the licence server until {until.LocalDateTime:d MMM yyyy}; it re-checks by itself when it can."
                : "Works without reaching the licence server indefinitely.");
        }
        if (s.LicenceFileRejected) lines.Add("A licence file on this PC was not genuine and was ignored.");

        // Detail lines are joined into one paragraph and hidden when there are none, such as a
        // trial with no rejected file.
        _detail.Text = string.Join(" ", lines);
        _detail.Visibility = lines.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        // Which panel shows depends only on whether a licence object exists, not on the state
        // label: with a licence, the owner actions; without one, key entry.
        bool entitled = s.Licence != null;
        _keyPanel.Visibility = entitled ? Visibility.Collapsed : Visibility.Visible;
        _ownerPanel.Visibility = entitled ? Visibility.Visible : Visibility.Collapsed;
        // Keeps the note visible after a redraw if an action left text in it.
        _note.Visibility = _note.Text == "" ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Shows an action's result in green, or in the problem colour when problem is true; empty text
    /// hides the note.
    /// </summary>
    private void Say(string text, bool problem = false)
    {
        _note.Text = text;
        _note.Foreground = problem ? Kit.Bad : Kit.Good;
        _note.Visibility = text == "" ? Visibility.Collapsed : Visibility.Visible;
    }

    private static void Open(string url)
    {
        // UseShellExecute is needed so a URL opens in the default browser instead of being run as
        // a program; a failure is only logged.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose(); }
        catch (Exception e) { Log.Write("Open link: " + e.Message); }
    }

    /// <summary>Runs one licence action at a time and shows what went wrong, if anything.</summary>
    private async Task Busy(Func<Task> action)
    {
        // A click that arrives while another action runs is ignored, not queued. Exceptions the
        // action does not catch itself are logged and shown in the note.
        if (_busy) return;
        _busy = true;
        try { await action(); }
        catch (Exception e) { Log.Write("Licence action: " + e); Say("Something went wrong: " + e.Message, true); }
        finally { _busy = false; }
    }

    private Task Activate() => Busy(async () =>
    {
        string key = _key.Text.Trim();
        // A blank key is refused before any call to the server.
        if (key == "") { Say("Enter your licence key first.", true); return; }

        // Clears the previous note so it is not shown while the request is running.
        Say("");
        var result = await Licensing.Client.ActivateAsync(key);

        // The key stays in the box after a failure so it can be corrected; it is cleared only once
        // activation succeeds.
        if (result.Success) _key.Clear();

        // The status from the result is applied whether or not activation succeeded.
        Licensing.Set(result.Status);
        Say(result.Success ? "Activated. Thank you." : result.Message, !result.Success);
    });

    private Task Check() => Busy(async () =>
    {
        // force asks for a check with the server even if one was made recently; the status it
        // returns is applied for every outcome.
        var result = await Licensing.Client.RefreshAsync(force: true);
        Licensing.Set(result.Status);

        switch (result.Outcome)
        {
            case CheckOutcome.Confirmed: Say("Confirmed with the licence server just now.", false); break;
            case CheckOutcome.Unreachable: Say("The licence server could not be reached, so nothing changed.", true); break;
            case CheckOutcome.Rejected: Say(result.Status.Message, true); break;
        }
    });

    private Task Deactivate() => Busy(async () =>
    {
        // Cancelling the dialog returns before anything reaches the server.
        if (MessageBox.Show(Window.GetWindow(this), "Deactivate this PC so the licence can be used on another one?",
            "Blink", MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;

        bool queued = await Licensing.Client.DeactivateAsync();
        // Reloads the stored licence and then publishes it, so the page and the rest of the app
        // see the state after deactivation.
        Licensing.Reload();
        Licensing.Set(Licensing.Status);

        Say(queued ? "This PC is deactivated. The licence can now be used on another PC."
                  : "The licence server could not be reached, so this PC is still activated.",
            !queued);
    });

    private void ShowPendingUpdate()
    {
        var u = Licensing.PendingUpdate;
        if (u == null) return;
        // Size is in bytes and is shown in MB to one decimal place; 52428800 bytes gives 50.0 MB.
        // TrimEnd drops the trailing newline when there are no notes.
        _updateText.Text = $"Version {u.Version} is available ({u.Size / 1048576.0:0.0} MB). You have {Licensing.Version}.\n{u.Notes}".TrimEnd();
        _install.Visibility = Visibility.Visible;
    }

    private Task CheckUpdate() => Busy(async () =>
    {
        // Clears any earlier offer first, so a failed check leaves no Install button for an update
        // that was not confirmed.
        _install.Visibility = Visibility.Collapsed;
        Licensing.PendingUpdate = null;
        try
        {
            var check = await Licensing.Client.CheckForUpdateAsync();
            Licensing.PendingUpdate = check.Update;
            if (check.Update != null) ShowPendingUpdate();
            else if (!check.Entitled)
                _updateText.Text = $"Version {check.LatestVersion} is out, but your licence's update " +
                                   $"period has ended. Renew at {check.RenewUrl} to get it. " +
                                   $"Version {Licensing.Version} keeps working.";
            else _updateText.Text = "You have the latest version (" + Licensing.Version + ").";
        }
        catch (UpdateVerificationException e) { _updateText.Text = e.Message; }
        catch (MintUnreachableException) { _updateText.Text = "The update server could not be reached."; }
    });

    private Task Install() => Busy(async () =>
    {
        var update = Licensing.PendingUpdate;
        // Does nothing unless a check has stored an update.
        if (update == null) return;
        try
        {
            // The progress value is a fraction from 0 to 1, so 0.425 shows as 43%. The Progress
            // object reports on the UI thread that created it.
            var progress = new Progress<double>(p => _updateText.Text = $"Downloading version {update.Version}… {p * 100:0}%");
            string file = await Licensing.Client.DownloadUpdateAsync(update, progress);
            _updateText.Text = "Verified. Installing…";
            // The installer is started with silent switches, and then the app quits so the
            // installer can replace its files.
            Licensing.Client.LaunchInstaller(file, update, "/SILENT /SUPPRESSMSGBOXES /NORESTART");
            App.QuitForUpdate();
        }
        catch (UpdateVerificationException e) { _updateText.Text = e.Message; }
        catch (MintUnreachableException) { _updateText.Text = "The update could not be downloaded. Nothing was installed."; }
        catch (System.ComponentModel.Win32Exception) { _updateText.Text = "The installer could not be started. Nothing was installed."; }
    });
}
