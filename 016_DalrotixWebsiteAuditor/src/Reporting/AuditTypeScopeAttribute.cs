/*
 * Lists the audit scopes that a member applies to. An attribute with no scopes leaves Scopes null,
 * and IsInScope then returns true.
 */
using System.Collections.Generic;
using System.Linq;

namespace Dalrotix.WebsiteAuditor.Reporting;

public class AuditTypeScopeAttribute : Attribute
{
    public AuditTypeScope[] Scopes { get; }

    public AuditTypeScopeAttribute(params AuditTypeScope[] scopes)
    {
        if (scopes is null || scopes.Length is 0)
            return;

        Scopes = scopes;
    }

    public bool IsInScope(List<AuditTypeScope> scopes)
    {
        if (Scopes is null || Scopes.Length is 0)
            return true;

        // True when any requested scope equals one of the allowed scopes.
        return scopes
            .SelectMany(scope => Scopes, (scope, allowScrope) => new { scope, allowScrope })
            .Where(e => e.scope == e.allowScrope)
            .Select(e => e.scope)
            .Any();
    }
}
