using System.ComponentModel;
using Dalrotix.Api.Abstractions.V1.Audits.Requests;

namespace Dalrotix.Api.Endpoints.V1.Audits;

/// <summary>
/// The request body for starting a new audit. All fields are optional.
/// </summary>
public sealed record StartAuditBody(
    [param: Description("Optional settings overrides for this audit.")]
    AuditSettingsOverridesInput? SettingsOverrides = null);
