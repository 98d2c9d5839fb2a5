using System.Diagnostics.CodeAnalysis;

namespace Renrelia.Hostpanel.Plugins.IspConfig.Domain;

/// <summary>
/// The plugin's remote-user naming contract.
/// </summary>
public static class IspConfigUsernames
{
    /// <summary>
    /// The longest remote-user name accepted.
    /// </summary>
    public const int MaxLength = 64;

    /// <summary>Whether <paramref name="username"/> is one ISPConfig can record.</summary>
    public static bool IsValid([NotNullWhen(true)] string? username)
    {
        // Null, empty and names over 64 characters fail; exactly 64 passes.
        if (string.IsNullOrEmpty(username) || username.Length > MaxLength)
        {
            return false;
        }

        foreach (var character in username)
        {
            // Only ASCII letters count, so accented or other Unicode letters are rejected.
            var letter = (character is >= 'A' and <= 'Z') || (character is >= 'a' and <= 'z');
            // Position is not checked, so names like "-x" or "..." pass.
            var allowed = letter || character is >= '0' and <= '9' or '_' or '.' or '-';
            if (!allowed)
            {
                return false;
            }
        }

        return true;
    }
}
