using System.Diagnostics.CodeAnalysis;

namespace Dalrotix.Core.IO;

/// <summary>
/// Keeps untrusted paths inside an allowed root: a path is resolved to its full form (a relative
/// path against the root) and accepted only when it is the root itself or lies below it.
/// </summary>
public static class PathSecurity
{
    private static readonly StringComparison PathComparison =
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    public static bool TryResolveWithinRoot(string? path, string? root, [NotNullWhen(true)] out string? fullPath)
    {
        fullPath = null;
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(root))
        {
            return false;
        }

        string rootPath;
        string candidate;
        try
        {
            rootPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
            candidate = Path.GetFullPath(path, rootPath);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }

        if (!string.Equals(candidate, rootPath, PathComparison)
            && !candidate.StartsWith(rootPath + Path.DirectorySeparatorChar, PathComparison))
        {
            return false;
        }

        fullPath = candidate;
        return true;
    }

    public static bool TryResolveWithinRoots(string? path, IEnumerable<string> roots, [NotNullWhen(true)] out string? fullPath)
    {
        foreach (var root in roots)
        {
            if (TryResolveWithinRoot(path, root, out fullPath))
            {
                return true;
            }
        }

        fullPath = null;
        return false;
    }

    /// <summary>The resolved path; throws when it lies outside <paramref name="root"/>.</summary>
    public static string AssertWithinRoot(string path, string root)
        => TryResolveWithinRoot(path, root, out var fullPath)
            ? fullPath
            : throw new UnauthorizedAccessException($"The path '{path}' lies outside '{root}'.");
}
