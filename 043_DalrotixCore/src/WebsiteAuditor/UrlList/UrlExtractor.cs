/*
 * Reads URL list files, either CSV-style exports or plain lists, finds the column that holds URLs
 * and turns each row into a URL. Count and Extract handle each file the same way. DetectDelimiter
 * guesses the separator from the first two rows, then the file is reopened and read record by
 * record. Leading title lines are skipped, and the first real row is checked for a known header
 * name. If no header name matches, FindUrlColumn guesses the column from the cell contents. Count
 * only tallies non-blank normalized values, while Extract also parses each one through the shared
 * UriCache and keeps only internal and subdomain entries.
 */
using System.Threading;
using LumenWorks.Framework.IO.Csv;
using Dalrotix.Common.Logging;
using Dalrotix.Common.Uris;
using Dalrotix.Core.Uris;
using Dalrotix.Core.Utilities;

namespace Dalrotix.Core.WebsiteAuditor.UrlList;

public class UrlExtractor
{
    /// <summary>
    /// Both fields are static, so every extractor and both parallel workers share one resolver and
    /// one case-insensitive set of the TLDs from TldLookup.List().
    /// </summary>
    static readonly TldLookup TldResolver = new TldLookup();
    static readonly HashSet<string> KnownTlds = new(TldLookup.List(), StringComparer.OrdinalIgnoreCase);
    const string HttpScheme = "http://";
    const string HttpsScheme = "https://";
    const string SchemeSeparator = "://";

    /// <summary>
    /// Each kept row is parsed against this URI in Extract, and that parse sets the IsInternal and
    /// IsSubdomain flags that Extract filters on.
    /// </summary>
    readonly Uri _rootUri;
    readonly UriCache _uriCache;
    readonly Serilog.ILogger _logger;

    const string LineParseFailedTemplate = "Error parsing a URL list line. {FilePath}";

    public UrlExtractor(Uri rootUri, UriCache uriCache, Serilog.ILogger logger)
    {
        _rootUri = rootUri;
        this._logger = logger.ForContext(GetType());
        _uriCache = uriCache;
    }

