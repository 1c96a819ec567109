namespace Dalrotix.Core.Security;

/// <summary>
/// Represents a cipher suite
/// </summary>
public class CipherSuite
{
    /// <summary>
    /// Gets or sets the name of the cipher suite
    /// </summary>
    /// <value>The name.</value>
    public string Name { get; set; }

    /// <summary>
    /// Gets or sets the type of the cipher suite
    /// </summary>
    /// <value>The type.</value>
    public string Type { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether this cipher suite is available.
    /// </summary>
    /// <value><c>true</c> if available; otherwise, <c>false</c>.</value>
    public bool Available { get; set; }

    /// <summary>
    /// Gets or sets the protocol version for this cipher suite.
    /// </summary>
    /// <value>The protocol version.</value>
    public string ProtocolVersion { get; set; }
}
