namespace Blink.Core;

/// <summary>Everything the Settings, Reminders and History pages change. Stored as JSON.</summary>
public sealed class Settings
{
    public long ProfileId { get; set; }

    // Holds: moments when a break waits.
    public bool HoldFullscreen { get; set; } = true;
    public bool HoldPresenting { get; set; } = true;
    public bool HoldDnd { get; set; } = true;
    public bool HoldMic { get; set; } = true;
    public bool HoldCamera { get; set; } = true;
    public int HoldGraceSec { get; set; } = 30;

    public int AwaySec { get; set; } = 60;
    public bool NaturalPauses { get; set; } = true;

    // Working hours; Days has bit 0 for Monday to bit 6 for Sunday.
    public bool HoursOn { get; set; }
    public int Days { get; set; } = 31;
    public int FromMin { get; set; } = 9 * 60;
    public int ToMin { get; set; } = 18 * 60;

    public bool Sounds { get; set; } = true;
    public bool SoundsEye { get; set; }

    // Ctrl+Alt+key shortcuts; a key is stored as its upper-case character code.
    public bool HotBreakOn { get; set; } = true;
    public bool HotPauseOn { get; set; } = true;
    public int HotBreakKey { get; set; } = 'B';
    public int HotPauseKey { get; set; } = 'P';

    public bool WindDownOn { get; set; }
    public int WindDownMin { get; set; } = 17 * 60 + 30;
    public bool LimitOn { get; set; }
    public int LimitMin { get; set; } = 480;
    public bool WeeklySummary { get; set; } = true;

    public int GoalPct { get; set; } = 80;
    /// <summary>"system", "light" or "dark".</summary>
    public string Theme { get; set; } = "system";
}
