using System;
using System.Linq;
using System.Reflection;

namespace Dalrotix.Core.Chrome.Extensions
{
    /// <summary>
    /// Resolves protocol method names from the Event, Command and CommandResponse attributes.
    /// </summary>
    public static class ObjectExtensions
    {
        /// <summary>
        /// Gets the MethodName of a given object using reflection.
        /// </summary>
        public static string GetMethod(this object obj)
        {
            // A null input gives null rather than throwing.
            if (obj == null)
            {
                return null;
            }

            return obj.GetType().GetMethod();
        }

        /// <summary>
        /// Gets the MethodName of a given type using reflection.
        /// </summary>
        public static string GetMethod(this Type type)
        {
            if (type == null)
            {
                return null;
            }

            // If it's an event, just return the MethodName
            var eventAttribute = type.GetTypeInfo().GetCustomAttributes(typeof(EventAttribute), true).FirstOrDefault() as EventAttribute;
            if (eventAttribute != null)
            {
                return eventAttribute.MethodName;
            }

            // If it's a command, just return the MethodName
            var commandAttribute = type.GetTypeInfo().GetCustomAttributes(typeof(CommandAttribute), true).FirstOrDefault() as CommandAttribute;
            if (commandAttribute != null)
            {
                return commandAttribute.MethodName;
            }

            // If it's a command RESPONSE, just return the MethodName
            var commandResponseAttribute = type.GetTypeInfo().GetCustomAttributes(typeof(CommandResponseAttribute), true).FirstOrDefault() as CommandResponseAttribute;
            if (commandResponseAttribute != null)
            {
                return commandResponseAttribute.MethodName;
            }

            // A generic type without these attributes resolves through its first type argument,
            // recursively.
            if (type.GetTypeInfo().IsGenericType)
            {
                return type.GenericTypeArguments.FirstOrDefault().GetMethod();
            }

            // A non-generic type carrying none of the three attributes throws instead of returning
            // null.
            throw new Exception("Could not determine the method type for " + type);
        }

    }
}
