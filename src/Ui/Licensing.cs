using System;
using System.Reflection;
using System.Windows.Threading;
using Mint.Client;

namespace Blink.Ui;

/// <summary>
/// The app's view of its licence: the one client, the current status that gates the app, and
/// the update found by the last check.
/// </summary>
public static class Licensing
{
    /// <summary>The app's own version, such as "1.0.0", without any "+commit" suffix.</summary>
    public static string Version { get; } =
        typeof(Licensing).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0]
        ?? typeof(Licensing).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    // Placeholders: the real store's addresses are not known.
    public const string StoreUrl = "https://example.com/blink/buy";
    public const string ManageUrl = "https://example.com/blink/licence";

    public static MintClient Client { get; } = new("Blink");
    public static LicenceStatus Status { get; private set; } = Client.GetStatus();
    public static UpdateOffer? PendingUpdate { get; set; }
    public static event Action? Changed;

    /// <summary>
    /// Rechecks a running trial every 10 minutes, so the days left stay current and the trial ends
    /// without a restart. It runs on the thread that first uses Licensing (the UI thread), so
    /// Changed is raised there.
    /// </summary>
    private static readonly DispatcherTimer Timer = new(TimeSpan.FromMinutes(10), DispatcherPriority.Background,
        (_, _) => Tick(), Dispatcher.CurrentDispatcher);

    public static string ShortLabel(LicenceStatus s) => s.State switch
    {
        LicenceState.Trial => $"Trial: {s.TrialDaysLeft} {(s.TrialDaysLeft == 1 ? "day" : "days")} left",
        LicenceState.Expired => "Trial ended",
        LicenceState.Licensed => "Licensed",
        _ => s.Message
    };

    public static void Set(LicenceStatus status)
    {
        Status = status;
        Changed?.Invoke();
    }

    /// <summary>Rereads the status from the client without raising Changed.</summary>
    public static void Reload() => Status = Client.GetStatus();

    private static void Tick()
    {
        if (Status.State != LicenceState.Trial) return;
        var s = Client.GetStatus();
        if (s.State != Status.State || s.TrialDaysLeft != Status.TrialDaysLeft) Set(s);
    }
}
