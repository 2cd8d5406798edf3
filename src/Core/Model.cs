namespace Blink.Core;

/// <summary>One schedule: the three breaks and how they may be put off. Stored as JSON.</summary>
public sealed class Profile
{
    public long Id { get; set; }
    public string Name { get; set; } = "Normal";

    /// <summary>Indexed by Kind: the eye rest, the short break and the long break.</summary>
    public BreakCfg[] Breaks { get; set; } =
    [
        new BreakCfg { IntervalMin = 20, LengthSec = 20 },
        new BreakCfg { IntervalMin = 50, LengthSec = 300, Style = Look.Overlay, HeadsUpSec = 30 },
        new BreakCfg { LengthSec = 900, Style = Look.Full, HeadsUpSec = 30 },
    ];

    /// <summary>How many short breaks before the next one is long.</summary>
    public int LongAfter { get; set; } = 3;
    public int PostponeMin { get; set; } = 5;
    public int FirmPostpones { get; set; } = 2;

    public Profile Clone()
    {
        var p = (Profile)MemberwiseClone();
        p.Breaks = [.. Breaks.Select(b => b.Clone())];
        return p;
    }
}

/// <summary>One kind of break in a profile.</summary>
public sealed class BreakCfg
{
    public bool On { get; set; } = true;
    public int IntervalMin { get; set; } = 20;
    public int LengthSec { get; set; } = 20;
    public int Style { get; set; } = Look.Card;
    public int Strictness { get; set; } = Core.Strictness.Gentle;
    public int HeadsUpSec { get; set; }

    public BreakCfg Clone() => (BreakCfg)MemberwiseClone();
}

/// <summary>A line of the user's own, shown as a toast after so many minutes of work. Stored as JSON.</summary>
public sealed class Reminder
{
    public long Id { get; set; }
    public string Text { get; set; } = "";
    public int IntervalMin { get; set; } = 60;
    public bool On { get; set; } = true;
}

/// <summary>What to do on a break, with a picture.</summary>
public sealed class Suggestion
{
    /// <summary>The groups by position: for eye rests, and the two kinds offered on the longer breaks.</summary>
    public static readonly string[] Groups = ["Eye rests", "Stretching and moving", "Resting and breathing"];

    public long Id { get; set; }
    public int Group { get; set; }
    public string Art { get; set; } = "";
    public string Text { get; set; } = "";
    public bool On { get; set; } = true;
}
