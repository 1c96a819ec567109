/*
 * Holds a saved filter whose columns, sort order and predicates exist both as typed lists and as
 * JSON strings. Serialize writes the lists into the strings, and Fill rebuilds the lists from
 * them. The strings and lists match only after the matching call.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Reports;
using Dalrotix.WebsiteAuditor.Reporting;

namespace Dalrotix.Core.Filters
{
    internal class Filter
    {
        public long Id { get; set; }

        public string Name { get; set; }

        public string SerializedColumns { get; set; }
        public List<string> Columns { get; set; }

        public string SerializedSort { get; set; }
        public List<Sort> Sort { get; set; }

        public string SerializedPredicates { get; set; }
        public List<Predicate> Predicates { get; set; }

        /// <summary>
        /// Starting with empty lists lets Serialize write "[]" and keeps the lists usable when Fill
        /// skips an empty string.
        /// </summary>
        public Filter()
        {
            Columns = new List<string>();
            Sort = new List<Sort>();
            Predicates = new List<Predicate>();
        }

        public void Fill()
        {
            // Each list is replaced only when its string has text; a null or empty string keeps
            // the current list.
            if (SerializedColumns.IsNotNullOrEmpty())
                Columns = JsonConvert.DeserializeObject<List<string>>(SerializedColumns);

            if (SerializedSort.IsNotNullOrEmpty())
                Sort = JsonConvert.DeserializeObject<List<Sort>>(SerializedSort);

            if (SerializedPredicates.IsNotNullOrEmpty())
                Predicates = JsonConvert.DeserializeObject<List<Predicate>>(SerializedPredicates);
        }

        public void Serialize()
        {
            SerializedColumns = JsonConvert.SerializeObject(Columns);
            SerializedSort = JsonConvert.SerializeObject(Sort);
            SerializedPredicates = JsonConvert.SerializeObject(Predicates);
        }
    }
}
