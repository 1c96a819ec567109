/*
 * Splits a string into fixed-length windows that overlap, advancing by chunkSize minus overlapSize
 * each step. Only complete windows are produced.
 */
using System.Collections.Generic;

namespace Dalrotix.Core.Content
{
    internal class OverlappingStringTokeniser : ITokeniser
    {
        private readonly ushort _chunkSize;
        private readonly ushort _overlapSize;

        public OverlappingStringTokeniser(ushort chunkSize, ushort overlapSize)
        {
            // Requiring chunkSize to be greater than overlapSize keeps the step at least 1. A step
            // of zero or less would never move the loop forward.
            if (chunkSize <= overlapSize)
            {
                throw new System.ArgumentException("Chunck size must be greater than overlap size.");
            }
            this._overlapSize = overlapSize;
            this._chunkSize = chunkSize;
        }

        public IEnumerable<string> Tokenise(string input)
        {
            var result = new List<string>();

            // The loop stops while i is still below Length minus chunkSize. For example,
            // "abcdefgh" with chunk 4 and overlap 2 steps by 2, producing "abcd" and "cdef". At i
            // = 4 the condition 4 < 4 fails, so "efgh" is not produced. Any input no longer than
            // chunkSize gives an empty list.
            for (int i = 0; i < input.Length - _chunkSize; i += _chunkSize - _overlapSize)
            {
                result.Add(input.Substring(i, _chunkSize));
            }

            return result;
        }
    }
}
