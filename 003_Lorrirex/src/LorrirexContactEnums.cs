using System.Text.Json.Serialization;

namespace Lorrirex;

public enum LorrirexDiscoveryMode
{
    /// <summary>Authenticated metadata search is enabled for the account.</summary>
    Directory,

    /// <summary>Metadata search is hidden; only relationships created through an invite token are visible.</summary>
    Invite
}

/// <summary>
/// Members carry no explicit values, so their order fixes each state's numeric value.
/// </summary>
public enum LorrirexContactState
{
    Outgoing,
    Incoming,
    Accepted,
    Blocked
}
