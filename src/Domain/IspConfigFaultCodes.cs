using Renrelia.Hostpanel.Plugins.IspConfig.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.IspConfig.Domain;

/// <summary>
/// The codes ISPConfig puts in its standard JSON envelope (`code` and `message`)
/// The layer above HTTP: ISPConfig answers every request, refusals included, HTTP 200 with an
/// `ok` or `remote_fault` code, so whether something went wrong lives there and not in the status line
/// </summary>
public static class IspConfigFaultCodes
{
    /// <summary>
    /// The call succeeded, whatever its `response` says
    /// </summary>
    public const string Ok = "ok";

    /// <summary>
    /// The call failed, and `message` names what went wrong
    /// </summary>
    public const string RemoteFault = "remote_fault";

    /// <summary>
    /// Names what an unsuccessful call meant. ISPConfig's fault messages are stable English
    /// sentences, so the method is needed to read them (see IspConfigFaultMessages)
    /// </summary>
    public static IspConfigFault Classify(string? method, string? code, string? message) => code switch
    {
        Ok => IspConfigFault.None,
        RemoteFault => IspConfigFaultMessages.Classify(method, message),
        _ => IspConfigFault.Unrecognised
    };
}
