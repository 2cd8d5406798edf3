using System.Text.Json;

namespace Blink.Core;

/// <summary>One command line, as it travels to the running app.</summary>
public sealed class Command
{
    /// <summary>break, pause, resume, skip-next, postpone, skip, profile, status or show.</summary>
    public string Verb { get; set; } = "";
    public string Arg { get; set; } = "";
    public bool Confirm { get; set; }
}

public sealed class Reply
{
    public bool Ok { get; set; }
    public string Message { get; set; } = "";
    /// <summary>The Engine's Status(), for --status.</summary>
    public JsonElement? Status { get; set; }
}

/// <summary>Turns a command line into a Command, and runs a Command against the Engine as its button would.</summary>
public static class Commands
{
    /// <summary>The arguments as one Command: "show" when none names a verb. --tray is not a command.</summary>
    public static Command Parse(string[] args)
    {
        var c = new Command { Verb = "show" };
        for (int i = 0; i < args.Length; i++)
        {
            var a = args[i];
            if (a == "--confirm") { c.Confirm = true; continue; }
            if (a == "--tray") continue;
            c.Verb = a.StartsWith("--") ? a[2..] : a;
            // The next word is this verb's argument unless it is another option.
            if (i + 1 < args.Length && !args[i + 1].StartsWith("--")) c.Arg = args[++i];
        }
        return c;
    }

    public static Reply Run(Engine e, Command c)
    {
        if (!e.Allowed()) return No("Blink needs a licence or a running trial.");
        switch (c.Verb)
        {
            case "break":
            {
                int kind = c.Arg == "" ? -1 : Array.IndexOf(Kind.Keys, c.Arg.ToLowerInvariant());
                if (c.Arg != "" && kind < 0) return No($"Unknown break \"{c.Arg}\": use eye, short or long.");
                return e.BreakNow(kind) is { } why ? No(why) : Yes(Kind.Names[e.Kind] + " started.");
            }
            case "pause":
            {
                int minutes = 30;
                if (c.Arg.Equals("tomorrow", StringComparison.OrdinalIgnoreCase)) minutes = 0;
                else if (c.Arg != "" && (!int.TryParse(c.Arg, out minutes) || minutes <= 0))
                    return No($"Pause for how long? \"{c.Arg}\" is neither minutes nor tomorrow.");
                if (!e.Pause(minutes)) return No("A break that is not Gentle is on screen; it cannot be paused.");
                return Yes(minutes > 0 ? $"Paused for {minutes} minutes." : "Paused until tomorrow.");
            }
            case "resume":
                if (!e.Paused) return No("Blink is not paused.");
                e.Resume();
                return Yes("Resumed.");
            case "skip-next":
                if (e.Phase == Engine.Counting && e.Next.Kind < 0) return No("No break is switched on.");
                return Skipped(e.SkipNext(c.Confirm));
            case "skip":
                if (e.Phase == Engine.Counting) return No("No break is on screen.");
                return Skipped(e.Skip(c.Confirm));
            case "postpone":
                if (e.Phase == Engine.Counting) return No("No break is on screen.");
                return e.Postpone() ? Yes("Postponed.") : No("This break cannot be postponed any more today.");
            case "profile":
            {
                var p = e.Profiles.FirstOrDefault(p => p.Name.Equals(c.Arg, StringComparison.OrdinalIgnoreCase));
                if (p == null) return No($"There is no profile named \"{c.Arg}\".");
                e.SetProfile(p.Id);
                return Yes("Now using " + p.Name + ".");
            }
            case "status":
                return new Reply { Ok = true, Message = e.State, Status = JsonSerializer.SerializeToElement(e.Status()) };
            default:
                return No($"Unknown command \"{c.Verb}\".");
        }
    }

    private static Reply Skipped(int result) => result switch
    {
        Engine.Done => Yes("Skipped."),
        Engine.NeedsConfirm => No("This break is Firm: add --confirm to skip it."),
        _ => No("This break is Strict and cannot be skipped."),
    };

    private static Reply Yes(string message) => new() { Ok = true, Message = message };
    private static Reply No(string message) => new() { Ok = false, Message = message };
}
