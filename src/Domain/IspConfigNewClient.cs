using System.Text;

namespace Renrelia.Hostpanel.Plugins.IspConfig.Domain;

/// <summary>Describes a new ISPConfig reseller, everything ISPConfig insists on beyond the address.</summary>
public sealed record IspConfigNewClient(string Username, string Password, string ContactName, string Email, int PackageId)
{
    /// <summary>The web site defaults the reseller composer may have overridden.</summary>
    public IspConfigSiteOptions Options { get; init; } = IspConfigSiteOptions.Defaults;

    /// <summary>Prints the client without its password, so the record can be logged.</summary>
    /// <param name="builder">What the record prints into.</param>
    /// <returns>True, since members were printed.</returns>
    private bool PrintMembers(StringBuilder builder)
    {
        // Every member added to the record has to be appended here by hand, or ToString leaves it
        // out; Options is not printed at all.
        builder.Append("Username = ").Append(Username);
        // Masked so ToString, and so any log of the record, never carries the password.
        builder.Append(", Password = ").Append("***");
        builder.Append(", ContactName = ").Append(ContactName);
        builder.Append(", Email = ").Append(Email);
        builder.Append(", PackageId = ").Append(PackageId);
        return true;
    }
}
