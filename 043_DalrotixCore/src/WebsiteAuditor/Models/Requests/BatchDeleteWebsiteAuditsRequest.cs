/*
 * Request body carrying the ids of several website audits to delete at once.
 */
using System.Collections.Generic;

namespace Dalrotix.Core.WebsiteAuditor.Models.Requests
{
	public class BatchDeleteWebsiteAuditsRequest
	{
		public List<long> WebsiteAuditIds { get; set; }
	}
}
