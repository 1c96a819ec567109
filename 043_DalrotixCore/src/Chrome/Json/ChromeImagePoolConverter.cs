/*
 * Converts ChromeImage to and from JSON by hand. Read takes an instance from
 * ObjectPoolRegistry.ChromeImagePool instead of constructing one, marks it as checked out and
 * pooled, then assigns each property whose name it recognises. Write emits camelCase names,
 * putting the nullable fields last as explicit values or nulls. Read accepts every name Write
 * produces, and some keys in PascalCase as well, so written output reads back through the same
 * converter.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Dalrotix.Core.ObjectPooling;

namespace Dalrotix.Core.Chrome.Json;

/// <summary>
/// JSON converter for <see cref="ChromeImage"/> that rents from the object pool.
/// </summary>
public class ChromeImagePoolConverter : JsonConverter<ChromeImage>
{
    public override ChromeImage Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // Only properties found in the JSON are assigned here, so any clearing of a reused
        // instance's old values must come from the pool itself.
        var image = ObjectPoolRegistry.ChromeImagePool.Get();

        if (reader.TokenType != JsonTokenType.StartObject)
            throw new JsonException();

        // Mark as checked out and from pool
        image.IsCheckedOut = true;
        image.IsFromPool = true;

        // Nested values under unknown names are skipped whole, so the first EndObject seen here
        // closes the image object itself.
        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndObject)
                return image;

            // Once a value has been read, the next token is the next property name; any other
            // token is passed over.
            if (reader.TokenType != JsonTokenType.PropertyName)
                continue;

            var propertyName = reader.GetString();
            // This moves the reader from the name onto its value token, which each case below
            // reads.
            reader.Read();

            // The switch compares names exactly: "Src" and "src" both match, but "SRC" or
            // "DisplayWidth" fall to the default branch and are skipped.
            switch (propertyName)
            {
                case "Src":
                case "src":
                    image.Src = reader.GetString();
                    break;
                case "displayWidth":
                    // GetInt32 and GetBoolean throw on a null or mistyped token, so these fields
                    // must arrive as real numbers or booleans. Only the fields with a Null check
                    // accept JSON null.
                    image.DisplayWidth = reader.GetInt32();
                    break;
                case "displayHeight":
                    image.DisplayHeight = reader.GetInt32();
                    break;
                case "naturalWidth":
                    image.NaturalWidth = reader.GetInt32();
                    break;
                case "naturalHeight":
                    image.NaturalHeight = reader.GetInt32();
                    break;
                case "attributeWidth":
                    image.AttributeWidth = reader.GetInt32();
                    break;
                case "attributeHeight":
                    image.AttributeHeight = reader.GetInt32();
                    break;
                case "Path":
                case "path":
                    image.Path = reader.GetString();
                    break;
                case "classNames":
                    image.ClassNames = reader.GetString();
                    break;
                case "OffScreen":
                case "offScreen":
                    image.OffScreen = reader.GetBoolean();
                    break;
                case "IsHidden":
                case "isHidden":
                    image.IsHidden = reader.GetBoolean();
                    break;
                case "IsPicture":
                case "isPicture":
                    image.IsPicture = reader.GetBoolean();
                    break;
                case "IsCss":
                case "isCss":
                    image.IsCss = reader.GetBoolean();
                    break;
                case "totalPixels":
                    image.TotalPixels = reader.GetDouble();
                    break;
                case "visiblePixels":
                    image.VisiblePixels = reader.GetDouble();
                    break;
                case "wastedRatio":
                    image.WastedRatio = reader.GetDouble();
                    break;
                case "fileWidth":
                    // A JSON null becomes a null property, matching what WriteNullable emits for a
                    // missing value.
                    image.FileWidth = reader.TokenType != JsonTokenType.Null ? reader.GetInt32() : null;
                    break;
                case "fileHeight":
                    image.FileHeight = reader.TokenType != JsonTokenType.Null ? reader.GetInt32() : null;
                    break;
                case "fileSize":
                    image.FileSize = reader.GetDouble();
                    break;
                case "largestDisplayWidth":
                    image.LargestDisplayWidth = reader.TokenType != JsonTokenType.Null ? reader.GetInt32() : null;
                    break;
                case "largestDisplayHeight":
                    image.LargestDisplayHeight = reader.TokenType != JsonTokenType.Null ? reader.GetInt32() : null;
                    break;
                case "altText":
                    image.AltText = reader.GetString();
                    break;
                case "hasAltAttribute":
                    image.HasAltAttribute = reader.GetBoolean();
                    break;
                case "hasAspectRatio":
                    image.HasAspectRatio = reader.GetBoolean();
                    break;
                case "hasSrcset":
                    image.HasSrcset = reader.TokenType != JsonTokenType.Null ? reader.GetBoolean() : null;
                    break;
                case "Loading":
                case "loading":
                    image.Loading = reader.GetString();
                    break;
                case "fetchPriority":
                    image.FetchPriority = reader.GetString();
                    break;
                case "hasCssWidth":
                    image.HasCssWidth = reader.GetBoolean();
                    break;
                case "hasCssHeight":
                    image.HasCssHeight = reader.GetBoolean();
                    break;
                case "positionFixedOrAbsolute":
                    image.IsPositionFixedOrAbsolute = reader.GetBoolean();
                    break;
                case "lighthouseUnsized":
                    image.LighthouseUnsized = reader.TokenType != JsonTokenType.Null ? reader.GetBoolean() : null;
                    break;
                default:
                    // Skip carries the reader past a whole object or array value and does nothing
                    // for a primitive. Either way, the next Read lands on the next property name.
                    reader.Skip();
                    break;
            }
        }

        // This is reached only when the input ends before the closing EndObject, and it returns
        // whatever was filled in so far.
        return image;
    }

    public override void Write(Utf8JsonWriter writer, ChromeImage value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();

        // A null Src, Path, ClassNames, AltText, Loading or FetchPriority is written as JSON null.
        // Read's GetString turns that back into null.
        writer.WriteString("src", value.Src);
        writer.WriteNumber("displayWidth", value.DisplayWidth);
        writer.WriteNumber("displayHeight", value.DisplayHeight);
        writer.WriteNumber("naturalWidth", value.NaturalWidth);
        writer.WriteNumber("naturalHeight", value.NaturalHeight);
        writer.WriteNumber("attributeWidth", value.AttributeWidth);
        writer.WriteNumber("attributeHeight", value.AttributeHeight);
        writer.WriteString("path", value.Path);
        writer.WriteString("classNames", value.ClassNames);
        writer.WriteBoolean("offScreen", value.OffScreen);
        writer.WriteBoolean("isHidden", value.IsHidden);
        writer.WriteBoolean("isPicture", value.IsPicture);
        writer.WriteBoolean("isCss", value.IsCss);
        writer.WriteNumber("totalPixels", value.TotalPixels);
        writer.WriteNumber("visiblePixels", value.VisiblePixels);
        writer.WriteNumber("wastedRatio", value.WastedRatio);
        writer.WriteNumber("fileSize", value.FileSize);
        writer.WriteString("altText", value.AltText);
        writer.WriteBoolean("hasAltAttribute", value.HasAltAttribute);
        writer.WriteBoolean("hasAspectRatio", value.HasAspectRatio);
        writer.WriteString("loading", value.Loading);
        writer.WriteString("fetchPriority", value.FetchPriority);
        writer.WriteBoolean("hasCssWidth", value.HasCssWidth);
        writer.WriteBoolean("hasCssHeight", value.HasCssHeight);
        writer.WriteBoolean("positionFixedOrAbsolute", value.IsPositionFixedOrAbsolute);

        // Nullable fields are written even when empty, as an explicit null, so a reader can tell a
        // missing value from zero or false.
        WriteNullable(writer, "fileWidth", value.FileWidth);
        WriteNullable(writer, "fileHeight", value.FileHeight);
        WriteNullable(writer, "largestDisplayWidth", value.LargestDisplayWidth);
        WriteNullable(writer, "largestDisplayHeight", value.LargestDisplayHeight);
        WriteNullable(writer, "hasSrcset", value.HasSrcset);
        WriteNullable(writer, "lighthouseUnsized", value.LighthouseUnsized);

        writer.WriteEndObject();
    }

    /// <summary>
    /// The overload is chosen by the value's type: bool? is written as a JSON boolean and int? as a
    /// number, with null written as JSON null in both cases.
    /// </summary>
    private static void WriteNullable(Utf8JsonWriter writer, string name, bool? value)
    {
        if (value.HasValue)
            writer.WriteBoolean(name, value.Value);
        else
            writer.WriteNull(name);
    }

    private static void WriteNullable(Utf8JsonWriter writer, string name, int? value)
    {
        if (value.HasValue)
            writer.WriteNumber(name, value.Value);
        else
            writer.WriteNull(name);
    }
}
