using System;

namespace Dalrotix.Core.Data.SqlParser
{
    /// <summary>
    /// Splits one SELECT statement into the text of its WHERE and ORDER BY clauses (without the
    /// keywords). Keywords inside quotes, brackets or parentheses (sub-queries) do not end a clause.
    /// A clause that is not there is left empty.
    /// </summary>
    internal sealed class SqlSyntaxParser
    {
        public string WhereClause { get; private set; } = string.Empty;

        public string OrderByClause { get; private set; } = string.Empty;

        public void Parse(string sql)
        {
            WhereClause = string.Empty;
            OrderByClause = string.Empty;

            if (string.IsNullOrWhiteSpace(sql))
                return;

            sql = sql.Trim().TrimEnd(';');

            // Start and end (after the keyword) of each top-level keyword, -1 when absent.
            int whereAt = -1, whereEnd = -1, groupAt = -1, havingAt = -1, orderAt = -1, orderEnd = -1, limitAt = -1;
            int depth = 0;
            char quote = '\0';

            for (var i = 0; i < sql.Length; i++)
            {
                var c = sql[i];

                if (quote != '\0')
                {
                    if (c == quote)
                        quote = '\0';
                    continue;
                }

                switch (c)
                {
                    case '\'':
                    case '"':
                    case '`':
                        quote = c;
                        continue;
                    case '[':
                        quote = ']';
                        continue;
                    case '(':
                        depth++;
                        continue;
                    case ')':
                        depth--;
                        continue;
                }

                if (depth != 0 || !char.IsLetter(c) || (i > 0 && IsWordChar(sql[i - 1])))
                    continue;

                var wordEnd = WordEnd(sql, i);
                var word = sql.AsSpan(i, wordEnd - i);

                if (whereAt < 0 && word.Equals("WHERE", StringComparison.OrdinalIgnoreCase))
                {
                    whereAt = i;
                    whereEnd = wordEnd;
                }
                else if (word.Equals("GROUP", StringComparison.OrdinalIgnoreCase) || word.Equals("ORDER", StringComparison.OrdinalIgnoreCase))
                {
                    var byAt = wordEnd;
                    while (byAt < sql.Length && char.IsWhiteSpace(sql[byAt]))
                        byAt++;

                    var byEnd = WordEnd(sql, byAt);
                    if (sql.AsSpan(byAt, byEnd - byAt).Equals("BY", StringComparison.OrdinalIgnoreCase))
                    {
                        if (char.ToUpperInvariant(c) == 'G' && groupAt < 0)
                        {
                            groupAt = i;
                        }
                        else if (char.ToUpperInvariant(c) == 'O' && orderAt < 0)
                        {
                            orderAt = i;
                            orderEnd = byEnd;
                        }
                    }
                }
                else if (havingAt < 0 && word.Equals("HAVING", StringComparison.OrdinalIgnoreCase))
                {
                    havingAt = i;
                }
                else if (limitAt < 0 && word.Equals("LIMIT", StringComparison.OrdinalIgnoreCase))
                {
                    limitAt = i;
                }

                i = wordEnd - 1;
            }

            if (whereAt >= 0)
                WhereClause = Slice(sql, whereEnd, FirstAfter(whereAt, sql.Length, groupAt, havingAt, orderAt, limitAt));

            if (orderAt >= 0)
                OrderByClause = Slice(sql, orderEnd, FirstAfter(orderAt, sql.Length, limitAt));
        }

        private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_';

        private static int WordEnd(string sql, int start)
        {
            var end = start;
            while (end < sql.Length && IsWordChar(sql[end]))
                end++;
            return end;
        }

        private static int FirstAfter(int start, int end, params int[] positions)
        {
            foreach (var position in positions)
            {
                if (position > start && position < end)
                    end = position;
            }

            return end;
        }

        private static string Slice(string sql, int start, int end) => end > start ? sql[start..end].Trim() : string.Empty;
    }
}
