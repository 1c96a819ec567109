/*
 * Creates OperationTelemetryContext, one row per RunId, with CHECK constraints that make SQLite
 * reject any insert or update whose identifiers are malformed or whose related columns disagree.
 */
using Dalrotix.Core.Data.Migsharp;

namespace Dalrotix.Core.Migrations.Main;

[MigrationExport(ModuleName = "Main")]
public sealed class Migration202609061200000002 : IMigration
{
	public void Up(IDatabase db)
	{
		// NOT GLOB '*[^0-9a-f]*' fails on any character outside the set, and GLOB is
		// case-sensitive, so RunId must be exactly 32 lowercase hex characters and not all zeros;
		// 'ABC...' is refused. The table-level checks pair columns: TraceId and SpanId are set
		// together, TraceFlags must be 0 without a trace, ActorId and ActorNamespace go together,
		// and a cloud-tenant-user actor needs a TenantId.
		db.Execute(@"CREATE TABLE IF NOT EXISTS OperationTelemetryContext (
    RunId TEXT NOT NULL PRIMARY KEY CHECK(length(RunId) = 32 AND RunId NOT GLOB '*[^0-9a-f]*' AND RunId <> '00000000000000000000000000000000'),
    AuditUuid TEXT NULL CHECK(AuditUuid IS NULL OR (length(AuditUuid) = 32 AND AuditUuid NOT GLOB '*[^0-9a-f]*' AND AuditUuid <> '00000000000000000000000000000000')),
    RequestId TEXT NULL CHECK(RequestId IS NULL OR (length(RequestId) BETWEEN 1 AND 64 AND RequestId <> '-' AND RequestId NOT GLOB '*[^A-Za-z0-9:_-]*')),
    TraceId TEXT NULL CHECK(TraceId IS NULL OR (length(TraceId) = 32 AND TraceId NOT GLOB '*[^0-9a-f]*' AND TraceId <> '00000000000000000000000000000000')),
    SpanId TEXT NULL CHECK(SpanId IS NULL OR (length(SpanId) = 16 AND SpanId NOT GLOB '*[^0-9a-f]*' AND SpanId <> '0000000000000000')),
    TraceFlags INTEGER NOT NULL DEFAULT 0 CHECK(TraceFlags IN (0, 1)),
    ActorId TEXT NULL CHECK(ActorId IS NULL OR (length(ActorId) BETWEEN 1 AND 128 AND ActorId <> '-' AND ActorId NOT GLOB '*[^A-Za-z0-9:_-]*')),
    ActorNamespace TEXT NULL CHECK(ActorNamespace IS NULL OR ActorNamespace IN ('management', 'cloud-tenant-user', 'management-admin', 'feature-flags-operator', 'infra-operator')),
    TenantId TEXT NULL CHECK(TenantId IS NULL OR (length(TenantId) BETWEEN 1 AND 128 AND TenantId <> '-' AND TenantId NOT GLOB '*[^A-Za-z0-9:_-]*')),
    CreatedAtUnixMilliseconds INTEGER NOT NULL CHECK(CreatedAtUnixMilliseconds BETWEEN 1 AND 253402300799999),
    CHECK((TraceId IS NULL) = (SpanId IS NULL)),
    CHECK(TraceId IS NOT NULL OR TraceFlags = 0),
    CHECK((ActorId IS NULL) = (ActorNamespace IS NULL)),
    CHECK(ActorNamespace IS NULL OR ActorNamespace <> 'cloud-tenant-user' OR TenantId IS NOT NULL)
);");
	}
}
