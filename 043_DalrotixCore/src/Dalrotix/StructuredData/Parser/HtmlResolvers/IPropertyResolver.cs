
/*
 * Declares a named resolver that turns an object value into a string.
 */
namespace Dalrotix.StructuredData.Parser.HtmlResolvers
{
    internal interface IPropertyResolver
    {
        string Name { get; }
        string Resolve(object objectValue);
    }
}
