/*
 * Attribute that holds a SQL condition on UrlResource and builds a count query and a row query
 * from it.
 */
using System;

namespace Dalrotix.Core.Hints;

public class HintQueryAttribute : Attribute
{
    private readonly string _sql;

    /// <summary>
    /// The condition is appended verbatim, so "Id &gt; 5" yields SELECT COUNT() FROM UrlResource
    /// WHERE Id &gt; 5.
    /// </summary>
    public string CountSql => @"SELECT COUNT() FROM UrlResource WHERE " + _sql;

    public string FilterSql => @"SELECT * FROM UrlResource WHERE " + _sql;

    public HintQueryAttribute(string sql) => _sql = sql;
}
