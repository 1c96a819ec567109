/*
 * Fluent builder that gathers a subject, role, expiry and MAC length into one payload and hands it
 * with the key to TokenSigner.Sign. WithKey is the only way to get an instance, and it rejects
 * keys that are not 32 bytes. The setters may then run in any order, and each later call
 * overwrites the earlier value.
 */
namespace Dalrotix.Common.Hashing.Tokens;

public class TokenBuilder
{
    private byte[] _key = null!;
    private readonly TokenPayload _payload = new();
    private int _macLength = 16;

    private TokenBuilder() { }

    public static TokenBuilder WithKey(byte[] key)
    {
        if (key.Length != 32)
            throw new ArgumentException("Key must be 32 bytes.", nameof(key));
        return new TokenBuilder { _key = key };
    }

    public TokenBuilder Subject(string subject)
    {
        _payload.Subject = subject;
        return this;
    }

    public TokenBuilder Role(string role)
    {
        _payload.Role = role;
        return this;
    }

    public TokenBuilder ExpiresAt(DateTimeOffset expiresAt)
    {
        _payload.ExpiryUnixTime = expiresAt.ToUnixTimeSeconds();
        return this;
    }

    public TokenBuilder ExpiresIn(TimeSpan ttl)
    {
        // The expiry is fixed when this is called, not when Build runs.
        _payload.ExpiryUnixTime = DateTimeOffset.UtcNow.Add(ttl).ToUnixTimeSeconds();
        return this;
    }

    public TokenBuilder MacLength(int length)
    {
        _macLength = length;
        return this;
    }

    public string Build()
    {
        if (_key == null)
            throw new InvalidOperationException("Key must be provided before building a token.");

        return TokenSigner.Sign(_payload, _key, _macLength);
    }
}
