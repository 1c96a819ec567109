/*
 * Decides from a URL's path extension whether it is treated as an HTML page or as a downloadable
 * static resource such as a stylesheet, script or image. Two static extension sets are filled once
 * by the static constructor and shared by all instances. Both checks take the extension of
 * Uri.AbsolutePath, so query strings and fragments are ignored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Serilog;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.Http;

public class FileExtensionLookup
{
    private readonly ILogger _logger;
    private readonly IWebRequesterConfig _webRequesterConfig;
    private static HashSet<string> _htmlExtensions;
    private static HashSet<string> _downloadableResourceExtensions;

    /// <summary>
    /// Runs once for the type before first use; the two loaders fill separate sets, so their order
    /// does not matter.
    /// </summary>
    static FileExtensionLookup()
    {
        LoadDownloadableExtensionExtensions();
        LoadHtmlExtensions();
    }

    public FileExtensionLookup(ILogger logger, IWebRequesterConfig webRequesterConfig)
    {
        _logger = logger;
        _webRequesterConfig = webRequesterConfig;
    }

    public bool IsHtmlExtension(Uri uri)
    {
        if (uri == null)
        {
            throw new ArgumentNullException(nameof(uri));
        }

        // Path.GetExtension yields the text from the last dot of the final segment, e.g. .php for
        // /shop/index.php?x=1, or an empty string for /about; the set lookup is case-sensitive, so
        // .PHP is not found.
        var extension = string.Intern(Path.GetExtension(uri.AbsolutePath));
        // Extensionless paths such as / or /contact return true.
        return string.IsNullOrEmpty(extension) || _htmlExtensions.Contains(extension);
    }

    public bool IsDownloadableResourceExtension(Uri uri)
    {
        if (uri == null)
        {
            throw new ArgumentNullException(nameof(uri));
        }

        var extension = string.Intern(Path.GetExtension(uri.AbsolutePath));
        // An empty extension returns false here, the opposite of IsHtmlExtension: /about is HTML
        // but not a downloadable resource, while /logo.png is downloadable.
        return !string.IsNullOrEmpty(extension) && _downloadableResourceExtensions.Contains(extension);
    }

    private static void LoadHtmlExtensions()
    {
        _htmlExtensions = new HashSet<string>();

        _htmlExtensions.Add(".asp");
        _htmlExtensions.Add(".aspx");
        _htmlExtensions.Add(".axd");
        _htmlExtensions.Add(".asx");
        _htmlExtensions.Add(".asmx");
        _htmlExtensions.Add(".ashx");
        _htmlExtensions.Add(".cfm");
        _htmlExtensions.Add(".cfml");
        _htmlExtensions.Add(".yaws");
        _htmlExtensions.Add(".html");
        _htmlExtensions.Add(".htm");
        _htmlExtensions.Add(".xhtml");
        _htmlExtensions.Add(".jhtml");
        _htmlExtensions.Add(".jsp");
        _htmlExtensions.Add(".jspx");
        _htmlExtensions.Add(".wss");
        _htmlExtensions.Add(".do");
        _htmlExtensions.Add(".action");
        _htmlExtensions.Add(".pl");
        _htmlExtensions.Add(".php");
        _htmlExtensions.Add(".php4");
        _htmlExtensions.Add(".php3");
        _htmlExtensions.Add(".phtml");
        _htmlExtensions.Add(".py");
        _htmlExtensions.Add(".rb");
        _htmlExtensions.Add(".rhtml");
        _htmlExtensions.Add(".shtml");
    }

    private static void LoadDownloadableExtensionExtensions()
    {
        _downloadableResourceExtensions = new HashSet<string>();

        _downloadableResourceExtensions.Add(".css");
        _downloadableResourceExtensions.Add(".js");
        _downloadableResourceExtensions.Add(".jpeg");
        _downloadableResourceExtensions.Add(".jpg");
        _downloadableResourceExtensions.Add(".png");
        _downloadableResourceExtensions.Add(".gif");
    }
}
