using System.Reflection;

namespace Dalrotix.Common.Extensions;

/// <summary>
/// Reads resources embedded in an assembly by their full name (root namespace, folders, file
/// name). Without an assembly the one holding this class is read.
/// </summary>
public static class EmbeddedResourceExtensions
{
    public static Stream EmbeddedResourceToStream(this string resourceName, Assembly? assembly = null)
    {
        assembly ??= typeof(EmbeddedResourceExtensions).Assembly;
        return assembly.GetManifestResourceStream(resourceName)
               ?? throw new FileNotFoundException($"Embedded resource '{resourceName}' was not found in {assembly.GetName().Name}.", resourceName);
    }

    public static string EmbeddedResourceToString(this string resourceName, Assembly? assembly = null)
    {
        using var reader = new StreamReader(resourceName.EmbeddedResourceToStream(assembly), detectEncodingFromByteOrderMarks: true);
        return reader.ReadToEnd();
    }
}
