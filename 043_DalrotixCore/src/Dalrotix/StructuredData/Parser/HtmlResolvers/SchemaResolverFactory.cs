/*
 * Finds every class in this assembly that implements IPropertyResolver once, keys it by its
 * instance's Name, and gives out a new instance for each lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Dalrotix.StructuredData.Parser.HtmlResolvers
{
	internal class SchemaResolverFactory
	{
		private static Dictionary<string, Type> _resolvers;
		
		static SchemaResolverFactory()
		{
			_resolvers = new Dictionary<string, Type>();
			BuildResolvers();
		}

		public static IPropertyResolver GetResolver(string name)
		{
			if (name != null && _resolvers.TryGetValue(name, out var type))
			{
				// Each call builds a new instance; a null or unknown name returns null.
				return (IPropertyResolver)Activator.CreateInstance(type);
			}

			return null;
		}

		private static void BuildResolvers()
		{
			var allResolvers = Assembly.GetAssembly(typeof(IPropertyResolver))
										.GetTypes()
										.Where(mytype => mytype.GetInterfaces().Contains(typeof(IPropertyResolver)));

			foreach (var propertyResolver in allResolvers)
			{
				// Each type is created here only to read its Name, so it needs a public
				// parameterless constructor, and two types with the same Name make Add throw
				// inside the static constructor.
				var resolver = (IPropertyResolver)Activator.CreateInstance(propertyResolver);
				_resolvers.Add(resolver.Name, propertyResolver);
			}
		}

	}
}
