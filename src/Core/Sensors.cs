using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Microsoft.Win32;

namespace Blink.Core;

/// <summary>One look at the machine, as the Engine sees it.</summary>
public sealed class Reading
{
    public double IdleMs { get; init; }
    public bool Moving { get; init; }
    public bool Locked { get; init; }
    public bool Fullscreen { get; init; }
    public bool Presenting { get; init; }
    public bool Dnd { get; init; }
    public bool Mic { get; init; }
    public bool Camera { get; init; }
    public bool EscDown { get; init; }
    /// <summary>The reading succeeded.</summary>
    public bool Known { get; init; }
}

/// <summary>
/// The Engine's only view of the machine. It asks Windows how long ago input came, never hooks
/// it, and reads Windows' own record of microphone and camera use instead of opening them.
/// Where these calls do not exist (not Windows) every reading is a plain one.
/// </summary>
public sealed class Sensors : IDisposable
{
    private const string ConsentStore = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\";
    private const int VkEscape = 0x1B, UoiName = 2;
    private const uint DesktopReadObjects = 0x0001;
    private const int QunsBusy = 2, QunsD3dFullScreen = 3, QunsPresentationMode = 4, QunsQuietTime = 6, QunsApp = 7;

    private uint? _lastInput;

    public DateTime Now(double v) => DateTime.Now;

    /// <summary>Idle, movement and lock always; the shell's notification state only when
    /// <paramref name="full"/>; microphone and camera only when <paramref name="mics"/> as well;
    /// Esc only during a break.</summary>
    public Reading Read(double v, bool full, bool mics, bool inBreak)
    {
        if (!OperatingSystem.IsWindows()) return new() { Known = true };
        try
        {
            var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
            if (!GetLastInputInfo(ref info)) return new() { Known = false };
            bool moving = _lastInput is uint last && last != info.Time;
            _lastInput = info.Time;
            int quns = 0;
            if (full && SHQueryUserNotificationState(out int q) >= 0) quns = q;
            return new()
            {
                IdleMs = unchecked((uint)Environment.TickCount - info.Time),
                Moving = moving,
                Locked = IsLocked(),
                Fullscreen = quns is QunsBusy or QunsD3dFullScreen
                             // "A Windows Store app is running": shell-managed full-screen, so it
                             // counts as a full-screen app rather than do not disturb.
                             or QunsApp,
                Presenting = quns == QunsPresentationMode,
                Dnd = quns == QunsQuietTime,
                Mic = full && mics && InUse("microphone"),
                Camera = full && mics && InUse("webcam"),
                EscDown = inBreak && (GetAsyncKeyState(VkEscape) & 0x8000) != 0,
                Known = true,
            };
        }
        catch (Exception) { return new() { Known = false }; }
    }

    public void Dispose() { }

    /// <summary>Locked, or on any secure desktop: the input desktop cannot be opened or is not "Default".</summary>
    private static bool IsLocked()
    {
        IntPtr desk = OpenInputDesktop(0, false, DesktopReadObjects);
        if (desk == IntPtr.Zero) return true;
        try
        {
            var buf = new byte[256];
            if (!GetUserObjectInformation(desk, UoiName, buf, (uint)buf.Length, out _)) return false;
            string name = Encoding.Unicode.GetString(buf);
            int end = name.IndexOf('\0');
            return !string.Equals(end < 0 ? name : name[..end], "Default", StringComparison.OrdinalIgnoreCase);
        }
        finally { CloseDesktop(desk); }
    }

    /// <summary>Some app is using the device now, by the consent store: an entry whose use has
    /// started and not stopped. Packaged apps are its subkeys, desktop apps those of NonPackaged.</summary>
    [SupportedOSPlatform("windows")]
    private static bool InUse(string device)
    {
        try
        {
            using var root = Registry.CurrentUser.OpenSubKey(ConsentStore + device);
            if (root == null) return false;
            foreach (string name in root.GetSubKeyNames())
            {
                using var app = root.OpenSubKey(name);
                if (app == null) continue;
                if (Active(app)) return true;
                if (!string.Equals(name, "NonPackaged", StringComparison.OrdinalIgnoreCase)) continue;
                foreach (string sub in app.GetSubKeyNames())
                {
                    using var exe = app.OpenSubKey(sub);
                    if (exe != null && Active(exe)) return true;
                }
            }
        }
        catch (Exception) { }
        return false;
    }

    [SupportedOSPlatform("windows")]
    private static bool Active(RegistryKey k) =>
        k.GetValue("LastUsedTimeStop") is long stop && stop == 0
        && k.GetValue("LastUsedTimeStart") is long start && start != 0;

    [StructLayout(LayoutKind.Sequential)]
    private struct LastInputInfo
    {
        public uint Size;
        public uint Time;
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetLastInputInfo(ref LastInputInfo plii);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr OpenInputDesktop(uint dwFlags, [MarshalAs(UnmanagedType.Bool)] bool fInherit, uint dwDesiredAccess);

    [DllImport("user32.dll", EntryPoint = "GetUserObjectInformationW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetUserObjectInformation(IntPtr hObj, int nIndex, [Out] byte[] pvInfo, uint nLength, out uint lpnLengthNeeded);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseDesktop(IntPtr hDesktop);

    [DllImport("shell32.dll")]
    private static extern int SHQueryUserNotificationState(out int pquns);
}
