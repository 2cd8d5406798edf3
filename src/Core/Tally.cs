namespace Blink.Core;

/// <summary>
/// Break outcomes added up. Kept is taken plus natural pauses; skipped includes closed with Esc
/// and worked through; postponed is counted apart and is not due.
/// </summary>
public sealed class Tally
{
    public int Taken { get; private set; }
    public int Natural { get; private set; }
    public int Skipped { get; private set; }
    public int Postponed { get; private set; }

    public int Kept => Taken + Natural;
    public int Due => Kept + Skipped;
    /// <summary>Kept as a percentage of due; 0 when nothing was due.</summary>
    public double Pct => Due == 0 ? 0 : 100.0 * Kept / Due;

    public void Add(int outcome, int n)
    {
        switch (outcome)
        {
            case Outcome.Taken: Taken += n; break;
            case Outcome.Natural: Natural += n; break;
            case Outcome.Postponed: Postponed += n; break;
            case var o when Outcome.Missed(o): Skipped += n; break;
        }
    }

    public void Add(Tally t)
    {
        Taken += t.Taken; Natural += t.Natural; Skipped += t.Skipped; Postponed += t.Postponed;
    }
}

public sealed record BreakRow(long Ts, string Day, int Hour, int Kind, int Outcome, string Profile);

public sealed record DayRow(string Day, long ActiveMs, long LongestMs);
