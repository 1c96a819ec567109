/*
 * Declares Activate, which accepts user details, a serial number and a machine id, plus a
 * parameterless constructor; neither body contains statements.
 */
namespace Dalrotix.Core.Licensing
{
    internal class LicenseActivator
    {
        public void Activate(string firstName, string lastName, string emailAddress, string serialNumber, string machineId)
        {
        }

        public LicenseActivator()
        {
        }
    }
}
