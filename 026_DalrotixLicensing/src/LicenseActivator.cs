/*
 * Declares a static Activate entry point taking a name, email, serial number and machine id.
 */
namespace Dalrotix.Licensing
{
    public class LicenseActivator
    {
        public static void Activate(string firstName, string lastName, string emailAddress, string serialNumber, string machineId)
        {
            
        }
    }
}
