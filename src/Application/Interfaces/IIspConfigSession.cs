/*
 * Defines the operations of one open session. Read queries return lookup or reply wrappers, and
 * commands return command results. The session is IAsyncDisposable, so callers should dispose it
 * asynchronously once they finish with it.
 */
namespace Renrelia.Hostpanel.Plugins.IspConfig.Application.Interfaces;

using Domain;

public interface IIspConfigSession : IAsyncDisposable
{
    string ControlPanelUrl { get; }

    /// <summary>
    /// A client can be resolved by username or by numeric id, and every other per-client call below
    /// takes that numeric id.
    /// </summary>
    Task<IspConfigLookup<IspConfigClient>> FindClientAsync(string username, CancellationToken ct);
    Task<IspConfigLookup<IspConfigClient>> GetClientAsync(int clientId, CancellationToken ct);
    Task<IspConfigReply<IReadOnlyList<int>>> ListClientIdsAsync(CancellationToken ct);
    Task<IspConfigReply<IReadOnlyList<IspConfigPackage>>> ListPackagesAsync(CancellationToken ct);
    Task<IspConfigLookup<IReadOnlyList<string>>> ListDomainsAsync(int clientId, CancellationToken ct);
    Task<IspConfigReply<IspConfigUsageReading>> ReadUsageAsync(int clientId, CancellationToken ct);
    /// <summary>
    /// ReadVersionAsync returns a plain string rather than a wrapper, so its result carries no
    /// outcome or failure value.
    /// </summary>
    Task<string> ReadVersionAsync(CancellationToken ct);

    /// <summary>
    /// AddClientAsync is the only changing call that returns data, an integer reply; the others
    /// return a bare command result.
    /// </summary>
    Task<IspConfigReply<int>> AddClientAsync(IspConfigNewClient client, CancellationToken ct);
    Task<IspConfigCommandResult> AddDomainAsync(int clientId, IspConfigNewDomain domain, CancellationToken ct);
    Task<IspConfigCommandResult> SetLockedAsync(int clientId, bool locked, CancellationToken ct);
    Task<IspConfigCommandResult> SetPasswordAsync(int clientId, string password, CancellationToken ct);
    Task<IspConfigCommandResult> SetPackageAsync(int clientId, int packageId, CancellationToken ct);
    Task<IspConfigCommandResult> DeleteClientAsync(int clientId, CancellationToken ct);
}
