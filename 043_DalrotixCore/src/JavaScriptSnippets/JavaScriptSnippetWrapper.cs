using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.JavaScriptSnippets
{
    /// <summary>
    /// Wraps a snippet body in an async function so it may use return and await, and turns a
    /// thrown script error into an { error } result instead of a failed evaluation.
    /// </summary>
    public static class JavaScriptSnippetWrapper
    {
        public static string WrapSnippet(string code, JavaScriptSnippetType snippetType)
        {
            var value = snippetType == JavaScriptSnippetType.Extraction
                ? "(__dalrotixValue === undefined ? null : __dalrotixValue)"
                : "null";

            return "(async () => { try { const __dalrotixValue = await (async () => {\n"
                + code
                + "\n})(); return { value: " + value + ", error: null }; } "
                + "catch (e) { return { value: null, error: (e && e.message) ? e.message : String(e) }; } })()";
        }
    }
}
