using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.IspConfig.Infrastructure.Dtos;

/// <summary>
/// One row of the panel's monthly traffic ledger
/// The figure is this calendar month's transfer, read as text from the wire
/// </summary>
internal sealed record IspConfigTrafficWire
{
    /// <summary>
    /// Stays null when the row has no this_month field, so a reader must handle an absent figure.
    /// </summary>
    [JsonPropertyName("this_month")]
    [JsonConverter(typeof(IspConfigTextConverter))]
    public string? ThisMonth { get; init; }
}
