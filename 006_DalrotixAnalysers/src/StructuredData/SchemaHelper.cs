/*
 * Removes a schema.org prefix from a type name or URL, keeping the text after 'schema.org' and one
 * separator character. Input without that ordinal, case-sensitive match comes back unchanged, and
 * empty or null input gives null. Both overloads follow the same rule.
 */
using System;

namespace Dalrotix.Analysers.StructuredData
{
    public static class SchemaHelper
    {
        public static class CharArrays
        {
            public static readonly char[] SchemaDotOrg = "schema.org".ToCharArray();
        }

        public static string? NormaliseSchemaType(ReadOnlySpan<char> type)
        {
            if (type.IsEmpty)
            {
                return null;
            }

            var indexOf = type.IndexOf(CharArrays.SchemaDotOrg);
            if (indexOf > -1)
            {
                // Example: 'schema.org/Event' matches at 0, start is 11 and the result is 'Event';
                // 'schema.org' alone gives start 11, past length 10, so an empty string.
                var start = indexOf + CharArrays.SchemaDotOrg.Length + 1;
                if (start > type.Length)
                {
                    return string.Empty;
                }

                return type.Slice(start).ToString();
            }

            return type.ToString();
        }
#nullable disable
        /// <summary>
        /// Same rule as the span overload; when nothing is stripped, the same string instance is
        /// returned.
        /// </summary>
        public static string NormaliseSchemaType(string type)
        {
            if (string.IsNullOrEmpty(type))
            {
                return null;
            }

            var indexOf = type.AsSpan().IndexOf(CharArrays.SchemaDotOrg);
            if (indexOf > -1)
            {
                var start = indexOf + CharArrays.SchemaDotOrg.Length + 1;
                if (start > type.Length)
                {
                    return string.Empty;
                }

                return type.Substring(start);
            }

            return type;
        }
#nullable restore
    }
}
