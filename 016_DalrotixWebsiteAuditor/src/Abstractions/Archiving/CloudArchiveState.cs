/*
 * Cloud archive states spaced by ten; ArchiveError is -1 and None is the zero default.
 */
namespace Dalrotix.WebsiteAuditor.Abstractions.Archiving;

public enum CloudArchiveState
{
	None = 0,
	Archiving = 10,
	Archived = 20,
	Restored = 30,
	ArchiveError = -1
}
