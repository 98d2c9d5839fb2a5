using System.Collections.Generic;
using System.Linq;
using Renrelia.Hostpanel.Plugins.IspConfig.Domain;
using Renrelia.Hostpanel.Plugins.IspConfig.Domain.Enums;
using Renrelia.Hostpanel.Plugins.IspConfig.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.IspConfig.Infrastructure.Dtos;

namespace Renrelia.Hostpanel.Plugins.IspConfig.Infrastructure;

/// <summary>
/// Turns the wire objects into domain values, turning an unusable reply into a
/// controlled failure. ISPConfig's limit sentinel is <c>-1</c>, a flag
/// <c>y</c>, and a limit arrives as text; none of that leaks past this class.
/// </summary>
internal static class IspConfigWireMapper
{
    /// <summary>Bytes in one disk unit; ISPConfig quotas are kilobytes.</summary>
    private const long BytesPerKilobyte = 1024;

    /// <summary>Bytes in one megabyte; ISPConfig site limits are megabytes.</summary>
    private const long BytesPerMegabyte = 1024L * 1024;

    public static IspConfigClient ToClient(IspConfigClientWire wire)
    {
        // The id must parse and be positive, and the username must be non-empty. Anything else
        // fails as not an API reply rather than yielding a partial client.
        if (!IspConfigJson.TryReadNumber(wire.ClientId, out int clientId)
            || clientId <= 0
            || string.IsNullOrEmpty(wire.Username))
        {
            throw new IspConfigApiException(IspConfigFailure.NotAnApiReply);
        }

        // The return values are ignored, so an unparsable template or web server does not fail the
        // client.
        IspConfigJson.TryReadNumber(wire.TemplateMaster, out int templateMaster);
        IspConfigJson.TryReadNumber(wire.DefaultWebServer, out int defaultWebServer);

        // `locked` is ISPConfig's suspension flag.
        bool suspended = wire.Locked == "y";

        return new IspConfigClient(clientId, wire.Username, suspended, templateMaster, defaultWebServer);
    }

    public static int ToClientId(IspConfigSysUserWire wire)
    {
        // Unlike ToClient, a zero or negative id passes through; only unparsable text fails.
        if (!IspConfigJson.TryReadNumber(wire.ClientId, out int clientId))
        {
            throw new IspConfigApiException(IspConfigFailure.NotAnApiReply);
        }

        return clientId;
    }

    public static IspConfigPackage? ToPackage(IspConfigTemplateWire wire)
    {
        // Only the side a hosting account is assigned to is a package.
        if (wire.TemplateType != "m")
        {
            return null;
        }

        if (!IspConfigJson.TryReadNumber(wire.TemplateId, out int id)
            || id <= 0
            || string.IsNullOrEmpty(wire.TemplateName))
        {
            throw new IspConfigApiException(IspConfigFailure.NotAnApiReply);
        }

        return new IspConfigPackage(id, wire.TemplateName)
        {
            DiskLimitMb = ToLimit(wire.LimitWebQuota),
            TrafficLimitMb = ToLimit(wire.LimitTrafficQuota),
            MailboxesLimit = ToCount(wire.LimitMailbox),
            DatabasesLimit = ToCount(wire.LimitDatabase),
            DomainsLimit = ToCount(wire.LimitWebDomain),
        };
    }

    public static IspConfigUsageReading ToUsage(
        IReadOnlyList<IspConfigQuotaWire> sites,
        IReadOnlyList<IspConfigTrafficWire> traffic)
    {
        // A negative figure is ISPConfig's refusal to answer; such a
        // site is left out, and with no answer at all the usage stays unknown.
        long? usedDiskBytes = null;
        foreach (IspConfigQuotaWire site in sites)
        {
            // A missing, unparsable or negative figure is skipped. For example, used "2048" adds
            // 2048 × 1024 = 2,097,152 bytes to the total.
            if (IspConfigJson.TryReadSigned(site.Used, out long amount) && amount >= 0)
            {
                usedDiskBytes = (usedDiskBytes ?? 0) + (amount * BytesPerKilobyte);
            }
        }

        // With no sites, traffic stays unknown. Otherwise it starts at 0, so no valid this_month
        // figure gives zero, and figures are summed as given, unconverted.
        long? usedTrafficBytes = null;
        if (sites.Count > 0)
        {
            usedTrafficBytes = 0;
            foreach (IspConfigTrafficWire site in traffic)
            {
                if (IspConfigJson.TryReadSigned(site.ThisMonth, out long amount) && amount >= 0)
                {
                    usedTrafficBytes += amount;
                }
            }
        }

        return new IspConfigUsageReading(
            DiskUsedBytes: usedDiskBytes,
            DiskLimitBytes: SumLimits(sites.Select(static site => site.HdQuota).ToList()),
            BandwidthUsedBytes: usedTrafficBytes,
            BandwidthLimitBytes: SumLimits(sites.Select(static site => site.TrafficQuota).ToList()));
    }

    /// <summary>
    /// Totals the per-site limits; a limit the panel did not give makes the
    /// account's limit unknown rather than zero.
    /// </summary>
    private static long? SumLimits(IReadOnlyList<string?> quotas)
    {
        // With no sites there is nothing to total, so the limit is unknown rather than 0.
        if (quotas.Count == 0)
        {
            return null;
        }

        long total = 0;
        foreach (string? quota in quotas)
        {
            // One missing, unparsable or non-positive quota (-1 or 0) makes the whole total
            // unknown. For example, 500 and 1000 give 1500 × 1,048,576 = 1,572,864,000.
            if (!IspConfigJson.TryReadSigned(quota, out long value) || value <= 0)
            {
                return null;
            }

            total += value * BytesPerMegabyte;
        }

        return total;
    }

    /// <summary>A package limit; absence or <c>-1</c> is ISPConfig's "unlimited".</summary>
    private static long? ToLimit(string? text)
    {
        // 0 is treated as no limit, like -1 and absence, and the value stays in the panel's unit,
        // unconverted.
        return IspConfigJson.TryReadSigned(text, out long value) && value > 0 ? value : null;
    }

    private static int? ToCount(string? text)
    {
        long? limit = ToLimit(text);
        // A count beyond int range becomes no limit rather than overflowing the cast.
        if (limit is null or > int.MaxValue)
        {
            return null;
        }

        return (int)limit.Value;
    }
}
