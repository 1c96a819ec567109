namespace Dalrotix.Api.Auth.Abstractions
{
    /// <summary>
    /// Abstraction for supplying the relay host.
    /// </summary>
    public interface IRelayHostProvider
    {
        /// <summary>
        /// Returns the relay host for this machine.
        /// </summary>
        string GetPerMachineHost();
    }
}
