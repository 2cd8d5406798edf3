namespace Blink.Core;

public static class Log
{
    private static readonly object Gate = new();

    /// <summary>Appends one timestamped line to blink.log in the data folder; a failure to write is ignored.</summary>
    public static void Write(string text)
    {
        try
        {
            lock (Gate)
            {
                Paths.EnsureDataDir();
                File.AppendAllText(Path.Combine(Paths.DataDir, "blink.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {text}{Environment.NewLine}");
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
