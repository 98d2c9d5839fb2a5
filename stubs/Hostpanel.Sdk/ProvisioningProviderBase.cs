// Stands in for the host's SDK, which no registry serves: only the members the plug-in uses.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Hostpanel.Sdk.Base;

/// <summary>The base of a provisioning plug-in: the host hands it its id, its configuration and its logger.</summary>
public abstract class ProvisioningProviderBase
{
    protected ProvisioningProviderBase(string pluginId, IConfiguration configuration, ILogger logger)
    {
        Logger = logger;
    }

    /// <summary>The logger the host gave this plug-in.</summary>
    protected ILogger Logger { get; }
}
