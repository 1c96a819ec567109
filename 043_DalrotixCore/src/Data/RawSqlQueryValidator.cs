using System.Text;
using System.Text.RegularExpressions;
using Serilog;

namespace Dalrotix.Core.Data;

/// <summary>
/// Validates AI-generated InsightsExport SQL for safe READ ONLY execution.
///
/// Security model:
/// - Allows single-statement SELECT queries only.
/// - Rejects mutating, DDL, ATTACH/DETACH, PRAGMA, transaction-control, recursive CTE,
///   cross-join, and common SQLite file/system function patterns.
/// - Requires an explicit LIMIT on detail-row queries unless the query is aggregate or grouped.
/// </summary>
public sealed class RawSqlQueryValidator
{
    private readonly ILogger _logger;
    private readonly RawSqlQueryValidatorOptions _options;

    /// <summary>
    /// Regex operations are intentionally timeout-bound because this is user/AI-provided SQL validation code.
    /// </summary>
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(250);

    // Conservative keyword guard.
    private static readonly Regex DangerousKeywordRegex = new(
        @"\b(?:INSERT|UPDATE|DELETE|DROP|ALTER|CREATE|TRUNCATE|EXEC|EXECUTE|ATTACH|DETACH|PRAGMA|MERGE|REPLACE|VACUUM)\b",
        RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled,
        RegexTimeout);

    private static readonly Regex GroupByRegex = new(
        @"\bGROUP\s+BY\b",
        RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled,
        RegexTimeout);

    private static readonly Regex AggregateFunctionRegex = new(
        @"\b(?:COUNT|SUM|AVG|MIN|MAX|TOTAL)\s*\([^,)]*\)",
        RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled,
        RegexTimeout);

    private static readonly Regex RecursiveCteRegex = new(
        @"\bWITH\s+RECURSIVE\b",
        RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled,
        RegexTimeout);

    private static readonly Regex CteDefinitionRegex = new(
        @"(?:\bWITH(?:\s+RECURSIVE)?|,)\s*(?<name>\w+|""[^""]*""|`[^`]*`)\s*(?:\([^()]*\)\s*)?\bAS\s*(?:NOT\s+)?(?:MATERIALIZED\s*)?\(",
        RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled,
        RegexTimeout);

    private static readonly Regex DangerousFunctionRegex = new(
        @"\b(?:randomblob|zeroblob|readfile|writefile|printf)\s*\(",
        RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled,
        RegexTimeout);

    private static readonly Regex ExplicitCrossJoinRegex = new(
        @"\bCROSS\s+JOIN\b",
        RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled,
        RegexTimeout);

    private static readonly Regex ImplicitCrossJoinRegex = new(
        @"\bFROM\s+[\w""`\.]+(?:\s+[\w""`\.]+)?\s*,",
        RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled,
        RegexTimeout);

    private static readonly Regex LiteralJoinConditionRegex = new(
        // Matches 'ON 1=1' or 'ON ''a''=''b'''
        @"\bON\s+(?:\d+\s*[=!<>]+\s*\d+|'[^']*'\s*[=!<>]+\s*'[^']*')",
        RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled,
        RegexTimeout);

    /// <summary>
    /// Creates a new RawSqlQueryValidator instance.
    /// </summary>
    /// <param name="logger">The Serilog logger instance.</param>
    /// <param name="options">Optional validation options.</param>
    public RawSqlQueryValidator(ILogger logger, RawSqlQueryValidatorOptions options = null)
    {
        _logger = logger.ForContext<RawSqlQueryValidator>();
        _options = options ?? RawSqlQueryValidatorOptions.Default;
    }

