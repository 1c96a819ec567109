/*
 * Counts internal URLs by how many internal followed inlinking URLs point to them, sorted into
 * eight fixed bands from '0' to '500+'. The SQL labels each row with a band name and a
 * DisplayOrder and groups on DisplayOrder. Template number and segment can narrow the input.
 * Execute then rebuilds the result in fixed band order and inserts an entry for every band the
 * database returned nothing for, so callers get exactly eight items.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Links.Query
{
	public class GroupedIncomingLinkingUrlsAggregateQuery : ISavedDatabaseQuery<List<PropertyCountItem>>
	{
		/// <summary>
		/// A value of 0 in either field turns that filter off, so the parameterless constructor
		/// builds an unfiltered query.
		/// </summary>
		private readonly int _templateNumber;
		private readonly int _segmentId;

		public GroupedIncomingLinkingUrlsAggregateQuery(int templateNumber, int segmentId)
		{
			_templateNumber = templateNumber;
			_segmentId = segmentId;
		}

		public GroupedIncomingLinkingUrlsAggregateQuery() : this(default(int), default(int))
		{
		}

		public List<PropertyCountItem> Execute(IDbConnection connection, IDbTransaction transaction)
		{
			// Both CASE expressions must keep the same boundaries, because Name supplies the label
			// and DisplayOrder the grouping key. A count of 7 falls in BETWEEN 6 AND 10, giving
			// '6-10' and order 2. NULL and 0 both give '0'. BETWEEN is inclusive, so 500 lands in
			// '101-500', and 501 gives '500+' with order 7. The trailing space after UrlType = 0
			// lets the optional AND clauses be appended directly.
			var cmd =
				$"SELECT Name, COUNT(*) as 'Count'\r\n                        FROM (\r\n                            SELECT\r\n                            CASE\r\n                                WHEN InternalFollowedInlinkUrlCount = 0 OR InternalFollowedInlinkUrlCount IS NULL THEN '0'\r\n                                WHEN InternalFollowedInlinkUrlCount BETWEEN 1 AND 5 THEN '1-5'\r\n                                WHEN InternalFollowedInlinkUrlCount BETWEEN 6 AND 10 THEN '6-10'\r\n                                WHEN InternalFollowedInlinkUrlCount BETWEEN 11 AND 20 THEN '11-20'\r\n                                WHEN InternalFollowedInlinkUrlCount BETWEEN 21 AND 50 THEN '21-50'\r\n                                WHEN InternalFollowedInlinkUrlCount BETWEEN 51 AND 100 THEN '51-100'\r\n                                WHEN InternalFollowedInlinkUrlCount BETWEEN 101 AND 500 THEN '101-500'\r\n                                ELSE '500+' END as Name,\r\n                            CASE\r\n                                WHEN InternalFollowedInlinkUrlCount = 0 OR InternalFollowedInlinkUrlCount IS NULL THEN 0\r\n                                WHEN InternalFollowedInlinkUrlCount BETWEEN 1 AND 5 THEN 1\r\n                                WHEN InternalFollowedInlinkUrlCount BETWEEN 6 AND 10 THEN 2\r\n                                WHEN InternalFollowedInlinkUrlCount BETWEEN 11 AND 20 THEN 3\r\n                                WHEN InternalFollowedInlinkUrlCount BETWEEN 21 AND 50 THEN 4\r\n                                WHEN InternalFollowedInlinkUrlCount BETWEEN 51 AND 100 THEN 5\r\n                                WHEN InternalFollowedInlinkUrlCount BETWEEN 101 AND 500 THEN 6\r\n                                ELSE 7 END as DisplayOrder\r\n                        FROM UrlResource\r\n                        WHERE UrlType = 0 ";
			if (_templateNumber != 0)
			{
				cmd += " AND TemplateNumber = @TemplateNumber ";
			}
			var segmentWhere = string.Empty;
			if (_segmentId != 0)
			{
				// The surrounding commas make the pattern match the id only as a whole entry in
				// Segments. For a value ',3,15,', id 15 matches and id 5 does not.
				segmentWhere = $"%,{_segmentId},%";
				cmd += " AND Segments LIKE @SegmentId ";
			}
			cmd += " ) u GROUP BY u.DisplayOrder";
            
			// Both parameters are always supplied. When a filter is off, its placeholder is absent
			// from the SQL, so the value has no effect.
			var list = connection.Query<PropertyCountItem>(cmd, new
			{
				TemplateNumber = _templateNumber,
				SegmentId = segmentWhere
			}, transaction).AsList();
			
			// Each band is found by exact ordinal name, and a band with no matching URLs gets a
			// new item with only Name set. These label strings must match the SQL labels exactly.
			// Otherwise the real row is skipped and a blank one takes its place.
			var result = new List<PropertyCountItem>();
			result.Add(list.Any(s => string.Equals(s.Name, "0", System.StringComparison.Ordinal)) ? list.First(s => string.Equals(s.Name, "0", System.StringComparison.Ordinal)) : new PropertyCountItem
			{
				Name = "0"
			});
			result.Add(list.Any(s => string.Equals(s.Name, "1-5", System.StringComparison.Ordinal)) ? list.First(s => string.Equals(s.Name, "1-5", System.StringComparison.Ordinal)) : new PropertyCountItem
			{
				Name = "1-5"
			});
			result.Add(list.Any(s => string.Equals(s.Name, "6-10", System.StringComparison.Ordinal)) ? list.First(s => string.Equals(s.Name, "6-10", System.StringComparison.Ordinal)) : new PropertyCountItem
			{
				Name = "6-10"
			});
			result.Add(list.Any(s => string.Equals(s.Name, "11-20", System.StringComparison.Ordinal)) ? list.First(s => string.Equals(s.Name, "11-20", System.StringComparison.Ordinal)) : new PropertyCountItem
			{
				Name = "11-20"
			});
			result.Add(list.Any(s => string.Equals(s.Name, "21-50", System.StringComparison.Ordinal)) ? list.First(s => string.Equals(s.Name, "21-50", System.StringComparison.Ordinal)) : new PropertyCountItem
			{
				Name = "21-50"
			});
			result.Add(list.Any(s => string.Equals(s.Name, "51-100", System.StringComparison.Ordinal)) ? list.First(s => string.Equals(s.Name, "51-100", System.StringComparison.Ordinal)) : new PropertyCountItem
			{
				Name = "51-100"
			});
			result.Add(list.Any(s => string.Equals(s.Name, "101-500", System.StringComparison.Ordinal)) ? list.First(s => string.Equals(s.Name, "101-500", System.StringComparison.Ordinal)) : new PropertyCountItem
			{
				Name = "101-500"
			});
			result.Add(list.Any(s => string.Equals(s.Name, "500+", System.StringComparison.Ordinal)) ? list.First(s => string.Equals(s.Name, "500+", System.StringComparison.Ordinal)) : new PropertyCountItem
			{
				Name = "500+"
			});
			return result;
		}
	}
}
