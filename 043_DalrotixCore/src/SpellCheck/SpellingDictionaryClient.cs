/*
 * Builds an in-memory map of custom dictionary words from the main database, so spell checking can
 * look up allowed words by language code. Global dictionaries go under the key "all", and every
 * other non-empty language code gets its own set. Each stored word is trimmed and lower-cased with
 * the invariant culture, so lookups need lower-cased input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Serilog;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Data;
using Dalrotix.Core.SpellCheck.Queries;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.SpellCheck
{
    public static class SpellingDictionaryClient
    {
        /// <summary>
        /// The returned map's keys ignore case, so "EN" and "en" rows share one set. On any
        /// exception, the error is logged and whatever was loaded so far is returned, never thrown.
        /// </summary>
        public static Dictionary<string, HashSet<string>> LoadCustomDictionaryWords(ILogger logger)
        {
            Dictionary<string, HashSet<string>> customDictionaryWords = new Dictionary<string, HashSet<string>>(
                System.StringComparer.OrdinalIgnoreCase);

            // Load global dictionary
            try
            {
                var session = MainDatabaseSessionFactory.CreateReadonlySession();
                var customDictionary = session.Query(new GetCustomDirectionariesQuery());
                if (customDictionary == null)
                {
                    // A null query result gives an empty map without even the "all" key, so
                    // callers must not assume that key exists.
                    return customDictionaryWords;
                }

                // Materializing once avoids running the query twice, since it is filtered for
                // global and then for language-specific entries.
                var customDictionaries = customDictionary as CustomDictionary[] ?? customDictionary.ToArray();
                var globalDictionaries =
                    customDictionaries.Where(d => d.LanguageCode?.Equals("all", System.StringComparison.OrdinalIgnoreCase) ?? false);
                // The "all" set is created even when no global dictionary exists, so after a
                // non-null query it is always present.
                customDictionaryWords.Add("all", new HashSet<string>(System.StringComparer.OrdinalIgnoreCase));

                foreach (var dictionary in globalDictionaries)
                {
                    string[] wordLines = [];
                    if (dictionary.Words.IsNotNullOrEmpty())
                    {
                        // Every character of the newline is a separator, so "\r\n" splits on both
                        // '\r' and '\n'. RemoveEmptyEntries drops the empty piece between them.
                        // For example, "Foo\r\nbar " gives "Foo" and "bar ", which are stored as
                        // "foo" and "bar".
                        wordLines = dictionary.Words.Split(Environment.NewLine.ToArray(),
                            StringSplitOptions.RemoveEmptyEntries);
                    }

                    if (wordLines.Length == 0)
                    {
                        continue;
                    }

                    foreach (var word in wordLines)
                    {
                        customDictionaryWords["all"].Add(word.Trim().ToLower(System.Globalization.CultureInfo.InvariantCulture));
                    }
                }

                // Load language-specific dictionaries
                var languageSpecificDictionaries =
                    customDictionaries.Where(d => !string.IsNullOrEmpty(d.LanguageCode) &&
                                                  !d.LanguageCode.Equals("all", System.StringComparison.OrdinalIgnoreCase));

                foreach (var dictionary in languageSpecificDictionaries)
                {
                    // A language dictionary with no words is skipped before its key is created, so
                    // that language gets no entry in the map.
                    if (!dictionary.Words.IsNotNullOrEmpty())
                    {
                        continue;
                    }

                    if (!customDictionaryWords.ContainsKey(dictionary.LanguageCode))
                    {
                        // The inner set compares ordinally, unlike the "all" set, but stored words
                        // are already lower-cased.
                        customDictionaryWords.Add(dictionary.LanguageCode,
                            new HashSet<string>(System.StringComparer.Ordinal));
                    }

                    var words = dictionary.Words.Split(Environment.NewLine.ToArray(), StringSplitOptions.RemoveEmptyEntries);
                    foreach (var word in words)
                    {
                        customDictionaryWords[dictionary.LanguageCode].Add(word.Trim().ToLower(System.Globalization.CultureInfo.InvariantCulture));
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error loading custom dictionary words from main database.");
            }

            return customDictionaryWords;
        }
    }
}
