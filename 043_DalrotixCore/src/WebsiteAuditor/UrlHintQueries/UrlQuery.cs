/*
 * Runs a paged SQL query for one URL hash and returns the rows as typed items along with readable
 * column names. AddSql and Init must both be called before Execute, because Execute reads the SQL,
 * the property types, the hash and the paging they store.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Data;
using Dalrotix.Core.Reports;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.UrlHintQueries;

public class UrlQuery : IUrlQuery<UrlHintsQueryResults>
{
    string _selectSql;
    long _urlHash;
    int _pageIndex;
    int _pageSize;

    IDictionary<string, Type> _propertyNameTypes;

    public void AddSql(string selectSql, string totalSql, IDictionary<string, Type> propertyNameTypes)
    {
        _selectSql = selectSql;
        _propertyNameTypes = propertyNameTypes;
    }

    public UrlHintsQueryResults Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var urlQueryResults = new UrlHintsQueryResults();
        
        var sql = _selectSql;
        sql += $" LIMIT {_pageSize} ";
        var skip = 0;

        // The page index is 1-based. For example, index 3 with page size 20 skips 40 rows, while
        // index 0 or 1 adds no OFFSET.
        if (_pageIndex > 0)
        {
            skip = (_pageIndex - 1) * _pageSize;
        }

        if (skip > 0)
        {
            sql += $" OFFSET {skip}";
        }

        // The UrlHash parameter binds _urlHash into the select text.
        var queryResults = connection.Query(sql, new { UrlHash = _urlHash }, transaction: transaction).ToList();

        urlQueryResults.Items = queryResults.ConvertList(_propertyNameTypes);
        
        // Column names follow the dictionary's enumeration order, with each key split on camel
        // case.
        foreach (var kvp in _propertyNameTypes)
        {
            urlQueryResults.Columns.Add(kvp.Key.SplitCamelCase());
        }

        return urlQueryResults;
    }

    public void Init(long urlHash, int pageIndex, int pageSize)
    {
        _urlHash = urlHash;
        _pageIndex = pageIndex;
        _pageSize = pageSize;
    }
}
