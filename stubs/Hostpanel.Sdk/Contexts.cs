// Stands in for the host's SDK, which no registry serves: only the members the plug-in uses.
namespace Hostpanel.Sdk.Plugins.Provisioning;

/// <summary>The host's service that an account is provisioned for.</summary>
public sealed record PanelService(string ServiceId, string ProvisioningRef);

/// <summary>The package a job names.</summary>
public sealed record PanelPackage(string Name);

/// <summary>The customer an account is made for.</summary>
public sealed record PanelClient(string? Name, string? Email);

/// <summary>A job against one server.</summary>
public record PanelServerContext
{
    public required PanelServerConnection Server { get; init; }
}

/// <summary>A job against one account on a server.</summary>
public record PanelAccountContext : PanelServerContext
{
    public required PanelService Service { get; init; }
}

public sealed record PanelCreateAccountContext : PanelAccountContext
{
    public required string Username { get; init; }

    public required string Password { get; init; }

    public required string DomainName { get; init; }

    public required PanelPackage Package { get; init; }

    public required PanelClient Client { get; init; }

    public IReadOnlyDictionary<string, string> ProductOptions { get; init; } = new Dictionary<string, string>();
}

public sealed record PanelSuspendContext : PanelAccountContext;

public sealed record PanelTerminateContext : PanelAccountContext;

public sealed record PanelSsoContext : PanelAccountContext;

public sealed record PanelChangePackageContext : PanelAccountContext
{
    public required PanelPackage Package { get; init; }
}

public sealed record PanelChangePasswordContext : PanelAccountContext
{
    public required string NewPassword { get; init; }
}

public sealed record PanelListPackagesContext : PanelServerContext;

public sealed record PanelTestConnectionContext : PanelServerContext;

public sealed record PanelListAccountsContext : PanelServerContext
{
    /// <summary>Where the previous page ended; null for the first page.</summary>
    public string? Cursor { get; init; }
}
