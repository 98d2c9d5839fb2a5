using Hostpanel.Sdk.Plugins.Enums;
using Renrelia.Hostpanel.Plugins.IspConfig.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.IspConfig.Domain;

/// <summary>
/// The outcome of one ISPConfig command once the panel has had its say: accepted, or refused with the
/// panel's reason pinned to one SDK `PanelRefusalReason`.
/// </summary>
public sealed class IspConfigCommandResult
{
    /// <summary>
    /// Holds the default reason when accepted. It is meaningful only when Outcome is Refused.
    /// </summary>
    private readonly PanelRefusalReason _reason;

    private IspConfigCommandResult(IspConfigOutcome outcome, PanelRefusalReason reason)
    {
        Outcome = outcome;
        _reason = reason;
    }

    /// <summary>How the panel received the command.</summary>
    public IspConfigOutcome Outcome { get; }

    /// <summary>The panel accepted the command.</summary>
    public static IspConfigCommandResult Accept() => new(IspConfigOutcome.Accepted, default);

    /// <summary>The panel refused the command with the given reason.</summary>
    public static IspConfigCommandResult Refuse(PanelRefusalReason reason) => new(IspConfigOutcome.Refused, reason);

    /// <summary>Yields the refusal reason only when the panel refused the command.</summary>
    public bool TryGetRefusal(out PanelRefusalReason reason)
    {
        // The reason is written even on acceptance, so callers must go by the return value and not
        // the out value alone.
        reason = _reason;
        return Outcome == IspConfigOutcome.Refused;
    }
}
