/*
 * Spell-checks a page's title, meta description and body text against Hunspell word lists loaded
 * from folders beside the application, and counts the misspellings per location. A static
 * constructor scans the dictionary folders once and maps each folder name to its affix and word
 * files, which every instance shares. Each instance loads its configured default dictionary at
 * construction and loads other languages on first use, caching both successes and unresolvable
 * codes. Check resolves a word list for the document, then runs title, description and body words
 * through the same filters and counting step, sharing three per-location mistake maps so that a
 * word counts as distinct only the first time it appears anywhere.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using Serilog;
using Dalrotix.Common;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Logging;
using Dalrotix.HtmlParser.Abstractions.TextExtraction;
using WeCantSpell.Hunspell;

namespace Dalrotix.Analysers.SpellChecker;

public class SpellingChecker : IDisposable
{
    public const string DefaultDictionaryLangCode = "en";
    /// <summary>
    /// Stripped only from the two ends of each token before any test, so "word," becomes "word";
    /// interior punctuation such as the hyphen in "e-mail" stays, and ContainsSpecialCharacters
    /// later skips that word.
    /// </summary>
    private static readonly char[] DefaultTrimCharacters = [' ', '.', ',', '?', '*', '^', '"', '!', '\'',
        ':', ';', '-', '/', '\\', '|', '>', '<', '}', '{', '(', ')', '£', '$', '@'];

    /// <summary>
    /// Each template serves both as the key for the repeated-event gate and as the log message, so
    /// repeated failures of one kind are grouped together.
    /// </summary>
    internal const string CheckDocumentFailedTemplate = "Spellchecker failed to check document for language {LanguageCode}";
    internal const string SuggestionsFailedTemplate = "Spellchecker failed to get suggestions for language {LanguageCode}";
    internal const string CheckWordsFailedTemplate = "Error whilst checking spelling for language {LanguageCode}";

    /// <summary>
    /// Both maps go from a dictionary folder name (the language code) to a file path, ignoring
    /// case. They are built once in the static constructor and read by every instance.
    /// </summary>
    private static ImmutableDictionary<string, string> _spellCheckerDics;
    private static ImmutableDictionary<string, string> _spellCheckerAffs;

    static SpellingChecker()
    {
        // This is a static constructor that runs once when the class is loaded
        InitDictionaries();
    }

    /// <summary>
    /// Expects SpellChecker/Dictionaries/&lt;code&gt;/index.aff and index.dic under the application
    /// base folder, each optionally gzipped. If the root folder is missing, both maps end up empty,
    /// so no dictionary can ever load and every check returns no mistakes.
    /// </summary>
    private static void InitDictionaries()
    {
        var affTemp = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var dicTemp = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        var appFolder = Path.Combine(AppContext.BaseDirectory, "SpellChecker", "Dictionaries");

        if (Directory.Exists(appFolder))
        {
            foreach (var directory in Directory.EnumerateDirectories(appFolder))
            {
                var languageCode = Path.GetFileName(directory);

                if (string.IsNullOrEmpty(languageCode))
                {
                    continue;
                }

                var affFilePath = ResolveDictionaryFile(directory, "index.aff");
                var dicFilePath = ResolveDictionaryFile(directory, "index.dic");

                // If any files are missing, skip
                if (affFilePath == null || dicFilePath == null)
                {
                    continue;
                }

                // The temporaries' names are crossed, with dicTemp receiving the affix path and
                // affTemp the word-file path, but the assignments at the end cross them back, so
                // _spellCheckerAffs holds .aff paths and _spellCheckerDics holds .dic paths.
                dicTemp[languageCode] = affFilePath;
                affTemp[languageCode] = dicFilePath;
            }
        }

        _spellCheckerDics = affTemp.ToImmutableDictionary(StringComparer.OrdinalIgnoreCase);
        _spellCheckerAffs = dicTemp.ToImmutableDictionary(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Resolves a dictionary file path. Checks for .gz compressed version first,
    /// then falls back to the uncompressed version for backwards compatibility.
    /// </summary>
    private static string? ResolveDictionaryFile(string languageDirectory, string fileName)
    {
        // When both index.aff.gz and index.aff exist, the compressed file wins.
        var compressedPath = Path.Combine(languageDirectory, fileName + ".gz");
        if (File.Exists(compressedPath))
        {
            return compressedPath;
        }

        var plainPath = Path.Combine(languageDirectory, fileName);
        return File.Exists(plainPath) ? plainPath : null;
    }

    /// <summary>
    /// Opens a stream for a dictionary file, transparently decompressing .gz files.
    /// </summary>
    private static Stream OpenDictionaryStream(string filePath)
    {
        // For a .gz path the returned GZipStream wraps the file stream, so disposing it also
        // closes the file.
        var fileStream = File.OpenRead(filePath);
        if (filePath.EndsWith(".gz", StringComparison.OrdinalIgnoreCase))
        {
            return new GZipStream(fileStream, CompressionMode.Decompress);
        }

        return fileStream;
    }

    /// <summary>
    /// Keyed by the resolved dictionary code (for example "en"), not by the document's own code,
    /// and with the default case-sensitive comparer.
    /// </summary>
    private readonly Dictionary<string, WordList> _dictionariesLoaded;
    /// <summary>
    /// Holds document language codes that could not be resolved or loaded, ignoring case, so later
    /// documents with the same code return early without another load attempt.
    /// </summary>
    private readonly HashSet<string> _dictionaryFailed;
    private readonly ILogger _logger;
    private readonly bool _initialised;
    private readonly SpellingCheckerOptions _options;
    /// <summary>
    /// The same dictionary object as in the options, keyed by language code or by "all"; each value
    /// is a set of words never reported as mistakes.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _ignores;
    private readonly QueryOptions _queryOptions;
    private readonly RepeatedEventLog _repeatedEvents;

    /// <summary>
    /// TryGetLangWordList refuses every document while this is false, so a failed default
    /// dictionary turns off checking for all languages.
    /// </summary>
    private bool _defaultDictionaryLoaded;
    private readonly string? _defaultLanguageCode;

    public SpellingChecker(ILogger logger, SpellingCheckerOptions options, RepeatedEventLog? repeatedEvents = null)
    {
        _repeatedEvents = repeatedEvents ?? RepeatedEventLog.None;
        _dictionaryFailed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        _dictionariesLoaded = new Dictionary<string, WordList>();
        _logger = logger.ForContext(GetType());
        _options = options;
        _ignores = options.GlobalIgnores;
        _defaultLanguageCode = _options.LanguageCode;

        _queryOptions = new QueryOptions
        {
            MaxWords = 5,
            MaxSuggestions = 5,
            MaxRoots = 10,
            MaxGuess = 100,
            RecursiveDepthLimit = 0x1f80,
            TimeLimitCompoundSuggest = TimeSpan.FromMilliseconds(50),
            TimeLimitCompoundCheck = TimeSpan.FromMilliseconds(50),
            TimeLimitSuggestGlobal = TimeSpan.FromMilliseconds(50),
            TimeLimitSuggestStep = TimeSpan.FromMilliseconds(50),
        };

        // Construction never throws; if Configure fails, _initialised stays false and Check
        // returns an empty result.
        try
        {
            Configure();
            _initialised = true;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Spellchecker failed to initialize for language {LanguageCode}", _defaultLanguageCode);
        }
    }

    private void Configure()
    {
        AddDefaultDictionary();
    }

    private void AddDefaultDictionary()
    {
        if (string.IsNullOrEmpty(_defaultLanguageCode))
        {
            return;
        }

        // The default code is used as an exact dictionary key here, without the nearest-match
        // fallback that document codes get.
        _defaultDictionaryLoaded = LoadDictionaryWordList(_defaultLanguageCode);
    }

    /// <summary>
    /// Resolution examples: "en" with an en folder gives "en"; "en-GB" with only an en folder gives
    /// "en"; "fr" with no folder is returned unchanged and the later load finds no files; "fr-CA"
    /// with no fr folder gives null.
    /// </summary>
    private static string? GetNearestDictionaryForLanguageCode(string languageCode)
    {
        if (_spellCheckerAffs.ContainsKey(languageCode))
        {
            return languageCode;
        }

        if (!languageCode.Contains('-'))
        {
            return languageCode;
        }

        var parts = languageCode.Split(['-'], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length > 0 && _spellCheckerAffs.ContainsKey(parts[0]))
        {
            return parts[0];
        }

        return null;
    }

    /// <summary>
    /// Returns true when the code is already loaded or was just added. Returns false for empty
    /// paths, or when TryAdd finds the key already present. If the code has no files in the maps,
    /// nothing is added, and TryGetLangWordList's follow-up lookup then fails. A load exception
    /// records the code as failed and is logged, not rethrown.
    /// </summary>
    private bool LoadDictionaryWordList(string languageCode)
    {
        if (_dictionariesLoaded.TryGetValue(languageCode, out _))
        {
            return true;
        }

        using var semaphore = new SemaphoreSlim(1);
        semaphore.Wait();
        
        if (_dictionariesLoaded.TryGetValue(languageCode, out _))
        {
            return true;
        }

        try
        {
            if (_spellCheckerAffs.TryGetValue(languageCode, out var affFile) &&
                _spellCheckerDics.TryGetValue(languageCode, out var dicFile))
            {
                if (string.IsNullOrEmpty(affFile) || string.IsNullOrEmpty(dicFile))
                {
                    return false;
                }

                if (File.Exists(affFile) && File.Exists(dicFile))
                {
                    using Stream affix = OpenDictionaryStream(affFile);
                    using var dictionary = OpenDictionaryStream(dicFile);

                    // WeCantSpell takes the word-file stream first and the affix stream second;
                    // both streams are disposed once the list is built.
                    var wordList = WordList.CreateFromStreams(dictionary, affix);
                    return _dictionariesLoaded.TryAdd(languageCode, wordList);
                }
            }
        }
        catch (Exception ex)
        {
            _dictionaryFailed.Add(languageCode);
            _logger.Error(ex, "Spellchecker failed adding dictionary for language {LanguageCode}", languageCode);
        }
        finally
        {
            semaphore.Release();
        }

        return true;
    }

    /// <summary>
    /// Null-safe public entry to the same resolution the checker uses, with no loading involved.
    /// </summary>
    public static string? GetNearestDictionary(string? languageCode)
    {
        if (string.IsNullOrEmpty(languageCode))
        {
            return null;
        }
        return GetNearestDictionaryForLanguageCode(languageCode);
    }

    // Main entry point - the only public check method

    public SpellingCheckerResult Check(SpellCheckerDocument document)
    {
        // Starts with an empty mistake list, so an uninitialised checker returns zero counts
        // rather than null; null is returned only when checking throws.
        var result = new SpellingCheckerResult {SpellingErrors = new List<SpellingMistake>()};

        if (!_initialised)
        {
            return result;
        }
        try
        {
            // This overwrites the caller's document, so afterwards its LanguageCode reports the
            // language that was checked rather than the page's own attribute.
            if (!_options.UseHtmlDocumentLangForSpellings)
            {
                document.LanguageCode = _defaultLanguageCode;
            }

            Check(result, document);
            return result;
        }
        catch (Exception exception)
        {
            if (_repeatedEvents.ShouldLog(_logger, CheckDocumentFailedTemplate, exception, document.LanguageCode))
            {
                _logger.Warning(exception, CheckDocumentFailedTemplate, document.LanguageCode);
            }
        }

        return null;
    }

    // Comma-separated list of suggestions for a single word
    public string Suggestions(ReadOnlySpan<char> word, string languageCode)
    {
        if (!_dictionariesLoaded.TryGetValue(languageCode, out var wordList))
        {
            return null;
        }

        try
        {
            var suggestions = wordList.Suggest(word);
            return string.Join(",", suggestions);

        }
        catch (Exception exception)
        {
            if (_repeatedEvents.ShouldLog(_logger, SuggestionsFailedTemplate, exception, languageCode))
            {
                _logger.Error(exception, SuggestionsFailedTemplate, languageCode);
            }
        }

        return null;
    }

    private void Check(SpellingCheckerResult checkerResult, SpellCheckerDocument document)
    {
        // Falls back to the configured default, then to "en", so a document always has some code
        // to resolve.
        if (string.IsNullOrEmpty(document.LanguageCode))
        {
            // Just in case

            document.LanguageCode = _defaultLanguageCode ?? DefaultDictionaryLangCode;
        }

        // Try to get the word list using a clean abstraction
        if (!TryGetLangWordList(document, out var wordList, out var languageCode))
        {
            return;
        }

        if (wordList is null || string.IsNullOrEmpty(languageCode))
        {
            return;
        }

        // Local dictionaries per tier — no shared state across documents
        var titleSpellingMistakes = new Dictionary<string, SpellingMistake>();
        var descriptionSpellingMistakes = new Dictionary<string, SpellingMistake>();
        var bodySpellingMistakes = new Dictionary<string, SpellingMistake>();

        try
        {
            // Replaces the list made by the public Check, so only mistakes from this run are
            // reported.
            checkerResult.SpellingErrors = new List<SpellingMistake>();
            SpellCheckTitleWords(checkerResult, document, languageCode, wordList,
                titleSpellingMistakes, descriptionSpellingMistakes, bodySpellingMistakes);
            SpellCheckMetaDescriptionWords(checkerResult, document, languageCode, wordList,
                titleSpellingMistakes, descriptionSpellingMistakes, bodySpellingMistakes);
            SpellCheckDocumentTextItems(checkerResult, document, languageCode, wordList,
                titleSpellingMistakes, descriptionSpellingMistakes, bodySpellingMistakes);
        }
        catch (Exception exception)
        {
            if (_repeatedEvents.ShouldLog(_logger, CheckWordsFailedTemplate, exception, languageCode))
            {
                _logger.Warning(exception, CheckWordsFailedTemplate, languageCode);
            }
        }
        finally
        {
            // The maps are local and dropped on return; clearing only empties them early, while
            // the SpellingMistake objects stay in the result list.
            titleSpellingMistakes.Clear();
            descriptionSpellingMistakes.Clear();
            bodySpellingMistakes.Clear();
        }
    }

    private bool TryGetLangWordList(SpellCheckerDocument document, out WordList? wordList, out string? languageCode)
    {
        wordList = null;
        languageCode = null;

        // A loaded default dictionary is required even when the document names another language.
        if (!_initialised
            || string.IsNullOrEmpty(document.LanguageCode)
            || _dictionariesLoaded.Count == 0
            || !_defaultDictionaryLoaded)
        {
            return false;
        }

        // Try to resolve the exact language code
        if (_dictionariesLoaded.TryGetValue(document.LanguageCode, out wordList))
        {
            languageCode = document.LanguageCode;
            return true;
        }

        // Skip known invalid language codes that we don't support
        if (_dictionaryFailed.Contains(document.LanguageCode))
        {
            return false;
        }
        
        // A document code with no usable dictionary is recorded as failed under the document's
        // code, not the nearest code.
        string? nearestDictionary = GetNearestDictionaryForLanguageCode(document.LanguageCode);

        if (string.IsNullOrEmpty(nearestDictionary))
        {
            _dictionaryFailed.Add(document.LanguageCode);
            return false;
        }

        if (!LoadDictionaryWordList(nearestDictionary))
        {
            _dictionaryFailed.Add(document.LanguageCode);
            return false;
        }

        // Try to get the newly loaded dictionary
        if (_dictionariesLoaded.TryGetValue(nearestDictionary, out wordList))
        {
            languageCode = nearestDictionary;
            return true;
        }

        return false;
    }

    private void SpellCheckTitleWords(
        SpellingCheckerResult checkerResult,
        SpellCheckerDocument document,
        string languageCode,
        WordList? wordList,
        Dictionary<string, SpellingMistake> titleSpellingMistakes,
        Dictionary<string, SpellingMistake> descriptionSpellingMistakes,
        Dictionary<string, SpellingMistake> bodySpellingMistakes)
    {
        if (!string.IsNullOrEmpty(document.Title))
        {
            // The word list's backing array is iterated as a span without copying; each element is
            // a slice of the title's memory.
            var titleWords = CollectionsMarshal.AsSpan(document.Title.AsMemory().SplitIntoWords());

            foreach (var titleWord in titleWords)
            {
                // The token is trimmed before the ignore test, so "word," is checked as "word".
                var titleWordToCheck = titleWord.Trim(DefaultTrimCharacters);
                // Emptiness is tested first because ContainsSpecialCharacters reads the first
                // character without a length check.
                if (titleWordToCheck.IsEmpty || IgnoreWord(titleWordToCheck))
                {
                    continue;
                }

                if (!titleWordToCheck.IsEmpty)
                {
                    SpellCheckWord(checkerResult, titleWordToCheck.Span, languageCode,
                        SpellingLocation.PageTitle, wordList,
                        titleSpellingMistakes, descriptionSpellingMistakes, bodySpellingMistakes);
                }
            }
        }
    }

    private void SpellCheckMetaDescriptionWords(
        SpellingCheckerResult checkerResult,
        SpellCheckerDocument document,
        string languageCode,
        WordList? wordList,
        Dictionary<string, SpellingMistake> titleSpellingMistakes,
        Dictionary<string, SpellingMistake> descriptionSpellingMistakes,
        Dictionary<string, SpellingMistake> bodySpellingMistakes)
    {
        if (!string.IsNullOrEmpty(document.MetaDescription))
        {
            var metaDescriptionWords = CollectionsMarshal.AsSpan(document.MetaDescription.AsMemory().SplitIntoWords());

            foreach (var metaDescriptionWord in metaDescriptionWords)
            {
                var descriptionWordToCheck = metaDescriptionWord.Trim(DefaultTrimCharacters);
                if (descriptionWordToCheck.IsEmpty || IgnoreWord(descriptionWordToCheck))
                {
                    continue;
                }

                if (!descriptionWordToCheck.IsEmpty)
                {
                    SpellCheckWord(checkerResult, descriptionWordToCheck.Span, languageCode,
                        SpellingLocation.MetaDescription, wordList,
                        titleSpellingMistakes, descriptionSpellingMistakes, bodySpellingMistakes);
                }
            }
        }
    }

    /// <summary>
    /// stopWordLanguageCode carries the resolved dictionary code, like languageCode in the title
    /// and description steps, and is stored on each body mistake.
    /// </summary>
    private void SpellCheckDocumentTextItems(
        SpellingCheckerResult checkerResult,
        SpellCheckerDocument document,
        string stopWordLanguageCode,
        WordList? wordList,
        Dictionary<string, SpellingMistake> titleSpellingMistakes,
        Dictionary<string, SpellingMistake> descriptionSpellingMistakes,
        Dictionary<string, SpellingMistake> bodySpellingMistakes)
    {
        if (document.Text is {Count: > 0})
        {
            foreach (var textItem in document.Text)
            {
                // Text items with no word memory are skipped rather than split here.
                if (textItem.WordsAsMemory == null)
                {
                    continue;
                }

                foreach (var word in textItem.WordsAsMemory)
                {
                    var wordToCheck = word.Trim(DefaultTrimCharacters);
                    if (wordToCheck.IsEmpty || IgnoreWord(wordToCheck))
                    {
                        continue;
                    }

                    if (!wordToCheck.IsEmpty)
                    {
                        SpellCheckWord(checkerResult, wordToCheck.Span, stopWordLanguageCode,
                            SpellingLocation.PageBody, wordList,
                            titleSpellingMistakes, descriptionSpellingMistakes, bodySpellingMistakes);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Requires a non-empty word. Only ASCII letters and the apostrophe pass, so "don't" is kept
    /// while "café", "3rd" and "x-ray" return true and are never checked.
    /// </summary>
    private static bool ContainsSpecialCharacters(ReadOnlyMemory<char> wordToCheck)
    {
        // Ignore words that start or end with anything that isn't a letter
        var span = wordToCheck.Span;
        if (!char.IsAsciiLetter(span[0]))
        {
            return true;
        }

        span = wordToCheck.Span;
        if (!char.IsAsciiLetter(span[^1]))
        {
            return true;
        }

        // Ignore words that contain anything that doesn't contain letters except for apostrophe
        span = wordToCheck.Span;
        foreach (char c in span)
        {
            if (c is '\'' || char.IsAsciiLetter(c))
            {
                continue;
            }

            return true;
        }

        return false;
    }


    /// <summary>
    /// Returns true for words the checker should skip without asking the dictionary.
    /// </summary>
    private static bool IgnoreWord(ReadOnlyMemory<char> wordToCheck)
    {
        if (ContainsSpecialCharacters(wordToCheck))
        {
            return true;
        }

        // Double check for obvious URL or protocol elements, or domain name components
        if (wordToCheck.Span.IndexOf("://".AsSpan()) > -1 || wordToCheck.Span.IndexOf("@".AsSpan()) > -1)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Shared spell-check logic: dedup against dictionary, apply ignore rules, accumulate counts.
    /// The spelling location selects which category dictionary is used, keeping scoring criteria in one place.
    /// </summary>
    private void SpellCheckWord(
        SpellingCheckerResult checkerResult,
        scoped ReadOnlySpan<char> wordToCheck,
        string languageCode,
        SpellingLocation spellingLocation,
        WordList? wordList,
        Dictionary<string, SpellingMistake> titleSpellingMistakes,
        Dictionary<string, SpellingMistake> descriptionSpellingMistakes,
        Dictionary<string, SpellingMistake> bodySpellingMistakes)
    {
        // Ignore words < 3 characters
        if (wordToCheck.Length < 3)
        {
            return;
        }

        // Check whether word has more than one upper case character, in which case it
        // might be an acronym, so we ignore it
        if (HasMultipleUpperCaseCharacters(wordToCheck))
        {
            return;
        }

        // Ignore words that are white-space
        if (wordToCheck.IsWhiteSpace())
        {
            return;
        }

        // wordList comes from TryGetLangWordList, which returns true only with a non-null list, so
        // it is not null here.
        if (wordList.Check(wordToCheck))
        {
            return;
        }

        if (IsIgnored(wordToCheck, languageCode))
        {
            return;
        }

        // Select the target dictionary
        var dict = spellingLocation switch
        {
            SpellingLocation.PageTitle => titleSpellingMistakes,
            SpellingLocation.MetaDescription => descriptionSpellingMistakes,
            _ => bodySpellingMistakes,
        };

        var wordText = wordToCheck.ToString();
        // Keys use the default case-sensitive comparer, so "Teh" and "teh" are recorded as
        // separate mistakes.
        if (dict.TryGetValue(wordText, out var spellingMistake))
        {
            // A repeat within one location adds to the existing mistake's Count and to the totals,
            // but adds no list entry and no distinct count.
            spellingMistake.Count += 1;
            checkerResult.TotalSpellingErrors++;

            switch (spellingLocation)
            {
                case SpellingLocation.PageTitle:
                    checkerResult.TitleSpellingErrors++;
                    break;
                case SpellingLocation.MetaDescription:
                    checkerResult.DescriptionSpellingErrors++;
                    break;
                case SpellingLocation.PageBody:
                    checkerResult.BodySpellingErrors++;
                    break;
            }
        }
        else
        {
            var spell = new SpellingMistake(wordText)
            {
                Location = spellingLocation,
                LanguageCode = languageCode,
            };

            // Example: "teh" once in the title and twice in the body gives two list entries (title
            // and body), TotalSpellingErrors 3, TitleSpellingErrors 1, BodySpellingErrors 2 and
            // DistinctSpellingErrors 1.
            if (!descriptionSpellingMistakes.ContainsKey(wordText) &&
                !titleSpellingMistakes.ContainsKey(wordText) &&
                !bodySpellingMistakes.ContainsKey(wordText))
            {
                checkerResult.DistinctSpellingErrors++;
            }

            checkerResult.TotalSpellingErrors++;
            switch (spellingLocation)
            {
                case SpellingLocation.PageTitle:
                    checkerResult.TitleSpellingErrors++;
                    break;
                case SpellingLocation.MetaDescription:
                    checkerResult.DescriptionSpellingErrors++;
                    break;
                case SpellingLocation.PageBody:
                    checkerResult.BodySpellingErrors++;
                    break;
            }

            checkerResult.SpellingErrors.Add(spell);
            // Added after the distinct test above, so that test sees only earlier occurrences.
            dict.Add(wordText, spell);
        }
    }


    //Check whether word has more than one upper case character, in which case it
    //might be an acronym, so we ignore it.
    private static bool HasMultipleUpperCaseCharacters(scoped ReadOnlySpan<char> wordToCheck)
    {
        int numberOfUppercaseCharacters = 0;
        for (int i = 0; i < wordToCheck.Length; i++)
        {
            if (char.IsUpper(wordToCheck[i]))
            {
                numberOfUppercaseCharacters += 1;
                if (numberOfUppercaseCharacters > 1 || i > 0)
                {
                    return true;
                }
            }
        }

        return false;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions
        .AggressiveInlining)]
    private bool IsIgnored(scoped ReadOnlySpan<char> word, string languageCode)
    {
        // An empty or null ignore map skips the lookup entirely.
        if (_ignores is not {Count: > 0})
        {
            return false;
        }

        return IsIgnored(word, languageCode, _ignores);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions
        .AggressiveInlining)]
    public static bool IsIgnored(string word, string languageCode, Dictionary<string, HashSet<string>>? ignoredWords)
    {
        return IsIgnored(word.AsSpan(), languageCode, ignoredWords);
    }

    private static bool IsIgnored(scoped ReadOnlySpan<char> word, string languageCode,
        Dictionary<string, HashSet<string>>? ignoredWords)
    {
        if (ignoredWords is not {Count: > 0})
        {
            return false;
        }

        // A possessive is matched without its suffix, so "Acme's" is ignored when "acme" is
        // listed. The suffix test is ordinal, so it applies only to a straight apostrophe followed
        // by a lowercase s.
        if (word.EndsWith("'s".AsSpan(), StringComparison.Ordinal))
        {
            var wordWithoutTrailingS = word[..^2];

            // Each set is scanned linearly with a case-insensitive comparison rather than by hash
            // lookup, so the set's own comparer plays no part.
            if (ignoredWords.TryGetValue(languageCode, out var ignored))
            {
                foreach (var ig in ignored)
                {
                    if (!wordWithoutTrailingS.Equals(ig.AsSpan(), StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    return true;
                }
            }

            // Words under the "all" key apply to every language and are checked after the
            // language-specific list.
            if (ignoredWords.TryGetValue("all", out var list))
            {
                foreach (var i in list)
                {
                    if (!wordWithoutTrailingS.Equals(i.AsSpan(), StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    return true;
                }
            }
        }
        else
        {
            // Non-possessive words are compared whole, with the same language-then-"all" order and
            // the same case-insensitive comparison.
            if (ignoredWords.TryGetValue(languageCode, out var ignored))
            {
                foreach (var ig in ignored)
                {
                    if (!word.Equals(ig.AsSpan(), StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    return true;
                }
            }

            if (ignoredWords.TryGetValue("all", out var list))
            {
                foreach (var i in list)
                {
                    if (!word.Equals(i.AsSpan(), StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Nothing is released here; the loaded word lists are simply held by the instance until it is
    /// collected.
    /// </summary>
    public void Dispose()
    {
    }
}
