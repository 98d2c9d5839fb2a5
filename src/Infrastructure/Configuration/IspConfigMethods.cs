/*
 * Lists the remote method names as constants, grouped into session login and logout, client
 * queries and changes, web domain access, and quota and version reads. Keeping them here gives
 * every call site one spelling of each name.
 */
namespace Renrelia.Hostpanel.Plugins.IspConfig.Infrastructure.Configuration;

public static class IspConfigMethods
{
    public const string Login = "login";
    public const string Logout = "logout";

    public const string ClientGetByUsername = "client_get_by_username";
    public const string ClientGet = "client_get";
    public const string ClientGetAll = "client_get_all";
    public const string ClientGetGroupId = "client_get_groupid";
    public const string ClientTemplatesGetAll = "client_templates_get_all";
    public const string ClientAdd = "client_add";
    public const string ClientUpdate = "client_update";
    /// <summary>
    /// This is the only delete method name among these constants.
    /// </summary>
    public const string ClientDeleteEverything = "client_delete_everything";

    public const string SitesWebDomainGet = "sites_web_domain_get";
    public const string SitesWebDomainAdd = "sites_web_domain_add";

    /// <summary>
    /// Disk quota and traffic quota are read through two separate per-user method names.
    /// </summary>
    public const string QuotaGetByUser = "quota_get_by_user";
    public const string TrafficQuotaGetByUser = "trafficquota_get_by_user";
    public const string ServerGetAppVersion = "server_get_app_version";
}
