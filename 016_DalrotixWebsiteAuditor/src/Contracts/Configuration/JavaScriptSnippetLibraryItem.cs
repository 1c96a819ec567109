/*
 * Wraps a JavaScriptSnippetItem with name, description and category text and a BuiltIn flag;
 * Snippet stays null until assigned.
 */
namespace Dalrotix.WebsiteAuditor.Contracts.Configuration;

public class JavaScriptSnippetLibraryItem
{
    public string Name { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public string Category { get; set; } = string.Empty;

    public JavaScriptSnippetItem Snippet { get; set; }

    public bool BuiltIn { get; set; }
}
