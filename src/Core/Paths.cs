namespace Blink.Core;

/// <summary>Where Blink keeps its files, and the names of its kernel objects.</summary>
public static class Paths
{
    /// <summary>The data folder under the user's local application data; tests point it elsewhere.</summary>
    public static string DataDir { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Blink");

    public static string DbFile => Path.Combine(DataDir, "blink.db");
    public static string CommandDir => Path.Combine(DataDir, "commands");

    public static void EnsureDataDir() => Directory.CreateDirectory(DataDir);

    /// <summary>A kernel object name local to this sign-in session.</summary>
    public static string Kernel(string name) => @"Local\Blink." + name;
}
