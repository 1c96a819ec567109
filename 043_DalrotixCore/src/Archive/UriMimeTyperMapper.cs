using Microsoft.AspNetCore.StaticFiles;

namespace Dalrotix.Common.Uris;

/// <summary>
/// The content type of a file by its extension (the archive upload's Content-Type).
/// </summary>
public static class UriMimeTyperMapper
{
    private static readonly FileExtensionContentTypeProvider ContentTypes = new();

    public static string GetMimeType(string path, string defaultMimeType)
        => ContentTypes.TryGetContentType(path, out var contentType) ? contentType : defaultMimeType;
}
