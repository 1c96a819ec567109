/*
 * Registered under the name "EntryPoint", this resolver maps every value to the property name
 * "urlTemplate" and ignores its argument.
 */
namespace Dalrotix.Analysers.StructuredData.Parser.HtmlResolvers;

public class EntryPointPropertyResolver: IPropertyResolver
{
    public string Name { get; }

    public EntryPointPropertyResolver()
    {
        this.Name = "EntryPoint";
    }

    public string Resolve(object objectValue)
    {
        return "urlTemplate";
    }
}
