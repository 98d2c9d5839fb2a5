using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.IspConfig.Infrastructure.Dtos;

/// <summary>
/// The part of an ISPConfig 3.3 client row this add-on reads, as the wire
/// names it. Every field is text: a member the panel sends as a number or a
/// flag is read as its text rather than refusing the whole reply.
/// </summary>
internal sealed record IspConfigClientWire
{
    /// <summary>
    /// Each member goes through the text converter, so client_id 7 and "7" both arrive as "7"; a
    /// missing member stays null.
    /// </summary>
    [JsonPropertyName("client_id")]
    [JsonConverter(typeof(IspConfigTextConverter))]
    public string? ClientId { get; init; }

    [JsonPropertyName("username")]
    [JsonConverter(typeof(IspConfigTextConverter))]
    public string? Username { get; init; }

    [JsonPropertyName("locked")]
    [JsonConverter(typeof(IspConfigTextConverter))]
    public string? Locked { get; init; }

    [JsonPropertyName("template_master")]
    [JsonConverter(typeof(IspConfigTextConverter))]
    public string? TemplateMaster { get; init; }

    [JsonPropertyName("default_webserver")]
    [JsonConverter(typeof(IspConfigTextConverter))]
    public string? DefaultWebServer { get; init; }
}
