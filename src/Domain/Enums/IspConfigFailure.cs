/*
 * Enumerates failure categories; numbering starts at 1, so the default value 0 matches no member.
 */
namespace Renrelia.Hostpanel.Plugins.IspConfig.Domain.Enums;

public enum IspConfigFailure
{
    Transport = 1,
    HttpStatus = 2,
    NotAnApiReply = 3,
    UnrecognisedFault = 4,
    ReplyTooLarge = 5,
    Inconsistent = 6,
    TimedOut = 7,
    UnexpectedHost = 8
}
