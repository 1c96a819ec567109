/*
 * Archive states with consecutive values from Error at -1 to Downloaded at 10; a
 * default-initialized field reads as None.
 */
namespace Dalrotix.WebsiteAuditor.Abstractions.Archiving;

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
