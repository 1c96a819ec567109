/*
 * Builds once, in the static constructor, a map from each concrete GoogleStructuredDataValidator
 * subclass's Name to its Type, found by reflection over that class's assembly. GetValidator
 * returns a new instance for a matching name, or null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Dalrotix.StructuredData
{
    internal class GoogleStructuredDataFactory
    {
        private static Dictionary<string, Type> _validators;

        static GoogleStructuredDataFactory()
        {
            _validators = new Dictionary<string, Type>();
            BuildEntityValidators();
        }
        
        /// <summary>
        /// Uses the first name in list order that is registered; returns null for a null list or no
        /// match.
        /// </summary>
        public static GoogleStructuredDataValidator GetValidator(List<string> types)
        {
            if (types == null)
                return null;
            
            foreach (var type in types)
            {
                if (_validators.TryGetValue(type, out Type validator))
                    return (GoogleStructuredDataValidator)Activator.CreateInstance(validator);
            }

            return null;
        }

        public static GoogleStructuredDataValidator GetValidator(string name)
        {
            if (name != null && _validators.TryGetValue(name, out Type validator))
                return (GoogleStructuredDataValidator)Activator.CreateInstance(validator);

            return null;
        }

        private static void BuildEntityValidators()
        {
            var validators = Assembly.GetAssembly(typeof(GoogleStructuredDataValidator)).GetTypes()
                .Where(myType => myType.IsClass && !myType.IsAbstract && myType.IsSubclassOf(typeof(GoogleStructuredDataValidator)));

            foreach (var validator in validators)
            {
                // Each subclass is created once just to read Name, so it needs a public
                // parameterless constructor. Duplicate Names make Add throw inside the type
                // initializer.
                var gsdv = (GoogleStructuredDataValidator)Activator.CreateInstance(validator);
                _validators.Add(gsdv.Name, validator);
            }
        }
    }

}
