/*
 * Tests the plugin's pure rule helpers directly, with no transport: fault classification, site
 * option parsing, domain, email, username and sendable-text checks, and the wire mapper that turns
 * template and usage rows into packages and usage readings. Each test feeds literal inputs and
 * compares them with expected results, so the cases also record the edge behaviour a change must
 * keep.
 */
using Renrelia.Hostpanel.Plugins.IspConfig.Domain;
using Renrelia.Hostpanel.Plugins.IspConfig.Domain.Enums;
using Renrelia.Hostpanel.Plugins.IspConfig.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.IspConfig.Infrastructure;
using Renrelia.Hostpanel.Plugins.IspConfig.Infrastructure.Dtos;

namespace Renrelia.Hostpanel.Plugins.IspConfig.Tests;

/// <summary>The rules that are pure functions, tested directly.</summary>
public sealed class RuleTests
{
    /// <summary>
    /// Used to write expected byte totals in the usage test; 150 * Megabyte is 157,286,400.
    /// </summary>
    private const long Megabyte = 1024 * 1024;

    /// <summary>
    /// The cases pin that classification depends on the method as well as the code and message. The
    /// login-failed messages count only for "login", no-login only for "client_get_by_username",
    /// permission denied only on an exact match, and "&lt;br /&gt;"-ended messages read as Invalid
    /// here only for client_add and sites_web_domain_add. A non-fault code with a message stays
    /// Unrecognised.
    /// </summary>
    [Theory]
    [InlineData("ok", "login", null, IspConfigFault.None)]
    [InlineData("error", "login", IspConfigFaultMessages.LoginFailed, IspConfigFault.Unrecognised)]
    [InlineData("remote_fault", "login", null, IspConfigFault.Unrecognised)]
    [InlineData("remote_fault", "login", IspConfigFaultMessages.LoginFailed, IspConfigFault.LoginFailed)]
    [InlineData("remote_fault", "client_get", IspConfigFaultMessages.LoginFailed, IspConfigFault.Unrecognised)]
    [InlineData("remote_fault", "login", "The login is not allowed from 203.0.113.5", IspConfigFault.LoginFailed)]
    [InlineData("remote_fault", "client_get", "The login is not allowed from 203.0.113.5", IspConfigFault.Unrecognised)]
    [InlineData("remote_fault", "client_get_by_username", IspConfigFaultMessages.NoLoginForUsername, IspConfigFault.NotFound)]
    [InlineData("remote_fault", "client_get", IspConfigFaultMessages.NoLoginForUsername, IspConfigFault.Unrecognised)]
    [InlineData("remote_fault", "client_get_all", IspConfigFaultMessages.PermissionDenied, IspConfigFault.PermissionDenied)]
    [InlineData("remote_fault", "client_get_all", IspConfigFaultMessages.PermissionDenied + " Ask the admin.", IspConfigFault.Unrecognised)]
    [InlineData("remote_fault", "client_add", "Name is empty.<br />\r\nEmail is invalid.<br />\r\n", IspConfigFault.Invalid)]
    [InlineData("remote_fault", "sites_web_domain_add", "Domain is taken.<br />", IspConfigFault.Invalid)]
    [InlineData("remote_fault", "client_update", "Name is empty.<br />Email is invalid.<br />", IspConfigFault.Unrecognised)]
    [InlineData("remote_fault", "client_delete_everything", "Name is empty.<br />", IspConfigFault.Unrecognised)]
    [InlineData("remote_fault", "client_add", "Something went wrong.", IspConfigFault.Unrecognised)]
    public void Fault_codes_and_messages_are_classified_by_the_method_they_answer(
        string code, string method, string? message, IspConfigFault expected)
    {
        // Classify takes method first, then code, then message, unlike the order of the InlineData
        // columns.
        Assert.Equal(expected, IspConfigFaultCodes.Classify(method, code, message));
    }

