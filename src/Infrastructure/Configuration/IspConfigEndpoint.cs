using System.Text.Json.Nodes;
using Hostpanel.Sdk.Plugins.Provisioning;
using Renrelia.Hostpanel.Plugins.IspConfig.Domain;

namespace Renrelia.Hostpanel.Plugins.IspConfig.Infrastructure.Configuration;

/// <summary>
/// Where one enrolled ISPConfig server's JSON remote API lives, and the credentials it expects
/// ISPConfig does not separate the two: the panel account is the username and a remote-API user's
/// password is the credential, so a lone Username / Password fields already carry both. The API
/// token is still read, but only where no password was filled in
/// </summary>
public sealed class IspConfigEndpoint
{
    /// <summary>
    /// ISPConfig's JSON remote API is `/remote/json.php`: one POST URL, with the method named by the query
    /// string and the arguments given as a single object in the body
    /// </summary>
    private const string RemotePath = "/remote/json.php";

    /// <summary>
    /// The secret leaves the instance only through CreateLoginArguments. ToString masks it.
    /// </summary>
    private readonly string _secret;

    /// <summary>
    /// Only TryCreate constructs an endpoint, so every instance holds a sendable, non-blank
    /// username and secret.
    /// </summary>
    private IspConfigEndpoint(Uri baseAddress, string username, string secret)
    {
        BaseAddress = baseAddress;
        Username = username;
        _secret = secret;
    }

    /// <summary>
    /// The server root, e.g. `http://panel.example.com:8080`; a server without a configured port
    /// defaults to port 8080
    /// </summary>
    public Uri BaseAddress { get; }

    /// <summary>
    /// The panel account that logs in over the API
    /// </summary>
    public string Username { get; }

    /// <summary>
    /// Enrolments are configured once at bootstrap, so a malformed host is treated like an absent one
    /// rather than crashing startup
    /// </summary>
    public static IspConfigEndpoint? TryCreate(PanelServerConnection server)
    {
        // The password wins. A blank or whitespace-only password falls back to the API token,
        // which may itself be absent.
        var secret = string.IsNullOrWhiteSpace(server.Password) ? server.ApiToken : server.Password;

        // A credential that cannot go on the wire is treated as absent, so the guarded run reports it as
        // unconfigured instead of the panel failing the request and every job retrying it to exhaustion
        if (!IspConfigInputRules.IsSendable(server.Username)
            || !IspConfigInputRules.IsSendable(secret)
            || string.IsNullOrWhiteSpace(server.Username)
            || string.IsNullOrWhiteSpace(secret))
        {
            return null;
        }

        // An ArgumentException while building the address yields null, the same as a missing
        // credential.
        try
        {
            return new IspConfigEndpoint(PanelServerAddress.BaseUri(server, defaultPort: IspConfigConnectionDefaults.Port), server.Username, secret);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// The absolute URI of one API method, e.g. `http://panel.example.com:8080/remote/json.php?login`
    /// ISPConfig routes on the whole query string, with no key=value pair to attach the name to
    /// </summary>
    public Uri MethodUri(string method) => new UriBuilder(BaseAddress)
    {
        Path = RemotePath,
        Query = method
    }.Uri;

    /// <summary>
    /// Every method's first argument is the session id, and `login` takes the panel credentials
    /// in its place
    /// </summary>
    public JsonObject CreateLoginArguments() => new()
    {
        ["username"] = Username,
        ["password"] = _secret
    };

    /// <inheritdoc />
    public override string ToString() => $"IspConfigEndpoint {{ BaseAddress = {BaseAddress}, Username = {Username}, Secret = *** }}";
}
