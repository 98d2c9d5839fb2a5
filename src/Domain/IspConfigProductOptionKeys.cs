/*
 * Holds the camelCase product option keys as constants, so every lookup of an option uses one
 * spelling. These keys differ in form from the underscore field names in IspConfigFields.
 */
namespace Renrelia.Hostpanel.Plugins.IspConfig.Domain;

public static class IspConfigProductOptionKeys
{
    public const string DiskQuotaMb = "diskQuotaMb";
    public const string TrafficQuotaMb = "trafficQuotaMb";
    public const string IpAddress = "ipAddress";
    public const string Php = "php";
    public const string LetsEncrypt = "letsEncrypt";
    public const string Language = "language";
    public const string Theme = "theme";
    public const string WebServerId = "webServerId";
    public const string ResellerId = "resellerId";
}