    /// <summary>
    /// Validates SQL for safe read-only execution.
    /// </summary>
    /// <param name="sql">The SQL to validate.</param>
    /// <returns>Validation result containing either the normalized safe SQL or a failure message.</returns>
    public SqlValidationResult Validate(string sql)
    {
        // Null, empty and whitespace-only input fails here before any parsing, so every later
        // helper can assume a non-empty string.
        if (string.IsNullOrWhiteSpace(sql))
        {
            _logger.Warning("Validation failed: No SQL specified");
            return SqlValidationResult.Failure("No SQL specified.");
        }

        try
        {
            // Every later check runs on the normalised text, and that same text is what a
            // successful result returns, so the caller executes exactly what was checked.
            var normalized = NormalizeSql(sql);

            if (ContainsSqlComments(normalized))
            {
                _logger.Warning("Validation failed: SQL comments detected");
                return SqlValidationResult.Failure("SQL comments are not allowed.");
            }

            // One trailing semicolon is tolerated; any other semicolon outside a single-quoted
            // literal fails, which blocks piggy-backed statements such as "SELECT 1; DROP ...".
            if (ContainsMultipleStatements(normalized))
            {
                _logger.Warning("Validation failed: Multiple statements detected");
                return SqlValidationResult.Failure("Only a single SQL statement is allowed.");
            }

            // The start-keyword check only proves the text begins with SELECT or WITH. A WITH
            // query can still wrap a write, which the keyword scan below is there to catch.
            if (!IsAllowedReadOnlyQuery(normalized))
            {
                _logger.Warning("Validation failed: Query is not read-only");
                return SqlValidationResult.Failure("Only read-only SELECT queries are allowed.");
            }

            // This runs on unmasked text, so the phrase WITH RECURSIVE inside a string literal
            // also fails validation.
            if (ContainsRecursiveCte(normalized))
            {
                _logger.Warning("Validation failed: Recursive CTE detected");
                return SqlValidationResult.Failure("Recursive CTEs (WITH RECURSIVE) are not allowed.");
            }

            // Keywords are matched on masked text, so a literal such as 'DELETE me' passes while a
            // bare DELETE anywhere, including after a CTE, fails. REPLACE is on the list, so the
            // replace() string function is refused too.
            if (ContainsDangerousKeywords(normalized))
            {
                _logger.Warning("Validation failed: Dangerous SQL keyword detected");
                return SqlValidationResult.Failure("Dangerous or destructive SQL statements are not allowed.");
            }

            // printf is refused alongside the blob and file functions; like the keyword scan, the
            // match ignores text inside quotes.
            if (ContainsDangerousFunctions(normalized))
            {
                _logger.Warning("Validation failed: Dangerous SQL function detected");
                return SqlValidationResult.Failure("Dangerous SQL functions are not allowed.");
            }

            // Cross-join patterns are matched on unmasked text, so "FROM a, b" or "ON 1=1" written
            // inside a string literal also fails.
            if (ContainsCrossJoin(normalized))
            {
                _logger.Warning("Validation failed: Cross join detected");
                return SqlValidationResult.Failure("Cross joins and cartesian products are not allowed.");
            }

            // Only a GROUP BY or single-argument aggregate call at the top level, outside
            // subqueries and literals, exempts the query from the LIMIT requirement.
            var isAggregateQuery = IsAggregateQuery(normalized);
            // Only a LIMIT at parenthesis depth zero counts, so a LIMIT inside a subquery cannot
            // satisfy the requirement for the outer rows.
            var limit = ExtractLimit(normalized);

            if (!isAggregateQuery && limit is null)
            {
                _logger.Warning("Validation failed: Missing LIMIT clause");
                return SqlValidationResult.Failure(
                    $"SELECT queries must include an explicit LIMIT clause not exceeding {_options.MaxAllowedLimit}, unless they are aggregate or grouped summary queries.");
            }

            // A LIMIT of 0 fails even on aggregate queries, because this check applies whenever a
            // limit was found. ExtractLimit never returns a negative value, since a minus sign is
            // not read as a digit.
            if (limit is <= 0)
            {
                _logger.Warning("Validation failed: Invalid LIMIT value {Limit}", limit);
                return SqlValidationResult.Failure("LIMIT must be greater than zero.");
            }

            // With the default options, LIMIT 10000 passes and LIMIT 10001 fails. A value too
            // large for int does not parse, so it counts as missing.
            if (limit > _options.MaxAllowedLimit)
            {
                _logger.Warning("Validation failed: LIMIT {Limit} exceeds maximum {MaxAllowedLimit}",
                    limit, _options.MaxAllowedLimit);
                return SqlValidationResult.Failure($"LIMIT cannot exceed {_options.MaxAllowedLimit}.");
            }

            _logger.Information("SQL validation completed successfully");
            return SqlValidationResult.Success(normalized);
        }
        catch (RegexMatchTimeoutException ex)
        {
            _logger.Warning(ex, "Validation failed: Regex timeout");
            return SqlValidationResult.Failure("SQL validation timed out.");
        }
    }

