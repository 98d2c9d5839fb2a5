namespace Renrelia.Hostpanel.Plugins.IspConfig.Domain;

/// <summary>
/// Recognises a well-formed fully-qualified domain name
/// Rejecting a malformed one here spares a connection and a credential for a request the panel
/// would refuse anyway
/// </summary>
public static class IspConfigDomains
{
    /// <summary>
    /// The longest a domain name may be on the wire; an overlong one is treated like a malformed one
    /// </summary>
    public const int MaxLength = 253;

    /// <summary>
    /// The longest a single domain label (the run between the dots) may be on the wire
    /// </summary>
    public const int MaxLabelLength = 63;

    private const char LabelSeparator = '.';
    private const char Hyphen = '-';

    /// <summary>
    /// Whether the value is a domain of at least two labels, each of 1 to 63 ASCII letters, digits and
    /// interior hyphens; an absent, overlong or single-label value is not
    /// </summary>
    public static bool IsValid(string domain)
    {
        // A value with no dot is a single label and is rejected before splitting.
        if (string.IsNullOrEmpty(domain) || domain.Length > MaxLength || !domain.Contains(LabelSeparator))
        {
            return false;
        }

        // Split keeps empty entries, so "a..com", ".com" and the trailing-dot "example.com." each
        // yield an empty label and fail.
        foreach (var label in domain.Split(LabelSeparator))
        {
            if (!IsValidLabel(label))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Whether one run of characters between two dots is a valid label: 1 to 63 characters, nothing but
    /// letters, digits and hyphen, and not beginning or ending with a hyphen — so a single-character
    /// label is accepted
    /// </summary>
    private static bool IsValidLabel(string label)
    {
        // A 64-character label fails here even when the whole name is within 253.
        if (label.Length is 0 or > MaxLabelLength || label[0] == Hyphen || label[^1] == Hyphen)
        {
            return false;
        }

        foreach (var character in label)
        {
            if (!IsAllowedCharacter(character))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// ASCII only, so a name in non-Latin script passes only in its xn-- form. char.IsLetterOrDigit
    /// would let non-ASCII letters through.
    /// </summary>
    private static bool IsAllowedCharacter(char character) =>
        character is (>= '0' and <= '9') or (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or Hyphen;
}
