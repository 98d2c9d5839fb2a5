namespace Renrelia.Hostpanel.Plugins.IspConfig.Domain;

/// <summary>An ISPConfig reseller package, reduced to the caps the module's packages must carry.</summary>
/// <remarks>A cap is null when it is unlimited.</remarks>
public sealed record IspConfigPackage(int Id, string Name)
{
    /// <summary>
    /// A null cap is unlimited, so a caller must not read null as a zero cap.
    /// </summary>
    public long? DiskLimitMb { get; init; }

    public long? TrafficLimitMb { get; init; }

    public int? MailboxesLimit { get; init; }

    public int? DatabasesLimit { get; init; }

    public int? DomainsLimit { get; init; }
}
