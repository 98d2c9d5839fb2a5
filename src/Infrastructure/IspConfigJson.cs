using System.Globalization;
using System.Text.Json;

namespace Renrelia.Hostpanel.Plugins.IspConfig.Infrastructure;

/// <summary>
/// Reads a JSON field that may have been written by a tool that wraps every value in a string.
/// </summary>
internal static class IspConfigJson
{
    /// <summary>Reads a field that the remote tool could have written either bare or wrapped in a string.</summary>
    public static bool TryReadNumber(JsonElement element, out int number)
    {
        // A number with a fraction or outside the int range, such as 3.5 or 3000000000, reads as
        // false.
        switch (element.ValueKind)
        {
            case JsonValueKind.String:
                // Wrapped values go through the stricter text parser, so "42" reads while " 42" or
                // "-1" does not.
                return TryReadNumber(element.GetString(), out number);
            case JsonValueKind.Number:
                return element.TryGetInt32(out number);
            default:
                number = 0;
                return false;
        }
    }

    /// <summary>Reads a plain unsigned integer.</summary>
    public static bool TryReadNumber(string? text, out int number)
        => int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out number);

    /// <summary>Reads a signed integer.</summary>
    public static bool TryReadSigned(string? text, out long number)
        => long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out number);

    /// <summary>
    /// Reads a non-empty string value; anything else, including an empty string, reads as <c>null</c>.
    /// </summary>
    public static string? ReadText(JsonElement element)
        => element.ValueKind switch
        {
            JsonValueKind.String => NonEmpty(element.GetString()),
            _ => null,
        };

    /// <summary>
    /// Folding empty into null lets callers test for a missing value with a single null check.
    /// </summary>
    private static string? NonEmpty(string? text) => string.IsNullOrEmpty(text) ? null : text;
}
