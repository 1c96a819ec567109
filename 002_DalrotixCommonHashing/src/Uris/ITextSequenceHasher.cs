namespace Dalrotix.Common.Hashing.Uris;

/// <summary>
/// This is similar to the SequenceEqual interface in Enumerable in core - except it takes in a type of T which is constrained by
/// unmanaged to ensure we're using value types, and it is returning T  -whatever our implementation is.
/// </summary>
public interface ITextSequenceHasher<T> where T : unmanaged
{
    /// <summary>
    /// Implementations return a value type, so a hash result does not need a heap allocation.
    /// </summary>
    T ComputeHash(ReadOnlySpan<byte> data);
}
