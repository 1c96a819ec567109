/*
 * Enums for archive location and for archive, source-deletion, cloud and AWS states; explicit
 * values pin each member's integer, with the failure or error member at -1.
 */
namespace Dalrotix.WebsiteAuditor.Abstractions.Archiving;

public enum ArchiveLocation
{
    S3,
    Local
}

public enum ArchiveSourceDeletionStatus
{
    None = 0,
    Pending = 10,
    Deleted = 20,
    NotApplicable = 30,
    Failed = -1
}

public enum CloudArchiveState
{
    None = 0,
    Archiving = 10,
    Archived = 20,
    Restored = 30,
    ArchiveError = -1
}

public enum AwsArchiveState
{
    Error = -1,
    None = 0,
    Backup = 1,
    BackingUp = 2,
    BackedUp = 3,
    ArchiveOnlineOnly = 4,
    ArchivingOnlineOnly = 5,
    ArchivedAndOnlineOnly = 6,
    Download = 7,
    Downloading = 8,
    Delete = 9,
    Downloaded = 10
}
