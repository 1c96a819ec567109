/*
 * Fills in spelling suggestions for the summarised spelling errors. It returns at once when the
 * Spelling table is empty; otherwise it rebuilds SpellingError and walks it in Id order, 1000 rows
 * per batch. The spell checker is asked once per distinct word and language, and each batch is
 * written back before the next is read.
 */
using System.Text.Json;
using Dapper;
using Serilog;
using Dalrotix.Analysers.SpellChecker;
using Dalrotix.Common.Data;
using Dalrotix.Common.Hashing;
using Dalrotix.Common.Logging;
using Dalrotix.Core.SpellCheck.Commands;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.SpellCheck;

public sealed class SpellingSuggestionBuilder
{
    private ILogger _rootLogger;
    private SpellingCheckerOptions _options;
    private readonly ILogger _logger;

    public SpellingSuggestionBuilder(ILogger logger, SpellingCheckerOptions options)
    {
        _rootLogger = logger;
        _options = options;
        _logger = _rootLogger.ForContext<SpellingSuggestionBuilder>();
    }

    public void Build(IProcessDatabaseSession databaseSession, Action<string, int, int, int> message, CancellationToken token)
    {
        var hasErrors = false;

        // Ensure we have spelling errors to spell check
        databaseSession.Query((connection, transaction) =>
        {
            var st = connection.ExecuteScalar<int?>("SELECT 1 FROM Spelling LIMIT 1", transaction);
            hasErrors = st.HasValue;
        });

        if (!hasErrors)
        {
            return;
        }

        var suppressLog = new RepeatedEventLog();
        var spellChecker = new SpellingChecker(_rootLogger, _options, suppressLog);

        // The summary table must be rebuilt before the loop, because the batches are read from it.
        databaseSession.ExecuteCommand(new InsertSpellingErrorsCommand(message, token));

        // lastId is the highest Id already handled, and each batch asks for Ids above it, so rows
        // are visited once without an OFFSET.
        long lastId = 0;
        Dictionary<long, string> suggestionsCache = new();
        var spellingErrorUpdateSql = SqliteSqlBuilder.UpdateWithId<SpellingError>();

        try
        {
            // Cancellation is checked only between batches, so a batch in progress is finished and
            // written.
            while (!token.IsCancellationRequested)
            {
                SpellingError[] spellingMistakes = null;
                var lastIdParam = lastId;

                databaseSession.Query((connection, transaction) =>
                {
                    spellingMistakes = connection.Query<SpellingError>(
                            @"SELECT s.Id, s.Word, s.LanguageCode
                          FROM SpellingError s
                          WHERE s.Id > @LastId
                          ORDER BY s.Id
                          LIMIT @Limit", new { Limit = 1000, LastId = lastIdParam }, transaction)
                        .AsList().ToArray();
                });

                if (spellingMistakes == null || spellingMistakes.Length == 0)
                {
                    break;
                }

                foreach (var error in spellingMistakes)
                {
                    try
                    {
                        var word = error.Word.AsSpan();
                        var language = error.LanguageCode.AsSpan();

                        // The key combines the hashes of word and language, so one word in two
                        // languages is checked twice, but repeats within a language only once.
                        long key = StringHasher.JoinHashes(StringHasher.Hash(word), StringHasher.Hash(language));

                        if (!suggestionsCache.TryGetValue(key, out var suggestions))
                        {
                            // A null result is stored as "--", so it is cached and written like
                            // any other suggestion.
                            suggestions = spellChecker.Suggestions(word, error.LanguageCode)
                                          ?? "--";
                            suggestionsCache[key] = suggestions;
                        }

                        error.Suggestions = suggestions;
                    }
                    catch (Exception e)
                    {
                        // A failure for one word is logged and the loop goes on. That row's
                        // Suggestions stays null, because the SELECT does not read it.
                        _logger.Warning(e, "Error building spelling suggestion for {Word}", error.Word);
                    }
                }

                databaseSession.Execute((connection, transaction) =>
                {
                    connection.Execute(spellingErrorUpdateSql, spellingMistakes, transaction);
                });

                // The batch is ordered by Id, so its last element holds the highest Id.
                lastId = spellingMistakes[^1].Id;
            }
        }
        catch (Exception e)
        {
            // A failure while reading or writing a batch ends the walk and is logged rather than
            // thrown.
            _logger.Error(e, "Error while building spelling suggestions.");
        }
        finally
        {
            // Entries the spell checker suppressed through the shared RepeatedEventLog are
            // summarised once, however the walk ended.
            suppressLog.LogSuppressedCounts();
        }
    }

    private class SpellingUpdate
    {
        public long Id { get; set; }

        public string Suggestions { get; set; }
    }

    /// <summary>
    /// Within this class, the batch query and UpdateWithId&lt;SpellingError&gt; use this nested
    /// type, so rows are read into its four properties.
    /// </summary>
    private sealed class SpellingError : SpellingUpdate
    {
        public string Word { get; set; }

        public string LanguageCode { get; set; }
    }
}