    /// <summary>
    /// Counts rows across all files that yield a non-blank normalized URL, choosing the column the
    /// same way Extract does. Rows are not parsed and not filtered to internal or subdomain URLs,
    /// so the count can be higher than the number of entries Extract returns. Files that can't be
    /// read and rows that throw are skipped without a trace.
    /// </summary>
    public static int Count(IEnumerable<string> filePaths, System.Threading.CancellationToken cancellationToken)
    {
        var count = 0;

        // At most two files are read at once.
        var po = new ParallelOptions { CancellationToken = cancellationToken, MaxDegreeOfParallelism = 2 };

        Parallel.ForEach(filePaths, po, fileName =>
        {
            try
            {
                // The order matters: when two separators appear equally often, DetectDelimiter
                // picks the one listed earlier.
                var list = new List<char> { ',', '\t', ';', '|', '#' };
                var delimiter = DetectDelimiter(fileName, 2, list);

                using Stream stream = File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var fileReader = new StreamReader(stream, System.Text.Encoding.Default);
                // hasHeaders is false, so header rows come back as ordinary records and are
                // recognized by the code below.
                using var csvReader = new CsvReader(fileReader, false, delimiter);

                csvReader.SkipEmptyLines = true;

                var urlsColumn = -1;
                var firstLine = true;

                while (csvReader.ReadNextRecord())
                {
                    // This throw sits outside the per-row catch but inside the per-file catch, so
                    // it ends the reading of this file.
                    po.CancellationToken.ThrowIfCancellationRequested();

                    try
                    {
                        if (firstLine)
                        {
                            var v = csvReader[0];

                            // Export files start with "internal/external - ", or include a space, hyphen, and another space
                            if (v.StartsWith("internal - ", StringComparison.OrdinalIgnoreCase) || v.StartsWith("external - ", StringComparison.OrdinalIgnoreCase) || // start with "internal/external - "
                                v.IndexOf(" - ", StringComparison.CurrentCulture) > -1) // contains the expression " - "
                            {
                                continue;
                            }

                            // From here on, the first real row is either a recognized header,
                            // which is skipped, or data.
                            firstLine = false;

                            // Find the URL column
                            for (var j = 0; j < csvReader.FieldCount; j++)
                            {
                                // The first column whose text is url, in any case, wins; the break
                                // keeps a later match from replacing it.
                                if (csvReader[j].ToLower() == "url")
                                    urlsColumn = j;

                                if (urlsColumn > -1)
                                    break;
                            }

                            // Do not look to columns like this one.
                            if (urlsColumn > -1)
                                continue;

                            // These are not the actual URL but we assume it's been exported by the Export Link Report
                            for (var j = 0; j < csvReader.FieldCount; j++)
                            {
                                var value = csvReader[j].ToLower();
                                if (value == "links" || value == "urlfrom" || value == "address" || value == "source url" || value == "referring page url")
                                    urlsColumn = j;

                                if (urlsColumn > -1)
                                    break;
                            }

                            if (urlsColumn > -1)
                                continue;

                            // No known header name matched, so this row is treated as data. If a
                            // column looks like it holds URLs, control falls through and this row
                            // is counted too; if not, the row is dropped and the next row gets one
                            // more try below.
                            urlsColumn = FindUrlColumn(csvReader);
                            if (urlsColumn == -1)
                                continue;
                        }

                        // This is reached with -1 only on the second real row, when the first had
                        // no URL-like column. If this row has none either, the break gives up on
                        // the whole file: rows "Name,Notes" then "Foo,bar" add nothing to the
                        // count.
                        if (urlsColumn == -1)
                            urlsColumn = FindUrlColumn(csvReader);

                        if (urlsColumn == -1)
                            break;

                        // The chosen column stays fixed for the rest of the file. A row whose cell
                        // there is empty is skipped, and a row that throws is dropped by the
                        // catch.
                        var url = csvReader[urlsColumn];
                        if (string.IsNullOrEmpty(url))
                            continue;

                        var normalized = UrlListUrlNormalizer.Normalize(url);
                        if (string.IsNullOrWhiteSpace(normalized))
                            continue;

                        // Both workers add to the same count, hence the atomic increment.
                        Interlocked.Increment(ref count);
                    }
                    catch
                    {
                    }
                }
            }
            catch (IOException)
            {
            }
            catch
            {
            }

            return;
        });

        return count;
    }

