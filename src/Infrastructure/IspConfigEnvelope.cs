using System.Text.Json;
using Renrelia.Hostpanel.Plugins.IspConfig.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.IspConfig.Infrastructure;

/// <summary>
/// The <c>(Fault, Response)</c> pair an ISPConfig rpc answers with: a fault class and the element the call
/// produced.
/// </summary>
internal sealed record IspConfigEnvelope(IspConfigFault Fault, JsonElement Response);
