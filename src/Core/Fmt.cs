using System.Globalization;

namespace Blink.Core;

/// <summary>Days, times and lengths as the database keeps them and the screen shows them.</summary>
public static class Fmt
{
    /// <summary>The local day as yyyy-MM-dd, the key the database uses.</summary>
    public static string Day(DateTime d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    public static long Ms(DateTime d) => new DateTimeOffset(d).ToUnixTimeMilliseconds();
    public static long NowMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    public static DateTime Local(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime;

    /// <summary>A stretch of time in hours and minutes: "45 min", "2 h 05 min".</summary>
    public static string Span(double ms)
    {
        long min = (long)(Math.Max(0, ms) / 60_000);
        return min < 60 ? $"{min} min" : $"{min / 60} h {min % 60:00} min";
    }

    /// <summary>A countdown, rounded up to the second: "4:05".</summary>
    public static string Running(double ms)
    {
        long s = (long)Math.Ceiling(Math.Max(0, ms) / 1000);
        return $"{s / 60}:{s % 60:00}";
    }

    /// <summary>Time left until something, rounded up: "40 s", "12 min".</summary>
    public static string Until(double ms)
    {
        if (ms < 60_000) return $"{(long)Math.Ceiling(Math.Max(0, ms) / 1000)} s";
        return Span(Math.Ceiling(ms / 60_000) * 60_000);
    }

    /// <summary>A break's length in words: "20 seconds", "5 minutes", "1 minute 30 seconds".</summary>
    public static string Length(int sec)
    {
        static string Unit(int n, string one) => n == 1 ? $"1 {one}" : $"{n} {one}s";
        if (sec < 60) return Unit(sec, "second");
        return sec % 60 == 0 ? Unit(sec / 60, "minute") : Unit(sec / 60, "minute") + " " + Unit(sec % 60, "second");
    }

    /// <summary>Minutes of the day as HH:mm.</summary>
    public static string Clock(int min) => $"{min / 60:00}:{min % 60:00}";

    /// <summary>HH:mm, H:mm, H.mm or H back to minutes of the day (24:00 is the end of the day); -1 when unreadable.</summary>
    public static int ParseClock(string text)
    {
        var parts = text.Trim().Split(':', '.');
        if (parts.Length > 2 || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var h)) return -1;
        int m = 0;
        if (parts.Length == 2 && (parts[1].Length != 2 || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out m))) return -1;
        int total = h * 60 + m;
        return m > 59 || total > 24 * 60 ? -1 : total;
    }
}
