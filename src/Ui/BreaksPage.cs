/*
 * Edits a working copy of one break profile and writes it back on demand. Shown and the profile
 * pills clone a profile into _edit, and Build redraws every card and registers one reader closure
 * per card in _read. Read runs those closures to copy text boxes, checks and pill choices into
 * _edit, and Save persists _edit, reloads the engine and clears _key. Update compares a key of the
 * active profile Id and the profile count with _key and rebuilds only when it changed. Read has to
 * run before each rebuild or save, because Build throws away the controls that hold unsaved input.
 */
using System.Linq;
using System.Windows.Controls;
using Blink.Core;

namespace Blink.Ui;

/// <summary>BREAKS: one switch each, how they look, and how strict they are.</summary>
public sealed class BreaksPage : PageBase
{
    public override string Title { get { return "Breaks"; } }

    readonly StackPanel _root = new();
    Profile _edit = new();
    /// <summary>
    /// Reader closures registered by Build, one per card. Build clears the list, so only the
    /// controls on screen are read.
    /// </summary>
    readonly List<Action> _read = [];
    readonly TextBlock _note = Kit.T("", 12.5, Kit.Good);
    /// <summary>
    /// Active profile Id and profile count as of the last Build, for example "3:2". An empty value
    /// makes the next Update rebuild.
    /// </summary>
    string _key = "";

    public BreaksPage()
    {
        Content = _root;
    }

    public override void Shown()
    {
        // The page edits a clone, so nothing reaches the engine's profile until Save.
        _edit = App.Engine.Profile.Clone();
        _note.Text = "";
        Build();
    }

    public override void Update(LiveData d)
    {
        var key = App.Engine.Profile.Id + ":" + App.Engine.Profiles.Count;
        if (key == _key) return;
        // Pending edits are read first, so the rebuild keeps fields not yet saved.
        Read();
        // If the edited profile is no longer among the engine's profiles, editing falls back to
        // the active one. This check is skipped while _key is empty, as it is right after Save
        // wrote the edited profile.
        if (_key != "" && App.Engine.Profiles.All(p => p.Id != _edit.Id)) _edit = App.Engine.Profile.Clone();
        Build();
    }

    void Build()
    {
        var engine = App.Engine;
        // Recorded before drawing, so later Updates treat this state as current.
        _key = engine.Profile.Id + ":" + engine.Profiles.Count;
        _read.Clear();
        _root.Children.Clear();

        // profiles
        var pick = Kit.Pills([.. engine.Profiles.Select((p, i) => (p.Name + (p.Id == engine.Profile.Id ? "  ·  in use" : ""), i))],
            engine.Profiles.FindIndex(p => p.Id == _edit.Id), i =>
            {
                // Picking a pill loads that profile without calling Read, so unsaved edits to the
                // previous one are dropped.
                _edit = App.Engine.Profiles[i].Clone();
                _note.Text = "";
                Build();
            });
        var pbar = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        pbar.Children.Add(Ux.Ghost("New profile", () =>
        {
            var name = Dialog.Prompt("New profile", "A name for the new profile. It starts as a copy of this one.");
            if (name == null) return;
            Read();
            // Read ran first, so the copy carries the current unsaved edits.
            var p = _edit.Clone();
            // An Id of 0 is saved as a new row, not as an overwrite of the source.
            p.Id = 0;
            p.Name = name;
            App.Data.SaveProfile(p);
            App.Engine.Reload();
            _edit = p;
            Build();
        }));
        pbar.Children.Add(Ux.Ghost("Rename", () =>
        {
            var name = Dialog.Prompt("Rename profile", "The profile's name.", _edit.Name);
            if (name == null) return;
            Read();
            _edit.Name = name;
            Save("Renamed.");
        }));
        // Delete is offered only when another profile exists and the edited one is not active, so
        // the active profile cannot be deleted here.
        if (engine.Profiles.Count > 1 && _edit.Id != engine.Profile.Id)
            pbar.Children.Add(Ux.Ghost("Delete", () =>
            {
                if (!Dialog.Confirm("Delete profile", "Delete the profile \"" + _edit.Name + "\"? The history it produced is kept.", "Delete")) return;
                App.Data.DeleteProfile(_edit.Id);
                App.Engine.Reload();
                _edit = App.Engine.Profile.Clone();
                Build();
            }));
        var banner = new System.Windows.Controls.DockPanel();
        // pbar is docked right and added first, so the pill row, added last, fills the remaining
        // width.
        System.Windows.Controls.DockPanel.SetDock(pbar, System.Windows.Controls.Dock.Right);
        banner.Children.Add(pbar);
        banner.Children.Add(pick);
        _root.Children.Add(Kit.Card(Kit.Stack(10, banner,
            Kit.T("A profile holds its own intervals and strictness. Switch between them here, on the Today page or from the notification area.", 12, Kit.Faint, italic: true))));

        // the three
        for (var k = 0; k < 3; k++) Add(KindCard(k));

        // postponing
        var postpone = Ux.Input(_edit.PostponeMin.ToString(), 54);
        var firm = Ux.Input(_edit.FirmPostpones.ToString(), 54);
        _read.Add(() =>
        {
            // Ux.Int gets the current value and the bounds for each box: 1 to 60 minutes, and 0 to
            // 20 postpones.
            _edit.PostponeMin = Ux.Int(postpone, _edit.PostponeMin, 1, 60);
            _edit.FirmPostpones = Ux.Int(firm, _edit.FirmPostpones, 0, 20);
        });
        Add(Kit.Titled("Putting a break off", Kit.Stack(12,
            Kit.Line_(8, "Postpone moves a break back by", postpone, "minutes.   A Firm break can be postponed", firm, "times a day."),
            Kit.T("Gentle: skip and postpone freely.   Firm: a limited number of postpones a day, and Skip has to be clicked twice.   Strict: no Skip or Postpone button at all.", 12.5, Kit.Dim, italic: true),
            Kit.T("Whatever the strictness, holding Esc for three seconds always closes a break. Blink never blocks the keyboard or mouse.", 12.5, Kit.Dim, italic: true))));

        var save = Kit.Btn("Save changes", () => { Read(); Save("Saved."); });
        // Reads and saves before switching, so the engine uses the edited values. Build then hides
        // this button, because the edited profile is now the active one.
        var use = Ux.Ghost("Use this profile now", () => { Read(); Save(""); App.SetProfile(_edit.Id); _note.Text = "Now using " + _edit.Name + "."; Build(); });
        use.Visibility = _edit.Id == engine.Profile.Id ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        use.Margin = new System.Windows.Thickness(10, 0, 0, 0);
        _note.Margin = new System.Windows.Thickness(14, 0, 0, 0);
        Add(Kit.Line_(12, save, use, _note));
    }

