/*
 * Wraps a configuration root of secrets, exposes it as is, and reads single values by key; a key
 * that is absent gives null.
 */
using Microsoft.Extensions.Configuration;

namespace Dalrotix.Core;

public class SecretStrings
{
    private readonly IConfigurationRoot _secrets;

    public IConfigurationRoot Secrets => _secrets;
    
    public SecretStrings(IConfigurationRoot secrets)
    {
        _secrets = secrets;
    }
    
    public string? TryGetValue(string name)
    {
        var val = _secrets[name];
        
        return val;
    }
}
