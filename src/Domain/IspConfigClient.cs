namespace Renrelia.Hostpanel.Plugins.IspConfig.Domain;

/// <summary>
/// The single ISPConfig client row one account keeps on a panel: its identity, how its hosting
/// is capped, and the web server hosting it
/// </summary>
/// <param name="ClientId">The panel's client id</param>
/// <param name="Username">The client's username (`username`)</param>
/// <param name="Locked">Set when the client is locked out of the panel</param>
/// <param name="PackageId">The hosting package's id, `0` when none is assigned</param>
/// <param name="WebServerId">The managing web server's id</param>
public sealed record IspConfigClient(int ClientId, string Username, bool Locked, int PackageId, int WebServerId);
