/*
 * Three outcome kinds numbered from 1; the default zero matches none.
 */
namespace Renrelia.Hostpanel.Plugins.IspConfig.Domain.Enums;

public enum IspConfigOutcome
{
    Accepted = 1,
    Absent = 2,
    Refused = 3
}
