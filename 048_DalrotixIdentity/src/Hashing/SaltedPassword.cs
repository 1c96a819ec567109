/*
 * Pairs a password with the identifier that PasswordHasher appends to it before hashing;
 * SaltedPassword stores both values exactly as given.
 */
namespace Dalrotix.Identity.Hashing;

public interface IPassword
{
    string UniqueIdentifier { get; }
    string Password { get; }
}

public class SaltedPassword : IPassword
{
    public SaltedPassword(string salt, string password)
    {
        UniqueIdentifier = salt;
        Password = password;
    }

    public string UniqueIdentifier { get; }
    public string Password { get; }

}
