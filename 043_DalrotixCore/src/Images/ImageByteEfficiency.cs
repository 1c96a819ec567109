using System;

namespace Dalrotix.Core.Images;

/// <summary>
/// Estimates how many bytes an image could save against a target budget of one sixth
/// of a byte per natural pixel. Savings = file bytes minus the target budget.
/// Only JPEG, PNG and WebP images are evaluated.
/// </summary>
public static class ImageByteEfficiency
{
    public const double TargetBytesPerPixel = 1.0 / 6.0;
    /// <summary>
    /// This threshold is not applied inside EstimateSavingsBytes.
    /// </summary>
    public const long MinimumSavingsBytes = 4096;

    /// <summary>
    /// Returns null for non-positive sizes or for unsupported types, and 0 when the image is
    /// already under budget. For example, 1200×600 gives a budget of 120,000 bytes, so a 200,000
    /// byte file saves 80,000.
    /// </summary>
    public static long? EstimateSavingsBytes(string mimeType, long fileBytes, int naturalWidth, int naturalHeight)
    {
        if (fileBytes <= 0 || naturalWidth <= 0 || naturalHeight <= 0)
            return null;

        if (!IsApplicable(mimeType))
            return null;

        // The multiplication is done in double so that large dimensions cannot overflow int.
        double idealBytes = (double)naturalWidth * naturalHeight * TargetBytesPerPixel;
        double wastedBytes = fileBytes - idealBytes;
        return wastedBytes <= 0 ? 0 : (long)Math.Round(wastedBytes, MidpointRounding.AwayFromZero);
    }

    public static bool IsApplicable(string mimeType)
    {
        if (string.IsNullOrWhiteSpace(mimeType))
            return false;

        // Parameters after ';' are dropped and whitespace is trimmed, so "image/png; q=1" still
        // matches.
        int paramIndex = mimeType.IndexOf(';', StringComparison.Ordinal);
        string normalised = (paramIndex >= 0 ? mimeType.Substring(0, paramIndex) : mimeType).Trim();

        return normalised.Equals("image/jpeg", StringComparison.OrdinalIgnoreCase)
            || normalised.Equals("image/jpg", StringComparison.OrdinalIgnoreCase)
            || normalised.Equals("image/png", StringComparison.OrdinalIgnoreCase)
            || normalised.Equals("image/webp", StringComparison.OrdinalIgnoreCase);
    }
}
