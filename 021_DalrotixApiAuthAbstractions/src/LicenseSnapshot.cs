namespace Dalrotix.Api.Auth.Abstractions;

/// <summary>
/// Current licence projection used for tiering and quota decisions.
/// </summary>
public sealed record LicenseSnapshot(
    AccessTier Tier,
    bool ApiEnabled,
    string? SubjectId = null,
    string? DisplayName = null);
