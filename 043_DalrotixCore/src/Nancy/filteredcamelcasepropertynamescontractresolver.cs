/*
 * Json.NET contract resolver that camel-cases property names only for members declared by
 * registered types or by types from registered assemblies. Every other property keeps the name the
 * default resolver gives it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using global::Nancy.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Dalrotix.Core.Nancy
{
    internal class FilteredCamelCasePropertyNamesContractResolver : DefaultContractResolver
    {
        public FilteredCamelCasePropertyNamesContractResolver()
        {
            AssembliesToInclude = new HashSet<Assembly>();
            TypesToInclude = new HashSet<Type>();
        }

        public HashSet<Assembly> AssembliesToInclude { get; set; }

        public HashSet<Type> TypesToInclude { get; set; }

        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            var property = base.CreateProperty(member, memberSerialization);
            var declaringType = member.DeclaringType;

            // Both sets start empty, so nothing is renamed until a caller fills them. A null
            // declaring type falls through to the assembly check with null.
            if (TypesToInclude.Contains(declaringType) || AssembliesToInclude.Contains(declaringType?.Assembly))
            {
                // ToCamelCase is Nancy's string extension, so "PageTitle" becomes "pageTitle".
                property.PropertyName = property.PropertyName.ToCamelCase();
            }

            return property;
        }
    }
}
