using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.IspConfig.Infrastructure.Dtos;

/// <summary>
/// A site and its limits as ISPConfig reports it. <c>used</c> is the
/// disk-usage figure in kilobytes and may be negative when the panel has no
/// figure to give.
/// </summary>
internal sealed record IspConfigQuotaWire
{
    /// <summary>
    /// These are kept as text; the mapper drops negative used figures and treats a non-positive
    /// hd_quota or traffic_quota as unknown.
    /// </summary>
    [JsonPropertyName("used")]
    [JsonConverter(typeof(IspConfigTextConverter))]
    public string? Used { get; init; }

    [JsonPropertyName("hd_quota")]
    [JsonConverter(typeof(IspConfigTextConverter))]
    public string? HdQuota { get; init; }

    [JsonPropertyName("traffic_quota")]
    [JsonConverter(typeof(IspConfigTextConverter))]
    public string? TrafficQuota { get; init; }
}
