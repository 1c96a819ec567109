/*
 * Immutable record pairing a host resolution outcome with a description and a navigation error
 * text.
 */
using Dalrotix.Core.WebsiteAuditor.PreAudit.Models;

namespace Dalrotix.Core.WebsiteAuditor.PreAudit;

internal sealed record HostResolutionFailure(HostResolutionOutcome Outcome, string Description, string NavigationError);
