/*
 * Holds the size, visibility, loading and accessibility data collected for one image element, and
 * is read and written as JSON through ChromeImagePoolConverter. It implements IPoolable, so a
 * single instance can be reused once Reset has cleared its data. IsScaled compares the display
 * size with the natural size using a 20-pixel tolerance, and IsLazy looks only at the Loading
 * value.
 */
using System;
using System.Text.Json.Serialization;
using Dalrotix.Core.Chrome.Json;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.ObjectPooling;

namespace Dalrotix.Core.Chrome;

[JsonConverter(typeof(ChromeImagePoolConverter))]
public sealed record ChromeImage : IPoolable<ChromeImage>
{
    /// <summary>
    /// This is a tolerance in pixels, and the checks are strict, so a difference of exactly 20 does
    /// not count as scaled.
    /// </summary>
    private const int ImageDiffThresold = 20;

    /// <summary>
    /// Unlike the two flags below, this one has no JsonIgnore attribute. Reset leaves all three
    /// pool flags as they are.
    /// </summary>
    public bool IsFromPool { get; set; }

    [JsonIgnore]
    public bool IsFirstLease { get; set; }

    [JsonIgnore]
    public bool IsCheckedOut { get; set; } = false;

    public string? Src { get; set; }

    [JsonPropertyName("displayWidth")]
    public int DisplayWidth { get; set; }

    [JsonPropertyName("displayHeight")]
    public int DisplayHeight { get; set; }

    [JsonPropertyName("naturalWidth")]
    public int NaturalWidth { get; set; }

    [JsonPropertyName("naturalHeight")]
    public int NaturalHeight { get; set; }

    [JsonPropertyName("attributeWidth")]
    public int AttributeWidth { get; set; }

    [JsonPropertyName("attributeHeight")]
    public int AttributeHeight { get; set; }

    public string? Path { get; set; }

    [JsonPropertyName("classNames")]
    public string? ClassNames { get; set; }

    public bool OffScreen { get; set; }

    public bool IsHidden { get; set; }

    public bool IsPicture { get; set; }

    public bool IsCss { get; set; }

    [JsonPropertyName("totalPixels")]
    public double TotalPixels { get; set; }

    [JsonPropertyName("visiblePixels")]
    public double VisiblePixels { get; set; }

    [JsonPropertyName("wastedRatio")]
    public double WastedRatio { get; set; }

    [JsonPropertyName("fileSize")]
    public double FileSize { get; set; }

    [JsonPropertyName("altText")]
    public string? AltText { get; set; }

    [JsonPropertyName("hasAltAttribute")]
    public bool HasAltAttribute { get; set; }

    [JsonPropertyName("hasAspectRatio")]
    public bool HasAspectRatio { get; set; }

    public string? Loading { get; set; }

    [JsonPropertyName("fetchPriority")]
    public string? FetchPriority { get; set; }

    [JsonPropertyName("hasCssWidth")]
    public bool HasCssWidth { get; set; }

    [JsonPropertyName("hasCssHeight")]
    public bool HasCssHeight { get; set; }

    [JsonPropertyName("positionFixedOrAbsolute")]
    public bool IsPositionFixedOrAbsolute { get; set; }

    /// <summary>
    /// These nullable values go back to null on Reset, not to 0, so null can mean the value was
    /// never supplied while zero is a real measurement.
    /// </summary>
    [JsonPropertyName("fileWidth")]
    public int? FileWidth { get; set; }

    [JsonPropertyName("fileHeight")]
    public int? FileHeight { get; set; }

    [JsonPropertyName("largestDisplayWidth")]
    public int? LargestDisplayWidth { get; set; }

    [JsonPropertyName("largestDisplayHeight")]
    public int? LargestDisplayHeight { get; set; }

    [JsonPropertyName("hasSrcset")]
    public bool? HasSrcset { get; set; }

    [JsonPropertyName("lighthouseUnsized")]
    public bool? LighthouseUnsized { get; set; }

    /// <summary>
    /// Occurs when display size differs from natural size by more than 20px
    /// </summary>
    public bool IsScaled()
    {
        if (IsCss)
        {
            // Will be scaled by default
            return false;
        }

        // Only 0x0 and 1x1 are caught here. A 1x0 natural size still reaches the comparison below.
        if ((NaturalWidth == 0 && NaturalHeight == 0) ||
            (NaturalWidth == 1 && NaturalHeight == 1))
        {
            // Likely a 1px image used for spacing
            return false;
        }

        // Both dimensions must be zero to return early. A 0x50 display size still goes on to the
        // wastage checks.
        if (DisplayWidth == 0 && DisplayHeight == 0)
        {
            // If displaying at 0 width / 0 height, cannot be scaled
            return false;
        }

        // A positive value means the image is shown larger than its natural size, and a negative
        // one means smaller. With a natural size of 100x100, a 121x100 display gives widthWastage
        // 21, which is over 20, so the result is true. An 80x100 display gives -20, which is not
        // below -20, so the result is false.
        var widthWastage = DisplayWidth - NaturalWidth;
        var heightWastage = DisplayHeight - NaturalHeight;

        return widthWastage > ImageDiffThresold ||
               heightWastage > ImageDiffThresold ||
               widthWastage < -ImageDiffThresold ||
               heightWastage < -ImageDiffThresold;
    }

    /// <summary>
    /// A null or empty Loading value is not lazy, nor is "auto" in any casing. Any other value
    /// counts, so "eager" returns true.
    /// </summary>
    public bool IsLazy()
    {
        // Any setting that isn't 'auto' is lazy
        // https://developer.mozilla.org/en-US/docs/Web/HTML/Element/img#lazy
        return Loading.IsNotNullOrEmpty() && !string.Equals(Loading, "auto", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Every data property goes back to its default: null for strings and nullable values, and zero
    /// or false otherwise. IsFromPool, IsFirstLease and IsCheckedOut are left alone, so whoever
    /// handles pooling must update them. Any new data property must be added here too, or its value
    /// will carry over when the instance is reused.
    /// </summary>
    public void Reset()
    {
        Src = null;
        DisplayWidth = 0;
        DisplayHeight = 0;
        NaturalWidth = 0;
        NaturalHeight = 0;
        AttributeWidth = 0;
        AttributeHeight = 0;
        Path = null;
        ClassNames = null;
        OffScreen = false;
        IsHidden = false;
        IsPicture = false;
        IsCss = false;
        TotalPixels = 0;
        VisiblePixels = 0;
        WastedRatio = 0;
        FileSize = 0;
        AltText = null;
        HasAltAttribute = false;
        HasAspectRatio = false;
        Loading = null;
        FetchPriority = null;
        HasCssWidth = false;
        HasCssHeight = false;
        IsPositionFixedOrAbsolute = false;
        FileWidth = null;
        FileHeight = null;
        LargestDisplayWidth = null;
        LargestDisplayHeight = null;
        HasSrcset = null;
        LighthouseUnsized = null;
    }
}
