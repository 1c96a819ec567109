/*
 * Describes a named URL segment: an id, a priority, the columns and column groups it shows, its
 * sort order and its filter predicates.
 */
using System.Collections.Generic;
using System.Text.Json;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Reporting;

namespace Dalrotix.Core.Segments
{
    public class UrlSegment
    {
        public int Id { get; set; }
        public int Priority { get; set; }
        public string Name { get; set; }

        public List<string> Columns { get; set; }
        public List<string> ColumnGroups { get; set; }
        
        public List<Sort> Sort { get; set; }
        public List<Predicate> Predicates { get; set; }
    }
}