    /// <summary>
    /// Normalises the SQL string by removing redundant whitespace, preserving content inside quoted strings.
    /// </summary>
    private static string NormalizeSql(string sql)
    {
        var trimmed = sql.Trim();
        var builder = new StringBuilder(trimmed.Length);
        var lastCharWasWhitespace = false;
        var inStringLiteral = false;

        for (var i = 0; i < trimmed.Length; i++)
        {
            var c = trimmed[i];

            // A doubled quote inside a literal is an escape and leaves the literal open. Without
            // this, whitespace after 'it''s' would be collapsed as if outside the string.
            if (c == '\'')
            {
                if (inStringLiteral && i + 1 < trimmed.Length && trimmed[i + 1] == '\'')
                {
                    // Escaped quote inside string literal: append both and skip next.
                    builder.Append('\'');
                    builder.Append('\'');
                    i++;
                    lastCharWasWhitespace = false;
                }
                else
                {
                    inStringLiteral = !inStringLiteral;
                    builder.Append(c);
                    lastCharWasWhitespace = false;
                }
            }
            else if (inStringLiteral)
            {
                builder.Append(c);
                lastCharWasWhitespace = false;
            }
            else if (c is ' ' or '\t' or '\r' or '\n')
            {
                if (!lastCharWasWhitespace)
                {
                    builder.Append(' ');
                    lastCharWasWhitespace = true;
                }
            }
            else
            {
                builder.Append(c);
                lastCharWasWhitespace = false;
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Scans only single-quoted literals, so a -- inside a double-quoted or backtick identifier
    /// still counts as a comment and fails validation.
    /// </summary>
    private static bool ContainsSqlComments(string sql)
    {
        var inStringLiteral = false;

        for (var i = 0; i < sql.Length; i++)
        {
            var c = sql[i];

            if (c == '\'')
            {
                if (inStringLiteral && i + 1 < sql.Length && sql[i + 1] == '\'')
                {
                    i++;
                }
                else
                {
                    inStringLiteral = !inStringLiteral;
                }
            }
            else if (!inStringLiteral)
            {
                if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
                {
                    return true;
                }

                if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
                {
                    return true;
                }

                if (c == '*' && i + 1 < sql.Length && sql[i + 1] == '/')
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Replaces content inside single quoted, double quoted and backtick-quoted sections with spaces.
    /// Useful for regex-based keyword detection that should not be triggered by text inside quoted
    /// strings or identifiers.
    /// </summary>
    /// <remarks>
    /// Quoted content is masked to spaces (not underscores) so that quoted text like
    /// 'REPLACE', "DROP" or `REPLACE` can never accidentally match dangerous keywords at a word boundary.
    /// </remarks>
    private static string MaskQuotedContent(string s)
    {
        var builder = new StringBuilder(s.Length);
        var i = 0;

        while (i < s.Length)
        {
            var c = s[i];

            // Single and double quotes share this path and both honour doubled-quote escapes. An
            // unterminated quote masks everything to the end of the string.
            if (c is '\'' or '"')
            {
                var quote = c;
                builder.Append(quote); // keep the opening quote
                i++;

                while (i < s.Length)
                {
                    if (s[i] == quote)
                    {
                        // Doubled quote is an escape; skip both characters and remain inside.
                        if (i + 1 < s.Length && s[i + 1] == quote)
                        {
                            // Two spaces for two characters keep the masked string the same length
                            // as the input.
                            builder.Append(' ');
                            builder.Append(' ');
                            i += 2;
                            continue;
                        }

                        // Closing quote.
                        builder.Append(quote);
                        i++;
                        break;
                    }

                    // Inner content becomes a space, not an underscore, so it cannot accidentally
                    // be part of a word-boundary match for a dangerous keyword or function.
                    builder.Append(' ');
                    i++;
                }
            }
            else if (c == '`')
            {
                // Keep the backtick quote markers.
                builder.Append('`');
                i++;

                while (i < s.Length)
                {
                    if (s[i] == '`')
                    {
                        builder.Append('`');
                        i++;
                        break;
                    }

                    // Inner backtick identifier content becomes spaces as well.
                    builder.Append(' ');
                    i++;
                }
            }
            else
            {
                builder.Append(c);
                i++;
            }
        }

        return builder.ToString();
    }

    private static bool ContainsMultipleStatements(string sql)
    {
        // Only one trailing semicolon is removed, so "SELECT 1;;" still counts as multiple
        // statements.
        var normalized = sql.TrimEnd();
        if (normalized.EndsWith(';'))
        {
            normalized = normalized[..^1].TrimEnd();
        }

        var inStringLiteral = false;

        for (var i = 0; i < normalized.Length; i++)
        {
            var c = normalized[i];

            if (c == '\'')
            {
                if (inStringLiteral && i + 1 < normalized.Length && normalized[i + 1] == '\'')
                {
                    i++;
                }
                else
                {
                    inStringLiteral = !inStringLiteral;
                }
            }
            else if (!inStringLiteral && c == ';')
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsAllowedReadOnlyQuery(string sql)
    {
        return StartsWithKeyword(sql, "SELECT") || StartsWithKeyword(sql, "WITH");
    }

    private static bool ContainsDangerousKeywords(string sql)
    {
        return DangerousKeywordRegex.IsMatch(MaskQuotedContent(sql));
    }

    private static bool ContainsRecursiveCte(string sql)
    {
        return RecursiveCteRegex.IsMatch(sql) || ContainsSelfReferencingCte(sql);
    }

    /// <summary>
    /// Returns true if a CTE body refers to the CTE's own name, which makes it recursive even
    /// without the RECURSIVE keyword.
    /// </summary>
    private static bool ContainsSelfReferencingCte(string sql)
    {
        var masked = MaskQuotedContent(sql);

        foreach (Match match in CteDefinitionRegex.Matches(masked))
        {
            var nameGroup = match.Groups["name"];
            var name = sql.Substring(nameGroup.Index, nameGroup.Length).Trim('"', '`');
            if (name.Length == 0)
            {
                continue;
            }

            var bodyStart = match.Index + match.Length;
            var bodyEnd = bodyStart;
            for (var depth = 1; bodyEnd < masked.Length; bodyEnd++)
            {
                if (masked[bodyEnd] == '(')
                {
                    depth++;
                }
                else if (masked[bodyEnd] == ')' && --depth == 0)
                {
                    break;
                }
            }

            // Only a table reference counts, so a column that shares the CTE's name does not.
            var escaped = Regex.Escape(name);
            if (Regex.IsMatch(masked[bodyStart..bodyEnd], $@"\b(?:FROM|JOIN)\s+{escaped}\b", RegexOptions.IgnoreCase, RegexTimeout)
                || Regex.IsMatch(sql[bodyStart..bodyEnd], $@"\b(?:FROM|JOIN)\s+(?:""{escaped}""|`{escaped}`)", RegexOptions.IgnoreCase, RegexTimeout))
            {
                return true;
            }
        }

        return false;
    }

    private static bool ContainsDangerousFunctions(string sql)
    {
        return DangerousFunctionRegex.IsMatch(MaskQuotedContent(sql));
    }

    /// <summary>
    /// Detects explicit CROSS JOINs, implicit cross joins, and tautological join conditions (e.g. ON 1=1).
    /// </summary>
    private static bool ContainsCrossJoin(string sql)
    {
        return ExplicitCrossJoinRegex.IsMatch(sql)
            || ImplicitCrossJoinRegex.IsMatch(sql)
            || LiteralJoinConditionRegex.IsMatch(sql);
    }

    /// <summary>
    /// Returns true if the SQL contains a top-level GROUP BY clause or aggregate function call.
    /// </summary>
    private static bool IsAggregateQuery(string sql)
    {
        var topLevel = MaskNestedContent(sql);
        return HasGroupByClause(topLevel) || HasAggregateFunction(topLevel);
    }

    /// <summary>
    /// Masks quoted content and everything inside parentheses except commas directly inside the
    /// outermost pair, leaving only the top-level query text visible.
    /// </summary>
    private static string MaskNestedContent(string sql)
    {
        var masked = MaskQuotedContent(sql);
        var builder = new StringBuilder(masked.Length);
        var depth = 0;

        foreach (var c in masked)
        {
            if (c == ')')
            {
                depth--;
            }

            builder.Append(depth > 1 || (depth == 1 && c != ',') ? ' ' : c);

            if (c == '(')
            {
                depth++;
            }
        }

        return builder.ToString();
    }

    private static bool HasGroupByClause(string sql)
    {
        return GroupByRegex.IsMatch(sql);
    }

    private static bool HasAggregateFunction(string sql)
    {
        return AggregateFunctionRegex.IsMatch(sql);
    }

    /// <summary>
    /// Extracts the LIMIT value from a SQL query, skipping SQL that appears inside parentheses.
    /// </summary>
    private static int? ExtractLimit(string sql)
    {
        var depth = 0;
        var inStringLiteral = false;

        for (var i = 0; i < sql.Length; i++)
        {
            var c = sql[i];

            if (c == '\'')
            {
                if (inStringLiteral && i + 1 < sql.Length && sql[i + 1] == '\'')
                {
                    i++;
                }
                else
                {
                    inStringLiteral = !inStringLiteral;
                }

                continue;
            }

            if (inStringLiteral)
            {
                continue;
            }

            if (c == '(')
            {
                depth++;
                continue;
            }

            if (c == ')')
            {
                // Depth can go negative on an unbalanced ')' and then no later LIMIT is read, so
                // the query is treated as having none.
                depth--;
                continue;
            }

            if (depth != 0)
            {
                continue;
            }

            // The length check keeps AsSpan from reading past the end when "L" is near the last
            // character.
            if ((c == 'L' || c == 'l') && "LIMIT".Length <= sql.Length - i && sql.AsSpan(i, "LIMIT".Length).Equals("LIMIT".AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                // Check the preceding character is not alphanumeric (word boundary).
                if (i > 0 && (char.IsLetterOrDigit(sql[i - 1]) || sql[i - 1] == '_'))
                {
                    continue;
                }

                // Check the character after 'LIMIT' keyword is not alphanumeric (word boundary).
                var afterLimit = i + "LIMIT".Length;
                if (afterLimit < sql.Length && (char.IsLetterOrDigit(sql[afterLimit]) || sql[afterLimit] == '_'))
                {
                    continue;
                }

                // Only spaces are skipped here, which is enough because normalisation has already
                // turned tabs and newlines into single spaces.
                var valueStart = SkipSpaces(afterLimit);
                var valueEnd = SkipDigits(valueStart);
                var nextChar = SkipSpaces(valueEnd);

                // In the "LIMIT offset, count" form the row count is the second number.
                if (valueEnd > valueStart && nextChar < sql.Length && sql[nextChar] == ',')
                {
                    valueStart = SkipSpaces(nextChar + 1);
                    valueEnd = SkipDigits(valueStart);
                    nextChar = SkipSpaces(valueEnd);
                }

                // A number followed by anything other than the end, a semicolon or OFFSET is part of
                // an expression whose value cannot be read here.
                if (valueEnd > valueStart && nextChar < sql.Length && sql[nextChar] != ';' &&
                    !(nextChar > valueEnd && sql.AsSpan(nextChar).StartsWith("OFFSET".AsSpan(), StringComparison.OrdinalIgnoreCase)))
                {
                    return null;
                }

                // NumberStyles.None accepts digits only, and a value that overflows int fails
                // TryParse. Scanning then continues to any later top-level LIMIT.
                if (valueEnd > valueStart && int.TryParse(sql.AsSpan(valueStart, valueEnd - valueStart), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var limit))
                {
                    return limit;
                }
            }
        }

        return null;

        int SkipSpaces(int i)
        {
            while (i < sql.Length && sql[i] == ' ')
            {
                i++;
            }

            return i;
        }

        int SkipDigits(int i)
        {
            while (i < sql.Length && char.IsDigit(sql[i]))
            {
                i++;
            }

            return i;
        }
    }

    private static bool StartsWithKeyword(string sql, string keyword)
    {
        if (string.IsNullOrWhiteSpace(sql))
        {
            return false;
        }

        var trimmed = sql.TrimStart();
        if (!trimmed.StartsWith(keyword, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // A keyword match needs a boundary after it, so "SELECTED" or "WITH_X" does not count as
        // SELECT or WITH.
        return trimmed.Length == keyword.Length ||
               (!char.IsLetterOrDigit(trimmed[keyword.Length]) && trimmed[keyword.Length] != '_');
    }
}

/// <summary>
/// Options controlling validation of AI-generated InsightsExport SQL.
/// </summary>
public sealed class RawSqlQueryValidatorOptions
{
    /// <summary>
    /// Default maximum LIMIT value.
    /// </summary>
    public const int DefaultMaxAllowedLimit = 10000;

    /// <summary>
    /// Gets or sets the maximum LIMIT value accepted for detail-row queries.
    /// </summary>
    public int MaxAllowedLimit { get; set; } = DefaultMaxAllowedLimit;

    /// <summary>
    /// Gets the default options.
    /// </summary>
    public static RawSqlQueryValidatorOptions Default => new();
}