    /// <summary>
    /// Uses the same reading logic as Count, plus logging and parsing: every kept row is parsed by
    /// _uriCache relative to _rootUri. Rows keep file order within one file, but rows of two files
    /// read at once may interleave, and no de-duplication happens here.
    /// </summary>
    public List<UriEntry> Extract(IEnumerable<string> filePaths, System.Threading.CancellationToken cancellationToken)
    {
        // Both workers share this list, so every Add goes through lock (uris).
        var uris = new List<UriEntry>();

        var po = new ParallelOptions { CancellationToken = cancellationToken, MaxDegreeOfParallelism = 2 };
        // One RepeatedEventLog for the whole call throttles the per-line warning across all files,
        // and its suppressed totals are written after both workers finish.
        var repeatedEvents = new RepeatedEventLog();

        Parallel.ForEach(filePaths, po, fileName =>
        {
            try
            {
                // An empty name or a missing file is logged and skipped without affecting the
                // other files.
                if (string.IsNullOrEmpty(fileName))
                {
                    _logger.Warning("URL List file name is null or empty.");
                    return;
                }

                if (!File.Exists(fileName))
                {
                    _logger.Warning("URL List file does not exist. {FilePath}", fileName);
                    return;
                }

                _logger.Information("URL List file is being parsed. {FilePath}", fileName);

                // Detect the delimiter
                var list = new List<char> { ',', '\t', ';', '|', '#' };
                var delimiter = DetectDelimiter(fileName, 2, list);

                using Stream stream = File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var fileReader = new StreamReader(stream, System.Text.Encoding.Default);
                using var csvReader = new CsvReader(fileReader, false, delimiter);

                csvReader.SkipEmptyLines = true;

                var urlsColumn = -1;
                var firstLine = true;

                var success = 0;
                var normalizedDuringParse = 0;

                while (csvReader.ReadNextRecord())
                {
                    po.CancellationToken.ThrowIfCancellationRequested();

                    try
                    {
                        if (firstLine)
                        {
                            var v = csvReader[0];

                            // Export files start with "internal/external - ", or include a space, hyphen, and another space
                            if (v.StartsWith("internal - ", StringComparison.OrdinalIgnoreCase) || v.StartsWith("external - ", StringComparison.OrdinalIgnoreCase) || // start with "internal/external - "
                                v.IndexOf(" - ", StringComparison.CurrentCulture) > -1) // contains the expression " - "
                            {
                                continue;
                            }

                            firstLine = false;

                            // Find the URL column
                            for (var j = 0; j < csvReader.FieldCount; j++)
                            {
                                var header = csvReader[j];
                                // Empty header cells are passed over before the case-insensitive
                                // comparison.
                                if (string.IsNullOrEmpty(header))
                                    continue;

                                if (header.ToLowerInvariant() == "url")
                                    urlsColumn = j;

                                if (urlsColumn > -1)
                                    break;
                            }

                            // Do not look to columns like this one.
                            if (urlsColumn > -1)
                                continue;

                            // These are not the actual URL but we assume it's been exported by the Export Link Report
                            for (var j = 0; j < csvReader.FieldCount; j++)
                            {
                                var value = csvReader[j].ToLower();
                                if (value == "links" || value == "urlfrom" || value == "address" || value == "source url" || value == "referring page url")
                                    urlsColumn = j;

                                if (urlsColumn > -1)
                                    break;
                            }

                            if (urlsColumn > -1)
                                continue;

                            // If the URL isn't a column, try and find the column with the URLs on
                            urlsColumn = FindUrlColumn(csvReader);
                            if (urlsColumn == -1)
                                continue;
                        }

                        if (urlsColumn == -1)
                            urlsColumn = FindUrlColumn(csvReader);

                        if (urlsColumn == -1)
                            break;

                        var url = csvReader[urlsColumn];
                        if (string.IsNullOrEmpty(url))
                            continue;

                        var normalized = UrlListUrlNormalizer.Normalize(url);
                        if (string.IsNullOrWhiteSpace(normalized))
                            continue;

                        // Counts rows whose text Normalize changed, for the summary log only; the
                        // normalized row is still used.
                        if (!string.Equals(normalized, url, StringComparison.Ordinal))
                            normalizedDuringParse += 1;

                        // A row the cache can't parse is dropped without logging and does not
                        // count toward success.
                        var (parsedSuccess, uriEntry) = _uriCache.TryParse(_rootUri, normalized);
                        if (!parsedSuccess)
                            continue;

                        // Entries that are neither internal nor on a subdomain of the root are
                        // dropped, so other sites listed in the file never reach the result.
                        if (!uriEntry.IsInternal && !uriEntry.IsSubdomain)
                            continue;

                        success += 1;
                        lock (uris)
                            uris.Add(uriEntry);
                    }
                    catch(Exception ex)
                    {
                        // ShouldLog decides whether this repeat of the per-line warning is
                        // written, and reading continues with the next row either way.
                        if (repeatedEvents.ShouldLog(_logger, LineParseFailedTemplate, ex))
                            _logger.Warning(ex, LineParseFailedTemplate, fileName);
                    }
                }

                // success counts only the rows of this file that were added to uris.
                _logger.Information("URL List parsed. {FilePath} {UriCount} URIs to schedule, {NormalizedUrlCount} lines rewritten by normalization", fileName, success, normalizedDuringParse);
            }
            catch (IOException)
            {
            }
            catch (Exception ex)
            {
                // Any exception other than IOException ends this file with one warning, while
                // IOException ends it silently. Entries already added from this file stay in the
                // result.
                _logger.Warning(ex, "Error parsing a URL list. {FilePath}", fileName);
            }

            return;
        });

        repeatedEvents.LogSuppressedCounts();
        return uris;
    }

    static int FindUrlColumn(CsvReader csv)
    {
        for (var column = 0; column < csv.FieldCount; column++)
        {
            if (HasHttpScheme(csv[column]))
                return column;
        }

        for (var column = 0; column < csv.FieldCount; column++)
        {
            if (HasKnownTldHostWithPath(csv[column]))
                return column;
        }

        for (var column = 0; column < csv.FieldCount; column++)
        {
            if (HasKnownTldHost(csv[column]))
                return column;
        }

        return -1;
    }

