/*
 * Simple containers for the explorer: named groups of columns and of filters, each nesting further
 * groups through SubGroups.
 */
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Google.GoogleSearchConsole;
using Dalrotix.WebsiteAuditor.Reporting;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.ComponentModel;
using System.Dynamic;

namespace Dalrotix.Core.Reports;

public sealed class ExplorerColumn : Column;

public class ExplorerColumnGroup
{
    public string Name { get; set; }
    public List<ExplorerColumn> Columns { get; set; }
    public List<ExplorerColumnGroup> SubGroups { get; set; }
}

public class ExplorerFilterGroup
{
    public string Name { get; set; }
    public List<ExplorerFilter> Filters { get; set; }
    public List<ExplorerFilterGroup> SubGroups { get; set; }
}

public class ExplorerFilter
{
    public string DisplayName { get; set; }
    /// <summary>
    /// The property the filter applies to, paired with the text shown for it.
    /// </summary>
    public string PropertyName { get; set; }
}
