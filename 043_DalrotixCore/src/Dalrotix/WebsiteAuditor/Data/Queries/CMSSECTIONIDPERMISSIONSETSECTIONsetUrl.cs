/*
 * Holds a single static boolean flag, shared process-wide, starting false.
 */
namespace Dalrotix.WebsiteAuditor.Data.Queries
{
	internal class CMSSECTIONIDPERMISSIONSETSECTIONsetUrl
	{
		internal static bool isSet = false;
	}
}
