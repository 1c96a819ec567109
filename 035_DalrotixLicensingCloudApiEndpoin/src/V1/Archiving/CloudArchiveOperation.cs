/*
 * Names the steps of an archive-then-delete run in the order they happen.
 */
namespace Dalrotix.Licensing.Cloud.Api.Endpoints.Abstractions.V1.Archiving;

public enum CloudArchiveOperation
{
    /// <summary>
    /// Values rise in steps of 10, which leaves space for new steps. AwsReconciliation uses 95 to
    /// fit between ArchiveFinished and DeletionStarted.
    /// </summary>
    Starting = 0,
    CleanUpExistingArchive = 10,
    WalCheckPoint = 20,
    PreTransferCheck = 30,
    ArchivingDatabases = 40,
    ArchivingFiles = 50,
    ArchivingExports = 60,
    PostTransferVerification = 70,
    ScheduleDeletion = 80,
    ArchiveFinished = 90,
    AwsReconciliation = 95,
    DeletionStarted = 100,
    Deleting = 110,
    DeletionFinished = 120,
}
