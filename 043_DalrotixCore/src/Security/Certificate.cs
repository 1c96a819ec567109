namespace Dalrotix.Core.Security;

/// <summary>
/// Represents an SSL/TLS certificate.
/// </summary>
public class Certificate
{
    /// <summary>
    /// Gets or sets the certificate's subject (Base-64 encoded DER representation).
    /// </summary>
    /// <value>The subject.</value>
    public string Subject { get; set; }

    /// <summary>
    /// Gets or sets the certificate's common name.
    /// </summary>
    /// <value>The common name.</value>
    public string CommonName { get; set; }

    /// <summary>
    /// Gets or sets the alternative names for the certificate, sepearted by a comma.
    /// </summary>
    /// <value>Alternative names</value>
    public string AlternativeNames { get; set; }

    /// <summary>
    /// Gets or sets the certificate's issuer. (DER encoded distinguished name)
    /// </summary>
    /// <value>The issuer.</value>
    public string Issuer { get; set; }

    /// <summary>
    /// Gets or sets the certificate's key.
    /// </summary>
    /// <value>The key.</value>
    public int Key { get; set; }

    /// <summary>
    /// Gets or sets the effective date of the certificate, as a string.
    /// </summary>
    /// <value>The issue date.</value>
    public string EffectiveDate { get; set; }

    /// <summary>
    /// Gets or sets the expiration date of the certificate, as a string.
    /// </summary>
    /// <value>The expiration date.</value>
    public string ExpirationDate { get; set; }
}
