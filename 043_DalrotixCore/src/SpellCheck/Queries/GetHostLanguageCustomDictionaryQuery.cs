/*
 * Looks up the dictionary row for one host and language pair in the caller's transaction.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.SpellCheck.Queries;

public sealed class GetHostLanguageCustomDictionaryQuery : IDatabaseQuery<CustomDictionary>
{
    private readonly string _languagCode;
    private readonly string _host;

    public GetHostLanguageCustomDictionaryQuery(string languagCode, string host)
    {
        _languagCode = languagCode;
        _host = host;
    }

    public CustomDictionary Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Equality never matches a NULL Host, so the language's global row is never returned here.
        // The result is null when no row matches.
        return connection
            .Query<CustomDictionary>("SELECT * FROM CustomDictionary WHERE Host = @Host AND LanguageCode = @LanguageCode LIMIT 1;", new {Host = _host, LanguageCode = _languagCode}, transaction)
            .FirstOrDefault();
    }
}
