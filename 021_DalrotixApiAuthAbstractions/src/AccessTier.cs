namespace Dalrotix.Api.Auth.Abstractions;

/// <summary>
/// Access tier projected from the Dalrotix licence.
/// </summary>
public enum AccessTier
{
    /// <summary>
    /// Declared lowest to highest; this order is the ranking a minimum-tier check reads.
    /// </summary>
    Free,
    Standard,
    Pro,
    Agency,
    Enterprise
}