    [Fact]
    public void Site_options_take_every_valid_override()
    {
        // The unknown key is ignored rather than refused, and "-1" for traffic is accepted while
        // the expected object leaves TrafficQuotaMb unset.
        Assert.True(IspConfigSiteOptions.TryParse(new Dictionary<string, string>
        {
            ["diskQuotaMb"] = "100000000", ["trafficQuotaMb"] = "-1", ["ipAddress"] = "2001:db8::5", ["php"] = "n",
            ["letsEncrypt"] = "y", ["language"] = "de", ["theme"] = "dark_2", ["webServerId"] = "4", ["resellerId"] = "3",
            ["unknown"] = "ignored",
        }, out var options));

        Assert.Equal(new IspConfigSiteOptions
        {
            DiskQuotaMb = 100000000, IpAddress = "2001:db8::5", Php = false, LetsEncrypt = true,
            Language = "de", Theme = "dark_2", WebServerId = 4, ResellerId = 3,
        }, options);
    }

    /// <summary>
    /// 100000000 passes for disk quota while 0 and 100000001 do not; signs, leading zeros, a
    /// leading space, upper case and spaces are refused.
    /// </summary>
    [Theory]
    [InlineData("diskQuotaMb", "0")]
    [InlineData("diskQuotaMb", "100000001")]
    [InlineData("trafficQuotaMb", "-01")]
    [InlineData("ipAddress", "::0001")]
    [InlineData("ipAddress", "any")]
    [InlineData("php", "Y")]
    [InlineData("letsEncrypt", "yes")]
    [InlineData("language", "EN")]
    [InlineData("theme", "Dark Theme")]
    [InlineData("webServerId", " 3")]
    [InlineData("resellerId", "+2")]
    public void Site_options_refuse_the_whole_read_for_one_bad_value(string key, string value)
    {
        // When key is "php" the indexer overwrites the valid "n", so there is no duplicate-key
        // error. A false result hands back the shared Defaults instance itself, so the valid "php"
        // entry leaves no trace.
        Assert.False(IspConfigSiteOptions.TryParse(new Dictionary<string, string> { ["php"] = "n", [key] = value }, out var options));
        Assert.Same(IspConfigSiteOptions.Defaults, options);
    }

    /// <summary>
    /// Punycode "xn--" labels pass; a single label, a trailing dot, an empty label, edge hyphens,
    /// non-ASCII letters and underscores fail.
    /// </summary>
    [Theory]
    [InlineData("example.com", true)]
    [InlineData("a.b-c.xn--p1ai", true)]
    [InlineData("localhost", false)]
    [InlineData("example.com.", false)]
    [InlineData("a..com", false)]
    [InlineData("-a.com", false)]
    [InlineData("a-.com", false)]
    [InlineData("bücher.de", false)]
    [InlineData("under_score.com", false)]
    public void Domains_are_two_or_more_ascii_labels(string domain, bool valid)
    {
        Assert.Equal(valid, IspConfigDomains.IsValid(domain));
    }

    [Fact]
    public void Domains_and_their_labels_are_bounded()
    {
        // A label of exactly MaxLabelLength passes and one more character fails. Four such labels
        // joined with dots plus ".com" must exceed the whole-name limit.
        var label = new string('a', IspConfigDomains.MaxLabelLength);
        Assert.True(IspConfigDomains.IsValid(label + ".com"));
        Assert.False(IspConfigDomains.IsValid(label + "a.com"));
        Assert.False(IspConfigDomains.IsValid(string.Join('.', Enumerable.Repeat(label, 4)) + ".com"));
    }

    [Theory]
    [InlineData("alice@example.com", true)]
    [InlineData("@example.com", false)]
    [InlineData("a@b@example.com", false)]
    [InlineData("al ice@example.com", false)]
    [InlineData("alice@localhost", false)]
    [InlineData(null, false)]
    public void Emails_are_one_local_part_at_a_valid_domain(string? email, bool valid)
    {
        // "alice@localhost" fails because the domain part must meet the domain rule of two or more
        // labels.
        Assert.Equal(valid, IspConfigEmails.IsValid(email));
        // Runs with every case: a local part one longer than MaxLocalPartLength is refused.
        Assert.False(IspConfigEmails.IsValid(new string('a', IspConfigEmails.MaxLocalPartLength + 1) + "@example.com"));
    }

