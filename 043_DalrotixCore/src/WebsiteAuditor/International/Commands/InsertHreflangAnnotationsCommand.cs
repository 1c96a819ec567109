/*
 * Inserts a batch of hreflang annotation rows within the caller's transaction, using an INSERT
 * statement generated for the HreflangAnnotation type.
 */
using Dalrotix.Common.Data;
using Dalrotix.Core.Data;
using Dapper;
using System.Collections.Generic;
using System.Data;

namespace Dalrotix.Core.WebsiteAuditor.International.Commands
{
	public sealed class InsertHreflangAnnotationsCommand : DatabaseCommandBase
	{
		private readonly List<HreflangAnnotation> _annotations;

		public InsertHreflangAnnotationsCommand(List<HreflangAnnotation> annotations)
		{
			_annotations = annotations;
		}

		public override void Execute(IDbConnection connection, IDbTransaction transaction)
		{
			// A null or empty list returns at once, so no SQL is built and the database is not
			// touched.
			if (_annotations == null || _annotations.Count == 0)
			{
				return;
			}

			string sql = SqliteSqlBuilder.Insert<HreflangAnnotation>();

			// Passing the list as the parameter object makes Dapper run the statement once per
			// element.
			connection.Execute(sql, _annotations, transaction);
		}
	}
}
