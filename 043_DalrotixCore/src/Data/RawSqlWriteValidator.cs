using System.Text;
using System.Text.RegularExpressions;
using Serilog;

namespace Dalrotix.Core.Data;

/// <summary>
/// Validates AI-generated InsightsExport SQL for safe READ/WRITE execution.
///
/// Unlike <see cref="RawSqlQueryValidator"/> (which is read-only), this validator is intended
/// for the fix endpoints - it allows single-statement UPDATE, INSERT, or DELETE queries only,
/// while still rejecting DDL keywords, ATTACH/DETACH, PRAGMA, MERGE/REPLACE, multi-statement
/// payloads, comments, dangerous functions, and full-table UPDATE/DELETE statements that don't
/// name a specific column-equals-literal predicate (e.g. "WHERE Id = 3").
/// </summary>
public sealed class RawSqlWriteValidator
{
    private readonly ILogger _logger;

    /// <summary>
    /// Regex operations are intentionally timeout-bound because this is user/AI-provided SQL validation code.
    /// </summary>
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(250);

    // Conservative keyword guard. Mirrors RawSqlQueryValidator but keeps UPDATE/INSERT/DELETE allowed.
    private static readonly Regex DangerousKeywordRegex = new(
        @"\b(?:DROP|ALTER|CREATE|TRUNCATE|EXEC|EXECUTE|ATTACH|DETACH|PRAGMA|VACUUM|MERGE|REPLACE)\b",
        RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled,
        RegexTimeout);

    private static readonly Regex DangerousFunctionRegex = new(
        @"\b(?:randomblob|zeroblob|readfile|writefile|printf)\s*\(",
        RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled,
        RegexTimeout);

    private static readonly Regex WhereClauseRegex = new(
        @"\bWHERE\b",
        RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled,
        RegexTimeout);

    // Matches a column/identifier (optionally quoted) followed by '=' and a literal value:
    // a quoted string, a number, TRUE/FALSE or a parameter marker. This rules out '==' and column = column.
    // This intentionally rejects tautological predicates like 1=1 (where the left side is numeric).
    private static readonly Regex ColumnEqualsPredicateRegex = new(
        @"(?:\b[a-zA-Z_]\w*|""[^""]+""|`[^`]+`|\[[^\]]+\])\s*=\s*(?:'|[-+]?\.?\d|[@:?$]|(?:TRUE|FALSE)\b)",
        RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled,
        RegexTimeout);

    private static readonly Regex OrKeywordRegex = new(
        @"\bOR\b",
        RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled,
        RegexTimeout);

    /// <summary>
    /// Creates a new RawSqlWriteValidator instance.
    /// </summary>
    /// <param name="logger">The Serilog logger instance.</param>
    public RawSqlWriteValidator(ILogger logger)
    {
        _logger = logger.ForContext<RawSqlWriteValidator>();
    }

