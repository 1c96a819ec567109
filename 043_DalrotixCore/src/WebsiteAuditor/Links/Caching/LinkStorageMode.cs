/*
 * Defines two modes for storing links: bulk export or tiered storage.
 */
namespace Dalrotix.Core.WebsiteAuditor.Links.Caching;

public enum LinkStorageMode
{
	BulkExport = 0,

	TieredStorage = 1
}
