/*
 * Fault kinds; None is 1, so an unset value is not None.
 */
namespace Renrelia.Hostpanel.Plugins.IspConfig.Domain.Enums;

public enum IspConfigFault
{
    None = 1,
    PermissionDenied = 2,
    LoginFailed = 3,
    NotFound = 4,
    Invalid = 5,
    Unrecognised = 6
}