    [Theory]
    [InlineData("alice.smith-2_x", true)]
    [InlineData("", false)]
    [InlineData("alice smith", false)]
    [InlineData("alicé", false)]
    [InlineData("alice@example", false)]
    public void Usernames_are_ascii_letters_digits_and_dot_dash_underscore(string username, bool valid)
    {
        // An '@' is refused in usernames even though emails carry one.
        Assert.Equal(valid, IspConfigUsernames.IsValid(username));
        Assert.False(IspConfigUsernames.IsValid(new string('a', IspConfigUsernames.MaxLength + 1)));
    }

    [Theory]
    [InlineData("pässwörd 😀", true)]
    [InlineData("", false)]
    [InlineData("tab\t", false)]
    [InlineData("del\u007f", false)]
    [InlineData("non\uffff", false)]
    public void Sendable_text_has_no_controls_noncharacters_or_broken_surrogates(string value, bool sendable)
    {
        // Non-ASCII letters and an emoji, which is a surrogate pair, are sendable; tab, DEL and
        // U+FFFF are not.
        Assert.Equal(sendable, IspConfigInputRules.IsSendable(value));
        // A high surrogate with nothing after it and a low surrogate with nothing before it are
        // both refused.
        Assert.False(IspConfigInputRules.IsSendable("high\ud83d"));
        Assert.False(IspConfigInputRules.IsSendable("\ude00low"));
    }

    [Fact]
    public void Package_limits_read_unlimited_for_absent_zero_and_minus_one_and_only_main_templates_are_packages()
    {
        // The expected package sets only DatabasesLimit, so a web quota of "0", traffic of "-1"
        // and a mailbox figure of 3000000000, past int range, all come out equal to the unset
        // default.
        var package = IspConfigWireMapper.ToPackage(new IspConfigTemplateWire
        {
            TemplateId = "4", TemplateName = "Pro", TemplateType = "m", LimitWebQuota = "0", LimitTrafficQuota = "-1",
            LimitMailbox = "3000000000", LimitDatabase = "2",
        });

        Assert.Equal(new IspConfigPackage(4, "Pro") { DatabasesLimit = 2 }, package);
        // The non-main type gives null without throwing, although its id "x" is not a number.
        Assert.Null(IspConfigWireMapper.ToPackage(new IspConfigTemplateWire { TemplateId = "x", TemplateType = "a" }));
        // A main template with id 0 is refused with an exception rather than mapped.
        Assert.Throws<IspConfigApiException>(() => IspConfigWireMapper.ToPackage(new IspConfigTemplateWire { TemplateId = "0", TemplateName = "Zero", TemplateType = "m" }));
    }

    [Fact]
    public void Usage_skips_negative_figures_and_a_missing_limit_makes_the_total_unknown()
    {
        // The -5 used figure and -3 traffic are skipped and the empty traffic row adds nothing. So
        // used 10 becomes 10 * 1024 and quotas 100 + 50 become 150 * Megabyte. Traffic is 7, and
        // the second site's missing traffic quota makes the last figure null.
        var usage = IspConfigWireMapper.ToUsage(
            [new() { Used = "10", HdQuota = "100", TrafficQuota = "-1" }, new() { Used = "-5", HdQuota = "50" }],
            [new() { ThisMonth = "7" }, new() { ThisMonth = "-3" }, new()]);

        Assert.Equal(new IspConfigUsageReading(10 * 1024, 150 * Megabyte, 7, null), usage);
        // With no site rows every figure is null, even though a traffic row of 7 is given.
        Assert.Equal(new IspConfigUsageReading(null, null, null, null), IspConfigWireMapper.ToUsage([], [new() { ThisMonth = "7" }]));
    }
}
