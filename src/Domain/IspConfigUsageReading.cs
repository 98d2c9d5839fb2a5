namespace Renrelia.Hostpanel.Plugins.IspConfig.Domain;

/// <summary>
/// One disk and bandwidth observation read from the shared ISPConfig account.
/// </summary>
public sealed record IspConfigUsageReading(
    long? DiskUsedBytes,
    long? DiskLimitBytes,
    long? BandwidthUsedBytes,
    long? BandwidthLimitBytes);
