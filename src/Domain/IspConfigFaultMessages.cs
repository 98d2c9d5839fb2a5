using System.Text.RegularExpressions;
using Renrelia.Hostpanel.Plugins.IspConfig.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.IspConfig.Domain;

/// <summary>
/// ISPConfig's fault messages, the only thing that says *why* a call was refused
/// A `remote_fault` carries either one fixed sentence, or one line per field the panel refused,
/// each ending in an HTML line break
/// </summary>
internal static class IspConfigFaultMessages
{
    /// <summary>
    /// What a call the login does not permit, or one made without logging in at all, is refused with
    /// </summary>
    public const string PermissionDenied = "You do not have the permissions to access this function.";

    /// <summary>
    /// What a `login` whose credentials the panel will not accept is refused with
    /// </summary>
    public const string LoginFailed = "The login failed. Username or password wrong.";

    /// <summary>
    /// What a `login` made from an address the panel's IP allow-list does not name is refused with;
    /// the panel names the address in the sentence, so only this lead can be matched
    /// </summary>
    public const string LoginNotAllowedFrom = "The login is not allowed from ";

    /// <summary>
    /// What a `client_get_by_username` for a name no login holds is refused with
    /// </summary>
    public const string NoLoginForUsername = "There is no user account for this user name.";

    /// <summary>
    /// A fixed sentence counts only when it comes from the method that produces it.
    /// </summary>
    private const string LoginMethod = "login";
    private const string LookupMethod = "client_get_by_username";

    /// <summary>
    /// The three methods whose refusals are the panel's validation report, rather than one fixed reply
    /// </summary>
    private static readonly string[] ValidatedMethods =
    [
        "client_add",
        "client_update",
        "sites_web_domain_add"
    ];

    /// <summary>
    /// A validation report as the panel emits one: at least one line per refused field, each ending in
    /// an HTML line break, lines separated by CRLF and the last optionally followed by one
    /// </summary>
    private static readonly Regex ValidationReport = new(@"\A(?:[^\r\n<>]+<br />\r\n)*[^\r\n<>]+<br />(?:\r\n)?\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// Names what the panel meant by a refusal's message, judged against the method it refused; an absent
    /// or unrecognised message is reported as unrecognised
    /// </summary>
    public static IspConfigFault Classify(string? method, string? message)
    {
        // A null message is Unrecognised whatever the method, login included.
        if (message is null)
        {
            return IspConfigFault.Unrecognised;
        }

        // The panel puts the caller's address after this lead, so a prefix match is used. It
        // reports as LoginFailed, the same as wrong credentials.
        if (method == LoginMethod && message.StartsWith(LoginNotAllowedFrom, StringComparison.Ordinal))
        {
            return IspConfigFault.LoginFailed;
        }

        // Checked before the exact sentences. Array.IndexOf returns -1 for a null or unlisted
        // method. The pattern's lines may not hold '<' or '>', so a plain sentence without "<br
        // />" never matches, e.g. "Name is empty.<br />\r\nEmail is invalid.<br />" matches but
        // PermissionDenied does not.
        if (Array.IndexOf(ValidatedMethods, method) >= 0 && ValidationReport.IsMatch(message))
        {
            return IspConfigFault.Invalid;
        }

        // PermissionDenied counts for any method. The other two sentences from any other method
        // fall to Unrecognised.
        return message switch
        {
            // matched exactly, never by containment, so a sentence ISPConfig grows around one is not taken for it
            PermissionDenied => IspConfigFault.PermissionDenied,
            LoginFailed when method == LoginMethod => IspConfigFault.LoginFailed,
            NoLoginForUsername when method == LookupMethod => IspConfigFault.NotFound,
            _ => IspConfigFault.Unrecognised
        };
    }
}
