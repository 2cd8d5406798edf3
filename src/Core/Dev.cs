namespace Blink.Core;

/// <summary>
/// Development switches. In a normal build they are all off and time runs at its
/// ordinary speed.
/// </summary>
public static class Dev
{
    /// <summary>
    /// Never assigned here, so each stays false or zero; a TimeScale of 1 leaves time unscaled.
    /// </summary>
    public static readonly bool On;
    public const double TimeScale = 1;
    public static readonly bool Windowed;
    public static readonly int FakeScreens;
    public static readonly bool Quiet;
    public static readonly bool Silent;
}
