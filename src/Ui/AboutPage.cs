/*
 * Builds a fixed, read-only information page: a wellbeing banner, four titled sections of
 * paragraphs and a version line read from Licensing.Version. All content is put together once in
 * the constructor. The page keeps no state and wires no events, so nothing on it changes while it
 * is open. The paragraphs are plain strings, so they have to be edited by hand whenever the
 * behaviour they describe changes.
 */
using System.Windows;
using Blink.Core;

namespace Blink.Ui;

/// <summary>What Blink does, its privacy, and the command line.</summary>
public sealed class AboutPage : PageBase
{
    public override string Title => "About";

    /// <summary>
    /// Every body paragraph goes through this helper, so the size 12.5 and the Kit.Dim colour they
    /// all share can be changed in one place.
    /// </summary>
    private static UIElement Para(string text) => Kit.T(text, 12.5, Kit.Dim, false, true);

    public AboutPage()
    {
        // Sections appear in the order of these arguments, with the banner first and the version
        // line last, so reordering the page means moving arguments here.
        Content = Kit.Stack(14,
            Ux.Banner("Blink is not medical advice. Its reminders and suggestions are general wellbeing ideas, not a diagnosis or a treatment. If you have eye strain, pain or any health concern, or a suggestion does not feel right for you, skip it and ask a qualified professional.", Kit.Accent),
            Kit.Titled("What Blink does",
                Kit.Stack(10,
                    Para("Blink notices how long you have been working without a pause and nudges you to rest your eyes, stand up and stretch. It counts working time only while the keyboard or mouse is in use, so a timer never runs on while you are away, and a pause that is as long as a break counts as that break."),
                    Para("It stays out of the way of a full-screen film, game or slideshow, of presentation mode and focus assist, and of calls (the microphone or camera in use). A reminder that falls due then is held and shown shortly after."),
                    Para("Eye rests follow the widely recommended 20-20-20 habit: every 20 minutes, look at something about 20 feet away for 20 seconds. Every interval and length can be changed under Breaks."))),
            Kit.Titled("A break can always be closed",
                Kit.Stack(10,
                    Para("Hold Esc for three seconds and any break closes, even a Strict one. Blink never blocks the keyboard or the mouse and never takes the keyboard focus: whatever you were typing into keeps receiving it, and the break's countdown simply waits until you stop."),
                    Para("Exit in the notification-area menu always works, and so does uninstalling from Windows Settings."))),
            Kit.Titled("Privacy",
                Kit.Stack(10,
                    Para("Blink asks Windows one question about input: how long ago the keyboard or mouse was last used. It installs no keyboard or mouse hook and never sees a key, a click, a window title or a web address."),
                    Para("It never opens the microphone or the camera. To know that a call is on, it reads Windows' own record of whether an app is using them."),
                    Para("Your settings and history are kept in one file on this PC. The only network calls are to the Mintmark store, for the licence and for update checks, and nothing about your activity is in them."))),
            Kit.Titled("Command line",
                Kit.Stack(8,
                    Para(@"Blink.exe --break [eye|short|long]     take a break now"),
                    Para(@"Blink.exe --pause [minutes|tomorrow]   pause; --resume to carry on"),
                    Para(@"Blink.exe --skip-next, --postpone, --skip [--confirm], --profile <name>, --status <file.json>"),
                    Para("These reach a running Blink and can do no more than its buttons: a Strict break is not skipped from the command line, and nothing works without a licence or a running trial."))),
            Kit.T("Blink " + Licensing.Version, 12, Kit.Faint));
    }
}
