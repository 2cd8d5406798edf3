/*
 * Builds a modal form for one suggestion. The chosen picture and group are kept in local variables
 * that the picker and the group pills update. Save checks the text, builds a new Suggestion from
 * those locals into Result and closes. Cancel leaves Result null.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Blink.Core;

namespace Blink.Ui;

/// <summary>One suggestion: its wording, its group and its picture.</summary>
public sealed class SuggestionDialog : Dialog
{
    public Suggestion? Result { get; private set; }

    public SuggestionDialog(Suggestion s)
    {
        Title = s.Id == 0 ? "Add a suggestion" : "Edit the suggestion";
        var art = s.Art;
        var group = s.Group;
        var text = Ux.Input(s.Text, 300);
        var note = Kit.T("", 12.5);

        var preview = new Border { Width = 60, Height = 60, HorizontalAlignment = HorizontalAlignment.Left };

        // Declared before it is assigned so that the options callback given to the constructor can
        // refer to the picker itself.
        Picker picker = null!;
        picker = new Picker(Kit.Brush("#FFFFFF", "#1F262C"), () =>
        {
            var all = Art.All.ToList();
            // A key not found in Art.All gives index -1, which is raised to 0, so the first
            // picture is shown as selected.
            picker.SetOptions(all.Select(a => (a.Label, (System.Windows.Media.Brush?)null)), Math.Max(0, all.FindIndex(a => a.Key == art)));
        });
        picker.Chosen += i =>
        {
            art = Art.All[i].Key;
            // A chosen picture is redrawn in Kit.Accent, while the first drawing is made without a
            // colour argument.
            preview.Child = Art.Draw(art, 60, Kit.Accent);
        };

        // Each pill's value is its index in Suggestion.Groups, and the pill for s.Group starts
        // selected.
        var groups = Kit.Pills(Suggestion.Groups.Select((n, i) => (n, i)).ToArray(), s.Group, v => group = v);

        void Save()
        {
            if (text.Text.Trim().Length == 0) { note.Text = "Give the suggestion some text."; return; }
            // A new Id of 0 is always switched on; an existing suggestion keeps its own On.
            Result = new Suggestion { Id = s.Id, Group = group, Art = art, Text = text.Text.Trim(), On = s.Id == 0 || s.On };
            Close();
        }

        Body = Kit.Stack(14,
            Kit.Stack(6, Kit.T("Shown during", 12, Kit.Dim), groups),
            Kit.Titled("Wording", Kit.Stack(8,
                text,
                Kit.T("Short, present tense and doable now: \"Look away from the screen for twenty seconds\" works; \"Think about your eyes\" does not.", 12, Kit.Dim, false, true))),
            Kit.Line_(12,
                Kit.Stack(6, Kit.T("Picture", 12, Kit.Dim), picker),
                preview),
            note,
            Kit.Line_(8, Kit.Btn("Save", Save, accent: true), Kit.Btn("Cancel", Close)));
        preview.Child = Art.Draw(art, 60);
        Loaded += (_, _) => text.Focus();
    }
}
