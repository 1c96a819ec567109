/*
 * Appends one word to the newline-separated word list of a language's host-less dictionary row,
 * and inserts that row when the lookup finds none. The read and the write both run in the caller's
 * transaction.
 */
using System.Data;
using Dapper;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Data;

namespace Dalrotix.Core.SpellCheck.Commands;

/// <summary>
/// Adds a word to the global dictionary of a language, creating the dictionary if none exists.
/// </summary>
public sealed class AddGlobalIgnoreWordCommand : DatabaseCommandBase
{
    private readonly string _languageCode;
    private readonly string _word;

    public AddGlobalIgnoreWordCommand(string languageCode, string word)
    {
        _languageCode = languageCode;
        _word = word;
    }

    public override void Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // The global dictionary is the language's row without a host.
        var customDictionary = connection
                               .Query<CustomDictionary>("SELECT * FROM CustomDictionary WHERE Host IS NULL AND LanguageCode = @LanguageCode LIMIT 1", new {LanguageCode = _languageCode}, transaction)
                               .FirstOrDefault();

        if (customDictionary != null)
        {
            // The split treats each newline character as a separator and drops empty entries, so
            // \r\n, \n and blank lines all separate words; the list is then joined back with
            // Environment.NewLine. Existing entries are not checked, so a word already present is
            // appended again.
            if (customDictionary.Words.IsNotNullOrEmpty())
            {
                var words = customDictionary
                            .Words.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries)
                            .ToList();

                words.Add(_word);
                customDictionary.Words = string.Join(Environment.NewLine, words);
            }
            else
            {
                customDictionary.Words = _word + Environment.NewLine;
            }

            connection.Execute(
                "UPDATE CustomDictionary SET Words = @Words WHERE Id = @Id", customDictionary, transaction);

            return;
        }

        customDictionary = new CustomDictionary();
        customDictionary.LanguageCode = _languageCode;
        customDictionary.Words = _word + Environment.NewLine;
        // Host is not among the inserted columns, so the new row takes the table's default for
        // Host. The Host IS NULL lookup above finds this row on a later call only when that
        // default is NULL.
        connection.Execute(
            "INSERT INTO CustomDictionary (Words, LanguageCode) VALUES (@Words, @LanguageCode)", customDictionary,
            transaction);
    }
}
