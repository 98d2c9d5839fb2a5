using System.Text.Json;
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.IspConfig.Infrastructure.Dtos;

/// <summary>
/// The envelope ISPConfig wraps every answer in: a result code, a message
/// and the answer itself.
/// </summary>
internal sealed record IspConfigEnvelopeWire
{
    /// <summary>
    /// There is no text converter here, so a numeric code or message fails the envelope.
    /// </summary>
    [JsonPropertyName("code")]
    public string? Code { get; init; }

    [JsonPropertyName("message")]
    public string? Message { get; init; }

    [JsonPropertyName("response")]
    public JsonElement Response { get; init; }
}
