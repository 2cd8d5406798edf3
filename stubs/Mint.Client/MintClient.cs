// Stand-in for the licence client library, which no registry serves. Its licence server and update
// server are not rebuilt: keys are always refused and no update can be found.
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace Mint.Client;

/// <summary>
/// The licence client. The trial runs 14 days from the first start on this PC and is kept in the
/// client's own file under LocalApplicationData.
/// </summary>
public sealed class MintClient(string product)
{
    public const int TrialDays = 14;

    private readonly string _file = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mint.Client", product, "trial.dat");
    private readonly byte[] _seal = Encoding.UTF8.GetBytes("Mint.Client trial/" + product);

    /// <summary>
    /// Reads the trial record, starting it on the first call. Time is measured from the later of
    /// now and the latest time seen, so setting the clock back does not extend the trial.
    /// </summary>
    public LicenceStatus GetStatus()
    {
        var now = DateTimeOffset.UtcNow;
        if (!File.Exists(_file))
            return Save(now, now) ? Measure(now, now)
                : Ended("The trial could not be recorded on this PC, so the trial cannot run.");
        // A damaged or edited record is never replaced, so it keeps counting as an ended trial.
        if (Load() is not { } record)
            return Ended("The trial record on this PC could not be read, so the trial counts as ended.");
        var (start, latest) = record;
        if (now > latest) Save(start, now);
        return Measure(start, now > latest ? now : latest);
    }

    public Task<ActivationResult> ActivateAsync(string key) =>
        Task.FromResult(new ActivationResult(false, GetStatus(), "This licence key was not accepted."));

    public Task<RefreshResult> RefreshAsync(bool force) =>
        Task.FromResult(new RefreshResult(GetStatus() with { Message = "There is no licence on this PC to check." },
            CheckOutcome.Rejected));

    /// <summary>False: there is no licence here to deactivate.</summary>
    public Task<bool> DeactivateAsync() => Task.FromResult(false);

    public Task<UpdateCheck> CheckForUpdateAsync() =>
        Task.FromException<UpdateCheck>(new MintUnreachableException("The update server could not be reached."));

    public Task<string> DownloadUpdateAsync(UpdateOffer update, IProgress<double> progress) =>
        Task.FromException<string>(new MintUnreachableException("The update server could not be reached."));

    public void LaunchInstaller(string file, UpdateOffer update, string args) =>
        Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = true })?.Dispose();

    private static LicenceStatus Measure(DateTimeOffset start, DateTimeOffset seen)
    {
        var left = start.AddDays(TrialDays) - seen;
        if (left <= TimeSpan.Zero) return Ended($"The {TrialDays}-day trial has ended.");
        int days = (int)Math.Ceiling(left.TotalDays);
        return new(LicenceState.Trial, true, $"{days} {(days == 1 ? "day" : "days")} of the trial left.", days);
    }

    private static LicenceStatus Ended(string message) => new(LicenceState.Expired, false, message);

    private string Seal(long start, long latest) =>
        Convert.ToHexString(HMACSHA256.HashData(_seal, Encoding.UTF8.GetBytes($"{start} {latest}")));

    private (DateTimeOffset Start, DateTimeOffset Latest)? Load()
    {
        try
        {
            var parts = File.ReadAllText(_file).Trim().Split(' ');
            if (parts.Length != 3 || !long.TryParse(parts[0], out long start) || !long.TryParse(parts[1], out long latest)
                || start > latest || parts[2] != Seal(start, latest)) return null;
            return (new(start, TimeSpan.Zero), new(latest, TimeSpan.Zero));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>Written under a temp name and renamed into place, so a reader never sees half a record.</summary>
    private bool Save(DateTimeOffset start, DateTimeOffset latest)
    {
        string tmp = $"{_file}.{Environment.ProcessId}.tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            File.WriteAllText(tmp, $"{start.UtcTicks} {latest.UtcTicks} {Seal(start.UtcTicks, latest.UtcTicks)}");
            File.Move(tmp, _file, overwrite: true);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
