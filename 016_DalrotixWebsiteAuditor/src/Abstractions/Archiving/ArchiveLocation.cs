/*
 * Lists two places an archive can be kept; with implicit values, S3 is 0 and Local is 1.
 */
namespace Dalrotix.WebsiteAuditor.Abstractions.Archiving;

public enum ArchiveLocation
{
	S3,
	Local
}
