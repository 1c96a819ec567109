namespace Dalrotix.Core.Security;

/// <summary>
/// Represents a TLS/SSL Protocol version.
/// </summary>
public class ProtocolVersion
{
    /// <summary>
    /// Gets or sets the name of the protocol version.
    /// </summary>
    /// <value>The name</value>
    public string Name { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether this protocol version is available.
    /// </summary>
    /// <value><c>true</c> if available; otherwise, <c>false</c>.</value>
    public bool Available { get; set; }
}
