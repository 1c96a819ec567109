/*
 * Holds one shared static boolean flag, false until some code sets it.
 */
using System.Runtime.CompilerServices;

namespace TM
{
	internal class RuntimeFlags
	{
		internal static bool IsEnabled;
	}
}
