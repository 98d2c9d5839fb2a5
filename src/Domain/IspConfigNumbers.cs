using System.Globalization;

namespace Renrelia.Hostpanel.Plugins.IspConfig.Domain;

/// <summary>Plain decimal reading, shared by the places that take a number out of a string.</summary>
internal static class IspConfigNumbers
{
    /// <summary>True when <paramref name="text"/> is a positive number written with nothing but its digits.</summary>
    /// <remarks>
    /// <see cref="NumberStyles.None"/> rather than a regular expression, which forbids signs and the surrounding space
    /// while a thousands separator is simply not recognised. <c>None</c> also rules out a sign of any kind, so a
    /// negative is unrepresentable rather than a matter of convention.
    /// </remarks>
    /// <param name="text">The number as the panel or a configuration sent it.</param>
    /// <param name="number">The number it named, when it named one.</param>
    public static bool TryPositive(string text, out int number) =>
        int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out number) && number > 0;
}
