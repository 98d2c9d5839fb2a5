/*
 * Opens an authenticated ISPConfig session for a panel server. It resolves the endpoint from the
 * server connection, wraps a transport-created HttpClient in an IspConfigRpc, calls the remote
 * "login" method and passes the rpc and the returned session id to a new IspConfigSession. If any
 * step fails, the rpc is disposed before the exception is rethrown; on success it is handed to the
 * session and not disposed here. Every rpc this gateway creates shares one PluginHttp, which is
 * built from the same TimeProvider that sessions receive.
 */
using Hostpanel.Sdk.Plugins.Http;
using Hostpanel.Sdk.Plugins.Provisioning;
using Renrelia.Hostpanel.Plugins.IspConfig.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.IspConfig.Domain;
using Renrelia.Hostpanel.Plugins.IspConfig.Domain.Enums;
using Renrelia.Hostpanel.Plugins.IspConfig.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.IspConfig.Infrastructure.Configuration;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.IspConfig.Infrastructure;

internal sealed class IspConfigGateway : IIspConfigGateway
{
    private readonly IPanelTransport _transport;
    private readonly TimeProvider _timeProvider;
    private readonly PluginHttp _pluginHttp;
    private readonly ILogger _logger;

    public IspConfigGateway(IPanelTransport transport, TimeProvider timeProvider, ILogger logger)
    {
        _transport = transport;
        _timeProvider = timeProvider;
        // A single PluginHttp per gateway is passed to every rpc that OpenSessionAsync creates.
        _pluginHttp = new PluginHttp(timeProvider);
        _logger = logger;
    }

    public async Task<IIspConfigSession> OpenSessionAsync(PanelServerConnection server, CancellationToken ct)
    {
        // A server whose connection yields no endpoint fails as not configured before any
        // HttpClient is created.
        var endpoint = IspConfigEndpoint.TryCreate(server) ?? throw new IspConfigNotConfiguredException();
        var rpc = new IspConfigRpc(_transport.CreateClient(server), endpoint, _pluginHttp, _logger);

        try
        {
            var reply = await rpc.CallAsync("login", endpoint.CreateLoginArguments(), ct);
            // On login, a failed-login or permission-denied fault means the credentials were refused;
            // any other fault class is reported as unrecognised.
            var sessionId = reply.Fault switch
            {
                IspConfigFault.None => IspConfigJson.ReadText(reply.Response),
                IspConfigFault.LoginFailed or IspConfigFault.PermissionDenied => throw new IspConfigAccessRejectedException(),
                _ => throw new IspConfigApiException(IspConfigFailure.UnrecognisedFault),
            };

            // ReadText returns null for a non-string or empty response, and the id must also pass
            // IsSendable before it is used on later calls; a rejected id is reported as not an API
            // reply.
            if (!IspConfigInputRules.IsSendable(sessionId))
            {
                throw new IspConfigApiException(IspConfigFailure.NotAnApiReply);
            }

            return new IspConfigSession(rpc, endpoint.BaseAddress.ToString(), sessionId, _timeProvider, _logger);
        }
        catch
        {
            // Any exception, including a rejected login and cancellation, disposes the rpc and its
            // HttpClient, because no session will own them.
            rpc.Dispose();
            throw;
        }
    }
}