    /// <summary>
    /// Validates SQL for safe read-write execution (single UPDATE/INSERT/DELETE only).
    /// </summary>
    /// <param name="sql">The SQL to validate.</param>
    /// <returns>Validation result containing either the normalized safe SQL or a failure message.</returns>
    public SqlValidationResult Validate(string sql)
    {
        // Null, empty and whitespace-only input fails before normalisation.
        if (string.IsNullOrWhiteSpace(sql))
        {
            _logger.Warning("Validation failed: No SQL specified");
            return SqlValidationResult.Failure("No SQL specified.");
        }

        try
        {
            var normalized = NormalizeSql(sql);

            if (ContainsSqlComments(normalized))
            {
                _logger.Warning("Validation failed: SQL comments detected");
                return SqlValidationResult.Failure("SQL comments are not allowed.");
            }

            // As in the read validator, only one trailing semicolon is allowed and any other
            // semicolon outside a single-quoted literal fails.
            if (ContainsMultipleStatements(normalized))
            {
                _logger.Warning("Validation failed: Multiple statements detected");
                return SqlValidationResult.Failure("Only a single SQL statement is allowed.");
            }

            // Leading letters and underscores are read up to the first other character. Any other
            // start, including WITH, SELECT or a leading "(", fails here.
            var firstKeyword = GetFirstKeyword(normalized);
            if (firstKeyword != "UPDATE" && firstKeyword != "INSERT" && firstKeyword != "DELETE")
            {
                _logger.Warning("Validation failed: Unsupported first keyword {Keyword}", firstKeyword);
                return SqlValidationResult.Failure("Only UPDATE, INSERT, or DELETE statements are allowed via the fix endpoints.");
            }

            // Masking once and reusing the result keeps both scans consistent. Quoted values such
            // as 'DROP' in a SET clause do not trip the keyword check.
            var masked = MaskQuotedContent(normalized);

            // REPLACE is refused, so "INSERT OR REPLACE" and the replace() string function both
            // fail.
            if (DangerousKeywordRegex.IsMatch(masked))
            {
                _logger.Warning("Validation failed: Dangerous SQL keyword detected");
                return SqlValidationResult.Failure(
                    "DDL and connection-level keywords are not allowed (DROP, ALTER, CREATE, TRUNCATE, EXEC, ATTACH, DETACH, PRAGMA, VACUUM, MERGE, REPLACE).");
            }

            if (DangerousFunctionRegex.IsMatch(masked))
            {
                _logger.Warning("Validation failed: Dangerous SQL function detected");
                return SqlValidationResult.Failure("Dangerous SQL functions are not allowed.");
            }

            // INSERT skips the WHERE checks entirely; only UPDATE and DELETE must be targeted.
            if (firstKeyword is "UPDATE" or "DELETE")
            {
                // This presence check scans the whole unmasked text, so a WHERE inside a string or
                // subquery passes it. The top-level search below then decides what is examined.
                if (!WhereClauseRegex.IsMatch(normalized))
                {
                    _logger.Warning("Validation failed: UPDATE/DELETE without WHERE");
                    return SqlValidationResult.Failure($"{firstKeyword} statements must include a WHERE clause.");
                }

                // Require a column-equals-literal predicate in the WHERE clause so the AI cannot
                // bypass the requirement by writing a vacuous expression like "WHERE 1=1",
                // "WHERE TRUE", or "WHERE NOT FALSE". Only the text after the top-level WHERE
                // keyword is checked, with parenthesised content stripped.
                var whereStart = FindWhereClauseStart(normalized);
                // If WHERE appears only inside parentheses or quotes, the examined clause is empty
                // and the predicate check fails.
                var whereClause = whereStart < 0
                    ? string.Empty
                    : masked[(whereStart + "WHERE".Length)..];

                // Parenthesised text is removed so an equality inside a subquery, such as "(SELECT
                // x WHERE a = 1)", cannot satisfy the outer requirement.
                var whereForColumnCheck = StripParenthesisedContent(whereClause);

                // Every top-level OR branch needs an "identifier = literal". "1=1" fails because
                // the left side must start with a letter or underscore, and "a == b" fails because
                // the value cannot itself be "=".
                var orBranches = OrKeywordRegex.Split(whereForColumnCheck);
                if (!Array.TrueForAll(orBranches, branch => ColumnEqualsPredicateRegex.IsMatch(branch)))
                {
                    _logger.Warning("Validation failed: UPDATE/DELETE WHERE without a column-equals-literal predicate");
                    return SqlValidationResult.Failure(
                        $"{firstKeyword} WHERE clause must include at least one column-equals-literal predicate (e.g. 'WHERE Id = 3'). " +
                        "Inequalities, IN clauses, and 1=1 are not sufficient.");
                }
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
        // Whitespace outside single quotes becomes one space; text inside single-quoted literals
        // is kept exactly.
        var trimmed = sql.Trim();
        var builder = new StringBuilder(trimmed.Length);
        var lastCharWasWhitespace = false;
        var inStringLiteral = false;

        for (var i = 0; i < trimmed.Length; i++)
        {
            var c = trimmed[i];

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
            else if (c is ' ' or '\t' or '\n' or '\r')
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

    private static bool ContainsMultipleStatements(string sql)
    {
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

    /// <summary>
    /// Replaces content inside single quoted, double quoted and backtick-quoted sections with spaces.
    /// Mirrors the helper used by the read-only validator.
    /// </summary>
    private static string MaskQuotedContent(string s)
    {
        var builder = new StringBuilder(s.Length);
        var i = 0;

        while (i < s.Length)
        {
            var c = s[i];

            if (c is '\'' or '"')
            {
                var quote = c;
                builder.Append(quote); // keep the opening quote
                i++;

                while (i < s.Length)
                {
                    if (s[i] == quote)
                    {
                        if (i + 1 < s.Length && s[i + 1] == quote)
                        {
                            builder.Append(' ');
                            builder.Append(' ');
                            i += 2;
                            continue;
                        }

                        builder.Append(quote);
                        i++;
                        break;
                    }

                    builder.Append(' ');
                    i++;
                }
            }
            else if (c == '`')
            {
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

    /// <summary>
    /// Returns the leading keyword from the normalised SQL (uppercased).
    /// </summary>
    private static string GetFirstKeyword(string sql)
    {
        var trimmed = sql.TrimStart();
        var end = 0;
        // Only letters and underscores count. In "UPDATE[t]" the keyword is UPDATE, and for
        // "(UPDATE ..." the result is empty.
        while (end < trimmed.Length && (char.IsLetter(trimmed[end]) || trimmed[end] == '_'))
        {
            end++;
        }

        return end == 0 ? string.Empty : trimmed[..end].ToUpperInvariant();
    }

    /// <summary>
    /// Drops everything inside parentheses, replacing each parenthesis with a space and keeping the
    /// text outside them. Used when looking for a top-level WHERE column predicate so a
    /// nested subquery like "WHERE Id IN (SELECT ...)" still has its outer column reference seen.
    /// </summary>
    private static string StripParenthesisedContent(string s)
    {
        var builder = new StringBuilder(s.Length);
        var depth = 0;
        var inQuote = false;

        for (var i = 0; i < s.Length; i++)
        {
            var c = s[i];

            // A doubled quote is treated as an escape even outside a literal, so '' as an empty
            // string leaves the quote state unchanged.
            if (c == '\'')
            {
                if (i + 1 < s.Length && s[i + 1] == '\'')
                {
                    // Doubled quote: emit both at top level and skip the second one.
                    if (depth == 0)
                    {
                        builder.Append('\'');
                        builder.Append('\'');
                    }
                    i++;
                }
                else
                {
                    inQuote = !inQuote;
                    if (depth == 0)
                    {
                        builder.Append(c);
                    }
                }

                continue;
            }

            // Quoted text inside parentheses is dropped with the rest of the nested content; at
            // top level it is kept.
            if (inQuote)
            {
                if (depth == 0)
                {
                    builder.Append(c);
                }
                continue;
            }

            if (c == '(')
            {
                depth++;
                builder.Append(' ');
                continue;
            }

            if (c == ')')
            {
                // Clamping at zero keeps a stray ')' from hiding the rest of the clause.
                depth = Math.Max(0, depth - 1);
                builder.Append(' ');
                continue;
            }

            if (depth == 0)
            {
                builder.Append(c);
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Returns the index of the top-level WHERE keyword (case-insensitive) in the SQL, or -1 if absent.
    /// "Top-level" means not inside parentheses or a string literal.
    /// </summary>
    private static int FindWhereClauseStart(string sql)
    {
        var depth = 0;
        var inQuote = false;

        // The loop stops once fewer than five characters remain, so AsSpan below never reads past
        // the end.
        for (var i = 0; i + "WHERE".Length <= sql.Length; i++)
        {
            var c = sql[i];

            if (c == '\'')
            {
                if (inQuote && i + 1 < sql.Length && sql[i + 1] == '\'')
                {
                    i++;
                }
                else
                {
                    inQuote = !inQuote;
                }
                continue;
            }

            if (inQuote)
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
                // Unlike StripParenthesisedContent, depth is not clamped here. After an unbalanced
                // ')' no WHERE is found, and validation fails.
                depth--;
                continue;
            }

            if (depth != 0)
            {
                continue;
            }

            // The WHERE must start at the beginning or after a character that is not a letter,
            // digit or underscore, so "NOWHERE" does not match.
            if ((c == 'W' || c == 'w')
                && (i <= 0 || (!char.IsLetterOrDigit(sql[i - 1]) && sql[i - 1] != '_')))
            {
                if ("WHERE".AsSpan().Equals(sql.AsSpan(i, "WHERE".Length), StringComparison.OrdinalIgnoreCase))
                {
                    var afterWhere = i + "WHERE".Length;
                    if (afterWhere >= sql.Length || (!char.IsLetterOrDigit(sql[afterWhere]) && sql[afterWhere] != '_'))
                    {
                        return i;
                    }
                }
            }
        }

        return -1;
    }
}
