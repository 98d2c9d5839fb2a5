using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.IspConfig.Infrastructure.Dtos;

/// <summary>
/// One web domain the client owns.
/// </summary>
internal sealed record IspConfigDomainWire
{
    /// <summary>
    /// A numeric domain arrives as its digits, not a failure.
    /// </summary>
    [JsonPropertyName("domain")]
    [JsonConverter(typeof(IspConfigTextConverter))]
    public string? Domain { get; init; }
}
