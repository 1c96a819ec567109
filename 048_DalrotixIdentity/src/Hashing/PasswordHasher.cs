/*
 * Turns a password into a stored string, and checks a password against one. The password, with its
 * UniqueIdentifier appended, is hashed with SHA-512 into lowercase hex. That hex is BCrypt-hashed
 * at work factor 10, and the BCrypt string is AES-256 encrypted under the Base64 key given to the
 * constructor. The stored form is the Base64 of a random 16-byte IV followed by the ciphertext.
 * Validate undoes the Base64 and AES steps, recomputes the SHA-512 hex and lets BCrypt compare the
 * two. Malformed Base64 or a too-short value comes out as PasswordHashingException.
 */
using System.Security.Cryptography;
using System.Text;
using BCrypt.Net;

namespace Dalrotix.Identity.Hashing;

public sealed class PasswordHasher
{
    private readonly Serilog.ILogger _logger;
    /// <summary>
    /// The BCrypt cost exponent: 2^10 = 1024 rounds. Each BCrypt string records its own cost, so
    /// changing this affects only new hashes.
    /// </summary>
    private const int WorkFactor = 10;
    private readonly byte[] _encryptionKey;

    public PasswordHasher(Serilog.ILogger logger, string encryptionKey)
    {
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentException.ThrowIfNullOrEmpty(encryptionKey);

        _logger = logger;
        // Throws FormatException if the key is not Base64. The decoded length must be a valid AES
        // key size, or assigning it to Aes.Key later throws.
        _encryptionKey = Convert.FromBase64String(encryptionKey);
    }

    public string Hash(IPassword password)
    {
        var hashedPassword = HashToSha512(password);
        var hashedAndEncryptedPassword = BCryte(hashedPassword);
        // The order matters: the BCrypt output is encrypted, so Validate must decrypt before
        // BCrypt can verify.
        var encryptedPassword = EncryptStringToBytes(hashedAndEncryptedPassword);
        return Convert.ToBase64String(encryptedPassword);
    }

    public bool Validate(IPassword password, string encryptedPassword)
    {
        try
        {
            // A FormatException from bad Base64 is caught below and rethrown as
            // PasswordHashingException.
            var bytes = Convert.FromBase64String(encryptedPassword);
            var hashAndPassword = DecryptBytesToString(bytes);
            var hashedPassword = HashToSha512(password);
            return BCrypt.Net.BCrypt.Verify(hashedPassword, hashAndPassword, hashType: HashType.SHA384);
        }
        catch (FormatException exception)
        {
            throw new PasswordHashingException("Password hash was not of the correct format.", exception);
        }
        catch (ArgumentNullException exception)
        {
            throw new PasswordHashingException("Password hash was not of the correct format.", exception);
        }
    }

    private static string BCryte(string sha512HashedPassword)
    {
        return BCrypt.Net.BCrypt.HashPassword(sha512HashedPassword, WorkFactor, enhancedEntropy: false);
    }

    private static string HashToSha512(IPassword password)
    {
        // The identifier is appended after the password, so the same password with a different
        // identifier gives a different digest.
        var saltedPassword = password.Password + password.UniqueIdentifier;

        using var cryptkey = SHA512.Create();
        var testString = new StringBuilder();
        var hashSource = Encoding.UTF8.GetBytes(saltedPassword);
        var hash = cryptkey.ComputeHash(hashSource, 0, hashSource.Length);
        // Each byte becomes two lowercase hex digits, so the 64-byte digest becomes 128
        // characters; for example, byte 10 becomes "0a".
        foreach (var x in hash)
        {
            testString.Append(x.ToString("x2"));
        }

        return testString.ToString();
    }

    private byte[] EncryptStringToBytes(string plainText)
    {
        byte[] encrypted;
        using var myAes = CreateAes256Algorithm();

        if (_encryptionKey == null)
        {
            throw new PasswordHashingException("Key has not been initialised.");
        }

        myAes.Key = _encryptionKey;

        myAes.GenerateIV(); // explicitly generate an IV
        // A fresh IV on each call makes two hashes of the same password differ. The IV is
        // prepended so decryption can read it back.
        var iv = myAes.IV;

        var encryptor = myAes.CreateEncryptor(myAes.Key, myAes.IV);

        using var msEncrypt = new MemoryStream();
        using (var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
        {
            using (var swEncrypt = new StreamWriter(csEncrypt))
            {
                swEncrypt.Write(plainText);
            }

            // This is read only after the StreamWriter is disposed, because that disposal flushes
            // the CryptoStream and writes the final padded block.
            encrypted = msEncrypt.ToArray();
        }

        return CombineByteArrays(iv, encrypted);

    }

    private string DecryptBytesToString(byte[] data)
    {
        byte[] iv;
        byte[] cipher;
        string? plaintext;

        try
        {
            // Data shorter than 16 bytes makes Buffer.BlockCopy throw ArgumentException, which is
            // mapped to PasswordHashingException.
            var splitData = SplitByteArray(data);
            iv = splitData.Item1;
            cipher = splitData.Item2;
        }
        catch (ArgumentException exception)
        {
            throw new PasswordHashingException(
                "Password hash was not of the correct format.",
                exception);
        }

        using (var myAes = CreateAes256Algorithm())
        {
            if (_encryptionKey == null)
            {
                throw new PasswordHashingException("Key has not been initialised.");
            }
            myAes.Key = _encryptionKey;
            myAes.IV = iv;

            var decryptor = myAes.CreateDecryptor(myAes.Key, myAes.IV);

            using var msDecrypt = new MemoryStream(cipher);
            using var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read);
            using var srDecrypt = new StreamReader(csDecrypt);
            // A wrong key or altered ciphertext usually throws CryptographicException here, and
            // Validate passes that through without converting it.
            plaintext = srDecrypt.ReadToEnd();
        }

        return plaintext;
    }

    /// <summary>
    /// Produces a random 32-byte key; GenerateKeyAsString gives the Base64 form the constructor
    /// expects.
    /// </summary>
    public static byte[] GenerateKey()
    {
        using var myAes = CreateAes256Algorithm();
        myAes.GenerateKey();
        return myAes.Key;
    }

    public static string GenerateKeyAsString()
    {
        return Convert.ToBase64String(GenerateKey());
    }

    private static Aes CreateAes256Algorithm()
    {
        var myAes = Aes.Create();
        myAes.KeySize = 256;
        return myAes;
    }

    private static byte[] CombineByteArrays(byte[] first, byte[] second)
    {
        var ret = new byte[first.Length + second.Length];
        Buffer.BlockCopy(first, 0, ret, 0, first.Length);
        Buffer.BlockCopy(second, 0, ret, first.Length, second.Length);
        return ret;
    }

    /// <summary>
    /// Treats the first 16 bytes (one AES block) as the IV written by EncryptStringToBytes. For
    /// example, 48 bytes split into a 16-byte IV and 32 bytes of ciphertext.
    /// </summary>
    private static Tuple<byte[], byte[]> SplitByteArray(byte[] data)
    {
        var iv = new byte[16];
        Buffer.BlockCopy(data, 0, iv, 0, iv.Length);
        var message = new byte[data.Length - iv.Length];
        Buffer.BlockCopy(data, iv.Length, message, 0, message.Length);
        return Tuple.Create(iv, message);
    }
}
