/*
 * Two property attributes for reports. ReportColumnAttribute carries a column's display name,
 * group names, default export value and the URL scopes it applies to, with one membership test per
 * scope. AuditTypeScopeAttribute lists the audit types a property applies to and treats an empty
 * list as matching every audit type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalrotix.Core.QueryBuilder;
using Dalrotix.WebsiteAuditor.Reporting;

namespace Dalrotix.Core.Reports
{
    [AttributeUsage(AttributeTargets.Property)]
    internal class ReportColumnAttribute : Attribute
    {
        public ReportUrlScope[] UrlScopes { get; set; }
        public string DisplayName { get; set; }
        public string MainGroupName { get; }
        public string SubGroupName { get; }
        /// <summary>
        /// PropertyName, Type and QueryFilterAttribute are not set by the constructor and stay null
        /// until assigned.
        /// </summary>
        public string PropertyName { get; set; }
        public Type Type { get; set; }

        public object DefaultExportValue { get; set; }
        
        public QueryFilterAttribute QueryFilterAttribute { get; set; }

        public ReportColumnAttribute(
            string name, 
            string mainGroupName, 
            string subGroupName = null, 
            object defaultExportValue = null, 
            params ReportUrlScope[] urlScopes)
        {
            // Passing no scopes, or null, limits the column to Internal only.
            if (urlScopes == null || urlScopes.Length == 0)
            {
                UrlScopes = new[] { ReportUrlScope.Internal };
            }
            else
            {
                UrlScopes = urlScopes;
            }

            DisplayName = name;
            DefaultExportValue = defaultExportValue;
            MainGroupName = mainGroupName;
            SubGroupName = subGroupName;
        }

		/// <summary>
		/// Each test checks for its own scope literally, so {All} makes AllScopes true but
		/// IsInternalScope false.
		/// </summary>
		internal bool AllScopes()
		{
			return UrlScopes.Any(r => r == ReportUrlScope.All);
		}

		internal bool IsInternalScope()
        {
            return UrlScopes.Any(r => r == ReportUrlScope.Internal);
        }

        internal bool IsExternalScope()
        {
            return UrlScopes.Any(r => r == ReportUrlScope.External);
        }

        internal bool IsResourceScope()
        {
            return UrlScopes.Any(r => r == ReportUrlScope.Resource);
        }
    }

    internal class AuditTypeScopeAttribute : Attribute
    {
        public AuditTypeScope[] Scopes { get; }

        public AuditTypeScopeAttribute(params AuditTypeScope[] scopes)
        {
            // Scopes stays null when none are given, which IsInScope treats as unrestricted.
            if (scopes == null || scopes.Length == 0)
            {
                return;
            }

            Scopes = scopes;
        }

        internal bool IsInScope(List<AuditTypeScope> scopes)
        {
            if (Scopes == null || Scopes.Length == 0)
            {
                return true;
            }

            // Cross-joins the requested and allowed scopes and keeps equal pairs. Requested {A, B}
            // against allowed {B} gives true; an empty requested list gives false.
            return scopes
                .SelectMany(scope => Scopes, (scope, allowScrope) => new {scope, allowScrope})
                .Where(a => a.scope == a.allowScrope)
                .Select(a => a.scope)
                .Any();
        }
    }
}
