/*
 * Holds a saved filter whose column list, sort entries and predicates exist twice: as JSON strings
 * stored in database columns and as lists used in code. Fill turns the strings into lists after a
 * row is read. Serialize writes the lists back to strings before a row is saved. Each call must
 * run on its side of the database for the two forms to agree.
 */
using Dalrotix.Common.Extensions;
using Dalrotix.Json;
using Dalrotix.WebsiteAuditor.Reporting;
using System;
using System.Collections.Generic;

namespace Dalrotix.Core.UrlGroups
{
    public class Filter
    {
        // Database Columns

        public long Id { get; set; }

        public string Name { get; set; }

        public string SerializedColumns { get; set; }

        public List<string> Columns { get; set; }

        public string SerializedSort { get; set; }

        public List<Sort> Sort { get; set; }

        public string SerializedPredicates { get; set; }

        public List<Predicate> Predicates { get; set; }

        public Filter()
        {
            Columns = new List<string>();
            Sort = new List<Sort>();
            Predicates = new List<Predicate>();
        }

        /// <summary>
        /// A null or empty string leaves the matching list unchanged. On a fresh instance, that is
        /// the empty list made by the constructor.
        /// </summary>
        public void Fill()
        {
            if (SerializedColumns.IsNotNullOrEmpty())
            {
                Columns = JsonHelper.Deserialize<List<string>>(SerializedColumns.AsMemory());
            }

            if (SerializedSort.IsNotNullOrEmpty())
            {
                Sort = JsonHelper.Deserialize<List<Sort>>(SerializedSort.AsMemory());
            }

            if (SerializedPredicates.IsNotNullOrEmpty())
            {
                Predicates = JsonHelper.Deserialize<List<Predicate>>(SerializedPredicates.AsMemory());
            }
        }

        public void Serialize()
        {
            SerializedColumns = JsonHelper.Serialize(Columns);
            SerializedSort = JsonHelper.Serialize(Sort);
            SerializedPredicates = JsonHelper.Serialize(Predicates);
        }

    }
}
