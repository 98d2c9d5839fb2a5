// Stands in for the host's SDK, which no registry serves: only the members the plug-in uses.
namespace Hostpanel.Sdk.Plugins.Http;

/// <summary>Why a plug-in's HTTP call failed.</summary>
public enum PluginHttpFault
{
    /// <summary>The connection or its I/O failed.</summary>
    Transport,

    /// <summary>The call's own time limit ran out; the caller's cancellation is not this.</summary>
    TimedOut,

    ResponseTooLarge,

    /// <summary>The answer came from another scheme, host or port than the one asked.</summary>
    UnexpectedHost,
}

public sealed class PluginHttpException(PluginHttpFault fault, Exception? inner = null)
    : Exception($"The HTTP call failed ({fault}).", inner)
{
    public PluginHttpFault Fault { get; } = fault;
}

/// <summary>Bounded HTTP for plug-ins: every wait is limited on the given clock, and every body in size.</summary>
public sealed class PluginHttp(TimeProvider timeProvider)
{
    /// <summary>Sends the request and returns as soon as the headers are in, or throws after <paramref name="headersTimeout"/>.</summary>
    public async Task<HttpResponseMessage> SendAsync(
        HttpClient http,
        HttpRequestMessage request,
        TimeSpan headersTimeout,
        CancellationToken ct)
    {
        using var limit = new CancellationTokenSource(headersTimeout, timeProvider);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, limit.Token);
        try
        {
            return await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (Classify(ex, ct) is { } fault)
        {
            throw new PluginHttpException(fault, ex);
        }
    }

    /// <summary>Reads the whole body within <paramref name="timeout"/>, refusing one over <paramref name="maxBytes"/>.</summary>
    public async Task<byte[]> ReadBoundedAsync(
        HttpResponseMessage response,
        int maxBytes,
        TimeSpan timeout,
        CancellationToken ct)
    {
        if (response.Content.Headers.ContentLength > maxBytes)
        {
            throw new PluginHttpException(PluginHttpFault.ResponseTooLarge);
        }

        using var limit = new CancellationTokenSource(timeout, timeProvider);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, limit.Token);
        try
        {
            await using var body = await response.Content.ReadAsStreamAsync(linked.Token).ConfigureAwait(false);
            using var buffer = new MemoryStream();
            var chunk = new byte[81920];
            int read;
            while ((read = await body.ReadAsync(chunk, linked.Token).ConfigureAwait(false)) > 0)
            {
                if (buffer.Length + read > maxBytes)
                {
                    throw new PluginHttpException(PluginHttpFault.ResponseTooLarge);
                }

                buffer.Write(chunk, 0, read);
            }

            return buffer.ToArray();
        }
        catch (Exception ex) when (Classify(ex, ct) is { } fault)
        {
            throw new PluginHttpException(fault, ex);
        }
    }

    /// <summary>Refuses a response whose final request is not on the base address's scheme, host and port.</summary>
    public static void EnsureFinalHost(HttpResponseMessage response, Uri baseAddress)
    {
        var final = response.RequestMessage?.RequestUri;
        if (final is null
            || Uri.Compare(final, baseAddress, UriComponents.SchemeAndServer, UriFormat.Unescaped,
                StringComparison.OrdinalIgnoreCase) != 0)
        {
            throw new PluginHttpException(PluginHttpFault.UnexpectedHost);
        }
    }

    /// <summary>A cancellation that is not the caller's is a time-out; the caller's own passes through.</summary>
    private static PluginHttpFault? Classify(Exception ex, CancellationToken ct) => ex switch
    {
        OperationCanceledException when !ct.IsCancellationRequested => PluginHttpFault.TimedOut,
        HttpRequestException or IOException => PluginHttpFault.Transport,
        _ => null,
    };
}
