/*
 * Gathers run, request, actor, tenant and trace identity from the current Activity's tags and the
 * current HTTP request into an immutable record. The record can be turned into a persisted
 * telemetry form stamped with a creation time, and rebuilt from that form plus an attempt. It can
 * also be replayed as tag pairs. Capture reads ambient state, so it only sees data when called
 * where an Activity or request is current. Persisted keeps no principal or attempt fields, so
 * FromPersisted leaves them null.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.Http;
using Dalrotix.Monitoring.CorrelationId;

namespace Dalrotix.Core.Monitoring;

/// <summary>
/// Context captured at admission and persisted with the run.
/// It omits ClaimsPrincipal and request tokens.
/// </summary>
public sealed record OperationContext
{
	public string? OperationId { get; init; }
	public string? RunId { get; init; }
	public string? AuditId { get; init; }
	public string? RequestId { get; init; }
	public string? ActorId { get; init; }
	public string? ActorNamespace { get; init; }
	public string? TenantId { get; init; }
	public string? PrincipalId { get; init; }
	public string? PrincipalKind { get; init; }
	public ActivityContext? TraceContext { get; init; }
	public string? AttemptId { get; init; }
	public long? AttemptNumber { get; init; }

	public static OperationContext Capture(string? operationId = null)
	{
		var activity = Activity.Current;
		// A fresh accessor still reads the ambient request context, and yields null outside a
		// request.
		var httpContext = new HttpContextAccessor().HttpContext;

		// Passing an operationId leaves the run and attempt fields null instead of reading them
		// from tags. RequestId prefers the correlation middleware value and falls back to the
		// activity tag.
		return new OperationContext
		{
			OperationId = operationId,
			RunId = operationId is null ? activity?.GetTagItem("dalrotix.run.id") as string : null,
			AttemptId = operationId is null ? activity?.GetTagItem("dalrotix.attempt.id") as string : null,
			AttemptNumber = operationId is null ? activity?.GetTagItem("dalrotix.attempt.number") as long? : null,
			AuditId = activity?.GetTagItem("audit.id") as string,
			RequestId = (httpContext is null
					? null
					: RequestCorrelationContext.Get(httpContext)?.RequestId) ??
				activity?.GetTagItem("dalrotix.request.id") as string,
			ActorId = activity?.GetTagItem("user.id") as string,
			ActorNamespace = activity?.GetTagItem("dalrotix.user.namespace") as string,
			TenantId = activity?.GetTagItem("dalrotix.tenant.id") as string,
			PrincipalId = activity?.GetTagItem("dalrotix.principal.id") as string,
			PrincipalKind = activity?.GetTagItem("dalrotix.principal.kind") as string,
			TraceContext = activity?.Context,
		};
	}

	public OperationTelemetryContext Persisted(string runId, string? auditId = null)
	{
		// With no trace context, TraceFlags is stored as None (0). The timestamp is the wall-clock
		// time of this call.
		return new OperationTelemetryContext
		{
			RunId = runId,
			AuditUuid = auditId,
			RequestId = RequestId,
			TraceId = TraceContext?.TraceId.ToHexString(),
			SpanId = TraceContext?.SpanId.ToHexString(),
			TraceFlags = TraceContext?.TraceFlags is { } flags ? (int)flags : (int)ActivityTraceFlags.None,
			ActorId = ActorId,
			ActorNamespace = ActorNamespace,
			TenantId = TenantId,
			CreatedAtUnixMilliseconds = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
		};
	}

	public static OperationContext FromPersisted(
		string runId,
		OperationTelemetryContext? stored,
		OperationTelemetryAttempt? attempt)
	{
		// A trace context is rebuilt only when both ids were stored. The hex strings must be in
		// the format written by ToHexString in Persisted.
		ActivityContext? traceContext = stored?.TraceId is null || stored.SpanId is null
			? null
			: new ActivityContext(
				ActivityTraceId.CreateFromString(stored.TraceId.AsSpan()),
				ActivitySpanId.CreateFromString(stored.SpanId.AsSpan()),
				(ActivityTraceFlags)stored.TraceFlags);

		// With no stored audit id, the run id doubles as the audit id.
		return new OperationContext
		{
			RunId = runId,
			AuditId = stored?.AuditUuid ?? runId,
			RequestId = stored?.RequestId,
			ActorId = stored?.ActorId,
			ActorNamespace = stored?.ActorNamespace,
			TenantId = stored?.TenantId,
			TraceContext = traceContext,
			AttemptId = attempt?.AttemptId,
			AttemptNumber = attempt?.AttemptNumber,
		};
	}

	/// <summary>
	/// Yields only values that are set, under the same tag keys Capture reads. A principal kind
	/// other than "user" or "service" is dropped.
	/// </summary>
	internal IEnumerable<KeyValuePair<string, object?>> Attributes()
	{
		if (PrincipalId is not null)
		{
			yield return new("dalrotix.principal.id", PrincipalId);
		}

		if (PrincipalKind is "user" or "service")
		{
			yield return new("dalrotix.principal.kind", PrincipalKind);
		}

		if (RequestId is not null)
		{
			yield return new("dalrotix.request.id", RequestId);
		}

		// The actor id and namespace are emitted only as a pair. If either is null, both are
		// omitted.
		if (ActorId is not null && ActorNamespace is not null)
		{
			yield return new("user.id", ActorId);
			yield return new("dalrotix.user.namespace", ActorNamespace);
		}

		if (TenantId is not null)
		{
			yield return new("dalrotix.tenant.id", TenantId);
		}

		if (RunId is not null)
		{
			yield return new("dalrotix.run.id", RunId);
		}

		if (AttemptId is not null)
		{
			yield return new("dalrotix.attempt.id", AttemptId);
		}

		if (AttemptNumber is { } attemptNumber)
		{
			yield return new("dalrotix.attempt.number", attemptNumber);
		}
	}
}
