using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.IspConfig.Infrastructure.Dtos;

/// <summary>
/// The one member of the <c>sys_user</c> row the add-on reads: the client a
/// login belongs to.
/// </summary>
internal sealed record IspConfigSysUserWire
{
    /// <summary>
    /// Only parsing is checked; the mapper accepts zero or negative ids.
    /// </summary>
    [JsonPropertyName("client_id")]
    [JsonConverter(typeof(IspConfigTextConverter))]
    public string? ClientId { get; init; }
}
