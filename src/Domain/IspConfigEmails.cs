using System.Diagnostics.CodeAnalysis;

namespace Renrelia.Hostpanel.Plugins.IspConfig.Domain;

/// <summary>
/// Recognises a contact address the panel will accept, in the form local@domain
/// It checks the shape only and cannot promise delivery
/// </summary>
public static class IspConfigEmails
{
    /// <summary>
    /// The longest an address may be on the wire (RFC 5321 §4.5.3.1.3)
    /// </summary>
    public const int MaxLength = 254;

    /// <summary>
    /// The longest the local part before the single at sign may be (RFC 5321 §4.5.3.1.1)
    /// </summary>
    public const int MaxLocalPartLength = 64;

    private const char AtSign = '@';

    /// <summary>
    /// Whether the value looks like `local@domain` with a valid domain to the right of its one at sign
    /// and a local part that is not too long and holds no white space; an absent, overlong or malformed
    /// value is not
    /// </summary>
    public static bool IsValid([NotNullWhen(true)] string? email)
    {
        // IsSendable runs first: it handles null for the NotNullWhen contract and rejects control
        // characters anywhere in the address.
        if (!IspConfigInputRules.IsSendable(email) || email.Length > MaxLength)
        {
            return false;
        }

        var at = email.IndexOf(AtSign);

        if (at < 1 || at != email.LastIndexOf(AtSign))
        {
            return false;
        }

        // The domain part must pass IspConfigDomains, so "user@localhost" is refused as a single
        // label.
        return email[..at] is { Length: <= MaxLocalPartLength } localPart
            && !localPart.Any(char.IsWhiteSpace)
            && IspConfigDomains.IsValid(email[(at + 1)..]);
    }
}
