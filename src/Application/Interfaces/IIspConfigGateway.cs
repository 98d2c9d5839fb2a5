/*
 * Opens a session for one panel server; callers receive a disposable session from one asynchronous
 * call.
 */
namespace Renrelia.Hostpanel.Plugins.IspConfig.Application.Interfaces;

using global::Hostpanel.Sdk.Plugins.Provisioning;

public interface IIspConfigGateway
{
    Task<IIspConfigSession> OpenSessionAsync(PanelServerConnection server, CancellationToken ct);
}
