/*
 * Adds a batch of UrlResource rows inside the caller's transaction, using the insert statement
 * generated for UrlResource by SqliteSqlBuilder.
 */
using Dapper;
using Dalrotix.Common.Data;
using Dalrotix.Core.Data;
using System.Collections.Generic;
using System.Data;

namespace Dalrotix.Core.WebsiteAuditor.Urls.Commands;

public sealed class InsertDisallowedUrlsCommand : DatabaseCommandBase
{
	private readonly List<UrlResource> _urlResources;

	public InsertDisallowedUrlsCommand(List<UrlResource> urlResources)
	{
		_urlResources = urlResources;
	}

	public override void Execute(IDbConnection connection, IDbTransaction transaction)
	{
		// Dapper runs the statement once for each list element, so an empty list inserts nothing.
		connection.Execute(
			SqliteSqlBuilder.Insert<UrlResource>(),
			_urlResources,
			transaction);
	}
}
