/*
 * Plain data holder for a proxy server's host, port, username and password.
 */
namespace Dalrotix.Core.Proxies
{
    internal class Proxy
    {
        public string Host { get; set; }
        public int Port { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
