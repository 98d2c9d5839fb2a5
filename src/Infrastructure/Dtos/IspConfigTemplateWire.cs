/*
 * Maps one entry of the panel's client template list from JSON, pairing each snake_case key with a
 * nullable string read through IspConfigTextConverter, so ids and limits arrive as text.
 */
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.IspConfig.Infrastructure.Dtos;

/// <summary>
/// One entry of the `client_templates[]` array the panel returns
/// Every figure is read as text from the wire
/// </summary>
internal sealed record IspConfigTemplateWire
{
    /// <summary>
    /// Kept as text, not a number; a key the entry lacks leaves the property null.
    /// </summary>
    [JsonPropertyName("template_id")]
    [JsonConverter(typeof(IspConfigTextConverter))]
    public string? TemplateId { get; init; }

    [JsonPropertyName("template_name")]
    [JsonConverter(typeof(IspConfigTextConverter))]
    public string? TemplateName { get; init; }

    [JsonPropertyName("template_type")]
    [JsonConverter(typeof(IspConfigTextConverter))]
    public string? TemplateType { get; init; }

    /// <summary>
    /// Quotas and the limits below stay as the panel's raw text, so any numeric reading happens
    /// outside this record.
    /// </summary>
    [JsonPropertyName("limit_web_quota")]
    [JsonConverter(typeof(IspConfigTextConverter))]
    public string? LimitWebQuota { get; init; }

    [JsonPropertyName("limit_traffic_quota")]
    [JsonConverter(typeof(IspConfigTextConverter))]
    public string? LimitTrafficQuota { get; init; }

    [JsonPropertyName("limit_mailbox")]
    [JsonConverter(typeof(IspConfigTextConverter))]
    public string? LimitMailbox { get; init; }

    [JsonPropertyName("limit_database")]
    [JsonConverter(typeof(IspConfigTextConverter))]
    public string? LimitDatabase { get; init; }

    [JsonPropertyName("limit_web_domain")]
    [JsonConverter(typeof(IspConfigTextConverter))]
    public string? LimitWebDomain { get; init; }
}
