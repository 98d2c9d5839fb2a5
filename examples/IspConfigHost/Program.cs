// The start: does the host's part and no more. It creates the plug-in with real configuration,
// logging and an HTTP transport, runs the one job its command line names against the panel its
// settings name, and prints the result the job returned.
using System.Text.Json;
using System.Text.Json.Serialization;
using Hostpanel.Sdk.Plugins.Provisioning;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Renrelia.Hostpanel.Plugins.IspConfig.Application;
using Renrelia.Hostpanel.Plugins.IspConfig.Domain;

// Configuration comes only from environment variables. The same object is handed to the provider,
// so the plug-in's own settings also come from the environment, next to the ISPCONFIG_* keys read
// below.
var configuration = new ConfigurationBuilder().AddEnvironmentVariables().Build();
// Every log level goes to standard error, so standard output carries nothing but the JSON result
// printed at the end.
using var logging = LoggerFactory.Create(builder =>
    builder.AddConsole(options => options.LogToStandardErrorThreshold = LogLevel.Trace));
var provider = new IspConfigProvisioningProvider(
    configuration,
    logging.CreateLogger<IspConfigProvisioningProvider>(),
    new HttpTransport());
// The provider implements all three plug-in interfaces, and each job below is called through the
// interface that declares it.
IProvisioningPanelPlugin panel = provider;
IProvisioningPanelLoginPlugin login = provider;
IProvisioningPanelPackagesPlugin packages = provider;

// Everything after the job name is read as name=value and split at the first '=' only, so
// password=a=b gives "a=b". An argument with no '=' is dropped, and a name given twice makes
// ToDictionary throw.
var input = args.Skip(1)
    .Select(argument => argument.Split('=', 2))
    .Where(pair => pair.Length == 2)
    .ToDictionary(pair => pair[0], pair => pair[1]);
// A name that was not given reads as an empty string. The cursor, name and email below use
// GetValueOrDefault without a default and get null instead.
string Get(string name) => input.GetValueOrDefault(name, string.Empty);

// The host is empty when ISPCONFIG_HOST is unset. The port is null when ISPCONFIG_PORT is missing
// or not an integer.
var server = new PanelServerConnection
{
    ServerId = "example",
    IpAddress = configuration["ISPCONFIG_HOST"] ?? string.Empty,
    Port = int.TryParse(configuration["ISPCONFIG_PORT"], out var port) ? port : null,
    Username = configuration["ISPCONFIG_USER"],
    Password = configuration["ISPCONFIG_PASSWORD"],
};
var service = new PanelService(Get("service"), Get("ref"));
// Reads every public static field of IspConfigProductOptionKeys as a string. An argument whose
// name equals one of those values becomes a product option with its text unchanged.
var productOptions = typeof(IspConfigProductOptionKeys).GetFields()
    .Select(field => (string)field.GetValue(null)!)
    .Where(input.ContainsKey)
    .ToDictionary(key => key, key => input[key]);
var ct = CancellationToken.None;

// The first argument picks the job. A missing or unknown name gives null and ends in the usage
// text with exit code 2.
object? result = args.FirstOrDefault() switch
{
    "test-connection" => await panel.TestConnectionAsync(new() { Server = server }, ct),
    "packages" => await packages.ListPackagesAsync(new() { Server = server }, ct),
    "accounts" => await panel.ListAccountsAsync(
        new() { Server = server, Cursor = input.GetValueOrDefault("cursor") }, ct),
    "create" => await panel.CreateAccountAsync(new()
    {
        Server = server,
        Service = service,
        Username = Get("username"),
        Password = Get("password"),
        DomainName = Get("domain"),
        Package = new(Get("package")),
        Client = new(input.GetValueOrDefault("name"), input.GetValueOrDefault("email")),
        ProductOptions = productOptions,
    }, ct),
    "suspend" => await panel.SuspendAccountAsync(new() { Server = server, Service = service }, ct),
    "unsuspend" => await panel.UnsuspendAccountAsync(new() { Server = server, Service = service }, ct),
    "terminate" => await panel.TerminateAccountAsync(new() { Server = server, Service = service }, ct),
    "change-package" => await panel.ChangePackageAsync(
        new() { Server = server, Service = service, Package = new(Get("package")) }, ct),
    "change-password" => await panel.ChangePasswordAsync(
        new() { Server = server, Service = service, NewPassword = Get("password") }, ct),
    "login-details" => await login.GetLoginDetailsAsync(new() { Server = server, Service = service }, ct),
    "usage" => await panel.GetUsageAsync(new() { Server = server, Service = service }, ct),
    "sso" => await login.CreateSsoLinkAsync(new() { Server = server, Service = service }, ct),
    _ => null,
};

if (result is null)
{
    Console.Error.WriteLine(
        "usage: IspConfigHost <test-connection|packages|accounts|create|suspend|unsuspend|terminate|"
        + "change-package|change-password|login-details|usage|sso> [name=value ...]");
    return 2;
}

// Serializing with the runtime type writes every property of the returned record. Enums are
// written by name rather than by number.
Console.WriteLine(JsonSerializer.Serialize(result, result.GetType(), new JsonSerializerOptions
{
    WriteIndented = true,
    Converters = { new JsonStringEnumConverter() },
}));
return 0;

/// <summary>The host's transport: a plain HTTP client for each server, which the plug-in disposes.</summary>
internal sealed class HttpTransport : IPanelTransport
{
    /// <summary>
    /// The server is ignored: every call gets a new client with default settings.
    /// </summary>
    public HttpClient CreateClient(PanelServerConnection server) => new();
}
