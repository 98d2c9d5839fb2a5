namespace Renrelia.Hostpanel.Plugins.IspConfig.Domain.Exceptions;

/// <summary>
/// The saved ISPConfig settings lack a usable remote user, password, address
/// or port.
/// </summary>
public sealed class IspConfigNotConfiguredException : Exception
{
    /// <summary>
    /// Takes no details, so the message never names which setting is missing.
    /// </summary>
    public IspConfigNotConfiguredException()
        : base("The saved ISPConfig server has no usable remote user, password, address or port.")
    {
    }
}
