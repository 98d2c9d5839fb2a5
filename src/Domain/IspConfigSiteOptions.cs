using System.Collections.Generic;

namespace Renrelia.Hostpanel.Plugins.IspConfig.Domain;

/// <summary>
/// The web site defaults a configuration may override through its configurable options.
/// </summary>
/// <remarks>
/// Each field keeps this type's default until a configuration sets it; <c>with {…}</c> copies the fields a carrier
/// never overrode.
/// </remarks>
public sealed record IspConfigSiteOptions
{
    /// <summary>-1 is ISPConfig's own word for an unlimited quota.</summary>
    public const int Unlimited = -1;

    /// <summary>
    /// The literal ISPConfig spells for "this address or any of them" in <c>ip_address</c>.
    /// </summary>
    public const string AnyAddress = "*";

    /// <summary>The language a site gets unless a configuration names another.</summary>
    public const string DefaultLanguage = "en";

    /// <summary>The bundled ISPConfig theme; a configuration naming anything else must only do so once that theme is installed on the panel.</summary>
    public const string DefaultTheme = "default";

    // ISPConfig's own spelling for a flag.
    private const string Yes = "y";
    private const string No = "n";

    // A web site over 100 TB is taken to be a typo.
    private const int MaxQuotaMb = 100 * 1000 * 1000;

    /// <summary>Disk quota in megabytes, or <see cref="Unlimited"/>.</summary>
    public int DiskQuotaMb { get; init; } = Unlimited;

    /// <summary>Traffic quota in megabytes, or <see cref="Unlimited"/>.</summary>
    public int TrafficQuotaMb { get; init; } = Unlimited;

    /// <summary><see cref="AnyAddress"/>, or one address on the panel's sites server.</summary>
    public string IpAddress { get; init; } = AnyAddress;

    /// <summary>Whether the site runs PHP.</summary>
    public bool Php { get; init; } = true;

    /// <summary>Whether ISPConfig should issue a free Let's Encrypt certificate for the site.</summary>
    public bool LetsEncrypt { get; init; }

    /// <summary>The 2-letter language code.</summary>
    public string Language { get; init; } = DefaultLanguage;

    /// <summary>The control panel theme.</summary>
    public string Theme { get; init; } = DefaultTheme;

    /// <summary>The web server to host on, when a configuration names one.</summary>
    public int? WebServerId { get; init; }

    /// <summary>The ISPConfig reseller that ought to end up owning the tenant.</summary>
    public int ResellerId { get; init; } = 1;

    /// <summary>The defaults, where none of <see cref="DiskQuotaMb"/> or <see cref="TrafficQuotaMb"/> caps the site.</summary>
    public static IspConfigSiteOptions Defaults { get; } = new();

    /// <summary>Two lowercase letters.</summary>
    private static readonly System.Text.RegularExpressions.Regex LanguagePattern =
        new(@"^[a-z]{2}\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// The theme names this plugin accepts: lowercase letters, digits, underscores and hyphens, at most 32 of them.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex ThemePattern =
        new(@"^[a-z0-9_-]{1,32}\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Reads a configuration's override values, which are absent when the product carries none and the defaults
    /// stand; a value naming nothing ISPConfig accepts refuses the whole read, since a misconfigured product must not
    /// produce a half overridden site.
    /// </summary>
    /// <param name="values">The configuration's overrides, keyed by configurable option name.</param>
    /// <param name="options">What they named, when they were all valid.</param>
    /// <returns>True when the overrides were read, false when the configuration is misconfigured and must refuse.</returns>
    public static bool TryParse(IReadOnlyDictionary<string, string> values, out IspConfigSiteOptions options)
    {
        // Assigned before any return so the out parameter is set on failure too; on a false return
        // it holds Defaults, which the caller is meant to discard.
        options = Defaults;
        // A null or empty dictionary means no overrides: the defaults stand and the read succeeds.
        if (values is null || values.Count == 0) return true;

        // Overrides build up in a local and reach the out parameter only at the end, so an early
        // false never hands back a partly overridden set.
        var next = Defaults;

        // Only these keys are read; any other key is ignored, and matching follows the
        // dictionary's own comparer.
        if (values.TryGetValue("diskQuotaMb", out var disk))
        {
            if (!TryQuota(disk, out var quota)) return false;
            next = next with { DiskQuotaMb = quota };
        }

        if (values.TryGetValue("trafficQuotaMb", out var traffic))
        {
            if (!TryQuota(traffic, out var quota)) return false;
            next = next with { TrafficQuotaMb = quota };
        }

        if (values.TryGetValue("ipAddress", out var address))
        {
            // The address must print back to exactly the same text, so a form that parses but
            // prints differently, such as "::0001" printing as "::1", is refused.
            if (!IsAddress(address)) return false;
            next = next with { IpAddress = address };
        }

        if (values.TryGetValue("php", out var php))
        {
            if (!TryFlag(php, out var flag)) return false;
            next = next with { Php = flag };
        }

        if (values.TryGetValue("letsEncrypt", out var encrypt))
        {
            if (!TryFlag(encrypt, out var flag)) return false;
            next = next with { LetsEncrypt = flag };
        }

        if (values.TryGetValue("language", out var language))
        {
            if (!LanguagePattern.IsMatch(language)) return false;
            next = next with { Language = language };
        }

        if (values.TryGetValue("theme", out var theme))
        {
            if (!ThemePattern.IsMatch(theme)) return false;
            next = next with { Theme = theme };
        }

        // WebServerId stays null unless named, while ResellerId falls back to 1.
        if (values.TryGetValue("webServerId", out var webServer))
        {
            // Zero, signs and surrounding space are refused, as in every TryPositive read.
            if (!IspConfigNumbers.TryPositive(webServer, out var id)) return false;
            next = next with { WebServerId = id };
        }

        if (values.TryGetValue("resellerId", out var reseller))
        {
            if (!IspConfigNumbers.TryPositive(reseller, out var id)) return false;
            next = next with { ResellerId = id };
        }

        options = next;
        return true;
    }

    /// <summary>Unlimited, or a positive megabyte count ISPConfig will be asked to store in its <c>int</c> columns.</summary>
    /// <param name="text">The option value.</param>
    /// <param name="quota">The quota it named, when it named one.</param>
    private static bool TryQuota(string text, out int quota)
    {
        // Only the exact text "-1" means unlimited; "-01" or " -1" fail, since TryPositive allows
        // no sign.
        if (text == "-1") { quota = Unlimited; return true; }

        // Zero is refused as not positive. The cap is inclusive: "100000000" passes and
        // "100000001" fails, well inside int's range.
        return IspConfigNumbers.TryPositive(text, out quota) && quota <= MaxQuotaMb;
    }

    /// <summary>Exactly ISPConfig's <c>y</c>/<c>n</c>.</summary>
    /// <param name="text">The option value.</param>
    /// <param name="on">The flag it named, when it named one.</param>
    private static bool TryFlag(string text, out bool on)
    {
        // Assigned before the check so the out parameter is always set. Only lowercase "y" turns
        // the flag on; "Y", "yes" and "true" are refused on the next line.
        on = text == Yes;
        return text is Yes or No;
    }

    /// <summary>Only the literal wildcard, or an address <see cref="System.Net.IPAddress"/> folds back out to the same text.</summary>
    /// <param name="text">The option value.</param>
    private static bool IsAddress(string text) =>
        text == AnyAddress || (System.Net.IPAddress.TryParse(text, out var address) && address.ToString() == text);
}
