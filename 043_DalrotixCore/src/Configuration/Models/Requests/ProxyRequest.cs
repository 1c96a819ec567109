/*
 * Carries a proxy host, port, username and password as plain settable values for one request.
 */
namespace Dalrotix.Core.Configuration.Models.Requests
{
    public class ProxyRequest
    {
        public string ProxyHost { get; set; }
        public int ProxyPort { get; set; }
        public string ProxyUsername { get; set; }
        public string ProxyPassword { get; set; }
    }
}
