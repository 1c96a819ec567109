using System.Collections.Generic;
using System.Linq;

namespace Dalrotix.Common.Extensions.Collections
{
	public static class CollectionExtensions
	{
		public static string StringJoin(this Queue<string> queue, string separator)
		{
			return string.Join(separator, queue);
		}

		public static string StringJoin(this List<string> list, string separator)
		{
			return string.Join(separator, list);
		}

		public static string StringJoin(this string[] arr, string separator)
		{
			return string.Join(separator, arr);
		}

		public static bool HasItems<T>(this IEnumerable<T> items)
		{
			return items != null && items.Any();
		}

		/// <summary>
		/// Gets the item from the array at the given index; or the default value for that type if it's out of bounds.
		/// </summary>
		public static T TryElementAt<T>(this T[] array, long index)
		{
			return index >= 0 && index <= array.Length - 1 ? array[index] : default(T);
		}

		/// <summary>
		/// Tries to get the value from the array at the given index; returning true if the value is valid and false otherwise. The out param value will be assigned the value or the default value.
		/// </summary>
		public static bool TryElementAt<T>(this T[] array, long index, out T value)
		{
			if (index >= 0 && index <= array.Length - 1)
			{
				value = array[index];
				return true;
			}
			value = default(T);
			return false;
		}
	}
}
