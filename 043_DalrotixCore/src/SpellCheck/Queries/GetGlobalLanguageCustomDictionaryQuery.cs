/*
 * Looks up a language's dictionary row that has no host, which is the row the global ignore-word
 * command appends to.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.SpellCheck.Queries;

public sealed class GetGlobalLanguageCustomDictionaryQuery : IDatabaseQuery<CustomDictionary>
{
    private readonly string _languagCodee;

    public GetGlobalLanguageCustomDictionaryQuery(string languagCodee)
    {
        _languagCodee = languagCodee;
    }

    public CustomDictionary Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // FirstOrDefault yields null when the language has no such row.
        return connection
            .Query<CustomDictionary>("SELECT * FROM CustomDictionary WHERE Host IS NULL AND LanguageCode = @LanguageCode LIMIT 1;", new {LanguageCode = _languagCodee}, transaction)
            .FirstOrDefault();
    }
}
