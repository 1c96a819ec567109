namespace Dalrotix.Core
{
	internal static class Debugger
	{
		public static void WriteLine(string message)
		{
#if DEBUG
			System.Diagnostics.Debugger.Log(1, "", $"{message}\r\n");
#endif
		}
	}
}
