using System.Net;

namespace Renrelia.Hostpanel.Plugins.IspConfig.Domain.Exceptions;

/// <summary>
/// The ISPConfig server refused the saved remote user and password.
/// </summary>
public sealed class IspConfigAccessRejectedException : Exception
{
    /// <summary>
    /// Used when the server refuses the stored credentials without an HTTP status being passed.
    /// </summary>
    public IspConfigAccessRejectedException()
        : base("The ISPConfig server did not accept the saved remote user and password.")
    {
    }

    /// <summary>
    /// The message shows the numeric status, e.g. 401 rather than Unauthorized.
    /// </summary>
    public IspConfigAccessRejectedException(HttpStatusCode status)
        : base($"The ISPConfig server refused access (HTTP {(int)status}).")
    {
    }
}
