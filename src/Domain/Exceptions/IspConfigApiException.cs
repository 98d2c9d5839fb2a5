using System.Net;
using Renrelia.Hostpanel.Plugins.IspConfig.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.IspConfig.Domain.Exceptions;

/// <summary>
/// A call into ISPConfig that ended with an unknown outcome, carrying the
/// failure kind and, when known, the HTTP status.
/// </summary>
public sealed class IspConfigApiException : Exception
{
    public IspConfigApiException(IspConfigFailure failure, HttpStatusCode? status = null)
        : base(Describe(failure, status))
    {
        Failure = failure;
        Status = status;
    }

    public IspConfigFailure Failure { get; }

    /// <summary>
    /// Null when the outcome was reached without an HTTP response status.
    /// </summary>
    public HttpStatusCode? Status { get; }

    private static string Describe(IspConfigFailure failure, HttpStatusCode? status)
    {
        var head = $"An ISPConfig call ended with an unknown outcome ({failure}";
        // With status 502 the message ends ", HTTP 502)."; without a status it ends ")." after the
        // failure name.
        return status is { } http ? $"{head}, HTTP {(int)http})." : head + ").";
    }
}
