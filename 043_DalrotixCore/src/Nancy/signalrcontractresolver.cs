/*
 * Json.NET contract resolver for SignalR that keeps default names for types from the SignalR
 * assembly containing Connection and camel-cases everything else. Each call hands the type to one
 * of two inner resolvers, chosen by the type's assembly.
 */
using System;
using System.Reflection;
using Microsoft.AspNet.SignalR.Infrastructure;
using Newtonsoft.Json.Serialization;


namespace Dalrotix.Core.Nancy
{
    internal class SignalRContractResolver : IContractResolver
    {
        private readonly Assembly _assembly;
        
        private readonly IContractResolver _camelCaseContractResolver;
        private readonly IContractResolver _defaultContractSerializer;

        public SignalRContractResolver()
        {
            _defaultContractSerializer = new DefaultContractResolver();
            _camelCaseContractResolver = new CamelCasePropertyNamesContractResolver();
            _assembly = typeof(Connection).Assembly;
        }

        public JsonContract ResolveContract(Type type)
        {
            if (type.Assembly.Equals(_assembly))
            {
                return _defaultContractSerializer.ResolveContract(type);
            }

            // An application type's property "PageCount" is therefore written as "pageCount".
            return _camelCaseContractResolver.ResolveContract(type);
        }
    }
}
