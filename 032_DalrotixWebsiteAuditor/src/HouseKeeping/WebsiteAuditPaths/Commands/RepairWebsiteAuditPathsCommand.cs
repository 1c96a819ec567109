using System.Data;
using Dapper;
using Dalrotix.Core.Data;

namespace Dalrotix.WebsiteAuditor.HouseKeeping.WebsiteAuditPaths.Commands;

/// <summary>
/// Persists the repaired path columns for a single website audit.
/// The <c>WHERE</c> predicate re-checks the captured paths against the current
/// row, so a path written concurrently between the fetch and this
/// command defeats the update (zero rows affected) rather than being overwritten.
/// </summary>
public sealed class RepairWebsiteAuditPathsCommand : DatabaseCommandBase
{
    public RepairWebsiteAuditPathsCommand(long websiteAuditId, string dataDirectoryPath, string fileDirectoryPath, string expectedDataDirectoryPath, string expectedFileDirectoryPath, string serializedSettings = null)
    {
        // The new paths must be non-empty, but the expected paths may be null or empty, matching
        // the row as fetched.
        ArgumentException.ThrowIfNullOrEmpty(dataDirectoryPath);
        ArgumentException.ThrowIfNullOrEmpty(fileDirectoryPath);
        WebsiteAuditId = websiteAuditId;
        DataDirectoryPath = dataDirectoryPath;
        FileDirectoryPath = fileDirectoryPath;
        ExpectedDataDirectoryPath = expectedDataDirectoryPath;
        ExpectedFileDirectoryPath = expectedFileDirectoryPath;
        SerializedSettings = serializedSettings;
    }

    public long WebsiteAuditId { get; }

    public string DataDirectoryPath { get; }

    public string FileDirectoryPath { get; }

    /// <summary>
    /// When not <c>null</c>, the <c>WebsiteAudit.SerializedSettings</c> column is also
    /// rewritten with these values (the repaired settings JSON).
    /// </summary>
    public string SerializedSettings { get; }

    /// <summary>
    /// The <c>DataDirectoryPath</c> value captured when the audit was fetched; the row is
    /// only updated while its current value still matches (NULL when it was missing —
    /// Dapper binds a provided null parameter as DBNull, so the predicate stays NULL-safe).
    /// </summary>
    public string ExpectedDataDirectoryPath { get; }

    /// <summary>
    /// The <c>FileDirectoryPath</c> value captured when the audit was fetched; the row is
    /// only updated while its current value still matches.
    /// </summary>
    public string ExpectedFileDirectoryPath { get; }

    /// <summary>
    /// The number of rows the update touched; 0 when a path column changed after the
    /// fetch and the repair was skipped rather than overwriting the concurrent write.
    /// </summary>
    public int RowsAffected { get; internal set; } = -1;

    public override void Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // The two statements differ only in setting SerializedSettings, so a null value keeps the
        // stored settings instead of writing NULL over them.
        RowsAffected = connection.Execute(
            SerializedSettings is null
                ? @"UPDATE WebsiteAudit
SET DataDirectoryPath = @DataDirectoryPath,
    FileDirectoryPath = @FileDirectoryPath,
    DataDirectoryPathExists = 1
WHERE Id = @Id AND
      DataDirectoryPath IS @ExpectedDataDirectoryPath AND
      FileDirectoryPath IS @ExpectedFileDirectoryPath"
                : @"UPDATE WebsiteAudit
SET DataDirectoryPath = @DataDirectoryPath,
    FileDirectoryPath = @FileDirectoryPath,
    DataDirectoryPathExists = 1,
    SerializedSettings = @SerializedSettings
WHERE Id = @Id AND
      DataDirectoryPath IS @ExpectedDataDirectoryPath AND
      FileDirectoryPath IS @ExpectedFileDirectoryPath",
            new
            {
                Id = WebsiteAuditId,
                DataDirectoryPath,
                FileDirectoryPath,
                ExpectedDataDirectoryPath,
                ExpectedFileDirectoryPath,
                SerializedSettings
            }, transaction);
    }
}
