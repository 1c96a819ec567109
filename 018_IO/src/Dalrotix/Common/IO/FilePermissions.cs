/*
 * Applies Unix permission modes through libc chmod on Linux and does nothing elsewhere. Both Set
 * and SetRecursive are best effort: any exception, including the one raised for a nonzero chmod
 * result or for a missing path, is caught and dropped, so callers never see a failure.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

namespace Dalrotix.Common.IO;

public static class FilePermissions
{
	[DllImport("libc", SetLastError = true)]
	private static extern int chmod(string pathname, uint mode);

	public static void Set(string path, FilePermissionMode mode)
	{
		Set(path, (uint)mode);
	}

	public static void Set(string path, uint mode)
	{
		try
		{
			if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
			{
				return;
			}

			int result = chmod(path, mode);

			if (result != 0)
			{
				throw new Win32Exception(Marshal.GetLastWin32Error(), $"chmod({path}, {mode:o}) failed");
			}
		}
		catch
		{
		}
	}

	/// <summary>
	/// Files get fileMode and directories get dirMode. The root is set before its descendants,
	/// which EnumerateFileSystemEntries walks at every depth.
	/// </summary>
	public static void SetRecursive(string rootPath, FilePermissionMode fileMode, FilePermissionMode dirMode)
	{
		try
		{
			if (File.Exists(rootPath))
			{
				Set(rootPath, fileMode);
				return;
			}

			if (Directory.Exists(rootPath))
			{
				// Apply to root directory first
				Set(rootPath, dirMode);

				// Then iterate children and apply appropriate mode
				foreach (string item in Directory.EnumerateFileSystemEntries(rootPath, "*", SearchOption.AllDirectories))
				{
					FilePermissionMode mode = (Directory.Exists(item) ? dirMode : fileMode);
					Set(item, mode);
				}

				return;
			}

			throw new FileNotFoundException("Path does not exist", rootPath);
		}
		catch
		{
		}
	}
}
