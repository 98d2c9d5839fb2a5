/*
 * Keeps the literal field names and flag values as constants in one place, so every use shares one
 * spelling. Most are snake_case keys; the groups at the end are values rather than names:
 * single-letter yes/no flags, type literals, and two integer constants.
 */
namespace Renrelia.Hostpanel.Plugins.IspConfig.Infrastructure.Configuration;

public static class IspConfigFields
{
    public const string Username = "username";
    public const string Password = "password";
    public const string SessionId = "session_id";
    public const string ClientId = "client_id";
    public const string ResellerId = "reseller_id";
    public const string Params = "params";
    public const string ReadOnly = "readonly";
    public const string PrimaryId = "primary_id";
    public const string ContactName = "contact_name";
    public const string Email = "email";
    public const string Language = "language";
    public const string UserTheme = "usertheme";
    public const string TemplateMaster = "template_master";
    public const string TemplateAdditional = "template_additional";
    public const string Locked = "locked";
    public const string DefaultWebServer = "default_webserver";
    public const string TemplateId = "template_id";
    public const string TemplateName = "template_name";
    public const string TemplateType = "template_type";
    public const string ServerId = "server_id";
    public const string IpAddress = "ip_address";
    public const string Domain = "domain";
    public const string Type = "type";
    public const string ParentDomainId = "parent_domain_id";
    public const string VhostType = "vhost_type";
    public const string HdQuota = "hd_quota";
    public const string TrafficQuota = "traffic_quota";
    public const string Cgi = "cgi";
    public const string Ssi = "ssi";
    public const string Suexec = "suexec";
    public const string ErrorDocs = "errordocs";
    public const string IsSubdomainWww = "is_subdomainwww";
    public const string Subdomain = "subdomain";
    /// <summary>
    /// Php has the same value "php" as IspConfigProductOptionKeys.Php, and Language matches too,
    /// but the two classes still hold separate constants.
    /// </summary>
    public const string Php = "php";
    public const string Ssl = "ssl";
    public const string SslLetsEncrypt = "ssl_letsencrypt";
    public const string Active = "active";
    /// <summary>
    /// The constant is named GroupId but its value is "sys_groupid", so a search for the value
    /// finds uses that the name alone would miss.
    /// </summary>
    public const string GroupId = "sys_groupid";
    public const string Used = "used";
    public const string ThisMonth = "this_month";
    public const string AppVersion = "ispc_app_version";

    /// <summary>
    /// The limit keys share a limit_ prefix, and only these five are named here.
    /// </summary>
    public const string LimitWebQuota = "limit_web_quota";
    public const string LimitTrafficQuota = "limit_traffic_quota";
    public const string LimitMailbox = "limit_mailbox";
    public const string LimitDatabase = "limit_database";
    public const string LimitWebDomain = "limit_web_domain";

    /// <summary>
    /// Flags are the one-letter strings "y" and "n", not booleans, so a test against Yes or No must
    /// compare strings.
    /// </summary>
    public const string Yes = "y";
    public const string No = "n";

    /// <summary>
    /// These are literal values to store under a field, not field names themselves.
    /// </summary>
    public const string MainTemplate = "m";
    public const string PrimarySite = "vhost";
    public const string NameBasedSite = "name";
    public const string WwwSubdomain = "www";

    /// <summary>
    /// Zero and One are integers, unlike the string flags above.
    /// </summary>
    public const int Zero = 0;

    public const int One = 1;
}
