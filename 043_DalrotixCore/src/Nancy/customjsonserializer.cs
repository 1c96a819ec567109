/*
 * Json.NET serializer that writes camel-cased property names with no indentation; the Converters
 * override only forwards to the base collection.
 */
using Newtonsoft.Json;

// See this issue: https://github.com/NancyFx/Nancy/issues/1642
namespace Dalrotix.Core.Nancy
{
    public sealed class CustomJsonSerializer : JsonSerializer
    {
        public CustomJsonSerializer()
        {
            ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver();
            Formatting = Formatting.None;
        }

        public override JsonConverterCollection Converters => base.Converters;
    }
}
