/*
 * Declares an internal builder class whose only member is an empty parameterless constructor, so
 * it holds no state and performs no work.
 */
using Dapper;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Data;
using Dalrotix.Core.Hints.Exporters;
using Dalrotix.Core.Reports;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.UI;
using Dalrotix.Core.WebsiteAuditor.Urls;

namespace Dalrotix.Core.Hints.UI
{
	internal class FailingHintsTableBuilder
	{
		public FailingHintsTableBuilder()
		{
		}
	}
}
