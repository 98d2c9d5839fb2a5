namespace Renrelia.Hostpanel.Plugins.IspConfig.Domain;

/// <summary>Everything ISPConfig needs to host a fresh domain, apart from who owns it.</summary>
/// <param name="WebServerId">The web server the web site is parked on. It is a mandatory column and ISPConfig adds no server to a fresh installation for one to be derived from.</param>
/// <param name="Domain">The domain the shared web site answers on.</param>
public sealed record IspConfigNewDomain(int WebServerId, string Domain)
{
    /// <summary>The web site defaults the configurable options may have overridden.</summary>
    public IspConfigSiteOptions Options { get; init; } = IspConfigSiteOptions.Defaults;
}
