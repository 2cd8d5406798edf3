/*
 * Lists every stored suggestion under the group it belongs to. Fill clears and rebuilds the whole
 * page from App.Data each time the page is shown and after every change. Switch on/off and Delete
 * save directly and then refill. Add and Edit open SuggestionDialog and save only when it returns
 * a Result.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Blink.Core;

namespace Blink.Ui;

/// <summary>The suggestions: what can appear during a break, and the pictures with them.</summary>
public sealed class SuggestionsPage : PageBase
{
    public override string Title => "Suggestions";
    private readonly StackPanel _root = new();

    public SuggestionsPage() => Content = _root;

    public override void Shown() => Fill();

    private void Fill()
    {
        _root.Children.Clear();
        var all = App.Data.Suggestions();

        var add = Kit.Btn("Add a suggestion", () => Edit(new Suggestion()));
        DockPanel.SetDock(add, Dock.Right);
        var head = new DockPanel();
        head.Children.Add(add);
        // The count is over all stored suggestions, including any whose group shows no section
        // below.
        head.Children.Add(Kit.T(
            $"One suggestion is shown at a time during a break: an eye exercise for an eye rest, anything for a longer break. {all.Count(s => s.On)} of {all.Count} are in use. " +
            "They are general wellbeing ideas, not medical advice: skip any that do not suit you.", 12.5, Kit.Dim, false, true));
        _root.Children.Add(Kit.Card(head));

        for (var g = 0; g < Suggestion.Groups.Length; g++)
        {
            var col = new StackPanel();
            // A suggestion whose Group is outside 0 to Groups.Length - 1 is listed under no
            // heading.
            foreach (var s in all.Where(s => s.Group == g))
            {
                var pic = Art.Draw(s.Art, 30, s.On ? Kit.Accent : Kit.Faint);
                pic.Margin = new Thickness(0, 0, 14, 0);
                pic.VerticalAlignment = VerticalAlignment.Top;

                var links = Kit.Line_(14,
                    Kit.Link(s.On ? "Switch off" : "Switch on", () => { s.On = !s.On; App.Data.SaveSuggestion(s); Fill(); }),
                    Kit.Link("Edit", () => Edit(s)),
                    Kit.Link("Delete", () => { App.Data.DeleteSuggestion(s.Id); Fill(); }));
                links.Margin = new Thickness(16, 0, 0, 0);

                var row = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
                // The picture docks left and the links dock right. The text is added last, so it
                // fills the space left between them.
                DockPanel.SetDock(pic, Dock.Left);
                DockPanel.SetDock(links, Dock.Right);
                row.Children.Add(pic);
                row.Children.Add(links);
                var text = Kit.T(s.Text, 13, s.On ? Kit.Fg : Kit.Faint, false, true);
                text.VerticalAlignment = VerticalAlignment.Top;
                row.Children.Add(text);
                col.Children.Add(row);
            }
            // An empty group still gets its heading, with a placeholder line.
            if (col.Children.Count == 0) col.Children.Add(Kit.T("None yet.", 12.5, Kit.Faint));
            var box = Kit.Titled(Suggestion.Groups[g], col);
            box.Margin = new Thickness(0, 14, 0, 0);
            _root.Children.Add(box);
        }
    }

    private void Edit(Suggestion s)
    {
        var d = new SuggestionDialog(s);
        d.ShowDialog();
        // Result is null when the dialog was cancelled or closed, and then nothing is saved or
        // redrawn.
        if (d.Result is not { } r) return;
        App.Data.SaveSuggestion(r);
        Fill();
    }
}
