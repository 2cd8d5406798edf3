/*
 * Builds a modal form for one reminder, starting from the given reminder or, when none is given,
 * from a new one with a 60-minute interval. Save checks the text, puts a new Reminder in Result
 * and closes. Cancel closes with Result left null, which is how a caller tells the two apart.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Blink.Core;

namespace Blink.Ui;

/// <summary>A reminder made or edited.</summary>
public sealed class ReminderDialog : Dialog
{
    public Reminder? Result { get; private set; }

    public ReminderDialog(Reminder? given)
    {
        // An Id of 0 marks a reminder that is not yet stored; it picks the title here and switches
        // a new reminder on in Save.
        var m = given ?? new Reminder { IntervalMin = 60 };
        Title = m.Id == 0 ? "Add a reminder" : "Edit a reminder";
        var text = Ux.Input(m.Text, 600);
        var note = Kit.T("", 12.5);
        var minutes = Ux.Input(m.IntervalMin.ToString(), 96);

        void Save()
        {
            if (text.Text.Trim().Length == 0) { note.Text = "Give the reminder some text."; return; }
            // A fresh object is built, so the given reminder is never changed. The interval goes
            // through Ux.Int with the old value and the limits 1 to 1440.
            Result = new Reminder
            {
                Id = m.Id,
                Text = text.Text.Trim(),
                IntervalMin = Ux.Int(minutes, m.IntervalMin, 1, 1440),
                On = m.Id == 0 || m.On,
            };
            Close();
        }

        Body = Kit.Stack(14,
            Kit.Titled("What should it say?", Kit.Stack(10,
                text,
                Kit.T("Short is best: it is shown for a few seconds, inside whatever you are working in.", 12, Kit.Dim, false, true))),
            Kit.Titled("How often?", Kit.Stack(10,
                Kit.Line_(8, "Every", minutes, "minutes"),
                Kit.T("For one at a set time of day, use a schedule instead.", 12, Kit.Dim, false, true))),
            note,
            Kit.Line_(8, Kit.Btn("Save", Save, accent: true), Kit.Btn("Cancel", Close)));
        // Enter runs the same Save as the button, so empty text is still refused.
        KeyDown += (_, e) => { if (e.Key == Key.Enter) Save(); };
        Loaded += (_, _) => text.Focus();
    }
}
