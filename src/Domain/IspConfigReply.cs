using System.Diagnostics.CodeAnalysis;
using Hostpanel.Sdk.Plugins.Enums;

namespace Renrelia.Hostpanel.Plugins.IspConfig.Domain;

/// <summary>
/// The panel's answer to a call: the value it returned, or why it refused.
/// </summary>
/// <typeparam name="T">The shape of the panel's own answer.</typeparam>
public sealed class IspConfigReply<T>
{
    private readonly T? _value;
    private readonly PanelRefusalReason _reason;
    private readonly bool _accepted;

    /// <summary>
    /// Only Accept and Refuse construct replies, so _accepted always matches whichever of value or
    /// reason is meaningful.
    /// </summary>
    private IspConfigReply(bool accepted, T? value, PanelRefusalReason reason)
    {
        _accepted = accepted;
        _value = value;
        _reason = reason;
    }

    /// <summary>The panel accepted the call.</summary>
    /// <param name="value">What the panel answered with.</param>
    /// <returns>The reply.</returns>
    public static IspConfigReply<T> Accept(T value) => new(true, value, default);

    /// <summary>The panel refused the call.</summary>
    /// <param name="reason">Why.</param>
    /// <returns>The reply.</returns>
    public static IspConfigReply<T> Refuse(PanelRefusalReason reason) => new(false, default, reason);

    /// <summary>Splits the reply into its parts.</summary>
    /// <param name="value">The panel's answer when it accepted with a value; default otherwise.</param>
    /// <param name="refusal">Why the panel refused; the default reason when it did not.</param>
    /// <returns>True when the panel accepted and answered with a value; false otherwise.</returns>
    public bool TryGet([MaybeNullWhen(false)] out T value, out PanelRefusalReason refusal)
    {
        // Set on every path; an accepted reply holds the default reason here.
        refusal = _reason;
        // An accepted reply whose value is null also returns false, with refusal left at the
        // default reason, not a stored refusal.
        if (_accepted && _value is { } answer) { value = answer; return true; }

        value = default;
        return false;
    }
}