    static bool HasHttpScheme(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;

        var span = value.AsSpan().Trim();
        return span.StartsWith(HttpScheme.AsSpan(), StringComparison.OrdinalIgnoreCase) ||
               span.StartsWith(HttpsScheme.AsSpan(), StringComparison.OrdinalIgnoreCase);
    }

    static bool HasKnownTldHostWithPath(string value)
    {
        if (!HasKnownTldHost(value))
            return false;

        var url = UrlListUrlNormalizer.Normalize(value);
        var schemeIndex = url.IndexOf(SchemeSeparator, StringComparison.Ordinal);
        if (schemeIndex < 0)
            return false;

        var slashIndex = url.IndexOf('/', schemeIndex + SchemeSeparator.Length);
        return slashIndex >= 0;
    }

    static bool HasKnownTldHost(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;

        var normalized = UrlListUrlNormalizer.Normalize(value);
        if (!HasHttpScheme(normalized))
            return false;

        if (!Uri.TryCreate(normalized, UriKind.Absolute, out var uri))
            return false;

        var tld = TldResolver.Lookup(uri);
        return KnownTlds.Contains(tld);
    }

    #region Delimiter Detection

    /// <summary>
    /// Detects the delimiter used in a file. Does so by checking the first rows (as many as <paramref name="rowCount"/>),
    /// across the possible separations.
    /// </summary>
    /// <param name="filePath">File to open</param>
    /// <param name="rowCount">Number of rows to check</param>
    /// <param name="separators">The list of possible separators</param>
    public static char DetectDelimiter(string filePath, int rowCount, IList<char> separators)
    {
        // Detection uses its own stream, separate from the reader that later parses the file.
        using var fileStream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new StreamReader(fileStream, System.Text.Encoding.Default);
        IList<int> counts = new int[separators.Count];
        var currentRow = 0;
        var insideQuotes = false;
        var startChar = true;
        // Reads one character at a time until rowCount line feeds outside quotes have been seen or
        // the file ends; a '\n' inside a quoted field does not end a row.
        while (currentRow < rowCount)
        {
            var i = reader.Read();
            switch (i)
            {
                // Setting currentRow ends the loop after this pass, and the -1 cast to char
                // matches no separator below.
                case -1:
                    {
                        // EOF
                        currentRow = rowCount;
                        break;
                    }
                case '\n':
                    {
                        if (insideQuotes)
                            break;
                        currentRow++;
                        startChar = true;
                        continue;
                    }
                case '\"':
                    {
                        // Handle quote marks - https://tools.ietf.org/html/rfc4180#section-2
                        // note: if we are inside quotes, check if it is an escaped quote, by peeking ahead for next character, and checking if
                        // that is also a quote.
                        if (insideQuotes)
                        {
                            // read next character, and if that is a quote also, then just move on. Else we are at the end of the quoted field.
                            if (reader.Peek() == '\"')
                                reader.Read();
                            else
                                insideQuotes = false;
                        }
                        else
                        {
                            // A quote opens a quoted field only as the first character of a field;
                            // a quote in the middle of unquoted text is treated as an ordinary
                            // character.
                            if (startChar)
                                insideQuotes = true;
                        }
                        break;
                    }
            }
            // Separators inside quotes are not counted, so "a,b";c counts one ';' and no ','. Each
            // counted separator starts a new field.
            if (!insideQuotes)
            {
                var index = separators.IndexOf((char)i);
                if (index != -1)
                {
                    counts[index]++;
                    startChar = true;
                    continue;
                }
            }

            if (startChar)
                startChar = false;
        }
        // counts.IndexOf returns the first maximum, so ties go to the separator listed first. With
        // a;b,c;d, ';' counts 2 and ',' counts 1, so ';' wins; with one of each, ',' wins because
        // it comes first in the callers' list.
        var max = counts.Max();

        if (max == 0)
            return '\0';        // '\0' means to use the OS Default List Separator

        var maxIndex = counts.IndexOf(max);
        return separators[maxIndex];
    }
    #endregion
}
