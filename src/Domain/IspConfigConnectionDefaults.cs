/*
 * Supplies 8080 as the default port for panel connections.
 */
namespace Renrelia.Hostpanel.Plugins.IspConfig.Domain;

public static class IspConfigConnectionDefaults
{
    public const int Port = 8080;
}
