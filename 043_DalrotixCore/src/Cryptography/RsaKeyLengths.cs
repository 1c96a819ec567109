/*
 * Each member's value equals its key size in bits, for example Bit2048 is 2048.
 */
namespace Dalrotix.Core.Cryptography
{
    internal enum RsaKeyLengths
    {
        Bit1024 = 1024,
        Bit2048 = 2048,
        Bit4096 = 4096
    }
}
