namespace Dalrotix.License.Abstractions.Server
{
    /// <summary>
    /// Id identifies the key record and Key holds the secret value; both may be null.
    /// </summary>
    public class ServerKey
    {
        /// <summary>
        /// Unique ID (guid) for each key
        /// </summary>
        public string? Id { get; set; }

        /// <summary>
        /// Optional Name for the Key
        /// </summary>
        public string? Name { get; set; }

        /// <summary>
        /// The actual key; presumably a GUID but no requirements
        /// </summary>
        public string? Key { get; set; }
    }
}
