/*
 * Builds a static name-to-resolver lookup once, when the class is first used, by instantiating
 * every type in the IPropertyResolver assembly that implements that interface. GetResolver returns
 * the match, or null for a null, empty or unknown name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Dalrotix.Analysers.StructuredData.Parser.HtmlResolvers;

public static class StructuredDataResolverFactory
{
    /// <summary>
    /// Filled once by BuildResolvers and only read afterwards.
    /// </summary>
    private static readonly Dictionary<string, IPropertyResolver> _resolvers = BuildResolvers();

    public static IPropertyResolver GetResolver(string name)
    {
        try
        {
            IPropertyResolver resolver;
            // Matching is case-sensitive, using the dictionary's default comparer.
            if (!string.IsNullOrEmpty(name) && _resolvers.TryGetValue(name, out resolver))
            {
                return resolver;
            }

            return null;
        }
        catch { }

        return null;
    }

    private static Dictionary<string, IPropertyResolver> BuildResolvers()
    {
        Dictionary<string, IPropertyResolver> resolvers = new Dictionary<string, IPropertyResolver>();

        var types = Assembly.GetAssembly(typeof(IPropertyResolver)).GetTypes()
            .Where(mytype => mytype.GetInterfaces().Contains(typeof(IPropertyResolver)));

        foreach (var type in types)
        {
            try
            {
                IPropertyResolver resolver = (IPropertyResolver)Activator.CreateInstance(type);

                if (resolver != null)
                {
                    // Dictionary.Add throws on a duplicate or null Name, and CreateInstance throws
                    // for abstract types or types without a parameterless constructor. The empty
                    // catch skips those types, so the first type registered under a name keeps it.
                    resolvers.Add(resolver.Name, resolver);
                }
            }
            catch { }
        }

        return resolvers;
    }
}
