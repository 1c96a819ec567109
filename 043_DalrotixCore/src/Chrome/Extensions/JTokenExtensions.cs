using Newtonsoft.Json.Linq;

namespace Dalrotix.Core.Chrome.Extensions
{
    public static class JTokenExtensions
    {
        /// <summary>
        /// Gets the string value of the token, or null if the object value property does not exist.
        /// </summary>
        public static string GetSafeString(this JToken jtoken)
        {
            // In case value property does not exist
            if (jtoken == null)
            {
                // A missing token gives null instead of throwing.
                return null;
            }

            // String values come back unquoted. Objects and arrays come back as indented JSON
            // text.
            return jtoken.ToString();
        }
    }
}
