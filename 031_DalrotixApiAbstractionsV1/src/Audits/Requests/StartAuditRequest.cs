/*
 * Names a project; SettingsOverrides may be omitted, leaving it null.
 */
namespace Dalrotix.Api.Abstractions.V1.Audits.Requests;

public sealed record StartAuditRequest(
    string ProjectId,
    AuditSettingsOverridesInput? SettingsOverrides = null);
