// Stands in for the host's SDK, which no registry serves: only the members the plug-in uses.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Results;

/// <summary>How a job ended.</summary>
public enum PanelOutcome
{
    Done,
    Created,
    AlreadyExists,
    AlreadyDone,
    NotFound,
    Refused,
    NotSupported,
}

public sealed record PanelAccount(
    string Username,
    string? Domain,
    PanelAccountStatus Status,
    string? PackageName,
    string ControlPanelUrl);

/// <summary>A package and its limits in bytes and counts; a null limit is unlimited.</summary>
public sealed record PanelPackageDetails(
    string Name,
    long? DiskBytes,
    long? BandwidthBytes,
    string? KnownKind,
    int? Mailboxes,
    int? Databases,
    int? Domains);

public sealed record PanelLoginDetails(
    string Username,
    string? Password,
    string? Domain,
    string ServerEndpoint,
    string ControlPanelUrl);

public sealed record PanelUsage(
    long? DiskUsedBytes,
    long? DiskLimitBytes,
    long? BandwidthUsedBytes,
    long? BandwidthLimitBytes,
    DateTimeOffset ReadAt);

public sealed record PanelCreateResult(
    PanelOutcome Outcome,
    PanelRefusalReason? Reason,
    string? Username,
    string? Domain,
    string? ControlPanelUrl)
{
    public static PanelCreateResult Created(string username, string controlPanelUrl)
        => new(PanelOutcome.Created, null, username, null, controlPanelUrl);

    public static PanelCreateResult AlreadyExists(string username, string domain, string controlPanelUrl)
        => new(PanelOutcome.AlreadyExists, null, username, domain, controlPanelUrl);

    public static PanelCreateResult Refused(PanelRefusalReason reason)
        => new(PanelOutcome.Refused, reason, null, null, null);
}

public sealed record PanelActionResult(PanelOutcome Outcome, PanelRefusalReason? Reason = null)
{
    public static PanelActionResult Done() => new(PanelOutcome.Done);

    public static PanelActionResult AlreadyDone() => new(PanelOutcome.AlreadyDone);

    public static PanelActionResult NotFound() => new(PanelOutcome.NotFound);

    public static PanelActionResult Refused(PanelRefusalReason reason) => new(PanelOutcome.Refused, reason);
}

public sealed record PanelSsoResult(PanelOutcome Outcome)
{
    public static PanelSsoResult NotSupported() => new(PanelOutcome.NotSupported);
}

public sealed record ValueResult<T, TReason>(PanelOutcome Outcome, T? Value, TReason? Reason)
    where TReason : struct
{
    public static ValueResult<T, TReason> Done(T value) => new(PanelOutcome.Done, value, null);

    public static ValueResult<T, TReason> NotFound() => new(PanelOutcome.NotFound, default, null);

    public static ValueResult<T, TReason> Refused(TReason reason) => new(PanelOutcome.Refused, default, reason);
}

public sealed record PanelUsageResult(PanelOutcome Outcome, PanelRefusalReason? Reason, PanelUsage? Usage)
{
    public static PanelUsageResult Read(PanelUsage usage) => new(PanelOutcome.Done, null, usage);

    public static PanelUsageResult NotFound() => new(PanelOutcome.NotFound, null, null);

    public static PanelUsageResult Refused(PanelRefusalReason reason) => new(PanelOutcome.Refused, reason, null);
}

public sealed record PanelConnectionTestResult(PanelConnectionOutcome Outcome, string? Version, int? AccountCount)
{
    public static PanelConnectionTestResult Connected(string? version, int accountCount)
        => new(PanelConnectionOutcome.Connected, version, accountCount);

    public static PanelConnectionTestResult Failed(PanelConnectionOutcome outcome) => new(outcome, null, null);
}

/// <summary>One page of a panel's accounts, and the cursor of the next page; null when this is the last.</summary>
public sealed record PanelAccountListResult(
    PanelOutcome Outcome,
    PanelRefusalReason? Reason,
    IReadOnlyList<PanelAccount> Accounts,
    string? NextCursor)
{
    public static PanelAccountListResult Page(IReadOnlyList<PanelAccount> accounts, string? nextCursor)
        => new(PanelOutcome.Done, null, accounts, nextCursor);

    public static PanelAccountListResult Refused(PanelRefusalReason reason)
        => new(PanelOutcome.Refused, reason, [], null);
}
