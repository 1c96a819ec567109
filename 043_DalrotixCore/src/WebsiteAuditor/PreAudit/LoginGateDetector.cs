/*
 * Decides from parsed HTML whether a landing page looks like a login gate. Detect counts visible
 * anchors, measures the visible body text and collects visible text, email and password inputs.
 * Its visibility test walks up the ancestor chain and checks attributes, certain tags and inline
 * styles. A page qualifies only with exactly one visible password field, at most 10 visible
 * anchors and at most 2000 visible characters. It is then labelled LoginForm if a username-like
 * input exists and the URL path or title looks login-like, otherwise PasswordField. Rejected pages
 * return the same measurements with IsLoginProtected false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Dalrotix.Core.WebsiteAuditor.PreAudit.Models;
using Dalrotix.HtmlParser.Abstractions;
using Dalrotix.HtmlParser.Abstractions.Dom;
using Serilog;

namespace Dalrotix.Core.WebsiteAuditor.PreAudit;

/// <summary>
/// Result of Detect; the counts and MatchedInputs are set on every return path, so callers can
/// inspect them even when IsLoginProtected is false.
/// </summary>
public sealed record LoginGateDetection
{
    public bool IsLoginProtected { get; init; }
    public LoginProtectionType ProtectionType { get; init; }
    public int AnchorCount { get; init; }
    public int VisibleTextLength { get; init; }
    public int VisiblePasswordFieldCount { get; init; }
    public int VisibleCredentialTextCount { get; init; }
    /// <summary>
    /// Defaults to an empty array, so an instance built without setting it holds an empty list
    /// rather than null.
    /// </summary>
    public IReadOnlyList<string> MatchedInputs { get; init; } = Array.Empty<string>();
}

public sealed partial class LoginGateDetector
{
    /// <summary>
    /// Thresholds are inclusive: Detect rejects only values above them, so exactly 10 visible
    /// anchors or 2000 visible characters can still count as a gate.
    /// </summary>
    public const int MaxAnchorCountForGate = 10;
    public const int MaxVisibleTextLengthForGate = 2000;
    /// <summary>
    /// Used as an upper bound next to a separate zero check, so the password field count must be
    /// exactly 1.
    /// </summary>
    public const int MaxVisiblePasswordFieldsForGate = 1;

    private readonly ILogger _logger;

    /// <summary>
    /// Shared whitespace pattern, used both to strip spaces from inline styles and to collapse text
    /// before measuring its length.
    /// </summary>
    private static readonly Regex WhitespaceRegex = CreateWhitespaceRegex();

    [GeneratedRegex(@"\s+")]
    private static partial Regex CreateWhitespaceRegex();

    public LoginGateDetector(ILogger logger)
    {
        _logger = logger.ForContext(GetType());
    }

    /// <summary>
    /// document must not be null; landingUrl may be null or relative, since it only feeds the route
    /// check and the log message.
    /// </summary>
    public LoginGateDetection Detect(IQueryableHtmlDocument document, string landingUrl)
    {
        ArgumentNullException.ThrowIfNull(document);

        // Only anchors with an href attribute are counted, and only when they and every ancestor
        // pass IsVisible.
        var anchors = document.QuerySelectorAll("a[href]");
        var anchorCount = 0;
        foreach (var anchor in anchors)
        {
            if (IsVisible(anchor))
            {
                anchorCount++;
            }
        }

        var visibleTextLength = GetVisibleTextLength(document);

        // Collect visible text/password inputs
        var visibleTextInputs = new List<IElement>();
        var visiblePasswordFields = new List<IElement>();

        var inputElements = document.QuerySelectorAll("input");
        foreach (var input in inputElements)
        {
            // A missing type attribute counts as text, the HTML default, and values are trimmed
            // and lowercased, so " Password " still counts as a password field.
            var type = (input.GetAttribute("type") ?? "text").Trim().ToLowerInvariant();
            // Other types, such as hidden, submit or checkbox, are ignored entirely.
            if (type is not ("password" or "text" or "email"))
            {
                continue;
            }

            if (!IsVisible(input))
            {
                continue;
            }

            if (type == "password")
            {
                visiblePasswordFields.Add(input);
            }
            else
            {
                visibleTextInputs.Add(input);
            }
        }

        // Password fields come first, then text and email inputs, each in the order the query
        // returned them.
        var matchedInputs = visiblePasswordFields.Concat(visibleTextInputs).Select(DescribeInput).ToList();

        // Built before the decision so every return path carries the same measurements through
        // with-expressions.
        var detection = new LoginGateDetection
        {
            AnchorCount = anchorCount,
            VisibleTextLength = visibleTextLength,
            VisiblePasswordFieldCount = visiblePasswordFields.Count,
            VisibleCredentialTextCount = visibleTextInputs.Count,
            MatchedInputs = matchedInputs
        };

        // Exactly one visible password field is required
        if (visiblePasswordFields.Count == 0 || visiblePasswordFields.Count > MaxVisiblePasswordFieldsForGate)
        {
            // Zero fields and several fields both mean no gate; for example, a sign-up page with
            // password and confirm-password fields is rejected here.
            return detection with
            {
                IsLoginProtected = false,
                ProtectionType = LoginProtectionType.None
            };
        }

        // Content-rich pages are rejected: one password field with 11 visible links, or with 2001
        // visible characters, is not treated as gated.
        if (anchorCount > MaxAnchorCountForGate || visibleTextLength > MaxVisibleTextLengthForGate)
        {
            return detection with
            {
                IsLoginProtected = false,
                ProtectionType = LoginProtectionType.None
            };
        }

        // Determine protection type
        var protectionType = LoginProtectionType.PasswordField;

        // Check for login-shaped route or title to upgrade from PasswordField to LoginForm
        if (visibleTextInputs.Count > 0 && HasLoginRouteOrTitle(document, landingUrl))
        {
            // Only upgraded when a username-like field exists; a lone password field stays
            // PasswordField.
            protectionType = LoginProtectionType.LoginForm;
        }

        // Logged only on the positive path; a null landingUrl is logged as an empty string.
        _logger.Warning(
            "Login page detected for {LandingUrl}: type={ProtectionType} anchors={AnchorCount} visibleTextLength={VisibleTextLength} visiblePasswordFields={VisiblePasswordFields} visibleCredentialTexts={VisibleCredentialTexts} matchedInputs={MatchedInputs}",
            landingUrl ?? string.Empty,
            protectionType,
            anchorCount,
            visibleTextLength,
            visiblePasswordFields.Count,
            visibleTextInputs.Count,
            detection.MatchedInputs);

        return detection with
        {
            IsLoginProtected = true,
            ProtectionType = protectionType
        };
    }

    /// <summary>
    /// Uses the raw type attribute, not trimmed or lowercased. A missing name or id leaves nothing
    /// after its equals sign, because interpolating null yields an empty string.
    /// </summary>
    private static string DescribeInput(IElement input)
    {
        var type = input.GetAttribute("type") ?? "text";
        var name = input.GetAttribute("name");
        var id = input.GetAttribute("id");
        return $"input[type={type}] name={name} id={id}";
    }

    /// <summary>
    /// The path check runs first and returns early on a match. Both checks match ordinal substrings
    /// of lowercased text, so "/Account/LogIn" matches "/login".
    /// </summary>
    private static bool HasLoginRouteOrTitle(IQueryableHtmlDocument document, string landingUrl)
    {
        // Check URL for login paths
        var path = string.Empty;
        if (!string.IsNullOrEmpty(landingUrl))
        {
            // Relative input such as "/login" fails the Absolute check and leaves the path empty,
            // so only the title is checked. AbsolutePath excludes the query string.
            if (Uri.TryCreate(landingUrl, UriKind.Absolute, out var uri))
            {
                path = uri.AbsolutePath.ToLowerInvariant();
            }
        }

        // Substring matches, so paths like "/loginhelp" or "/wp-login.php" also count.
        if (path.Contains("/login", StringComparison.Ordinal) ||
            path.Contains("/signin", StringComparison.Ordinal) ||
            path.Contains("/sign-in", StringComparison.Ordinal) ||
            path.Contains("wp-login", StringComparison.Ordinal))
        {
            return true;
        }

        // Check title for login text
        var title = document.QuerySelector("title")?.TextContent;
        if (!string.IsNullOrWhiteSpace(title))
        {
            var lowerTitle = title.Trim().ToLowerInvariant();
            // "login" covers titles such as "Member Login"; "sign in" needs the space, so a title
            // containing only "signin" does not match.
            if (lowerTitle.Contains("log in", StringComparison.Ordinal) ||
                lowerTitle.Contains("login", StringComparison.Ordinal) ||
                lowerTitle.Contains("sign in", StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// An element counts as visible only if it and every element ancestor pass IsSelfVisible;
    /// non-element nodes are skipped. Only attributes, tag names and inline styles are read, never
    /// stylesheets or layout.
    /// </summary>
    internal static bool IsVisible(IElement element)
    {
        INode current = element;
        while (current is not null)
        {
            if (current is IElement el)
            {
                if (!IsSelfVisible(el))
                {
                    return false;
                }

                current = current.Parent;
            }
            else
            {
                current = current.Parent;
            }
        }

        return true;
    }

    /// <summary>
    /// Tag names are compared ignoring case. Because IsVisible checks ancestors, a closed dialog or
    /// details hides all of its content, including a details summary.
    /// </summary>
    private static bool IsSelfVisible(IElement element)
    {
        if (element.HasAttribute("hidden"))
        {
            return false;
        }

        if (string.Equals(element.GetAttribute("aria-hidden"), "true", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (string.Equals(element.TagName, "DIALOG", StringComparison.OrdinalIgnoreCase) && !element.HasAttribute("open"))
        {
            return false;
        }

        if (string.Equals(element.TagName, "DETAILS", StringComparison.OrdinalIgnoreCase) && !element.HasAttribute("open"))
        {
            return false;
        }

        if (string.Equals(element.TagName, "NOSCRIPT", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return !IsHiddenByInlineStyle(element);
    }

    private static bool IsHiddenByInlineStyle(IElement element)
    {
        var style = element.GetAttribute("style");
        if (string.IsNullOrWhiteSpace(style))
        {
            return false;
        }

        // Lowercasing and removing all whitespace lets "Display : NONE" match "display:none";
        // "opacity: 0 !important" becomes "opacity:0!important".
        var normalized = WhitespaceRegex.Replace(style.ToLowerInvariant(), string.Empty);

        if (normalized.Contains("display:none"))
        {
            return true;
        }

        if (normalized.Contains("visibility:hidden"))
        {
            return true;
        }

        // Only an exact "0" counts, after TryExtractDeclaration strips "!important"; values such
        // as "0.0" stay visible.
        if (TryExtractDeclaration(normalized, "opacity", out var opacity) && opacity == "0")
        {
            return true;
        }

        // Width and height must both be zero in one of the listed forms; "width:0;height:10px"
        // stays visible.
        if (TryExtractDeclaration(normalized, "width", out var width) &&
            (width == "0" || width == "0px" || width == "0em" || width == "0%") &&
            TryExtractDeclaration(normalized, "height", out var height) &&
            (height == "0" || height == "0px" || height == "0em" || height == "0%"))
        {
            return true;
        }

        // A negative top or left counts as hidden only together with fixed positioning, as in
        // "position:fixed;top:-9999px"; without fixed, negative offsets are ignored.
        if (TryExtractDeclaration(normalized, "position", out var position) && position == "fixed")
        {
            if (TryExtractDeclaration(normalized, "top", out var top) && top.StartsWith('-') ||
                TryExtractDeclaration(normalized, "left", out var left) && left.StartsWith('-'))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Expects the lowercased, whitespace-free style. Matches only a "property:" that starts the
    /// string or follows a semicolon, so "width" skips "max-width". In
    /// "max-width:5px;width:0!important" the hit at index 4 follows "-", so the search resumes and
    /// the hit at 14 follows ";", giving "0".
    /// </summary>
    private static bool TryExtractDeclaration(string normalizedStyle, string property, out string value)
    {
        value = string.Empty;
        var searchStart = 0;
        while (searchStart <= normalizedStyle.Length)
        {
            var propertyIndex = normalizedStyle.IndexOf(property + ":", searchStart, StringComparison.Ordinal);
            if (propertyIndex < 0)
            {
                return false;
            }

            if (propertyIndex == 0 || normalizedStyle[propertyIndex - 1] == ';')
            {
                var valueStart = propertyIndex + property.Length + 1;
                var valueEnd = normalizedStyle.IndexOf(';', valueStart);
                if (valueEnd < 0)
                {
                    valueEnd = normalizedStyle.Length;
                }

                // The value may be empty, as in "width:;", in which case the callers' comparisons
                // all fail.
                value = normalizedStyle[valueStart..valueEnd].Replace("!important", string.Empty, StringComparison.Ordinal);
                return true;
            }

            searchStart = propertyIndex + 1;
        }

        return false;
    }

    /// <summary>
    /// Returns 0 when there is no body. Whitespace runs collapse to one space before trimming, so "
    /// Sign   in \n" counts as 7 characters.
    /// </summary>
    private static int GetVisibleTextLength(IQueryableHtmlDocument document)
    {
        var body = document.Body;
        if (body is null)
        {
            return 0;
        }

        var visibleText = GetVisibleText(body);
        var trimmed = WhitespaceRegex.Replace(visibleText, " ").Trim();
        return trimmed.Length;
    }

    /// <summary>
    /// Recurses only into children that are not script-like tags and that pass IsSelfVisible;
    /// ancestors above the body are not checked. Text is appended with nothing inserted between
    /// elements.
    /// </summary>
    private static string GetVisibleText(IElement element)
    {
        var sb = new StringBuilder();

        foreach (var child in element.ChildNodes)
        {
            if (child.NodeType == Dalrotix.HtmlParser.Abstractions.Dom.NodeType.Text)
            {
                sb.Append(child.TextContent);
            }
            else if (child is IElement childEl && !IsNonTextTag(childEl.TagName) && IsSelfVisible(childEl))
            {
                sb.Append(GetVisibleText(childEl));
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Compared ignoring case, so a lowercase "svg" tag name is still excluded together with
    /// everything inside it.
    /// </summary>
    private static bool IsNonTextTag(string tagName)
    {
        return tagName.Equals("SCRIPT", StringComparison.OrdinalIgnoreCase) ||
               tagName.Equals("STYLE", StringComparison.OrdinalIgnoreCase) ||
               tagName.Equals("NOSCRIPT", StringComparison.OrdinalIgnoreCase) ||
               tagName.Equals("TEMPLATE", StringComparison.OrdinalIgnoreCase) ||
               tagName.Equals("SVG", StringComparison.OrdinalIgnoreCase);
    }
}
