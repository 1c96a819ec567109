/*
 * Splits a string into consecutive chunks that do not overlap, each of the configured length, with
 * a shorter final chunk when the length does not divide evenly.
 */
using System.Collections.Generic;
using System.Linq;

namespace Dalrotix.Core.Content
{
    internal class FixedSizeStringTokeniser : ITokeniser
    {
        /// <summary>
        /// The initializer value is always replaced, because the only constructor assigns the
        /// field.
        /// </summary>
        private readonly ushort tokensize = 5;

        public FixedSizeStringTokeniser(ushort tokenSize)
        {
            if (tokenSize < 2 || tokenSize > 127)
            {
                throw new System.ArgumentException("Token size must be between 2 and 127");
            }

            this.tokensize = tokenSize;
        }

        public IEnumerable<string> Tokenise(string input)
        {
            var result = new List<string>();
            // For example, "abcdefg" with size 3 gives "abc", "def" and "g". An empty input gives
            // an empty list.
            for (int i = 0; i < input.Length; i += tokensize)
            {
                result.Add(new string(input.Skip(i).Take(tokensize).ToArray()));
            }

            return result;
        }
    }
}
