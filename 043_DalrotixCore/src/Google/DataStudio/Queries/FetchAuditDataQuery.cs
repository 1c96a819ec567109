/*
 * Answers a Data Studio data request from the audit database. Project ids come from the request's
 * config params, the schema is built from the requested fields with URL, PROJECT and DATE as
 * strings and all others as numbers, and then project names and matching crawls are loaded. Each
 * crawl gives one row whose values follow the order of the requested fields, with numeric values
 * read by reflection from the crawl's HintStatistics.
 */
using Dapper;
using Dalrotix.Core.Data;
using Dalrotix.Core.Google.DataStudio.Models.Requests;
using Dalrotix.Core.Google.DataStudio.Models.Responses;
using Dalrotix.Core.Google.DataStudio.Schemas;
using Dalrotix.Core.Hints;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using Dalrotix.Core.Projects.Models;
using System.Linq;
using System.Reflection;
using DataRow = Dalrotix.Core.Google.DataStudio.Models.Responses.DataRow;

namespace Dalrotix.Core.Google.DataStudio.Queries
{
    public sealed class FetchAuditDataQuery : IDatabaseQuery<DataResponse>
    {
        private readonly DataRequest _dataRequest;

        public FetchAuditDataQuery(DataRequest dataRequest)
        {
            _dataRequest = dataRequest;
        }

        public DataResponse Execute(IDbConnection connection, IDbTransaction transaction)
        {
            var result = new DataResponse();
            result.Schema = new List<SchemaField>();

            var fields = _dataRequest.Fields;
            // Only the spellings projectIds and ProjectIds are looked up, the first taking
            // precedence.
            var projectIdsValue = ((_dataRequest.ConfigParams.ContainsKey("projectIds")) ? _dataRequest.ConfigParams["projectIds"] : _dataRequest.ConfigParams["ProjectIds"]);

            var projectIds = ProjectIds(projectIdsValue.ToString());

            // Returning here leaves the schema empty and Rows unset; later returns keep the full
            // schema.
            if (projectIds.Count == 0 || fields == null || fields.Count == 0) return result;

            // Schema
            foreach (var field in fields)
            {
                // Upper-casing lets the three special names match in any letter case, while the
                // schema keeps the name as requested.
                var upperName = field.Name.ToUpper();

                switch (upperName)
                {
                    case "URL":
                    case "PROJECT":
                    case "DATE":
                        result.Schema.Add(new SchemaField { Name = field.Name, DataType = DataType.STRING });
                        break;
                    default:
                        result.Schema.Add(new SchemaField { Name = field.Name, DataType = DataType.NUMBER });
                        break;
                }
            }

            // Rows is set before the queries, so a request matching no project or crawl returns
            // the schema with an empty row list.
            result.Rows = new List<DataRow>();

            // Each crawl's PROJECT column takes the name of its own project.
            var projects = connection.Query<Project>("SELECT Id, Name FROM WebsiteAudit WHERE Id IN @Ids", new
            {
                Ids = projectIds
            }, transaction: transaction)
                .ToDictionary(p => (long)p.Id);

            if (projects.Count == 0) return result;

            // Only crawls with status 10 whose finish day lies within the requested date range,
            // both end days included, are taken, across all of the given project ids.
            var websiteAuditCrawls = connection.Query<WebsiteAuditCrawl>("SELECT Id, WebsiteAuditId, Url, Finished, NumberOfQueuedUrls, SerializedHintStatistics FROM WebsiteAuditCrawl WHERE WebsiteAuditId IN @Ids AND Status = 10 AND date(Finished) BETWEEN @StartDate AND @EndDate", new
            {
                Ids = projectIds,
                StartDate = _dataRequest.DateRange.StartDate,
                EndDate = _dataRequest.DateRange.EndDate,
            }, transaction: transaction)
                .AsList();

            if (websiteAuditCrawls.Count == 0) return result;

            // The property list is read once and reused for every crawl and field.
            var hintStatisticProperties = typeof(HintStatistics).GetProperties();

            // Fetch All Data
            foreach (var websiteAuditCrawl in websiteAuditCrawls)
            {
                // Called once per crawl, before any of its field values are read.
                websiteAuditCrawl.DeserializeBasicUIData();
                
                var dataRow = new DataRow();
                var values = new List<string>();

                foreach (var field in fields)
                {
                    var upperName = field.Name.ToUpper();
                    switch (upperName)
                    {
                        case "URL":
                            values.Add(websiteAuditCrawl.Url);

                            break;
                        case "DATE":
                            // A crawl with no Finished value is written as 0001-01-01, the default
                            // date; the invariant culture keeps the format fixed.
                            values.Add(websiteAuditCrawl.Finished.GetValueOrDefault().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                            break;
                        case "PROJECT":
                            // If the crawl's project is missing from the loaded names, the value
                            // is null.
                            values.Add(projects.GetValueOrDefault(websiteAuditCrawl.WebsiteAuditId)?.Name);
                            break;
                        default:
                            // Unlike the switch, this match is case-sensitive: a field whose
                            // letter case differs from the property name finds nothing and, like a
                            // null HintStatistics, gives 0.
                            var pi = hintStatisticProperties.FirstOrDefault(p => p.Name.Equals(field.Name));

                            var val = 0;
                            if (pi != null && websiteAuditCrawl.HintStatistics != null)
                            {
                                var v = pi.GetValue(websiteAuditCrawl.HintStatistics);
                                // Unboxing to int works only when the property holds an int; any
                                // other type throws InvalidCastException.
                                if (v != null) val = (int)v;
                            }

                            values.Add(val.ToString());
                            break;
                    }
                }

                dataRow.Values = values.ToArray();
                result.Rows.Add(dataRow);
            }

            result.FiltersApplied = false;

            return result;
        }

        /// <summary>
        /// Splits on commas, drops empty entries, parses each with int.Parse, which throws on a
        /// non-numeric entry, and removes repeats in first-seen order: "3,5,,3" gives [3, 5]. A
        /// null string gives null.
        /// </summary>
        private List<int> ProjectIds(string projectIds)
        {
            if (projectIds is null) return null;

            var arrIds = projectIds.Split(',', StringSplitOptions.RemoveEmptyEntries);

            return arrIds.Select(int.Parse)
                .Distinct()
                .ToList();
        }
    }
}
