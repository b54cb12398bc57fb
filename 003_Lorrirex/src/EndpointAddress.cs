namespace Lorrirex;

/// <summary>
/// A typed peer endpoint. The kind keeps ids of different roles apart
/// even when their text is the same.
/// </summary>
public sealed record EndpointAddress
{
    /// <summary>
    /// Create an endpoint address.
    /// </summary>
    public EndpointAddress(string id, EndpointKind kind = EndpointKind.User, string? displayName = null)
    {
        // Blank ids are rejected here, so Key and IsSameEndpoint never see an empty id.
        if (string.IsNullOrWhiteSpace(id))
        {
            throw new ArgumentException("Endpoint id is required.", nameof(id));
        }

        Id = id;
        Kind = kind;
        DisplayName = displayName;
    }

    /// <summary>Stable endpoint id.</summary>
    public string Id { get; }

    /// <summary>Endpoint role/kind.</summary>
    public EndpointKind Kind { get; }

    /// <summary>Optional display name.</summary>
    public string? DisplayName { get; }

    /// <summary>Case-sensitive stable key.</summary>
    public string Key => $"{Kind}:{Id}";

    /// <summary>Return true when two addresses identify the same typed endpoint.</summary>
    public bool IsSameEndpoint(EndpointAddress other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // DisplayName is ignored, so two addresses differing only in display name are the same
        // endpoint, while record equality would treat them as different.
        return Kind == other.Kind && string.Equals(Id, other.Id, StringComparison.Ordinal);
    }

    /// <inheritdoc />
    public override string ToString() => Key;
}
