/*
 * Treats a buffer as minified when it holds fewer than 50 spaces or tabs, counting newlines as
 * nothing; an empty buffer is never minified. The bytes are read in place as UTF-16 chars, and an
 * odd trailing byte is dropped.
 */
using System;
using System.Runtime.InteropServices;

namespace Dalrotix.Core.WebsiteAuditor.Performance
{
	public static class MinifiedChecker
	{
		public static bool IsMinified(byte[] source)
		{
			if (source.Length == 0)
			{
				return false;
			}

			var reader = MemoryMarshal.Cast<byte, char>(source);

			var minSpaceCount = 0;

			foreach (char c in reader)
			{
				if (char.IsWhiteSpace(c))
				{
					if (c == ' ' || c == '\t')
					{
						minSpaceCount++;
					}
				}

				if (minSpaceCount == 50)
				{
					return false;
				}
			}

			return true;
		}
	}
}
