// Stand-in for the licence client library, which no registry serves. Its licence server and update
// server are not rebuilt: keys are always refused and no update can be found.
namespace Mint.Client;

public enum LicenceState { Trial, Expired, Licensed }

public enum CheckOutcome { Confirmed, Unreachable, Rejected }

/// <summary>A held licence. OfflineUntil is null when it never needs the server again.</summary>
public sealed record Licence(DateTimeOffset UpdatesUntil, DateTimeOffset? OfflineUntil);

/// <summary>Licence is null unless licensed; TrialDaysLeft is 0 outside the trial.</summary>
public sealed record LicenceStatus(LicenceState State, bool CanRun, string Message, int TrialDaysLeft = 0,
    Licence? Licence = null, bool LicenceFileRejected = false);

public sealed record ActivationResult(bool Success, LicenceStatus Status, string Message);

public sealed record RefreshResult(LicenceStatus Status, CheckOutcome Outcome);

/// <summary>An update on offer; Size is in bytes.</summary>
public sealed record UpdateOffer(string Version, long Size, string Notes);

/// <summary>Update is null when none is on offer, or when Entitled is false.</summary>
public sealed record UpdateCheck(UpdateOffer? Update, bool Entitled, string LatestVersion, string RenewUrl);

public sealed class UpdateVerificationException(string message) : Exception(message);

public sealed class MintUnreachableException(string message) : Exception(message);
