/*
 * Maps the resolver name "EntryPoint" to the fixed property name "urlTemplate", whatever value is
 * passed in.
 */
namespace Dalrotix.StructuredData.Parser.HtmlResolvers
{
	internal class EntryPointPropertyResolver : IPropertyResolver
	{
		public string Name { get; }

		public EntryPointPropertyResolver()
		{
			Name = "EntryPoint";
		}

		public string Resolve(object objectValue) => "urlTemplate";
	}
}
