/*
 * Wraps key bytes; the explicit cast returns that same stored array, uncopied.
 */
namespace Lorvinor.Recorder.Core.MetaData;

public sealed class SecureKey
{
    private readonly byte[] _key;

    public SecureKey(byte[] key)
    {
        _key = key;
    }

    public static explicit operator byte[](SecureKey key) => key._key;
}
