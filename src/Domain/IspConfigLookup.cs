using System.Diagnostics.CodeAnalysis;
using Hostpanel.Sdk.Plugins.Enums;
using Renrelia.Hostpanel.Plugins.IspConfig.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.IspConfig.Domain;

/// <summary>
/// What a read of one named piece of panel state found: the value, that it is not there, or that the read
/// itself was refused
/// </summary>
/// <typeparam name="T">The value the read reports when it finds the state</typeparam>
public sealed class IspConfigLookup<T>
{
    /// <summary>
    /// Holds default unless built by Found.
    /// </summary>
    private readonly T? _value;
    private readonly PanelRefusalReason _reason;

    /// <summary>
    /// Only the three factories construct, so Outcome always matches which of value and reason is
    /// meaningful.
    /// </summary>
    private IspConfigLookup(IspConfigOutcome outcome, T? value, PanelRefusalReason reason)
    {
        Outcome = outcome;
        _value = value;
        _reason = reason;
    }

    /// <summary>How the read resolved.</summary>
    public IspConfigOutcome Outcome { get; }

    /// <summary>The read found the state.</summary>
    public static IspConfigLookup<T> Found(T value) => new(IspConfigOutcome.Accepted, value, default);

    /// <summary>The read found nothing to report.</summary>
    public static IspConfigLookup<T> Missing() => new(IspConfigOutcome.Absent, default, default);

    /// <summary>The read was refused with the given reason.</summary>
    public static IspConfigLookup<T> Refuse(PanelRefusalReason reason) => new(IspConfigOutcome.Refused, default, reason);

    /// <summary>
    /// Yields the value only when the read found one. An accepted read that holds no value reports as
    /// no value, so a caller cannot confuse that with a deliberate answer.
    /// </summary>
    public bool TryGet([MaybeNullWhen(false)] out T value)
    {
        // For a reference T, Found(null) is Accepted yet TryGet returns false. For a non-nullable
        // value type, any stored value, zero included, is returned.
        if (Outcome == IspConfigOutcome.Accepted && _value is { } found)
        {
            value = found;
            return true;
        }

        value = default;
        return false;
    }

    /// <summary>Yields the refusal reason only when the read was refused.</summary>
    public bool TryGetRefusal(out PanelRefusalReason reason)
    {
        // The default reason is written for Found and Missing as well. Only the return value says
        // whether it applies.
        reason = _reason;
        return Outcome == IspConfigOutcome.Refused;
    }
}
