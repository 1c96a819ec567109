/*
 * Database command that rewrites a WebsiteAudit row's data and file directory paths, marks the
 * data directory as existing and optionally replaces its serialized settings. It does so only if
 * both stored paths still equal the expected values. RowsAffected reports whether that conditional
 * update took effect.
 */
namespace Dalrotix.WebsiteAuditor.HouseKeeping.WebsiteAuditPaths.Commands;

using System; 
using System.Data; 
using System.Runtime.CompilerServices; 
using Dapper; 
using Dalrotix.Core.Data; 
using Dalrotix.WebsiteAuditor.Abstractions.Data;

public sealed class RepairWebsiteAuditPathsCommand : DatabaseCommandBase
{
    public long WebsiteAuditId { get; }

    public string DataDirectoryPath { get; }

    public string FileDirectoryPath { get; }

    public string? SerializedSettings { get; }

    public string? ExpectedDataDirectoryPath { get; }

    public string? ExpectedFileDirectoryPath { get; }

    /// <summary>
    /// Stays -1 until Execute runs. Afterwards, 0 means no row had this id and both expected paths,
    /// and a positive count means the update applied.
    /// </summary>
    public int RowsAffected { get; internal set; } = -1;

    public RepairWebsiteAuditPathsCommand(
        long websiteAuditId,
        string dataDirectoryPath,
        string fileDirectoryPath,
        string? expectedDataDirectoryPath,
        string? expectedFileDirectoryPath,
        string? serializedSettings = null)
    {
        // Only the new paths are required; an expected path may be null to match a row whose
        // stored path is null.
        ArgumentException.ThrowIfNullOrEmpty(dataDirectoryPath);
        ArgumentException.ThrowIfNullOrEmpty(fileDirectoryPath);

        this.WebsiteAuditId             = websiteAuditId;
        this.DataDirectoryPath          = dataDirectoryPath;
        this.FileDirectoryPath          = fileDirectoryPath;
        this.ExpectedDataDirectoryPath  = expectedDataDirectoryPath;
        this.ExpectedFileDirectoryPath  = expectedFileDirectoryPath;
        this.SerializedSettings         = serializedSettings;
    }

    public override void Execute(IDbConnection connection, IDbTransaction? transaction)
    {
        // IS, unlike =, treats two nulls as equal, so a null expected value matches a null column.
        const string QUERY = @"UPDATE WebsiteAudit
SET DataDirectoryPath = @DataDirectoryPath,
    FileDirectoryPath = @FileDirectoryPath,
    DataDirectoryPathExists = 1
WHERE Id = @Id AND
      DataDirectoryPath IS @ExpectedDataDirectoryPath AND
      FileDirectoryPath IS @ExpectedFileDirectoryPath";

        const string QUERY_WITH_SERIALIZED_SETTINGS = @"UPDATE WebsiteAudit
SET DataDirectoryPath = @DataDirectoryPath,
    FileDirectoryPath = @FileDirectoryPath,
    DataDirectoryPathExists = 1,
    SerializedSettings = @SerializedSettings
WHERE Id = @Id AND
      DataDirectoryPath IS @ExpectedDataDirectoryPath AND
      FileDirectoryPath IS @ExpectedFileDirectoryPath";

        // A null SerializedSettings selects the statement that leaves the stored settings
        // untouched, so this command cannot set them to null.
        this.RowsAffected = connection.Execute(
            this.SerializedSettings is null ? QUERY : QUERY_WITH_SERIALIZED_SETTINGS,
            new
            {
                Id                      = this.WebsiteAuditId,
                this.DataDirectoryPath,
                this.FileDirectoryPath,
                this.SerializedSettings,
                this.ExpectedDataDirectoryPath,
                this.ExpectedFileDirectoryPath
            },
            transaction
        );
    }
}
