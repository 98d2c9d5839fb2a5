// Stands in for the host's SDK, which no registry serves: only the members the plug-in uses.
namespace Hostpanel.Sdk.Plugins.Provisioning;

/// <summary>One panel server as the host has it enrolled.</summary>
public sealed record PanelServerConnection
{
    public required string ServerId { get; init; }

    public required string IpAddress { get; init; }

    /// <summary>The port the server carries; null for the plug-in's default.</summary>
    public int? Port { get; init; }

    public string? Username { get; init; }

    public string? Password { get; init; }

    public string? ApiToken { get; init; }
}

/// <summary>Builds the address a plug-in talks to a server on.</summary>
public static class PanelServerAddress
{
    /// <summary>http on the server's address and port, or on the default port when the server has none.</summary>
    /// <exception cref="ArgumentException">The address makes no URI.</exception>
    public static Uri BaseUri(PanelServerConnection server, int defaultPort)
    {
        if (Uri.CheckHostName(server.IpAddress) == UriHostNameType.Unknown)
        {
            throw new ArgumentException("The server address makes no URI.", nameof(server));
        }

        return new UriBuilder(Uri.UriSchemeHttp, server.IpAddress, server.Port ?? defaultPort).Uri;
    }
}

/// <summary>The host's way of giving a plug-in its HTTP client for one server.</summary>
public interface IPanelTransport
{
    /// <summary>A client for the server; the plug-in uses it and disposes it.</summary>
    HttpClient CreateClient(PanelServerConnection server);
}
