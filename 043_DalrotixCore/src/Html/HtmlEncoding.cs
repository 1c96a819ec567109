using System.Text;

namespace Dalrotix.Core.Html;

/// <summary>
/// Resolves the charset names pages and headers declare to an <see cref="Encoding"/>.
/// </summary>
public static class HtmlEncoding
{
    static HtmlEncoding()
    {
        // Pages declare legacy code pages (windows-1251, iso-8859-2, shift_jis...) that .NET only knows with this provider.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// The encoding for a declared charset; a missing or unknown name, and "utf8" without the hyphen, give UTF-8.
    /// </summary>
    public static Encoding Resolve(string characterSet)
    {
        var name = characterSet?.Trim().Trim('"', '\'');
        if (string.IsNullOrEmpty(name) || name.Equals("utf8", StringComparison.OrdinalIgnoreCase))
        {
            return Encoding.UTF8;
        }

        try
        {
            return Encoding.GetEncoding(name);
        }
        catch (ArgumentException)
        {
            return Encoding.UTF8;
        }
    }
}
