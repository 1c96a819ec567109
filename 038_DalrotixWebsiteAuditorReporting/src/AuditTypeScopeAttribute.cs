/*
 * Marks code with the audit scopes it belongs to. IsInScope reports a match when the attribute
 * lists no scopes, or when at least one requested scope appears in its list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalrotix.WebsiteAuditor.Reporting;

public class AuditTypeScopeAttribute : Attribute
{
	public AuditTypeScopeAttribute(params AuditTypeScope[] scopes)
	{
		// With no arguments, Scopes stays null, and IsInScope treats that as matching every
		// request.
		if (scopes == null || scopes.Length == 0)
			return;

		Scopes = scopes;
	}

	public AuditTypeScope[] Scopes { get; }

	public bool IsInScope(List<AuditTypeScope> scopes)
	{
		if (Scopes == null || Scopes.Length == 0)
			return true;

		// Pairs every requested scope with every allowed one and keeps equal pairs. For example,
		// Scopes {Links} with a request of [Security, Links] gives true, and an empty request
		// gives false.
		return scopes.SelectMany(scope => Scopes, (scope, allowScrope) => new { scope, allowScrope })
			.Where(r => r.scope == r.allowScrope)
			.Select(r => r.scope)
			.Any();
	}
}
