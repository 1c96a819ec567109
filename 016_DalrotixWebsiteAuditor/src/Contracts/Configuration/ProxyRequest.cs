/*
 * Proxy host, port, username and password; the strings start null and the port starts at zero.
 */
#nullable disable

namespace Dalrotix.WebsiteAuditor.Contracts.Configuration;

public class ProxyRequest
{
    public string ProxyHost { get; set; }
    public int ProxyPort { get; set; }
    public string ProxyUsername { get; set; }
    public string ProxyPassword { get; set; }
}
