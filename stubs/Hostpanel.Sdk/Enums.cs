// Stands in for the host's SDK, which no registry serves: only the members the plug-in uses.
namespace Hostpanel.Sdk.Plugins.Enums;

/// <summary>Why a panel refused a job, in the host's terms.</summary>
public enum PanelRefusalReason
{
    InvalidArguments,
    InvalidData,
    AccessDenied,
    BadCredentials,
    PasswordPolicy,
    UsernameTaken,
    DomainTaken,
    PackageMissing,
    PackageNotFound,
}

/// <summary>How a connection test ended.</summary>
public enum PanelConnectionOutcome
{
    Connected,
    LoginRejected,
    Failed,
    NotConfigured,
}

/// <summary>The state of an account on a panel.</summary>
public enum PanelAccountStatus
{
    Active,
    Suspended,
}
