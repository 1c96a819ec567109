/*
 * Deletion states with explicit values spaced by ten; Failed is negative and None is the zero
 * default.
 */
namespace Dalrotix.WebsiteAuditor.Abstractions.Archiving;

public enum ArchiveSourceDeletionStatus
{
	None = 0,
	Pending = 10,
	Deleted = 20,
	NotApplicable = 30,
	Failed = -1
}