    void Add(System.Windows.UIElement card)
    {
        if (card is System.Windows.FrameworkElement f) f.Margin = new System.Windows.Thickness(0, 14, 0, 0);
        _root.Children.Add(card);
    }

    void Read()
    {
        // Each closure copies one card's controls into _edit.
        foreach (var f in _read) f();
    }

    void Save(string said)
    {
        App.Data.SaveProfile(_edit);
        App.Engine.Reload();
        _note.Text = said;
        // Clearing _key makes the next Update rebuild even when the Id and the profile count are
        // unchanged.
        _key = "";
        App.Kick();
    }

    System.Windows.UIElement KindCard(int kind)
    {
        // kind indexes both Breaks and Kind.Names. Build passes 0, 1 and 2.
        var b = _edit.Breaks[kind];

        var on = Kit.Check(Kind.Names[kind] + " on");
        on.IsChecked = b.On;

        // The eye break's length is entered in seconds. The other two lengths are entered in whole
        // minutes.
        var seconds = kind == Kind.Eye;
        // For the long break, this box holds the number of short breaks before it, stored on the
        // profile as LongAfter.
        var interval = Ux.Input((kind == Kind.Long ? _edit.LongAfter : b.IntervalMin).ToString(), 54);
        // Minute lengths show as LengthSec / 60 with a floor of 1, so 30 seconds and 90 seconds
        // both show as 1.
        var length = Ux.Input((seconds ? b.LengthSec : Math.Max(1, b.LengthSec / 60)).ToString(), 54);
        var heads = Ux.Input(b.HeadsUpSec.ToString(), 54);
        // The pill callbacks update these locals, and they reach b only when Read runs.
        var style = b.Style;
        var strictness = b.Strictness;
        _read.Add(() =>
        {
            b.On = on.IsChecked == true;
            if (kind == Kind.Long) _edit.LongAfter = Ux.Int(interval, _edit.LongAfter, 1, 12);
            else b.IntervalMin = Ux.Int(interval, b.IntervalMin, 1, 480);
            // Minute entries are stored times 60: entering 2 stores 120, within 60 to 7200
            // seconds. Eye lengths stay in seconds, from 5 to 600.
            b.LengthSec = seconds ? Ux.Int(length, b.LengthSec, 5, 600) : Ux.Int(length, b.LengthSec / 60, 1, 120) * 60;
            b.HeadsUpSec = Ux.Int(heads, b.HeadsUpSec, 0, 300);
            b.Style = style;
            b.Strictness = strictness;
        });

        StackPanel howLong;
        switch (kind)
        {
            case Kind.Eye:
                howLong = Kit.Line_(8, "Every", interval, "minutes of work, look at something far away for", length, "seconds.");
                break;
            case Kind.Short:
                howLong = Kit.Line_(8, "Every", interval, "minutes of work,", length, "minutes away from the screen.");
                break;
            default:
                howLong = Kit.Line_(8, "After", interval, "short breaks, the next break is a long one:", length, "minutes.");
                break;
        }

        // Each pill pairs a name with its index, so the stored value is the position in
        // Look.Names.
        var looks = Kit.Pills([.. Look.Names.Select((n, i) => (n, i))], style, v => { style = v; });
        var strict = Kit.Pills([.. Strictness.Names.Select((n, i) => (n, i))], strictness, v => { strictness = v; });

        // Try it now saves, makes the edited profile active if it is not already, and then asks
        // for an immediate break of this kind.
        var body = Kit.Stack(12,
            on,
            howLong,
            Kit.Line_(12, Kit.T("Appears as", 12.5, Kit.Dim), looks),
            Kit.Line_(12, Kit.T("Strictness", 12.5, Kit.Dim), strict),
            Kit.Line_(8, "Heads-up", heads, "seconds before (0 for none).",
                Kit.Link("Try it now", () => { Read(); Save(""); if (_edit.Id != App.Engine.Profile.Id) App.SetProfile(_edit.Id); App.BreakNow(kind); })));

        string hint;
        switch (kind)
        {
            case Kind.Eye: hint = "The widely recommended 20-20-20 habit: every 20 minutes, look at something about 20 feet away for 20 seconds."; break;
            case Kind.Short: hint = "Stand up, stretch, look away. Taking a short break also restarts the eye-rest timer."; break;
            // The extra sentence depends on whether short breaks were on in _edit when the card
            // was built.
            default: hint = "The long break takes the place of the short one when its turn comes." + (_edit.Breaks[Kind.Short].On ? "" : " With short breaks off, every break on that timer is a long one."); break;
        }
        return Kit.Titled(Kind.Names[kind], Kit.Stack(12, body, Kit.T(hint, 12, Kit.Faint, italic: true)));
    }
}
