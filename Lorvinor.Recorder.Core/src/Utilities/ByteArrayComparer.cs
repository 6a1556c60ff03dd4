/*
 * Lets byte arrays act as set or dictionary keys by content, with equal contents giving equal
 * hashes.
 */
namespace Lorvinor.Recorder.Core.Utilities;

/// <summary>
/// Compares byte arrays by their content.
/// </summary>
public sealed class ByteArrayComparer : IEqualityComparer<byte[]>
{
    /// <summary>
    /// Two nulls or the same instance are equal. A single null is unequal.
    /// </summary>
    public bool Equals(byte[]? x, byte[]? y) => x == y || (x != null && y != null && x.AsSpan().SequenceEqual(y));

    public int GetHashCode(byte[] obj)
    {
        var hash = new HashCode();
        hash.AddBytes(obj);
        return hash.ToHashCode();
    }
}
