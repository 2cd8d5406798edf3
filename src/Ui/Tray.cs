using System.Windows.Forms;

namespace Blink.Ui;

/// <summary>The notification-area icon and its menu.</summary>
public sealed class Tray : IDisposable
{
    readonly NotifyIcon _icon = new() { Text = "Blink", Icon = System.Drawing.SystemIcons.Application };

    public Tray()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open Blink", null, (_, _) => App.ShowWindow());
        menu.Items.Add(new ToolStripSeparator());
        var actions = new ToolStripMenuItem[]
        {
            new("Take a break now", null, (_, _) => App.BreakNow(-1)),
            new("Pause for 30 minutes", null, (_, _) => { if (App.Engine.Paused) App.Resume(); else App.Pause(30); }),
            new("Skip the next break", null, (_, _) => App.SkipNext()),
            new("Profile"),
        };
        menu.Items.AddRange(actions);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => App.Quit());

        // Filled as the menu opens, so it always shows the current state.
        menu.Opening += (_, _) =>
        {
            var e = App.Engine;
            actions[1].Text = e.Paused ? "Resume" : "Pause for 30 minutes";
            actions[3].DropDownItems.Clear();
            foreach (var p in e.Profiles)
            {
                long id = p.Id;
                actions[3].DropDownItems.Add(new ToolStripMenuItem(p.Name, null, (_, _) => App.SetProfile(id)) { Checked = id == e.Profile.Id });
            }
            foreach (var a in actions) a.Enabled = e.Allowed();
        };
        _icon.ContextMenuStrip = menu;
        _icon.DoubleClick += (_, _) => App.ShowWindow();
        _icon.Visible = true;
    }

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.Dispose();
    }
}
