/*
 * One page of audit list items plus the total matching count.
 */
using Dalrotix.Api.Abstractions.V1.Audits.Responses;

namespace Dalrotix.Api.Core.Audits;

public sealed record AuditListResult(IReadOnlyList<AuditListItemResponse> Items, int TotalItems);
