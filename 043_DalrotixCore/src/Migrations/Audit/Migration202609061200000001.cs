/*
 * Adds three nullable columns to AuthAuditLog, each guarded by a CHECK constraint.
 */
using Dalrotix.Core.Data.Migsharp;

namespace Dalrotix.Core.Migrations.Audit;

/// <summary>
/// Adds request id and trace-context columns to AuthAuditLog.
/// </summary>
[MigrationExport(ModuleName = nameof(Audit))]
public class Migration202609061200000001 : IMigration
{
    public void Up(IDatabase db)
    {
        // RequestId takes 1 to 64 letters, digits, colons, underscores or hyphens and may not be a
        // lone hyphen; TraceId and SpanId below need 32 and 16 lowercase hex digits and may not be
        // all zeros.
        db.Execute("ALTER TABLE AuthAuditLog ADD COLUMN RequestId TEXT NULL CHECK (RequestId IS NULL OR (length(RequestId) BETWEEN 1 AND 64 AND RequestId <> '-' AND RequestId NOT GLOB '*[^A-Za-z0-9:_-]*'));");
        db.Execute("ALTER TABLE AuthAuditLog ADD COLUMN TraceId TEXT NULL CHECK (TraceId IS NULL OR (length(TraceId) = 32 AND TraceId NOT GLOB '*[^0-9a-f]*' AND TraceId <> '00000000000000000000000000000000'));");
        db.Execute("ALTER TABLE AuthAuditLog ADD COLUMN SpanId TEXT NULL CHECK (SpanId IS NULL OR (length(SpanId) = 16 AND SpanId NOT GLOB '*[^0-9a-f]*' AND SpanId <> '0000000000000000'));");
    }
}
