using Dalrotix.WebsiteAuditor.Reporting;
using System;

namespace Dalrotix.Core.Reports;

/// <summary>
/// A general description of a column of data
/// </summary>
public class Column
{
    /// <summary>
    /// Underlying property name, used as the data key.
    /// </summary>
    public string PropertyName { get; set; }
    public string DisplayName { get; set; }
    public Type Type { get; set; }
    /// <summary>
    /// Null when the column cannot be filtered.
    /// </summary>
    public QueryFilterAttribute QueryFilterAttribute { get; set; }
}
