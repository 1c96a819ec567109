/*
 * Loads an assembly from a file path inside a MarshalByRefObject, whose instances are used by
 * reference across application domains; any load failure returns null.
 */
namespace Dalrotix.Core
{
    using System;
    using System.Reflection;

    public class UpdateProxy : MarshalByRefObject
    {
        public Assembly GetAssembly(string assemblyPath)
        {
            try
            {
                return Assembly.LoadFile(assemblyPath);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
