namespace Dalrotix.Core.Accessibility.Cdp;

/// <summary>
/// An <c>Accessibility.AXNode</c> as Chrome reports it.
/// </summary>
internal sealed class AxNode
{
    public int BackendDomNodeId { get; set; }

    public string Role { get; set; }

    public string Name { get; set; }

    public bool Ignored { get; set; }

    public string[] IgnoredReasons { get; set; } = [];

    // Kept as a small array and searched by name in Property.
    public AxProperty[] Properties { get; set; } = [];

    /// <summary>
    /// Returns null when the name is absent; with duplicate names the first entry wins.
    /// </summary>
    public string Property(string name)
    {
        foreach (var property in Properties)
        {
            // Ordinal match, so the name's case must be exactly as Chrome sends it.
            if (string.Equals(property.Name, name, StringComparison.Ordinal))
            {
                return property.Value;
            }
        }

        return null;
    }
}

/// <summary>
/// One entry of an AX node's <c>properties</c> array.
/// </summary>
internal readonly record struct AxProperty(string Name, string Value);
