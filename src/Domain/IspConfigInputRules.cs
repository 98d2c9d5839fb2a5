using System.Diagnostics.CodeAnalysis;

namespace Renrelia.Hostpanel.Plugins.IspConfig.Domain;

/// <summary>
/// The text that is safe to pass to ISPConfig as one literal JSON string value: no control characters,
/// no U+FFFE or U+FFFF noncharacters and no unpaired surrogates
/// </summary>
public static class IspConfigInputRules
{
    /// <summary>
    /// U+FFFE, a Unicode noncharacter; `IsControl` passes it, so the rule names it on its own
    /// </summary>
    private const char NonCharacterFffe = '\uFFFE';

    /// <summary>
    /// U+FFFF, the other noncharacter, named for the same reason
    /// </summary>
    private const char NonCharacterFfff = '\uFFFF';

    /// <summary>
    /// Whether the value is something one JSON string can carry: present, free of control characters and
    /// noncharacters, and with every surrogate in a complete pair; an absent, control-bearing or broken
    /// surrogate one is not
    /// </summary>
    public static bool IsSendable([NotNullWhen(true)] string? value)
    {
        // Empty is refused like null, so a blank credential never counts as sendable.
        if (string.IsNullOrEmpty(value))
        {
            return false;
        }

        for (var index = 0; index < value.Length; index++)
        {
            var character = value[index];

            // IsControl covers U+0000–U+001F and U+007F–U+009F, so tab, CR and LF are refused too.
            if (char.IsControl(character) || character is NonCharacterFffe or NonCharacterFfff)
            {
                return false;
            }

            // A high surrogate must be followed at once by a low one. One at the end of the string
            // is unpaired.
            if (char.IsHighSurrogate(character))
            {
                if (index + 1 >= value.Length || !char.IsLowSurrogate(value[index + 1]))
                {
                    return false;
                }

                // Skips the low half just checked, so it is not seen below as a lone low
                // surrogate.
                index++;
            }
            else if (char.IsLowSurrogate(character))
            {
                // A low surrogate reached here had no high surrogate before it.
                return false;
            }
        }

        return true;
    }
}
