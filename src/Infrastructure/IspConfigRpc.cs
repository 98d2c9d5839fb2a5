/*
 * Sends one ISPConfig remote-API call as a UTF-8 JSON POST and turns the answer into an
 * IspConfigEnvelope. CallAsync sends through PluginHttp with a header timeout and checks the final
 * host. It maps 401 and 403 to an access-rejected exception and other non-success statuses to an
 * API exception. It then reads the body within a size and time bound and parses it in Read.
 * PluginHttpException faults are converted by Failed into IspConfigApiException. The instance
 * disposes the HttpClient it is given.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Http;
using Renrelia.Hostpanel.Plugins.IspConfig.Domain;
using Renrelia.Hostpanel.Plugins.IspConfig.Domain.Enums;
using Renrelia.Hostpanel.Plugins.IspConfig.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.IspConfig.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.IspConfig.Infrastructure.Dtos;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.IspConfig.Infrastructure;

/// <summary>
/// Performs one bounded POST to an ISPConfig remote-API method and reads the single JSON document it answers with.
/// </summary>
internal sealed class IspConfigRpc : IDisposable
{
    /// <summary>The most an ISPConfig answer is allowed to be.</summary>
    public const int MaxResponseBytes = 8 * 1024 * 1024;

    /// <summary>How long the panel waits for the headers of any one answer.</summary>
    public static readonly TimeSpan HeadersTimeout = TimeSpan.FromSeconds(60);

    /// <summary>How long the whole body of any one answer may take to arrive.</summary>
    public static readonly TimeSpan BodyTimeout = TimeSpan.FromSeconds(60);

    private const string JsonMediaType = "application/json";

    /// <summary>
    /// Owned by this instance and released in Dispose.
    /// </summary>
    private readonly HttpClient _http;
    private readonly IspConfigEndpoint _endpoint;
    private readonly PluginHttp _pluginHttp;
    private readonly ILogger _logger;

    public IspConfigRpc(HttpClient http, IspConfigEndpoint endpoint, PluginHttp pluginHttp, ILogger logger)
    {
        _http = http;
        _endpoint = endpoint;
        _pluginHttp = pluginHttp;
        _logger = logger;
    }

    public async Task<IspConfigEnvelope> CallAsync(string method, JsonObject arguments, CancellationToken ct)
    {
        // The request is disposed when the call ends, whether it returns or throws.
        using var request = new HttpRequestMessage(HttpMethod.Post, _endpoint.MethodUri(method))
        {
            // Every request is sent as a UTF-8 JSON document.
            Content = new StringContent(arguments.ToJsonString(), Encoding.UTF8, JsonMediaType),
        };

        try
        {
            using var response = await _pluginHttp.SendAsync(_http, request, HeadersTimeout, ct);
            // This host check runs before the status or body is examined, so if it fails, nothing
            // from the response is read.
            PluginHttp.EnsureFinalHost(response, _endpoint.BaseAddress);

            // A refusal is reported apart from other HTTP errors.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                _logger.LogWarning("ISPConfig {Method} was refused with HTTP {Status}.", method, response.StatusCode);
                throw new IspConfigAccessRejectedException(response.StatusCode);
            }

            // Any other non-2xx status, for example 500, is reported as an HttpStatus failure that
            // carries the code.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("ISPConfig {Method} was answered with HTTP {Status}.", method, response.StatusCode);
                throw new IspConfigApiException(IspConfigFailure.HttpStatus, response.StatusCode);
            }

            // The body is capped at MaxResponseBytes, which is 8 × 1024 × 1024 = 8,388,608 bytes,
            // and at BodyTimeout. If PluginHttp reports ResponseTooLarge, Failed maps it to
            // ReplyTooLarge.
            var body = await _pluginHttp.ReadBoundedAsync(response, MaxResponseBytes, BodyTimeout, ct);
            return Read(method, body);
        }
        catch (PluginHttpException fault)
        {
            // This catch covers SendAsync, EnsureFinalHost and ReadBoundedAsync, and converts
            // their PluginHttpException into the module's own exception.
            throw Failed(method, fault);
        }
    }

    public void Dispose() => _http.Dispose();

    /// <summary>Turns a transport fault into the integration exception the rest of the module speaks.</summary>
    private IspConfigApiException Failed(string method, PluginHttpException fault)
    {
        _logger.LogWarning("ISPConfig {Method} failed ({Fault}).", method, fault.Fault);

        // An unrecognised fault value throws ArgumentOutOfRangeException instead of being mapped,
        // so any new PluginHttpFault member needs a case here.
        var failure = fault.Fault switch
        {
            PluginHttpFault.ResponseTooLarge => IspConfigFailure.ReplyTooLarge,
            PluginHttpFault.UnexpectedHost => IspConfigFailure.UnexpectedHost,
            PluginHttpFault.Transport => IspConfigFailure.Transport,
            PluginHttpFault.TimedOut => IspConfigFailure.TimedOut,
            _ => throw new ArgumentOutOfRangeException(nameof(fault), fault.Fault, "Unknown HTTP fault."),
        };
        return new IspConfigApiException(failure);
    }

    private IspConfigEnvelope Read(string method, byte[] body)
    {
        IspConfigEnvelopeWire? wire;

        try
        {
            // Malformed JSON throws JsonException, which is caught below, while a literal null
            // document deserialises to null.
            wire = JsonSerializer.Deserialize<IspConfigEnvelopeWire>(body);
        }
        catch (JsonException)
        {
            wire = null;
        }

        // Malformed JSON, a null document and an object without a code all end here. An HTML page
        // returned with status 200 is one example, and each is reported as not an API reply.
        if (wire?.Code is null)
        {
            _logger.LogWarning("ISPConfig {Method} was answered with something that is not the remote API.", method);
            throw new IspConfigApiException(IspConfigFailure.NotAnApiReply);
        }

        // Classify receives the method name along with the code and message. Response is passed
        // through unread for the caller to interpret.
        return new IspConfigEnvelope(IspConfigFaultCodes.Classify(method, wire.Code, wire.Message), wire.Response);
    }
}
